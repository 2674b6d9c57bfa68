/*
 * Tests of ManaShield.Core: the mana rules, settings parsing, the open rule, colours and the
 * one-way geometry the shields use for projectiles, bodies and melee hits.
 */
using System.Collections.Generic;
using ManaShield.Core;
using Xunit;

namespace ManaShield.Tests
{
    public class CoreTests
    {
        private static V3 P(float x, float y, float z) => new V3(x, y, z);

        /// <summary>
        /// Compares each axis to three decimal places, so float rounding in the geometry does not
        /// fail the tests.
        /// </summary>
        private static void Near(V3 expected, V3 actual)
        {
            Assert.Equal(expected.X, actual.X, 3);
            Assert.Equal(expected.Y, actual.Y, 3);
            Assert.Equal(expected.Z, actual.Z, 3);
        }

        /// <summary>
        /// With base 10, 2 per level and level 5 the result is 10 + 2 × (5 − 1) = 18. Level 0 adds
        /// nothing and leaves the base 5 as it is.
        /// </summary>
        [Theory]
        [InlineData(10f, 2f, 5, 18f)]
        [InlineData(5f, 5f, 0, 5f)]
        public void ForLevelAddsPerLevelAboveOne(float baseValue, float perLevel, int level, float expected)
        {
            Assert.Equal(expected, ManaMath.ForLevel(baseValue, perLevel, level), 4);
        }

        /// <summary>
        /// ManaShield counts once at its best reading of 18, not 10 + 18. HelmetMage and helmetmage
        /// are one prefab despite the case, so 5 is added once, giving 23.
        /// </summary>
        [Fact]
        public void MaxManaCountsEachPrefabOnceAtItsBest()
        {
            var readings = new List<KeyValuePair<string, float>>
            {
                new KeyValuePair<string, float>("ManaShield", 10f),
                new KeyValuePair<string, float>("ManaShield", 18f),
                new KeyValuePair<string, float>("HelmetMage", 5f),
                new KeyValuePair<string, float>("helmetmage", 5f),
            };
            Assert.Equal(23f, ManaMath.MaxMana(readings), 4);
        }

        /// <summary>
        /// Names match without regard to case. helmetmage's 7 replaces HelmetMage's 5 and is found
        /// under HELMETMAGE. MANASHIELD's 3 replaces the base entry of 10, so two keys remain.
        /// </summary>
        [Fact]
        public void BonusTableLetsLaterEntriesReplaceEarlierOnes()
        {
            var table = ManaMath.BonusTable("ManaShield", 10f, new[]
            {
                new ManaBonus("HelmetMage", 5f), new ManaBonus("helmetmage", 7f), new ManaBonus("MANASHIELD", 3f),
            });
            Assert.Equal(2, table.Count);
            Assert.Equal(7f, table["HELMETMAGE"]);
            Assert.Equal(3f, table["ManaShield"]);
        }

        /// <summary>
        /// 1 / 100 = 0.01 mana per point of damage. A damagePerMana of 0 gives 0 rather than an
        /// infinite cost.
        /// </summary>
        [Theory]
        [InlineData(100f, 0.01f)]
        [InlineData(0f, 0f)]
        public void FuelPerDamageIsTheInverseOfDamagePerMana(float damagePerMana, float expected)
        {
            Assert.Equal(expected, ManaMath.FuelPerDamage(damagePerMana), 5);
        }

        [Fact]
        public void PoolDrainTakesWhatIsThereAndHoldsRegeneration()
        {
            // SetCurrent(15) is clamped to the max of 10. Drain(6) with only 4 left returns the 4
            // that were there and leaves the pool empty.
            var pool = new ManaPool();
            pool.SetMax(10f);
            pool.SetCurrent(15f);
            Assert.Equal(10f, pool.Current);
            pool.SetCurrent(4f);
            Assert.Equal(4f, pool.Drain(6f, 2f));
            Assert.Equal(0f, pool.Current);
            // The first 1.5 s of the 2 s hold pass with no gain.
            pool.Tick(1.5f, false, 1f, 2f);
            Assert.Equal(0f, pool.Current);
            // The hold ends half-way through this step; the other half regenerates.
            pool.Tick(1f, false, 1f, 2f);
            Assert.Equal(0.5f, pool.Current, 4);
        }

