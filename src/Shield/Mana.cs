/*
 * Tracks the local player's mana and ties it to the bubble and disk objects that player has open,
 * while each bubble instance runs its own lifecycle from networked object data. Mana.Update runs
 * every frame. It resets state when the local player object changes, rescans gear for the maximum,
 * waits for a saved value to be applied, checks the open bubble and disk, ticks regeneration, and
 * publishes mana, max and the open ids onto the player's ZDO. Each bubble's owner reads those
 * published values from its caster's ZDO every tick. It mirrors mana into the generator's fuel and
 * collapses when the caster stops naming it, runs out of mana or disappears. Blocked hits are
 * charged back to the caster's client through a routed drain RPC, and a hit RPC plays the effect
 * on every client.
 */
using System.Globalization;
using HarmonyLib;
using ManaShield.Core;
using UnityEngine;

namespace ManaShield.Shield
{
    /// <summary>
    /// Static state for the local player only; every field is reset or reloaded when
    /// Player.m_localPlayer becomes a different object.
    /// </summary>
    internal static class Mana
    {
        /// <summary>
        /// Seconds between inventory rescans of the maximum.
        /// </summary>
        private const float MaxRefreshInterval = 0.5f;
        private const float SaveInterval = 1f;
        /// <summary>
        /// Seconds of consecutive absence of a linked bubble or disk ZDO before its id is dropped,
        /// so a ZDO that is only briefly absent locally keeps its link.
        /// </summary>
        private const float MissingShieldGrace = 3f;
        /// <summary>
        /// The player object all other state belongs to; a mismatch with m_localPlayer starts a
        /// fresh session in Update.
        /// </summary>
        private static Player _player;
        private static float _maxTimer;
        private static float _saveTimer;
        /// <summary>
        /// Consecutive seconds the linked ZDO has been missing; zeroed whenever it is found again
        /// or the id is set or cleared.
        /// </summary>
        private static float _shieldMissing;
        private static float _diskMissing;
        /// <summary>
        /// Saved mana waiting to be applied. NaN means nothing readable was saved, so the pool
        /// starts full. While this holds a value, Update does nothing past the load step.
        /// </summary>
        private static float? _pendingLoad;
        private static float _pendingTime;
        /// <summary>
        /// Seconds after which the pending value is applied even though the maximum is still 0.
        /// </summary>
        private const float PendingLoadTimeout = 5f;
        private static readonly ManaPool Pool = new ManaPool();
        /// <summary>
        /// ZDOID.None means nothing is open. These ids are published on the player's ZDO so a
        /// bubble's owner can tell whether it is still the one named.
        /// </summary>
        public static ZDOID ActiveShield { get; private set; } = ZDOID.None;
        public static ZDOID ActiveDisk { get; private set; } = ZDOID.None;

        public static float Current => Pool.Current;

        public static float Max => Pool.Max;

        public static bool HasShield => ActiveShield != ZDOID.None;
        public static bool HasDisk => ActiveDisk != ZDOID.None;

        /// <summary>
        /// With no ZRoutedRpc instance yet, nothing is registered. Every handler except the drain
        /// is wrapped in Log.Guard, so an exception there is handled by Log.Guard rather than
        /// escaping the RPC dispatch.
        /// </summary>
        public static void RegisterRpcs()
        {
            if (ZRoutedRpc.instance == null) return;
            ZRoutedRpc.instance.Register<float>(
                "ValvoVex_ManaShield_Drain", RPC_Drain);
            // Disk and bubble messages carry the target ZDOID, so each receiving client looks up
            // its own instance.
            ZRoutedRpc.instance.Register<ZDOID, Vector3>(
                "ValvoVex_ManaShield_DiskStop2",
                (sender, disk, point) => Log.Guard("DiskStop RPC",
                    () => ManaShieldDisk.RPC_Stop(sender, disk, point)));
            ZRoutedRpc.instance.Register<ZDOID, Vector3, Vector3>(
                "ValvoVex_ManaShield_DiskHit2",
                (sender, disk, point, outward) => Log.Guard("DiskHit RPC",
                    () => ManaShieldDisk.RPC_Hit(sender, disk, point, outward)));
            ZRoutedRpc.instance.Register<ZDOID, Vector3>(
                "ValvoVex_ManaShield_BubbleHit",
                (sender, bubble, point) => Log.Guard("BubbleHit RPC",
                    () => ManaShieldBubble.RPC_Hit(sender, bubble, point)));
            Log.Debug("RPCs registered");
        }

