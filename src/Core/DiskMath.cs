/*
 * The disk shield's one-way test for a moving point: a disk's forward (its normal) faces its
 * thrower, and a step that crosses its plane from the back (the -normal side) to the front within
 * its radius is stopped.
 */
namespace ManaShield.Core
{
    public static class DiskMath
    {
        /// <summary>True when before -> now crosses from the back to the front within radius; point is the crossing.</summary>
        public static bool BlocksStep(V3 before, V3 now, V3 center, V3 normal, float radius, out V3 point)
        {
            point = now;
            V3 n = normal.Normalized;
            float db = V3.Dot(before - center, n);
            float dn = V3.Dot(now - center, n);
            if (db >= 0f || dn < 0f) return false;
            V3 at = before + (now - before) * (db / (db - dn));
            if ((at - center).Length > radius) return false;
            point = at;
            return true;
        }
    }
}
