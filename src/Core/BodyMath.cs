/*
 * One-way walls for bodies and melee hits. A body that met a bubble from outside is kept out and
 * a body inside may leave; a body may pass a disk from its front (the thrower's side) to its back
 * but not back again. BodyStep is one step's answer: the velocity to keep, the push to apply and
 * what the contact was. The melee tests say whether a hit's line crosses a shield the wrong way.
 */
using System;

namespace ManaShield.Core
{
    public struct BodyStep
    {
        public V3 Velocity;
        public V3 Push;
        public bool Blocked;
        /// <summary>The side of a bubble the body is on after the step (bubbles only).</summary>
        public bool Outside;
        /// <summary>Speed at which the body was moving into the shield (0 or more).</summary>
        public float InwardSpeed;
        /// <summary>Where the body meets the shield's surface.</summary>
        public V3 Point;
    }

    public static class BodyMath
    {
        private static readonly V3 Up = new V3(0f, 1f, 0f);

        /// <summary>True when the body (point plus thickness) lies wholly outside the sphere.</summary>
        public static bool StartsOutside(V3 point, float thickness, V3 center, float radius)
        {
            return (point - center).Length - thickness >= radius;
        }

        /// <summary>
        /// near is the body's point nearest the centre and thickness its reach beyond that point.
        /// A body outside is pushed out along offset's direction and loses its inward velocity when
        /// it is in the sphere or this step would carry it in; a body inside goes free.
        /// </summary>
        public static BodyStep Sphere(V3 near, float thickness, V3 velocity, V3 center, float radius, bool outside, float dt, V3 offset)
        {
            var step = new BodyStep { Velocity = velocity, Push = V3.Zero, Outside = outside };
            V3 n = near - center;
            float reach = radius + thickness;
            if (!outside)
            {
                step.Outside = StartsOutside(near, thickness, center, radius);
                return step;
            }
            V3 dir = offset.Normalized;
            if (dir.Length == 0f) dir = n.Normalized;
            if (dir.Length == 0f) dir = Up;
            float vr = V3.Dot(velocity, dir);
            bool inside = n.Length < reach;
            if (!inside && !(vr < 0f && (n + velocity * dt).Length < reach)) return step;
            if (inside)
            {
                // Distance along dir that puts near back on the sphere of radius reach.
                float a = V3.Dot(n, dir);
                step.Push = dir * (-a + MathF.Sqrt(MathF.Max(0f, a * a - V3.Dot(n, n) + reach * reach)));
            }
            if (vr < 0f) step.Velocity = velocity - dir * vr;
            step.Blocked = true;
            step.InwardSpeed = MathF.Max(0f, -vr);
            V3 side = (n + step.Push).Normalized;
            step.Point = center + (side.Length == 0f ? dir : side) * radius;
            return step;
        }

        /// <summary>
        /// A body whose last position was behind the disk (-normal side) and that is within radius
        /// of its centre is held bound short of the plane, its velocity along +normal removed.
        /// </summary>
        public static BodyStep Disk(V3 last, V3 current, V3 velocity, V3 center, V3 normal, float radius, float bound, float dt)
        {
            var step = new BodyStep { Velocity = velocity, Push = V3.Zero };
            V3 n = normal.Normalized;
            float dl = V3.Dot(last - center, n);
            float dc = V3.Dot(current - center, n);
            float vn = V3.Dot(velocity, n);
            V3 onPlane = current - n * dc;
            if (dl >= 0f || (onPlane - center).Length > radius) return step;
            bool into = dc > -bound;
            if (!into && !(vn > 0f && dc + vn * dt > -bound)) return step;
            if (into) step.Push = n * (-bound - dc);
            if (vn > 0f) step.Velocity = velocity - n * vn;
            step.Blocked = true;
            step.InwardSpeed = MathF.Max(0f, vn);
            step.Point = onPlane;
            return step;
        }

        /// <summary>0 at or below min, 1 at or above max, linear between.</summary>
        public static float ImpactScale(float speed, float min, float max)
        {
            if (speed <= min) return 0f;
            if (speed >= max) return 1f;
            return (speed - min) / (max - min);
        }

        /// <summary>The attacker outside, the target inside; at is where the line enters the sphere.</summary>
        public static bool SphereBlocksHit(V3 from, V3 to, V3 center, float radius, out V3 at)
        {
            at = to;
            V3 f = from - center;
            V3 d = to - from;
            if (f.Length < radius || (to - center).Length >= radius) return false;
            float a = V3.Dot(d, d);
            float b = V3.Dot(f, d);
            float c = V3.Dot(f, f) - radius * radius;
            at = from + d * ((-b - MathF.Sqrt(MathF.Max(0f, b * b - a * c))) / a);
            return true;
        }

        /// <summary>The attacker behind the disk, the target in front, the line crossing within radius.</summary>
        public static bool DiskBlocksHit(V3 from, V3 to, V3 center, V3 normal, float radius, out V3 at)
        {
            return DiskMath.BlocksStep(from, to, center, normal, radius, out at);
        }
    }
}
