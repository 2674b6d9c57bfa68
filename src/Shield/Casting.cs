/*
 * Runs the local caster's side of the shield. AllowStart or AllowShot gates each attempt. Started
 * opens a bubble cast, which ends in Spawn either through Triggered or through Update once the
 * attack is over or has timed out. BallLanded places a disk where a thrown ball came down. All of
 * it shares static state: the _casting flag with its elapsed time, and one _blockedUntil deadline
 * used by both the bubble and the disk gates, so dropping either kind blocks both for
 * RecastLockout seconds. Both spawn paths create a networked object, write the caster's identity,
 * size and spawn time into its ZDO, copy the caster's light state across, then hand the new id to
 * Mana.
 */
using Jotunn.Managers;
using UnityEngine;

namespace ManaShield.Shield
{
    /// <summary>
    /// Caster-side handling of the staff's shield:
    /// <list type="bullet">
    /// <item><description>an attack with the staff in hand starts a cast; when its trigger fires (or the
    /// attack ends without one) a bubble shield is spawned around the caster (<see cref="SpawnBubble"/>);</description></item>
    /// <item><description>a thrown ball that lands stands a disk up where it landed, facing away from
    /// where it was thrown (<see cref="BallLanded"/>).</description></item>
    /// </list>
    /// <para>
    /// Casting again while a shield or disk stands drops it instead, and blocks a new cast for a moment.
    /// </para>
    /// </summary>
    internal static class Casting
    {
        /// <summary>Longest time a cast may stand before the shield is spawned anyway.</summary>
        private const float CastTimeout = 5f;

        /// <summary>An attack must have run at least this long before its end spawns the shield.</summary>
        private const float MinCastTime = 0.1f;

        /// <summary>After a shield is dropped, no new one may start for this long (the staff's key can still be held down then).</summary>
        private const float RecastLockout = 0.75f;

        /// <summary>
        /// Set by Started and cleared by whichever of Triggered, the end checks in Update or an
        /// interruption comes first, so only one of them ever spawns for a given cast.
        /// </summary>
        private static bool _casting;
        /// <summary>
        /// Latches once InAttack has been seen true during this cast, so the end-of-attack check in
        /// Update cannot fire before the attack has actually begun.
        /// </summary>
        private static bool _sawAttack;
        /// <summary>
        /// Seconds since Started, summed from Update's dt; it is compared with MinCastTime and
        /// CastTimeout and shown in the log.
        /// </summary>
        private static float _elapsed;

        /// <summary>No new shield may start before this time.</summary>
        private static float _blockedUntil;

        /// <summary>True while a cast is waiting for its trigger.</summary>
        public static bool Busy => _casting;

        /// <summary>
        /// True if a cast may start now. If a shield stands it is dropped instead, and for a moment
        /// nothing is allowed (the staff's key is often still held).
        /// </summary>
        /// <param name="player">The caster.</param>
        public static bool AllowStart(Player player)
        {
            // A cast already in flight or a running lockout refuses without any message. The
            // lockout deadline is shared with AllowShot.
            if (Busy || Time.time < _blockedUntil) return false;
            if (Mana.HasShield)
            {
                // The lockout is armed before the shield is cleared, so a held key that reaches
                // AllowStart again on the next frames gets false. For example, a shield dropped at
                // Time.time 20.0 refuses new casts until 20.75.
                _blockedUntil = Time.time + RecastLockout;
                Mana.ClearShield();
                player.Message(MessageHud.MessageType.Center, "$msg_ds_ms_off");
                return false;
            }
            // Mana is checked only after the drop branch, so a caster below the minimum can still
            // switch an existing shield off.
            if (Mana.Current < PluginConfig.MinManaToCast.Value)
            {
                player.Message(MessageHud.MessageType.Center, "$msg_ds_ms_nomana");
                return false;
            }
            return true;
        }

        /// <summary>An attack started with the staff in hand; watch for its trigger.</summary>
        public static void Started(Player player)
        {
            // Resets the cast state unconditionally; calling Started again during a cast restarts
            // the timer and clears the attack latch.
            _casting = true;
            _sawAttack = false;
            _elapsed = 0f;
            Log.Debug("Cast started");
        }

        /// <summary>The attack trigger fired: spawn the shield.</summary>
        public static void Triggered(Player player)
        {
            // A trigger that arrives after Update has already spawned, or after an interruption,
            // is ignored here.
            if (!_casting) return;
            _casting = false;
            Log.Debug($"Cast trigger after {_elapsed:0.00}s");
            Spawn(player);
        }

