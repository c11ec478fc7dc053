/*
 * What a mob reads from its target: the target's ID, health and transform.
 */
using UnityEngine;

namespace Room.World_
{
    public interface IHealth
    {
        int ID { get; }
        int Health { get; }
        Transform Transform { get; }
    }
}