        /// <summary>
        /// While the shield is up, 5 s bring nothing. The same 2 s hold then starts, so 1.5 s adds
        /// nothing and the next 1 s adds 0.5 at 1 per second. A 10 s tick stops at the max of 10,
        /// and lowering the max to 4 pulls the current mana down with it.
        /// </summary>
        [Fact]
        public void PoolDoesNotRegenerateWhileAShieldIsUpAndStopsAtMax()
        {
            var pool = new ManaPool();
            pool.SetMax(10f);
            pool.SetCurrent(9f);
            pool.Tick(5f, true, 1f, 2f);
            Assert.Equal(9f, pool.Current);
            pool.Tick(1.5f, false, 1f, 2f);
            Assert.Equal(9f, pool.Current);
            pool.Tick(1f, false, 1f, 2f);
            Assert.Equal(9.5f, pool.Current, 4);
            pool.Tick(10f, false, 1f, 2f);
            Assert.Equal(10f, pool.Current);
            pool.SetMax(4f);
            Assert.Equal(4f, pool.Current);
        }

        /// <summary>
        /// Items are trimmed, and the empty item between the two commas is skipped without a
        /// message. Foo has no colon, ":3" has no name, Bar:0 has no positive mana and Baz:x is not
        /// a number. That gives four warnings, one per bad item, in list order, and HelmetMage and
        /// Qux are kept.
        /// </summary>
        [Fact]
        public void ManaBonusesSkipBadEntriesWithOneMessageEach()
        {
            var warnings = new List<string>();
            var bonuses = ConfigParsing.ParseManaBonuses(" HelmetMage : 2.5 ,, Foo, :3, Bar:0, Baz:x, Qux:1", warnings);
            Assert.Equal(new[] { "HelmetMage", "Qux" }, bonuses.ConvertAll(b => b.Prefab));
            Assert.Equal(2.5f, bonuses[0].Mana);
            Assert.Equal(4, warnings.Count);
            Assert.Contains("'Foo'", warnings[0]);
            Assert.Contains("no prefab name", warnings[1]);
            Assert.Contains("'Bar:0'", warnings[2]);
            Assert.Contains("'Baz:x'", warnings[3]);
            // An empty setting gives no bonuses and adds no warning, so the count stays at 4.
            Assert.Empty(ConfigParsing.ParseManaBonuses("", warnings));
            Assert.Equal(4, warnings.Count);
        }

        /// <summary>
        /// ShieldCore:1.5 is dropped because amounts must be whole numbers. A null warning list is
        /// accepted and the bad item is skipped silently.
        /// </summary>
        [Fact]
        public void RequirementsTakeWholeAmountsAndANullListHearsNothing()
        {
            var requirements = ConfigParsing.ParseRequirements("Bronze:5, ShieldCore:1.5", null);
            Assert.Single(requirements);
            Assert.Equal("Bronze", requirements[0].Prefab);
            Assert.Equal(5, requirements[0].Amount);
        }

        /// <summary>
        /// A level written by FormatLevel reads back unchanged. A non-number or a negative level
        /// reads as 0, and only the text FormatFlag(true) writes counts as true, so "yes" is false.
        /// </summary>
        [Fact]
        public void StaffSettingsReadBackWhatTheyWrite()
        {
            Assert.Equal(3, StaffSettings.ParseLevel(StaffSettings.FormatLevel(3)));
            Assert.Equal(0, StaffSettings.ParseLevel("big"));
            Assert.Equal(0, StaffSettings.ParseLevel("-2"));
            Assert.True(StaffSettings.ParseFlag(StaffSettings.FormatFlag(true)));
            Assert.False(StaffSettings.ParseFlag(StaffSettings.FormatFlag(false)));
            Assert.False(StaffSettings.ParseFlag("yes"));
        }

        /// <summary>
        /// A pick of 0 means the full staff level. A pick above the staff level is capped to it, so
        /// 5 becomes 3, and a pick of 2 stays 2.
        /// </summary>
        [Theory]
        [InlineData(3, 0, 3)]
        [InlineData(3, 5, 3)]
        [InlineData(3, 2, 2)]
        public void EffectiveLevelIsThePickUpToTheStaffLevel(int staffLevel, int pick, int expected)
        {
            Assert.Equal(expected, StaffSettings.EffectiveLevel(staffLevel, pick));
        }

        /// <summary>
        /// An open shield always shows fully, at 1. Closed for 0.25 s with a 1 s fade time it shows
        /// 1 − 0.25 = 0.75, and after 2 s, past the fade time, it shows 0.
        /// </summary>
        [Theory]
        [InlineData(true, 5.0, 1f)]
        [InlineData(false, 0.25, 0.75f)]
        [InlineData(false, 2.0, 0f)]
        public void FadeRunsDownOverTheFadeTimeAfterClosing(bool open, double age, float expected)
        {
            Assert.Equal(expected, OpenRule.Fade(open, age, 1f), 4);
        }