        /// <summary>
        /// Runs on the caster's client, reached through RouteDrain with the caster's peer uid as
        /// target. Calls before a local player is known and non-positive amounts are ignored. Write
        /// publishes the lowered mana at once, so bubble owners see it without waiting for the next
        /// Update.
        /// </summary>
        private static void RPC_Drain(long sender, float amount)
        {
            if (_player == null || amount <= 0f) return;
            float used = Pool.Drain(amount, PluginConfig.RegenDelay.Value);
            Log.Debug($"Drain {amount:0.###} from {sender}: " +
                      $"used {used:0.###}, mana {Pool.Current:0.##}/{Pool.Max:0.##}");
            Write();
        }

        public static void Update(float dt)
        {
            Player player = Player.m_localPlayer;
            // With no local player, all links are dropped; a null _player also turns Write into a
            // no-op.
            if (player == null) { _player = null; ActiveShield = ZDOID.None; ActiveDisk = ZDOID.None; return; }
            // Any different player object starts a fresh session: links and open state are
            // cleared, the maximum is read from gear and the saved value is queued.
            if (player != _player)
            {
                _player = player;
                ActiveShield = ZDOID.None;
                ActiveDisk = ZDOID.None;
                OpenState.ResetLocal();
                // Setting the timer to the interval makes the check below rescan again in this
                // same frame, after RefreshMax already ran once.
                _maxTimer = MaxRefreshInterval;
                RefreshMax();
                Load();
            }

            _maxTimer += dt;
            if (_maxTimer >= MaxRefreshInterval)
            {
                _maxTimer = 0f;
                RefreshMax();
            }

            if (_pendingLoad.HasValue)
            {
                _pendingTime += dt;
                // Valheim restores inventory items a moment after the player
                // object appears; applying the saved value before that would be
                // clamped to 0. Without gear it clamps to 0 anyway: wait for gear.
                if (Pool.Max > 0f || _pendingTime >= PendingLoadTimeout)
                {
                    // Example: saved 40 with Max 0 waits up to 5 s; once gear gives Max 100,
                    // Current becomes 40. A NaN pending value fills the pool to Max.
                    Pool.SetCurrent(float.IsNaN(_pendingLoad.Value) ? Pool.Max : _pendingLoad.Value);
                    _pendingLoad = null;
                    Log.Debug($"Loaded mana {Pool.Current:0.##}/{Pool.Max:0.##}");
                }
                else return;
            }

            // Both checks run before Tick, so a pool at 0 clears its links first, and Tick is told
            // whether anything is still open after them.
            CheckShield(dt);
            CheckDisk(dt);
            OpenState.ResetIfNoShields(_player);
            Pool.Tick(dt, HasShield || HasDisk, PluginConfig.RegenPerSecond.Value, PluginConfig.RegenDelay.Value);
            // Write runs every frame, but it only sets ZDO fields whose values changed.
            Write();

            // Current is copied into m_customData once per second.
            _saveTimer += dt;
            if (_saveTimer >= SaveInterval) { _saveTimer = 0f; Save(); }
        }

        /// <summary>
        /// Collects a (prefab, bonus) pair for each carried item that has a known prefab and a
        /// positive bonus. ManaMath.MaxMana turns the list into the pool maximum.
        /// </summary>
        private static void RefreshMax()
        {
            var readings = new System.Collections.Generic.List<System.Collections.Generic.KeyValuePair<string, float>>();
            foreach (ItemDrop.ItemData item in _player.GetInventory().GetAllItems())
            {
                string prefab = ManaShieldItem.PrefabOf(item);
                float bonus = ManaShieldItem.ManaBonus(item, -1);
                if (prefab != null && bonus > 0f) readings.Add(new System.Collections.Generic.KeyValuePair<string, float>(prefab, bonus));
            }
            Pool.SetMax(ManaMath.MaxMana(readings));
        }