        /// <summary>
        /// Service the cast while it stands: it's cut off when the caster is gone, dead or
        /// staggering, and the shield is spawned once the attack has run its course without a
        /// trigger, or after the timeout.
        /// </summary>
        public static void Update(float dt)
        {
            if (!_casting) return;
            // Only the local player is serviced, whichever player was passed to Started.
            Player player = Player.m_localPlayer;
            // An interruption cancels the cast without spawning and without arming the lockout.
            if (player == null || player.IsDead() || player.IsStaggering())
            {
                _casting = false;
                Log.Debug("Cast interrupted");
                return;
            }

            _elapsed += dt;
            bool attacking = player.InAttack();
            _sawAttack |= attacking;
            // Trace: the attack is seen from the first frame and InAttack turns false at 0.6 s, so
            // the shield spawns then. If InAttack never turns true, the cast runs until _elapsed
            // reaches 5 s and spawns anyway. An attack that stops within the first 0.1 s spawns on
            // the first frame after 0.1 s.
            if ((_sawAttack && !attacking && _elapsed > MinCastTime) || _elapsed >= CastTimeout)
            {
                _casting = false;
                Log.Debug($"Cast ended without a trigger after {_elapsed:0.00}s; spawning now");
                Spawn(player);
            }
        }

        /// <summary>
        /// A thrown ball landed: stand the disk up there, rotated to face away from the throw.
        /// </summary>
        /// <param name="player">The caster.</param>
        /// <param name="ball">The ball that landed.</param>
        /// <param name="point">Disk position.</param>
        /// <param name="staff">The staff the ball was cast with.</param>
        public static void BallLanded(Player player, ManaBall ball, Vector3 point, ItemDrop.ItemData staff)
        {
            // The size level is read before the guards; it feeds only the stored diameter and the
            // log line.
            int level = StaffOptions.SizeLevel(staff);
            if (DiskPrefab.Prefab == null)
            {
                Log.Warning("The disk prefab isn't registered; nothing to spawn.");
                return;
            }
            // Only positive mana is required here; the stricter MinManaToCast check belongs to
            // AllowShot, before the throw.
            if (Mana.Current <= 0f)
            {
                player.Message(MessageHud.MessageType.Center, "$msg_ds_ms_nomana");
                return;
            }

            // Horizontal vector from the landing point back to the throw origin. Under 0.1 m of
            // horizontal distance (squared magnitude 0.01) the reverse of the caster's facing is
            // used instead. LookRotation points the disk's local Z, which is the normal of its
            // XY-plane meshes, along this vector, so the disk stands upright across the line of
            // the throw. Example: origin (0,1,0) and landing (0,0,10) give (0,0,-10), a yaw of
            // 180°.
            Vector3 flat = ball.Origin - point;
            flat.y = 0f;
            if (flat.sqrMagnitude < 0.01f) flat = -player.transform.forward;
            flat.y = 0f;
            Quaternion rotation = Quaternion.LookRotation(flat.normalized, Vector3.up);

            GameObject disk = Object.Instantiate(DiskPrefab.Prefab, point, rotation);
            ZNetView view = disk.GetComponent<ZNetView>();
            // Without a valid ZNetView there is no ZDO to write to, so the object is destroyed and
            // nothing is recorded with Mana.
            if (view == null || !view.IsValid())
            {
                Log.Warning("The disk spawned without a ZDO; removing it.");
                Object.Destroy(disk);
                return;
            }

            ZDO zdo = view.GetZDO();
            // The caster is stored three ways: the player object's ZDO id, this session's id and
            // the persistent player id. The spawn time is the network clock in ticks, and size is
            // the diameter in metres for this staff level.
            zdo.Set("ValvoVex.ManaShield.caster", player.GetZDOID());
            zdo.Set("ValvoVex.ManaShield.casteruid", ZDOMan.GetSessionID());
            zdo.Set("ValvoVex.ManaShield.casterpid", player.GetPlayerID());
            zdo.Set("ValvoVex.ManaShield.diskspawned", ZNet.instance.GetTime().Ticks);
            zdo.Set("ValvoVex.ManaShield.size", PluginConfig.DiskDiameterFor(level));

            // Copy the caster's staff and light state onto the disk.
            ZDO source = player.GetComponent<ZNetView>()?.GetZDO();
            OpenState.ApplyStaff(player, staff);
            OpenState.Copy(source, zdo);

            // Hands the new id to Mana; AllowShot reads Mana.HasDisk to decide whether the next
            // shot drops a disk instead of throwing.
            Mana.SetDisk(zdo.m_uid);
            Log.Debug($"Disk {zdo.m_uid} up at {point}, facing {rotation.eulerAngles.y:0}°, " +
                      $"fired from {ball.Origin}, level {level} ({PluginConfig.DiskDiameterFor(level):0.#} m)");
        }

        /// <summary>
        /// True if a ball may be thrown now. If a disk stands it is dropped instead, and for a
        /// moment nothing is allowed.
        /// </summary>
        /// <param name="player">The caster.</param>
        public static bool AllowShot(Player player)
        {
            // Same gate as AllowStart, applied to the disk: a standing disk is cleared and the
            // shared lockout armed, and a bubble cast in flight blocks throwing as well.
            if (Busy || Time.time < _blockedUntil) return false;
            if (Mana.HasDisk)
            {
                _blockedUntil = Time.time + RecastLockout;
                Mana.ClearDisk();
                player.Message(MessageHud.MessageType.Center, "$msg_ds_ms_off");
                return false;
            }
            if (Mana.Current < PluginConfig.MinManaToCast.Value)
            {
                player.Message(MessageHud.MessageType.Center, "$msg_ds_ms_nomana");
                return false;
            }
            return true;
        }

