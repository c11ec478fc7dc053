/*
 * A player's body in the world, which mobs see through IHealth. Init, called from the Player
 * constructor, links the player, sets health and picks a random position. ID reads Player.ID, so
 * reading it before Init throws NullReferenceException.
 */
using UnityEngine;

namespace Room.World_
{
    public class Character : MonoBehaviour, IHealth
    {
        public Player Player { get; private set; }
        public int ID => Player.ID;
        public int Health { get; set; }
        public int ToolID;
        public CharacterAbilities Abilities = new CharacterAbilities();
        public Transform Transform => transform;
        public Rigidbody2D Rigidbody => GetComponent<Rigidbody2D>();

        public void Init(Player player, int health)
        {
            Player = player;
            Health = health;
            Transform.position = World.RandomPosition();
        }
    }
}
