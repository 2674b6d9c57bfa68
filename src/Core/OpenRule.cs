/*
 * Who may walk through an open shield and how its open colour fades after it closes. OpenScope
 * values are stored as ints on the shield's ZDO.
 */
using System;

namespace ManaShield.Core
{
    public enum OpenScope
    {
        Everyone = 0,
        CasterOnly = 1,
        Guild = 2
    }

    public static class OpenRule
    {
        /// <summary>1 while open; after closing, from 1 down to 0 over fadeSeconds.</summary>
        public static float Fade(bool open, double ageSeconds, float fadeSeconds)
        {
            if (open) return 1f;
            if (fadeSeconds <= 0f) return 0f;
            return (float)Math.Clamp(1.0 - ageSeconds / fadeSeconds, 0.0, 1.0);
        }

        /// <summary>
        /// Never while closed. Everyone lets anyone pass, CasterOnly the caster, Guild the caster and
        /// anyone whose guild is the caster's.
        /// </summary>
        public static bool MayPass(bool open, OpenScope scope, long casterPid, int casterGuild, long passerPid, int? passerGuild)
        {
            if (!open) return false;
            switch (scope)
            {
                case OpenScope.Everyone:
                    return true;
                case OpenScope.Guild:
                    return passerPid == casterPid || passerGuild == casterGuild;
                default:
                    return passerPid == casterPid;
            }
        }
    }
}