        /// <summary>
        /// The caster is id 1 in guild 7. When closed nobody passes. Everyone lets anyone through,
        /// and CasterOnly lets only id 1 through. Guild lets a guild 7 member through but not guild
        /// 8, and the caster still passes without a guild.
        /// </summary>
        [Theory]
        [InlineData(false, OpenScope.Everyone, 1L, null, false)]
        [InlineData(true, OpenScope.Everyone, 2L, null, true)]
        [InlineData(true, OpenScope.CasterOnly, 1L, null, true)]
        [InlineData(true, OpenScope.CasterOnly, 2L, 7, false)]
        [InlineData(true, OpenScope.Guild, 2L, 7, true)]
        [InlineData(true, OpenScope.Guild, 2L, 8, false)]
        [InlineData(true, OpenScope.Guild, 1L, null, true)]
        public void MayPassFollowsTheScope(bool open, OpenScope scope, long passer, int? passerGuild, bool expected)
        {
            Assert.Equal(expected, OpenRule.MayPass(open, scope, 1L, 7, passer, passerGuild));
        }

        /// <summary>
        /// A leading # is optional and 80 hex gives 128/255. Five digits, non-hex characters and
        /// null all fail.
        /// </summary>
        [Fact]
        public void HexColoursParseAndBrighten()
        {
            Assert.True(ColorMath.TryParseHex("#FF8000", out float r, out float g, out float b));
            Assert.Equal((1f, 128f / 255f, 0f), (r, g, b));
            Assert.True(ColorMath.TryParseHex("00ff00", out _, out g, out _));
            Assert.Equal(1f, g);
            Assert.False(ColorMath.TryParseHex("#12345", out _, out _, out _));
            Assert.False(ColorMath.TryParseHex("zz0000", out _, out _, out _));
            Assert.False(ColorMath.TryParseHex(null, out _, out _, out _));

            // Brighten scales all three channels so the largest becomes 1: 0.5, 0.25, 0 become 1,
            // 0.5, 0. Black stays black instead of being divided by zero.
            r = 0.5f; g = 0.25f; b = 0f;
            ColorMath.Brighten(ref r, ref g, ref b);
            Assert.Equal((1f, 0.5f, 0f), (r, g, b));
            r = g = b = 0f;
            ColorMath.Brighten(ref r, ref g, ref b);
            Assert.Equal((0f, 0f, 0f), (r, g, b));
        }

        // The disk faces +Z (its thrower); its back is -Z.
        [Theory]
        [InlineData(0.5f, -1f, 1f, true)]
        [InlineData(0.5f, 1f, -1f, false)]
        [InlineData(3f, -1f, 1f, false)]
        [InlineData(0.5f, -2f, -1f, false)]
        public void DiskStopsStepsFromItsBackOnly(float x, float zBefore, float zNow, bool expected)
        {
            // The disk is at the origin with radius 2. A step from z −1 to 1 at x 0.5 crosses it
            // from the back and is stopped at (0.5, 0, 0). A step from the front passes, one at x
            // 3 lies outside the radius, and one from −2 to −1 never reaches the plane.
            bool hit = DiskMath.BlocksStep(P(x, 0f, zBefore), P(x, 0f, zNow), V3.Zero, P(0f, 0f, 1f), 2f, out V3 point);
            Assert.Equal(expected, hit);
            if (hit) Near(P(x, 0f, 0f), point);
        }

        /// <summary>
        /// A body of radius 0.5 at x 4.8 overlaps the radius-5 bubble, so it is pushed out 0.7 to
        /// 5.5 = 5 + 0.5. Its inward speed of 3 is removed and reported, and the contact point is
        /// on the surface at (5, 0, 0).
        /// </summary>
        [Fact]
        public void SphereKeepsAnOutsideBodyOut()
        {
            var step = BodyMath.Sphere(P(4.8f, 0f, 0f), 0.5f, P(-3f, 0f, 0f), V3.Zero, 5f, true, 0.02f, P(4.8f, 0f, 0f));
            Assert.True(step.Blocked);
            Assert.True(step.Outside);
            Near(P(0.7f, 0f, 0f), step.Push);
            Near(V3.Zero, step.Velocity);
            Assert.Equal(3f, step.InwardSpeed, 4);
            Near(P(5f, 0f, 0f), step.Point);

            // Not in yet, but this step would carry it in: the inward speed goes, the rest stays.
            step = BodyMath.Sphere(P(5.6f, 0f, 0f), 0.5f, P(-10f, 1f, 0f), V3.Zero, 5f, true, 0.02f, P(5.6f, 0f, 0f));
            Assert.True(step.Blocked);
            Near(V3.Zero, step.Push);
            Near(P(0f, 1f, 0f), step.Velocity);

            // Moving outward is never blocked, and the velocity is left as it was.
            step = BodyMath.Sphere(P(5.6f, 0f, 0f), 0.5f, P(3f, 0f, 0f), V3.Zero, 5f, true, 0.02f, P(5.6f, 0f, 0f));
            Assert.False(step.Blocked);
            Near(P(3f, 0f, 0f), step.Velocity);
        }