        /// <summary>
        /// A pool at or below 0 collapses the bubble at once and shows a centre message, which
        /// CheckDisk shows instead while a disk is open too. A missing ZDO is only dropped after
        /// MissingShieldGrace seconds of consecutive absence. For example, at 0.5 s frames it
        /// takes six missing frames in a row.
        /// </summary>
        private static void CheckShield(float dt)
        {
            if (!HasShield) return;
            if (Pool.Current <= 0f)
            {
                if (!HasDisk) _player.Message(MessageHud.MessageType.Center, "$msg_ds_ms_collapsed");
                ClearShield();
                return;
            }
            if (ZDOMan.instance.GetZDO(ActiveShield) == null)
            {
                _shieldMissing += dt;
                if (_shieldMissing >= MissingShieldGrace)
                {
                    Log.Debug($"Bubble {ActiveShield} is gone");
                    ClearShield();
                }
            }
            else _shieldMissing = 0f;
        }

        /// <summary>
        /// Same rules as CheckShield, applied to the disk id and its own missing counter.
        /// </summary>
        private static void CheckDisk(float dt)
        {
            if (!HasDisk) return;
            if (Pool.Current <= 0f)
            {
                if (!HasShield) _player.Message(MessageHud.MessageType.Center, "$msg_ds_ms_collapsed");
                ClearDisk();
                return;
            }
            if (ZDOMan.instance.GetZDO(ActiveDisk) == null)
            {
                _diskMissing += dt;
                if (_diskMissing >= MissingShieldGrace)
                {
                    Log.Debug($"Disk {ActiveDisk} is gone");
                    ClearDisk();
                }
            }
            else _diskMissing = 0f;
        }

        /// <summary>
        /// Links a newly opened object and zeroes the missing counter, so an earlier absence does
        /// not carry over. Publishes the id immediately.
        /// </summary>
        public static void SetDisk(ZDOID id)
        {
            ActiveDisk = id;
            _diskMissing = 0f;
            Write();
        }

        public static void ClearDisk()
        {
            ActiveDisk = ZDOID.None;
            _diskMissing = 0f;
            Pool.HoldRegen(PluginConfig.RegenDelay.Value);
            Write();
        }

        public static void SetShield(ZDOID id)
        {
            ActiveShield = id;
            _shieldMissing = 0f;
            Write();
        }

        /// <summary>
        /// HoldRegen with the regen delay postpones regeneration after closing. Publishing None is
        /// what tells the bubble's owner it is no longer named, and the owner then collapses it.
        /// </summary>
        public static void ClearShield()
        {
            ActiveShield = ZDOID.None;
            _shieldMissing = 0f;
            Pool.HoldRegen(PluginConfig.RegenDelay.Value);
            Write();
        }

        /// <summary>
        /// Only the owner of the player's ZDO writes. Each field is compared with what is stored
        /// and set only when it differs, so unchanged values are not written again every frame.
        /// </summary>
        private static void Write()
        {
            ZNetView view = _player != null ? _player.GetComponent<ZNetView>() : null;
            if (view == null || !view.IsValid() || !view.IsOwner()) return;
            ZDO zdo = view.GetZDO();
            if (!Mathf.Approximately(zdo.GetFloat("ValvoVex.ManaShield.mana", -1f), Pool.Current))
                zdo.Set("ValvoVex.ManaShield.mana", Pool.Current);
            if (!Mathf.Approximately(zdo.GetFloat("ValvoVex.ManaShield.maxmana", -1f), Pool.Max))
                zdo.Set("ValvoVex.ManaShield.maxmana", Pool.Max);
            if (zdo.GetZDOID("ValvoVex.ManaShield.shield") != ActiveShield)
                zdo.Set("ValvoVex.ManaShield.shield", ActiveShield);
            if (zdo.GetZDOID("ValvoVex.ManaShield.disk") != ActiveDisk)
                zdo.Set("ValvoVex.ManaShield.disk", ActiveDisk);
        }

        /// <summary>
        /// Parses with the invariant culture to match Save, so the decimal separator does not
        /// depend on locale. A missing or unparsable entry becomes NaN. Also restarts the load
        /// timeout.
        /// </summary>
        private static void Load()
        {
            bool readable = _player.m_customData.TryGetValue("ValvoVex.ManaShield.mana", out string text);
            if (readable && float.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out float value))
                _pendingLoad = value;
            else
                _pendingLoad = float.NaN;
            _pendingTime = 0f;
        }

