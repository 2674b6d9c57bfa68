/*
 * Tags spawned copies of the ball and records where each one was when it woke.
 */
using UnityEngine;

namespace ManaShield.Shield
{
    // Marks the Mana Shield's ball and remembers where it was spawned.
    public class ManaBall : MonoBehaviour
    {
        public Vector3 Origin { get; private set; }
        public bool Spawned { get; set; }

        private void Awake()
        {
            Origin = transform.position;
        }
    }
}