        /// <summary>
        /// At 5.2 the body's near side is at 4.7, still within 5, so it does not start outside and
        /// may move out. At 5.6 its near side is at 5.1, so it counts as outside.
        /// </summary>
        [Fact]
        public void SphereLetsAnInsideBodyLeave()
        {
            Assert.False(BodyMath.StartsOutside(P(5.2f, 0f, 0f), 0.5f, V3.Zero, 5f));
            var step = BodyMath.Sphere(P(5.2f, 0f, 0f), 0.5f, P(3f, 0f, 0f), V3.Zero, 5f, false, 0.02f, P(5.2f, 0f, 0f));
            Assert.False(step.Blocked);
            Assert.False(step.Outside);
            step = BodyMath.Sphere(P(5.6f, 0f, 0f), 0.5f, P(3f, 0f, 0f), V3.Zero, 5f, false, 0.02f, P(5.6f, 0f, 0f));
            Assert.True(step.Outside);
        }

        /// <summary>
        /// A radius-0.5 body at z −0.2 sinks 0.3 into the disk from the back, so it is pushed back
        /// 0.3 and its speed of 5 toward the disk is removed. At −0.6 it is clear by 0.1, so there
        /// is no push, but its speed toward the disk is still cut. Bodies coming from the front, or
        /// at x 4 beyond the disk's radius of 3, are not held.
        /// </summary>
        [Fact]
        public void DiskHoldsBodiesComingFromItsBack()
        {
            V3 normal = P(0f, 0f, 1f);
            var step = BodyMath.Disk(P(0f, 0f, -1f), P(0f, 0f, -0.2f), P(0f, 0f, 5f), V3.Zero, normal, 3f, 0.5f, 0.02f);
            Assert.True(step.Blocked);
            Near(P(0f, 0f, -0.3f), step.Push);
            Near(V3.Zero, step.Velocity);
            Assert.Equal(5f, step.InwardSpeed, 4);

            step = BodyMath.Disk(P(0f, 0f, -1f), P(0f, 0f, -0.6f), P(0f, 0f, 10f), V3.Zero, normal, 3f, 0.5f, 0.02f);
            Assert.True(step.Blocked);
            Near(V3.Zero, step.Push);
            Near(V3.Zero, step.Velocity);

            Assert.False(BodyMath.Disk(P(0f, 0f, 1f), P(0f, 0f, 0.2f), P(0f, 0f, -5f), V3.Zero, normal, 3f, 0.5f, 0.02f).Blocked);
            Assert.False(BodyMath.Disk(P(4f, 0f, -1f), P(4f, 0f, -0.2f), P(0f, 0f, 5f), V3.Zero, normal, 3f, 0.5f, 0.02f).Blocked);
        }

        /// <summary>
        /// Speeds are mapped from the range 2 to 6 onto 0 to 1 and clamped. 1 gives 0, 4 gives (4 −
        /// 2) / (6 − 2) = 0.5, and 8 gives 1.
        /// </summary>
        [Theory]
        [InlineData(1f, 0f)]
        [InlineData(4f, 0.5f)]
        [InlineData(8f, 1f)]
        public void ImpactScaleRisesFromMinToMax(float speed, float expected)
        {
            Assert.Equal(expected, BodyMath.ImpactScale(speed, 2f, 6f), 4);
        }

        /// <summary>
        /// Only the swing from x 10 to 1 crosses the radius-5 surface inward, and it is stopped at
        /// (5, 0, 0). A swing from 2 to 1 starts inside, and one from 10 to 6 stays outside, so
        /// neither is stopped.
        /// </summary>
        [Theory]
        [InlineData(10f, 1f, true)]
        [InlineData(2f, 1f, false)]
        [InlineData(10f, 6f, false)]
        public void MeleeIsStoppedOnlyFromOutsideABubbleToInside(float fromX, float toX, bool expected)
        {
            bool hit = BodyMath.SphereBlocksHit(P(fromX, 0f, 0f), P(toX, 0f, 0f), V3.Zero, 5f, out V3 at);
            Assert.Equal(expected, hit);
            if (hit) Near(P(5f, 0f, 0f), at);
        }
    }
}
