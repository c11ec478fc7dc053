/*
 * A mob that chases and attacks whatever last hit it with a non-null attacker. Update drops the
 * target once the target's health is 0 or less, or its Transform equals null. Otherwise the mob
 * closes to within 2 units, then sends an attack animation and damage through Server at most once
 * a second. OnDead clears the target and asks Server.SpawnMob for a new mob from this ResourceID's
 * template.
 */
using UnityEngine;

namespace Room.World_.Mobs_
{
    public class Mob : WorldObject<Mob>
    {
        private const int AttackAnimation = 1;
        private const float AttackRange = 2f, AttackDelay = 1f, KnockBackForce = 3f;
        public int Health;
        public int MaxHealth;
        public int Damage;
        public float Speed;
        public float RespawnTime;
        public LootItem[] Loot;
        public Rigidbody2D Rigidbody => GetComponent<Rigidbody2D>();
        private IHealth target;
        private float nextAttackTime;

        public void AddKnockback(Vector2 pos, float force)
        {
            // Moves force units directly away from pos. A mob at (0,0) hit from (3,0) with force 3
            // ends up at (-3,0). If pos equals the mob's position, normalized gives zero and the
            // mob does not move.
            Transform.position = (Vector2)Transform.position + ((Vector2)Transform.position - pos).normalized * force;
        }

        public void OnHit(IHealth owner)
        {
            if (owner != null) target = owner;
        }

        public void OnDead(IHealth owner)
        {
            target = null;
            Server.SpawnMob(NetworkResources.Mobs[ResourceID]);
        }

        private void Update()
        {
            if (target == null) return;
            if (target.Health <= 0 || target.Transform == null)
            {
                target = null;
                Rigidbody.velocity = Vector2.zero;
                return;
            }
            Vector2 position = Transform.position, aim = target.Transform.position;
            if (Vector2.Distance(position, aim) > AttackRange)
            {
                Rigidbody.velocity = (aim - position).normalized * Speed;
                // Besides setting velocity, this steps the position toward the target without
                // passing it. At Speed 4 and a deltaTime of 0.02, the step is 0.08 units.
                Transform.position = Vector2.MoveTowards(position, aim, Speed * Time.deltaTime);
            }
            else
            {
                Rigidbody.velocity = Vector2.zero;
                if (Time.time < nextAttackTime) return;
                // nextAttackTime starts at 0, so the first attack in range happens at once. An
                // attack at time 5.3 holds off the next one until 6.3.
                nextAttackTime = Time.time + AttackDelay;
                Server.SendMobAnimation(ID, AttackAnimation);
                Server.SendPlayerDamage(target.ID, Damage, position, KnockBackForce);
            }
        }
    }
}
