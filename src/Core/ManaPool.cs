/*
 * The local player's mana pool: current and maximum, draining, and regeneration that waits while
 * a shield is up and for a hold after a shield goes down or mana is spent.
 */
using System;

namespace ManaShield.Core
{
    public sealed class ManaPool
    {
        private float _hold;

        public float Current { get; private set; }
        public float Max { get; private set; }

        public void SetMax(float max)
        {
            Max = Math.Max(0f, max);
            Current = Math.Clamp(Current, 0f, Max);
        }

        public void SetCurrent(float value)
        {
            Current = Math.Clamp(value, 0f, Max);
        }

        /// <summary>Takes at most Current, holds regeneration, and returns what it took.</summary>
        public float Drain(float amount, float regenDelay)
        {
            float used = Math.Clamp(amount, 0f, Current);
            Current -= used;
            HoldRegen(regenDelay);
            return used;
        }

        public void HoldRegen(float delay)
        {
            _hold = delay;
        }

        /// <summary>
        /// While a shield is up the hold restarts at regenDelay; otherwise the hold runs down and the
        /// rest of the step regenerates, up to Max.
        /// </summary>
        public void Tick(float dt, bool anyShieldUp, float regenPerSecond, float regenDelay)
        {
            if (anyShieldUp)
            {
                _hold = regenDelay;
                return;
            }
            if (_hold > 0f)
            {
                _hold -= dt;
                if (_hold >= 0f) return;
                dt = -_hold;
                _hold = 0f;
            }
            Current = Math.Min(Max, Current + regenPerSecond * dt);
        }
    }
}