        /// <summary>Spawn the bubble shield around the caster, sized by the staff in hand.</summary>
        private static void Spawn(Player player)
        {
            // The staff is whatever weapon the player holds when the cast ends, not when it began.
            ItemDrop.ItemData staff = player.GetCurrentWeapon();
            SpawnBubble(player, StaffOptions.BubbleDiameter(staff), BubbleMode.Config, 0f, staff, 0f);
        }

        /// <summary>
        /// Create a ManaShieldBubble centred on the caster. Refuses while a shield is already up or
        /// mana is short. Needs the bubble prefab registered (<see cref="BubblePrefab"/>).
        /// </summary>
        /// <param name="player">The caster; the shield is placed at the caster's position.</param>
        /// <param name="size">Diameter in metres.</param>
        /// <param name="mode">Shield mode, or <see cref="BubbleMode.Config"/> for the config default.</param>
        /// <param name="damagePerMana">Damage per mana the shield itself takes when hit; 0 = not set.</param>
        /// <param name="staff">Staff for the light/tint copy, or null when called without one.</param>
        /// <param name="heightOffset">Lifts the spawn point above the player.</param>
        /// <returns>The shield's ZDO id, or ZDOID.None when it couldn't be created.</returns>
        internal static ZDOID SpawnBubble(Player player, float size, BubbleMode mode, float damagePerMana,
                                          ItemDrop.ItemData staff, float heightOffset)
        {
            // The guards run in this order: a missing prefab logs a warning, an existing shield
            // returns quietly with no message, and short mana messages the caster.
            if (BubblePrefab.Prefab == null)
            {
                Log.Warning("The bubble prefab isn't registered; nothing to spawn.");
                return ZDOID.None;
            }
            if (Mana.HasShield) return ZDOID.None;
            if (Mana.Current < PluginConfig.MinManaToCast.Value)
            {
                player.Message(MessageHud.MessageType.Center, "$msg_ds_ms_nomana");
                return ZDOID.None;
            }

            Vector3 point = player.transform.position + Vector3.up * heightOffset;
            GameObject bubble = Object.Instantiate(BubblePrefab.Prefab, point, Quaternion.identity);
            ZNetView view = bubble.GetComponent<ZNetView>();
            if (view == null || !view.IsValid())
            {
                Log.Warning("The bubble spawned without a ZDO; removing it.");
                Object.Destroy(bubble);
                return ZDOID.None;
            }

            ZDO zdo = view.GetZDO();
            zdo.Set("ValvoVex.ManaShield.caster", player.GetZDOID());
            zdo.Set("ValvoVex.ManaShield.casteruid", ZDOMan.GetSessionID());
            zdo.Set("ValvoVex.ManaShield.casterpid", player.GetPlayerID());
            // The stored max is at least 1, so a mana pool of 0 or less still gives a positive
            // maximum.
            zdo.Set("ValvoVex.ManaShield.max", Mathf.Max(1f, Mana.Max));
            zdo.Set("ValvoVex.ManaShield.diskspawned", ZNet.instance.GetTime().Ticks);
            zdo.Set("ValvoVex.ManaShield.size", size);
            // Optional keys are written only when they differ from their defaults: a height offset
            // beyond 0.001 m, a mode other than Config, and a damage-per-mana above zero. A bubble
            // spawned with defaults carries none of them.
            if (Mathf.Abs(heightOffset) > 0.001f) zdo.Set("ValvoVex.ManaShield.yoff", heightOffset);
            if (mode != BubbleMode.Config) zdo.Set("ValvoVex.ManaShield.mode", (int)mode);
            if (damagePerMana > 0f) zdo.Set("ValvoVex.ManaShield.dpm", damagePerMana);
            // The shield's fuel starts at the caster's current mana.
            zdo.Set(ZDOVars.s_fuel, Mana.Current);

            // Copy the caster's light state onto the shield; the staff's setup only when a staff is given.
            ZDO source = player.GetComponent<ZNetView>()?.GetZDO();
            // Without a staff (the path the log marks as API), only the caster's existing light
            // state is copied.
            if (staff != null) OpenState.ApplyStaff(player, staff);
            OpenState.Copy(source, zdo);

            Mana.SetShield(zdo.m_uid);
            Log.Debug($"Bubble {zdo.m_uid} up at {player.transform.position}, {size:0.#} m, mana {Mana.Current:0.##}/{Mana.Max:0.##}, " +
                      $"mode {(mode == BubbleMode.Config ? PluginConfig.ShieldMode.Value.ToString() : mode.ToString())}, " +
                      $"damage/mana {ManaShieldBubble.DamagePerManaOf(zdo):0.#}{ (staff == null ? " (API)" : "") }");
            // Returns the new id so callers other than the staff cast can track the shield they
            // created.
            return zdo.m_uid;
        }
    }
}