        /// <summary>
        /// Stored with three decimals in the invariant culture; for example, 12.3456 is saved as
        /// "12.346".
        /// </summary>
        private static void Save()
        {
            _player.m_customData["ValvoVex.ManaShield.mana"] =
                Pool.Current.ToString("0.###", CultureInfo.InvariantCulture);
        }
    }

    // ---------------------------------------------------------------- bubble

    public class ManaShieldBubble : MonoBehaviour
    {
        /// <summary>
        /// Tick receives frame time in batches of at least 0.2 s.
        /// </summary>
        private const float TickInterval = 0.2f;
        /// <summary>
        /// Seconds the caster's ZDO may be missing before the owner collapses the bubble.
        /// </summary>
        private const float MissingCasterGrace = 10f;
        /// <summary>
        /// Upper bound on a collapse; the object is destroyed sooner once the generator radius
        /// falls to 0.05 or below.
        /// </summary>
        private const float CollapseTimeout = 6f;

        /// <summary>
        /// Harmony refs to private ShieldGenerator fields. The first three are read in Follow;
        /// m_lastHitTime is also written in RPC_Hit.
        /// </summary>
        private static readonly AccessTools.FieldRef<ShieldGenerator, float> RadiusRef =
            AccessTools.FieldRefAccess<ShieldGenerator, float>("m_radius");
        private static readonly AccessTools.FieldRef<ShieldGenerator, float> LastFuelRef =
            AccessTools.FieldRefAccess<ShieldGenerator, float>("m_lastFuel");
        private static readonly AccessTools.FieldRef<ShieldGenerator, float> LastHitTimeRef =
            AccessTools.FieldRefAccess<ShieldGenerator, float>("m_lastHitTime");
        /// <summary>The static dome image effect shared by all shield generators.</summary>
        private static readonly AccessTools.FieldRef<ShieldDomeImageEffect>
            DomeEffectRef = AccessTools.StaticFieldRefAccess<ShieldDomeImageEffect>(
                AccessTools.Field(typeof(ShieldGenerator), "m_shieldDomeEffect"));

        /// <summary>
        /// Every live bubble on this client: added in Start, removed in OnDestroy.
        /// </summary>
        internal static readonly System.Collections.Generic.List<ManaShieldBubble> Instances
            = new System.Collections.Generic.List<ManaShieldBubble>();

        private ZNetView _nview;
        private ShieldGenerator _gen;
        private float _tick;
        private float _missing;
        /// <summary>
        /// Once set, Tick only holds fuel at 0 and waits to destroy the object; the flag is never
        /// cleared.
        /// </summary>
        private bool _collapsing;
        private float _collapseTime;
        /// <summary>
        /// Cached caster transform, looked up again by Follow while it is null.
        /// </summary>
        private Transform _caster;

        // The extra "open" look: a coloured rim around the sphere and a thin
        // coloured shell over it, driven by OpenState's fade. They are this
        // bubble's own child objects, so the vanilla renderers are never retinted.
        private const float OpenShellLevel = 0.06f;
        /// <summary>
        /// The rim gets the full open colour, while the shell gets 6% of it.
        /// </summary>
        private const float OpenRimLevel = 1f;
        /// <summary>
        /// Makes the overlay description log once per process.
        /// </summary>
        private static bool _openVisualLogged;

        private Renderer _openRim;
        private Renderer _openShell;
        private MaterialPropertyBlock _openBlock;

        /// <summary>
        /// Apply sets the generator's radius and fuel cost from the ZDO before Appear plays the
        /// start effect.
        /// </summary>
        private void Start()
        {
            _nview = GetComponent<ZNetView>();
            _gen = GetComponent<ShieldGenerator>();
            Apply();
            Log.Guard("ManaShieldBubble.Appear", Appear);
            Instances.Add(this);
        }

        private void OnDestroy() => Instances.Remove(this);

        // Blocking while the generator's fuel, which mirrors the caster's mana, is above zero.
        internal bool Blocking =>
            _nview != null && _nview.IsValid() && _gen != null &&
            _gen.m_shieldDome != null && _nview.GetZDO().GetFloat(ZDOVars.s_fuel, 0f) > 0f;

        /// <summary>
        /// Valid only while m_shieldDome is set; UpdateOpenVisual reaches it after Blocking has
        /// confirmed that.
        /// </summary>
        internal Vector3 Center => _gen.m_shieldDome.transform.position;

        /// <summary>
        /// Half the stored size, or half the config diameter for level 1 when there is no valid
        /// ZDO.
        /// </summary>
        internal float BlockRadius => Radius(_nview != null && _nview.IsValid() ? _nview.GetZDO() : null);

        /// <summary>Charges the caster the mana for the blocked damage and
        /// broadcasts the hit effect to every client.</summary>
        internal void Absorb(float damage, Vector3 point)
        {
            if (_nview == null || !_nview.IsValid()) return;
            float fuel = ManaMath.FuelPerDamage(DamagePerManaOf(_nview.GetZDO())) * damage;
            if (fuel > 0f) RouteDrain(_nview.GetZDO().GetFloat(ZDOVars.s_fuel, 0f) - fuel);
            ZRoutedRpc.instance?.InvokeRoutedRPC(
                0L, "ValvoVex_ManaShield_BubbleHit", _nview.GetZDO().m_uid, point);
        }

        /// <summary>Plays the hit effect on this client's instance of the bubble.</summary>
        public static void RPC_Hit(long sender, ZDOID bubble, Vector3 point)
        {
            // A client without this bubble's instance or generator shows nothing.
            GameObject instance = ZNetScene.instance != null
                ? ZNetScene.instance.FindInstance(bubble) : null;
            var mine = instance != null ? instance.GetComponent<ManaShieldBubble>() : null;
            if (mine == null || mine._gen == null) return;
            Vector3 center = mine._gen.m_shieldDome != null ? mine._gen.m_shieldDome.transform.position : mine.transform.position;
            Vector3 up = point - center;
            // The effect faces outward from the dome centre. A hit at the centre uses identity,
            // because LookRotation of a zero vector would be meaningless.
            mine._gen.m_shieldHitEffects?.Create(point, up.sqrMagnitude > 1e-6f ? Quaternion.LookRotation(up) : Quaternion.identity,
                null, 1f, -1, default(ZDOID));
            // Records the hit time in the field that Follow passes on to the dome image effect.
            LastHitTimeRef.Invoke(mine._gen) = Time.time;
        }

        private void Appear()
        {
            // With no recorded spawn time, the start effect always plays.
            ZDO zdo = _nview != null && _nview.IsValid() ? _nview.GetZDO() : null;
            // Only within a couple of seconds of spawning.
            long sp = zdo != null ? zdo.GetLong("ValvoVex.ManaShield.diskspawned", 0L) : 0L;
            double age = sp > 0L && ZNet.instance != null ? (ZNet.instance.GetTime() - new System.DateTime(sp)).TotalSeconds : 0;
            // An instance created more than 2 s after the recorded spawn, such as one a client
            // loads later, plays no start effect.
            if (sp > 0L && age > 2.0) return;
            Vector3 center = _gen != null && _gen.m_shieldDome != null ? _gen.m_shieldDome.transform.position : transform.position;
            ShieldEffects.PlayCentered(BubblePrefab.StartEffects, center, Quaternion.identity, Radius(zdo));
        }

        private void Update()
        {
            _tick += Time.deltaTime;
            if (_tick < TickInterval) return;
            // Tick gets the whole accumulated time; at 60 fps, about 12 frames add up to a dt of
            // about 0.2.
            float dt = _tick;
            _tick = 0f;
            Log.Guard("ManaShieldBubble.Tick", () => Tick(dt));
        }

        private void LateUpdate()
        {
            // Runs after Update, so a mobile bubble takes the caster's position from this frame.
            if (IsMobile(Zdo)) Log.Guard("ManaShieldBubble.Follow", Follow);
            Log.Guard("ManaShieldBubble.OpenVisual", UpdateOpenVisual);
        }

        /// <summary>The zone's ZDO, while this instance is its live host.</summary>
        internal ZDO Zdo => _nview != null && _nview.IsValid() ? _nview.GetZDO() : null;

        /// <summary>Shows the open shell and rim over the blocking zone, tinted
        /// with OpenState's colour and faded with its fade.</summary>
        private void UpdateOpenVisual()
        {
            ZDO zdo = Zdo;
            // A fade of 0.001 or less, a missing ZDO or a bubble that is not blocking hides both
            // overlays.
            float fade = zdo != null && Blocking ? OpenState.Fade(zdo) : 0f;
            if (fade <= 0.001f) { SetOpenVisible(false, false); return; }
            // Returns false while the overlay assets are missing, so creation is retried next
            // frame.
            if (!EnsureOpenVisual()) return;

            Vector3 center = Center;
            float R = BlockRadius;
            // RGB is multiplied by fade and alpha is set to fade. For example, fade 0.5 halves the
            // colour and gives alpha 0.5.
            Color color = OpenState.ColorOf(zdo) * fade;
            color.a = fade;

            // Shell and rim are unit meshes; their size is set in world units.
            Transform shell = _openShell.transform;
            shell.position = center;
            shell.rotation = Quaternion.identity;
            // The unit shell is scaled to the sphere's diameter, 2R.
            SetWorldScale(shell, Vector3.one * (2f * R));
            TintOverlay(_openShell, color * OpenShellLevel);

            Camera cam = Utils.GetMainCamera();
            Vector3 toCam = cam != null ? cam.transform.position - center : Vector3.zero;
            float d = toCam.magnitude;
            // For radius R seen from distance d, the silhouette is a circle of radius
            // R·sqrt(1−R²/d²), centred R²/d from the centre toward the camera. For example, R 3
            // and d 5 give a 2.4 radius at 1.8 m. The rim is hidden once the camera is within 2%
            // of R from the centre, where the circle degenerates.
            bool rimVisible = cam != null && d > R * 1.02f;
            if (rimVisible)
            {
                Vector3 n = toCam / d;
                float circleRadius = R * Mathf.Sqrt(1f - (R * R) / (d * d));
                Transform rim = _openRim.transform;
                rim.position = center + n * (R * R / d);
                rim.rotation = Quaternion.LookRotation(n);
                SetWorldScale(rim, new Vector3(2f * circleRadius, 2f * circleRadius, 1f));
                TintOverlay(_openRim, color * OpenRimLevel);
            }
            SetOpenVisible(true, rimVisible);
        }

        private bool EnsureOpenVisual()
        {
            // Creates both overlays on first need and reuses them afterwards.
            if (_openRim != null && _openShell != null) return true;
            if (DiskPrefab.OpenRing == null || DiskPrefab.OpenShellMesh == null
                || DiskPrefab.OpenRimMaterial == null || DiskPrefab.OpenShellMaterial == null) return false;
            _openRim = MakeOverlay("ds_ms_openrim", DiskPrefab.OpenRing, DiskPrefab.OpenRimMaterial);
            _openShell = MakeOverlay("ds_ms_openshell", DiskPrefab.OpenShellMesh, DiskPrefab.OpenShellMaterial);
            if (!_openVisualLogged)
            {
                _openVisualLogged = true;
                Log.Info("Bubble open overlay: rim '" + DiskPrefab.OpenRimMaterial.name + "' and shell '" +
                         DiskPrefab.OpenShellMaterial.name + "' on shader '" +
                         DiskPrefab.OpenRimMaterial.shader.name + "', " +
                         $"rim x{OpenRimLevel}, shell x{OpenShellLevel} of the open colour");
            }
            return true;
        }

        /// <summary>A shadowless overlay mesh parented to the bubble, hidden at
        /// first. Its own renderer, so the vanilla renderers are never retinted.</summary>
        private Renderer MakeOverlay(string name, Mesh mesh, Material material)
        {
            var go = new GameObject(name);
            // Parented to the bubble, so the overlays move with it and are destroyed with it.
            go.transform.SetParent(transform, true);
            go.AddComponent<MeshFilter>().sharedMesh = mesh;
            var r = go.AddComponent<MeshRenderer>();
            r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            r.receiveShadows = false;
            r.sharedMaterial = material;
            r.enabled = false;
            return r;
        }

        /// <summary>Scales a child transform so its world size is as asked, no
        /// matter what the parent's scale is.</summary>
        private static void SetWorldScale(Transform t, Vector3 world)
        {
            // Divides by the parent's world scale; for example, parent scale 2 and world size 6
            // give local scale 3. The absolute value and the 1e-4 floor keep the result positive
            // and finite.
            Vector3 p = t.parent != null ? t.parent.lossyScale : Vector3.one;
            t.localScale = new Vector3(world.x / Mathf.Max(1e-4f, Mathf.Abs(p.x)),
                world.y / Mathf.Max(1e-4f, Mathf.Abs(p.y)), world.z / Mathf.Max(1e-4f, Mathf.Abs(p.z)));
        }

        private void SetOpenVisible(bool shell, bool rim)
        {
            // Touches enabled only when it changes.
            if (_openShell != null && _openShell.enabled != shell) _openShell.enabled = shell;
            if (_openRim != null && _openRim.enabled != rim) _openRim.enabled = rim;
        }

        /// <summary>The zone tint, on the renderer only, through a property block
        /// keyed to whatever colour property the shader has.</summary>
        private void TintOverlay(Renderer r, Color color)
        {
            // One property block is reused. It is filled from the renderer first, so other
            // per-renderer values survive, and every colour property the material has is set.
            if (_openBlock == null) _openBlock = new MaterialPropertyBlock();
            r.GetPropertyBlock(_openBlock);
            Material mat = r.sharedMaterial;
            foreach (string prop in new[] { "_Color", "_TintColor", "_BaseColor" })
            {
                if (mat != null && mat.HasProperty(prop)) _openBlock.SetColor(prop, color);
            }
            r.SetPropertyBlock(_openBlock);
        }

        /// <summary>
        /// Moves the bubble root to the caster's position plus the stored vertical offset. A move
        /// under 1 cm (squared distance 1e-4) is skipped. Only the owner writes the ZDO position;
        /// other clients move their instance locally. The shared dome image effect is then
        /// refreshed with this generator's radius, fuel and hit time.
        /// </summary>
        private void Follow()
        {
            if (_nview == null || !_nview.IsValid() || _gen == null || _gen.m_shieldDome == null) return;
            if (_caster == null)
            {
                GameObject inst = ZNetScene.instance.FindInstance(_nview.GetZDO().GetZDOID("ValvoVex.ManaShield.caster"));
                _caster = inst != null ? inst.transform : null;
                if (_caster == null) return;
            }
            Vector3 target = _caster.position + Vector3.up * _nview.GetZDO().GetFloat("ValvoVex.ManaShield.yoff", 0f);
            if ((transform.position - target).sqrMagnitude < 1e-4f) return;
            transform.position = target;
            if (_nview.IsOwner()) _nview.GetZDO().SetPosition(target);
            ShieldDomeImageEffect fx = DomeEffectRef.Invoke();
            if (fx != null) fx.SetShieldData(_gen, _gen.m_shieldDome.transform.position,
                RadiusRef.Invoke(_gen), LastFuelRef.Invoke(_gen), LastHitTimeRef.Invoke(_gen));
        }

        private void Apply()
        {
            if (_gen == null) return;
            ZDO zdo = _nview != null && _nview.IsValid() ? _nview.GetZDO() : null;
            float radius = Radius(zdo);
            // Equal min and max fix the dome at one radius.
            _gen.m_minShieldRadius = radius;
            _gen.m_maxShieldRadius = radius;
            _gen.m_fuelPerDamage = ManaMath.FuelPerDamage(DamagePerManaOf(zdo));
            // Max fuel is at least 1, rounded up from the stored max; for example, 12.2 becomes
            // 13.
            if (zdo != null) _gen.m_maxFuel = Mathf.Max(1, Mathf.CeilToInt(zdo.GetFloat("ValvoVex.ManaShield.max", 1f)));
        }

        internal static bool IsMobile(ZDO zdo)
        {
            var mode = (BubbleMode)(zdo != null ? zdo.GetInt("ValvoVex.ManaShield.mode", 0) : 0);
            // A per-bubble mode wins; Config defers to the configured ShieldMode.
            return mode == BubbleMode.Mobile || (mode == BubbleMode.Config && PluginConfig.ShieldMode.Value == ShieldMode.Mobile);
        }

        internal static float DamagePerManaOf(ZDO zdo)
        {
            float v = zdo != null ? zdo.GetFloat("ValvoVex.ManaShield.dpm", 0f) : 0f;
            // A positive stored value overrides the config; 0 or missing falls back to
            // DamagePerMana.
            return v > 0f ? v : PluginConfig.DamagePerMana.Value;
        }

        private static float Radius(ZDO zdo)
            => 0.5f * (zdo != null ? zdo.GetFloat("ValvoVex.ManaShield.size", PluginConfig.BubbleDiameterFor(1)) : PluginConfig.BubbleDiameterFor(1));

        private void Tick(float dt)
        {
            if (_nview == null || !_nview.IsValid()) return;
            // Apply runs on every client so non-owners track radius and cost changes. Everything
            // after it runs on the owner only.
            Apply();
            if (!_nview.IsOwner()) return;

            ZDO zdo = _nview.GetZDO();
            if (_collapsing)
            {
                // Holding fuel at 0 keeps the dome shrinking until the radius test or the timeout
                // destroys it.
                zdo.Set(ZDOVars.s_fuel, 0f);
                _collapseTime += dt;
                if (RadiusRef.Invoke(_gen) <= 0.05f || _collapseTime >= CollapseTimeout)
                {
                    Log.Debug($"Bubble {zdo.m_uid} gone after {_collapseTime:0.0}s");
                    ZNetScene.instance.Destroy(gameObject);
                }
                return;
            }

            ZDO caster = ZDOMan.instance.GetZDO(zdo.GetZDOID("ValvoVex.ManaShield.caster"));
            if (caster == null)
            {
                // A caster back under a new character ZDO collapses the bubble at once instead of
                // waiting out the grace period.
                if (CasterBackWithNewZdo(zdo)) { Collapse("stale: the caster is back with a new character ZDO"); return; }
                _missing += dt;
                if (_missing >= MissingCasterGrace) Collapse("caster gone");
                return;
            }

            _missing = 0f;
            // Mirror the caster's open state onto the zone every tick.
            OpenState.Copy(caster, zdo);
            // Collapses once the caster names a different bubble or None.
            if (caster.GetZDOID("ValvoVex.ManaShield.shield") != zdo.m_uid)
            {
                Collapse("turned off or replaced");
                return;
            }
            float mana = caster.GetFloat("ValvoVex.ManaShield.mana", 0f);
            float max = caster.GetFloat("ValvoVex.ManaShield.maxmana", 0f);
            // Stores at least 1, which Apply turns into the generator's max fuel.
            zdo.Set("ValvoVex.ManaShield.max", Mathf.Max(1f, max));
            if (mana <= 0f)
            {
                Collapse("out of mana");
                return;
            }
            // Fuel mirrors the caster's mana, written only when it differs.
            if (!Mathf.Approximately(zdo.GetFloat(ZDOVars.s_fuel, 0f), mana))
                zdo.Set(ZDOVars.s_fuel, mana);
        }

        /// <summary>True when the caster's player is present again but under a
        /// different character ZDO than the one this zone recorded.</summary>
        private static bool CasterBackWithNewZdo(ZDO zdo)
        {
            // A zero player id means none was recorded, so the check never matches.
            long pid = zdo.GetLong("ValvoVex.ManaShield.casterpid", 0L);
            if (pid == 0L) return false;
            foreach (Player p in Player.GetAllPlayers())
            {
                if (p != null && p.GetPlayerID() == pid && p.GetZDOID() != zdo.GetZDOID("ValvoVex.ManaShield.caster"))
                    return true;
            }
            return false;
        }

        /// <summary>Sends the mana spent down to the given fuel level to the
        /// caster, and lowers the zone's fuel when this client owns it.</summary>
        public void RouteDrain(float fuel)
        {
            if (_nview == null || !_nview.IsValid()) return;
            ZDO zdo = _nview.GetZDO();
            float left = zdo.GetFloat(ZDOVars.s_fuel, 0f) - fuel;
            if (left <= 0f) return;
            long casterUid = zdo.GetLong("ValvoVex.ManaShield.casteruid", 0L);
            if (casterUid != 0L && ZRoutedRpc.instance != null)
                ZRoutedRpc.instance.InvokeRoutedRPC(casterUid, "ValvoVex_ManaShield_Drain", left);
            if (_nview.IsOwner()) zdo.Set(ZDOVars.s_fuel, Mathf.Max(0f, fuel));
            Log.Debug($"Bubble {zdo.m_uid} hit: {left:0.###} mana from caster {casterUid}");
        }

        private void Collapse(string why)
        {
            // Zero fuel ends Blocking at once, and Tick then runs only the collapse branch.
            _collapsing = true;
            _collapseTime = 0f;
            _nview.GetZDO().Set(ZDOVars.s_fuel, 0f);
            Log.Debug($"Bubble {_nview.GetZDO().m_uid} collapsing: {why}");
        }
    }
}
