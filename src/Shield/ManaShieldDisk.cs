/*
 * Runs one networked shield disk: it grows in when spawned, blocks projectiles crossing its plane,
 * charges the caster's mana for what it stops, and shrinks away once retired. Update drives the
 * grow and close animation and the per-frame colour every frame, and runs Tick about every 0.2 s.
 * Tick refreshes layers and colour on every client, but only the ZDO owner checks the caster and
 * retires the disk. Projectile checks reach disks through the static Instances list, and the stop
 * and hit RPCs reach every client so each copy plays the effects and closes or flashes.
 */
using System.Collections.Generic;
using ManaShield.Core;
using Jotunn.Managers;
using UnityEngine;
using AccessTools = HarmonyLib.AccessTools;

namespace ManaShield.Shield {
  // One disk instance: a flat shield that grows in when cast, blocks projectiles crossing it, charges the caster's mana
  // for what it stops and shrinks away again when it is closed.
  public class ManaShieldDisk : MonoBehaviour {
    /// <summary>
    /// Every live disk on this client: added in Awake, removed in OnDestroy, and walked by
    /// CheckProjectile.
    /// </summary>
    internal static readonly List<ManaShieldDisk> Instances = new List<ManaShieldDisk>();
    /// <summary>
    /// Update adds up frame time and runs Tick once the total reaches this, passing the real
    /// elapsed time as dt.
    /// </summary>
    const float TickInterval = 0.2f;
    /// <summary>
    /// Seconds of summed Tick dt with no caster ZDO before the owner retires the disk, about 50
    /// ticks.
    /// </summary>
    const float MissingCasterGrace = 10f;

    ZNetView _nview;
    Renderer _glow;
    Renderer _noise;
    Renderer _fill;
    /// <summary>
    /// Starts outside the 0..1 fuel range, so the first ReadColor always evaluates the gradient.
    /// </summary>
    float _shownFraction = -1f;
    Color _rim = DiskPrefab.EdgeCyan;
    MaterialPropertyBlock _block;
    /// <summary>
    /// Starts at an impossible size, so the first ApplySize always writes the renderer scales.
    /// </summary>
    float _appliedDiameter = -1f;
    float _tick;
    float _missing;
    /// <summary>
    /// Set only when the owner requests destruction. It stops a second Destroy call and makes
    /// Active false.
    /// </summary>
    bool _destroyed;

    // A disk spawned longer ago than this (loaded or arriving late) shows at full size without the appear effect.
    const double FreshSeconds = 2d;

    /// <summary>
    /// Harmony field references that read the game's private projectile and dome fields without
    /// reflection on every call.
    /// </summary>
    static readonly AccessTools.FieldRef<Projectile, Vector3> VelRef = AccessTools.FieldRefAccess<Projectile, Vector3>("m_vel");
    static readonly AccessTools.FieldRef<Projectile, bool> DidHitRef = AccessTools.FieldRefAccess<Projectile, bool>("m_didHit");
    static readonly AccessTools.FieldRef<Gradient> DomeGradientRef = AccessTools.StaticFieldRefAccess<Gradient>(AccessTools.Field(typeof(ShieldDomeImageEffect), "s_staticGradient"));

    /// <summary>
    /// Child renderers are found by name, and any of them may be missing, which every later use
    /// checks. The first ApplySize uses StartScale, so the disk begins small.
    /// </summary>
    void Awake() {
      _nview = GetComponent<ZNetView>();
      _glow = transform.Find("glow")?.GetComponent<Renderer>();
      _noise = transform.Find("glownoise")?.GetComponent<Renderer>();
      _fill = transform.Find("visual")?.GetComponent<Renderer>();
      ApplySize();
      ApplyLayers();
      Log.Guard("ManaShieldDisk.LogRenderers", LogRenderers);
      Instances.Add(this);
    }

    void Start() {
      ApplySize();
      Log.Guard("ManaShieldDisk.Appear", Appear);
    }

    void OnDestroy() {
      Instances.Remove(this);
    }

    /// <summary>
    /// Reads the synced diameter from the disk's ZDO, falling back to the configured size for level
    /// 1 when there is no valid view.
    /// </summary>
    float Diameter {
      get {
        float fallback = PluginConfig.DiskDiameterFor(1);
        return _nview != null && _nview.IsValid() ? _nview.GetZDO().GetFloat("ValvoVex.ManaShield.size", fallback) : fallback;
      }
    }

    // Grows from a small fraction of the full size to the whole disk; blocking uses the grown radius.
    const float StartScale = 0.05f;
    float _grow = StartScale;
    float _age;
    bool _closing;
    float _closeAge;

    /// <summary>
    /// Follows the grow animation: with diameter 4 and _grow 0.5 the blocking radius is 1.
    /// </summary>
    float Radius => Diameter * 0.5f * _grow;

    bool Active => !_destroyed && !_closing;

    internal bool Blocking => Active && _nview != null && _nview.IsValid();

    internal ZDO Zdo => _nview != null && _nview.IsValid() ? _nview.GetZDO() : null;

    internal float BlockRadius => Radius;

    void ApplySize() {
      float diameter = Diameter * _grow;
      // Skips the transform writes once the size stops changing, which is every frame after the
      // disk has fully grown.
      if (Mathf.Approximately(diameter, _appliedDiameter)) {
        return;
      }

      // Only the two in-plane axes scale; depth stays 1 for the flat disk.
      Vector3 size = new Vector3(diameter, diameter, 1f);
      foreach (Renderer r in new[] { _glow, _noise, _fill }) {
        if (r != null) {
          r.transform.localScale = size;
        }
      }

      _appliedDiameter = diameter;
    }

    void Update() {
      float duration = PluginConfig.DiskExpandSeconds.Value;
      // Closing eases in with a cubic: duration 0.5 and _closeAge 0.25 give t 0.5, so _grow = 1 −
      // 0.125 = 0.875. A duration of 0 or less closes at once.
      if (_closing) {
        _closeAge += Time.deltaTime;
        float t = duration > 0f ? Mathf.Clamp01(_closeAge / duration) : 1f;
        _grow = Mathf.Lerp(1f, 0f, t * t * t);
        ApplySize();
        // Only the owner destroys the object; other clients just shrink their copy to zero.
        if (t >= 1f && _nview != null && _nview.IsValid() && _nview.IsOwner() && !_destroyed) {
          _destroyed = true;
          ZNetScene.instance.Destroy(gameObject);
        }
      } else if (_grow < 1f) {
        _age += Time.deltaTime;
        float t = duration > 0f ? Mathf.Clamp01(_age / duration) : 1f;
        // Growing eases out with a cubic: t 0.5 gives 0.875, and Lerp(0.05, 1, 0.875) is about
        // 0.881.
        _grow = Mathf.Lerp(StartScale, 1f, 1f - (1f - t) * (1f - t) * (1f - t));
        ApplySize();
      }

      Log.Guard("ManaShieldDisk.Animate", Animate);

      _tick += Time.deltaTime;
      if (_tick < TickInterval) {
        return;
      }

      // The accumulated time is handed on, not TickInterval, so the caster grace counts real
      // seconds even when frames run long.
      float dt = _tick;
      _tick = 0f;
      Log.Guard("ManaShieldDisk.Tick", () => Tick(dt));
    }

    void Tick(float dt) {
      ApplyLayers();
      ReadColor();

      // Everything past here is owner-only authority; non-owners only refresh visuals.
      if (_destroyed || _closing || _nview == null || !_nview.IsValid() || !_nview.IsOwner()) {
        return;
      }

      ZDO zdo = _nview.GetZDO();
      ZDO caster = ZDOMan.instance.GetZDO(zdo.GetZDOID("ValvoVex.ManaShield.caster"));
      if (caster == null) {
        _missing += dt;
        // Retires early when a player with the stored player id is present under a different ZDO
        // id than the recorded caster.
        if (_missing >= MissingCasterGrace || CasterBackWithNewZdo(zdo)) {
          Retire("caster gone");
        }
        return;
      }

      _missing = 0f;

      // OpenState is handed the caster and the disk ZDO here, and Animate later reads
      // OpenState.Fade and ColorOf from the disk's ZDO on every client.
      OpenState.Copy(caster, zdo);

      float max = caster.GetFloat("ValvoVex.ManaShield.maxmana", 0f);
      // Fuel is the caster's mana fraction: 30 of 120 gives 0.25. A max of 0 gives 0.
      float fuel = max > 0f ? Mathf.Clamp01(caster.GetFloat("ValvoVex.ManaShield.mana", 0f) / max) : 0f;
      // Only written when it moves noticeably, so the ZDO is not resent every tick.
      if (Mathf.Abs(zdo.GetFloat("ValvoVex.ManaShield.diskfuel", -1f) - fuel) > 0.001f) {
        zdo.Set("ValvoVex.ManaShield.diskfuel", fuel);
      }

      // The caster's own record names its current disk; any other id means this disk was
      // superseded.
      if (caster.GetZDOID("ValvoVex.ManaShield.disk") != zdo.m_uid) {
        Retire("replaced");
        return;
      }

      if (caster.GetFloat("ValvoVex.ManaShield.mana", 0f) <= 0f) {
        Retire("out of mana");
      }
    }

    /// <summary>
    /// The spawn time is stored as DateTime ticks and compared with network time. A disk already 5
    /// s old snaps to full size with no effect, while a missing timestamp counts as fresh.
    /// </summary>
    void Appear() {
      ZDO zdo = _nview != null && _nview.IsValid() ? _nview.GetZDO() : null;
      long spawned = zdo != null ? zdo.GetLong("ValvoVex.ManaShield.diskspawned", 0L) : 0L;
      double age = spawned > 0L && ZNet.instance != null ? (ZNet.instance.GetTime() - new System.DateTime(spawned)).TotalSeconds : 0d;

      if (spawned > 0L && age > FreshSeconds) {
        _grow = 1f;
        ApplySize();
        return;
      }

      ShieldEffects.PlayCentered(DiskPrefab.StartEffects, transform.position, transform.rotation, Diameter * 0.5f);
    }

    // Layers read the config every tick rather than caching them at Awake, so toggling a layer takes effect on the next tick.
    void ApplyLayers() {
      SetVisible(_glow, PluginConfig.DiskShowRim.Value);
      // The noise plate shows only when the rim is enabled and the dome's noise texture has been
      // found.
      SetVisible(_noise, PluginConfig.DiskShowRim.Value && NoiseTexture() != null);
      SetVisible(_fill, PluginConfig.DiskShowFill.Value);
    }

    // The rim colour follows the caster's remaining mana along the dome's gradient.
    void ReadColor() {
      if (_nview == null || !_nview.IsValid()) {
        return;
      }
      float fraction = _nview.GetZDO().GetFloat("ValvoVex.ManaShield.diskfuel", 1f);
      var gradient = DomeGradientRef();
      // With no gradient the previous rim colour stays. Changes under 0.005 are ignored to avoid
      // evaluating the gradient every tick.
      if (gradient == null || Mathf.Abs(fraction - _shownFraction) < 0.005f) {
        return;
      }
      _shownFraction = fraction;

      _rim = gradient.Evaluate(fraction);
      // Alpha is forced opaque because the gradient's own alpha is not used for the rim.
      _rim.a = 1f;
    }

    // A hit flare that ramps back to the base colour.
    const float FlashSeconds = 0.35f;
    const float FlashBoost = 1.5f;
    float _flash;

    // Noise plate, borrowed from the game's dome effect and scrolled over time.
    const float NoiseScrollAround = 0.05f;
    const float NoiseScrollAcross = 0.35f;
    const float NoiseTilesAround = 6f;
    static Texture2D _noiseTexture;
    static bool _noiseLooked;

    void Animate() {
      if (_flash > 0f) {
        _flash = Mathf.Max(0f, _flash - Time.deltaTime);
      }
      // The flash boost decays linearly: it is 2.5 right after a hit, 1.75 at half of FlashSeconds
      // and 1 once the flash has run out.
      float boost = 1f + FlashBoost * (_flash / FlashSeconds);

      Color color = _rim;

      ZDO state = Zdo;
      float fade = OpenState.Fade(state);
      // A positive OpenState fade blends the mana rim toward the open-state colour, with fade 1
      // giving the open-state colour entirely.
      if (fade > 0f) {
        color = Color.Lerp(_rim, OpenState.ColorOf(state), fade);
        color.a = 1f;
      }

      SetColor(_glow, color * boost, null);
      // The fill gets 5% of the rim colour and the noise plate 70%, each scaled by the same flash
      // boost.
      SetColor(_fill, color * (DiskPrefab.FillLevel * boost), null);

      Texture2D noise = NoiseTexture();
      if (_noise != null && noise != null) {
        float time = Time.time;
        // Tiles the noise 6 times around and once across, and scrolls the offset by time on both
        // axes.
        Vector4 noiseTransform = new(NoiseTilesAround, 1f, time * NoiseScrollAround, time * NoiseScrollAcross);
        SetColor(_noise, color * (DiskPrefab.NoiseLevel * boost), b => {
          b.SetTexture("_MainTex", noise);
          b.SetVector("_MainTex_ST", noiseTransform);
        });
      }
    }

    // A missing material property is a silent no-op, so the same call colours every layer. The optional extra action lets
    // the noise plate carry its texture and scroll in the same property block.
    void SetColor(Renderer r, Color color, System.Action<MaterialPropertyBlock> extra) {
      if (r == null || !r.enabled) {
        return;
      }

      // One property block is reused for all layers. Reading the renderer's current block first
      // keeps overrides the renderer already carries.
      _block ??= new MaterialPropertyBlock();
      r.GetPropertyBlock(_block);
      Material m = r.sharedMaterial;
      foreach (string name in new[] { "_Color", "_TintColor", "_BaseColor" }) {
        if (m != null && m.HasProperty(name)) {
          _block.SetColor(name, color);
        }
      }

      extra?.Invoke(_block);
      r.SetPropertyBlock(_block);
    }

    static Texture2D NoiseTexture() {
      // The cache is static and shared by all disks. If no dome exists yet, the next call searches
      // again, but once a dome is found the search stops even if its texture is null.
      if (_noiseTexture != null || _noiseLooked) {
        return _noiseTexture;
      }
      var dome = FindFirstObjectByType<ShieldDomeImageEffect>();
      if (dome == null) {
        return null;
      }
      _noiseLooked = true;
      _noiseTexture = dome.m_noiseTexture;
      Log.Info($"Bubble edge animation: ShieldDomeImageEffect noise '{(_noiseTexture ? _noiseTexture.name : "none")}' (size {dome.m_noiseSize}), curl noise '{(dome.m_curlNoiseTexture ? dome.m_curlNoiseTexture.name : "none")}' "
        + $"(size {dome.m_curlSize}, strength {dome.m_curlStrength}), edge glow {dome.m_edgeGlowDistance}, refract {dome.m_refractStrength}; "
        + $"the disk scrolls the noise at {NoiseScrollAround}/{NoiseScrollAcross} per second, {NoiseTilesAround} tiles around.");
      return _noiseTexture;
    }

    static void SetVisible(Renderer r, bool visible) {
      if (r != null && r.enabled != visible) {
        r.enabled = visible;
      }
    }

    // Dumps the disk's renderers once, or every time with debug logging on.
    static bool _loggedOnce;
    /// <summary>
    /// A diagnostic dump of every child renderer, inactive ones included, with material, shader,
    /// blend, tint and emission.
    /// </summary>
    void LogRenderers() {
      if (_loggedOnce && !PluginConfig.DebugLogging.Value) {
        return;
      }
      _loggedOnce = true;
      foreach (Renderer r in GetComponentsInChildren<Renderer>(true)) {
        Material m = r.sharedMaterial;
        if (m == null) {
          Log.Info($"Disk renderer '{r.name}': no material (enabled {r.enabled})");
          continue;
        }
        string blend = m.HasProperty("_SrcBlend") && m.HasProperty("_DstBlend") ? $"{m.GetFloat("_SrcBlend")}/{m.GetFloat("_DstBlend")}" : "n/a";
        string tint = m.HasProperty("_Color")
          ? m.GetColor("_Color").ToString()
          : m.HasProperty("_TintColor")
            ? m.GetColor("_TintColor").ToString()
            : "n/a";
        string emission = m.HasProperty("_EmissionColor") ? m.GetColor("_EmissionColor").ToString() : "n/a";
        Log.Info($"Disk renderer '{r.name}' (enabled {r.enabled}, scale {r.transform.localScale}): material '{m.name}', shader '{m.shader.name}', queue {m.renderQueue}, "
          + $"blend {blend}, colour {tint}, emission {emission}, keywords [{string.Join(" ", m.shaderKeywords)}]");
      }
    }

    static bool CasterBackWithNewZdo(ZDO disk) {
      // A stored player id of 0 means the caster can't be matched, so it never counts as back.
      long pid = disk.GetLong("ValvoVex.ManaShield.casterpid", 0L);
      if (pid == 0L) {
        return false;
      }

      ZDOID currentCaster = disk.GetZDOID("ValvoVex.ManaShield.caster");
      foreach (Player player in Player.GetAllPlayers()) {
        if (player != null && player.GetPlayerID() == pid && player.GetZDOID() != currentCaster) {
          return true;
        }
      }
      return false;
    }

    // Begins closing here and tells every client to close its copy and play the stop effect.
    void Retire(string why) {
      // Retire runs only from owner code after Tick checked the view, so the ZDO is available
      // here.
      Log.Debug($"Disk {_nview.GetZDO().m_uid} dropping: {why}");
      BeginClose();
      ZRoutedRpc.instance?.InvokeRoutedRPC(ZRoutedRpc.Everybody, "ValvoVex_ManaShield_DiskStop2", _nview.GetZDO().m_uid, transform.position);
    }

    void BeginClose() {
      // Guards against a second close, as the owner both calls this directly and receives its own
      // broadcast stop RPC.
      if (_closing) {
        return;
      }
      _closing = true;
      _closeAge = 0f;
    }

    // Checks whether a projectile crossed any active disk during the last fixed step and blocks it at the first one found.
    public static void CheckProjectile(Projectile projectile) {
      ZNetView projectileView = projectile != null ? projectile.GetComponent<ZNetView>() : null;
      // Projectiles that have already hit something are skipped, as are those with no valid
      // network view.
      if (Instances.Count == 0 || projectileView == null || !projectileView.IsValid() || DidHitRef(projectile)) {
        return;
      }

      Vector3 now = projectile.transform.position;
      Vector3 before = now - VelRef(projectile) * Time.fixedDeltaTime;
      for (int i = Instances.Count - 1; i >= 0; i--) {
        ManaShieldDisk disk = Instances[i];
        if (disk == null || !disk.Active || disk._nview == null || !disk._nview.IsValid()) {
          continue;
        }

        if (disk.Crossed(before, now, out Vector3 point)) {
          disk.Block(projectile, point);
          return;
        }
      }
    }

    bool Crossed(Vector3 before, Vector3 now, out Vector3 point) {
      // Uses the grown Radius, so a disk still expanding blocks only its current extent.
      bool hit = DiskMath.BlocksStep(ToV3(before), ToV3(now), ToV3(transform.position), ToV3(transform.forward), Radius, out V3 p);
      point = new Vector3(p.X, p.Y, p.Z);
      return hit;
    }

    static V3 ToV3(Vector3 v) {
      return new V3(v.x, v.y, v.z);
    }

    void Block(Projectile projectile, Vector3 point) {
      // Triggers the projectile's hit at the crossing point with no collider and a normal facing
      // out of the disk's back, destroys it, then charges for its total damage.
      projectile.OnHit(null, point, false, transform.forward * -1f);
      ZNetScene.instance.Destroy(projectile.gameObject);
      Absorb(projectile.m_damage.GetTotalDamage(), point, projectile.name);
    }

    // Charges the caster mana for the absorbed damage and tells every client to show the hit.
    internal void Absorb(float damage, Vector3 point, string what) {
      if (_nview == null || !_nview.IsValid()) {
        return;
      }

      // Mana cost is the configured conversion times the damage. The drain RPC goes only to the
      // caster's peer and only when the cost is positive, but the hit effect always reaches
      // everyone.
      float fuel = ManaMath.FuelPerDamage(PluginConfig.DamagePerMana.Value) * damage;
      ZDO zdo = _nview.GetZDO();
      long caster = zdo.GetLong("ValvoVex.ManaShield.casteruid", 0L);
      if (fuel > 0f && caster != 0L) {
        ZRoutedRpc.instance.InvokeRoutedRPC(caster, "ValvoVex_ManaShield_Drain", fuel);
      }
      ZRoutedRpc.instance.InvokeRoutedRPC(ZRoutedRpc.Everybody, "ValvoVex_ManaShield_DiskHit2", zdo.m_uid, point, -transform.forward);
      Log.Debug($"Disk {zdo.m_uid} blocked {what} at {point}: {fuel:0.###} mana from caster {caster}");
    }

    public static void RPC_Stop(long sender, ZDOID disk, Vector3 point) {
      // The stop effect plays even when this client has no copy of the disk, sized from the
      // level-1 diameter instead.
      GameObject instance = ZNetScene.instance != null ? ZNetScene.instance.FindInstance(disk) : null;
      ManaShieldDisk d = instance != null ? instance.GetComponent<ManaShieldDisk>() : null;

      Quaternion rotation = d != null ? d.transform.rotation : Quaternion.identity;
      ShieldEffects.PlayCentered(DiskPrefab.StopEffects, point, rotation, d != null ? d.Diameter * 0.5f : PluginConfig.DiskDiameterFor(1) * 0.5f);

      d?.BeginClose();
    }

    public static void RPC_Hit(long sender, ZDOID disk, Vector3 point, Vector3 outward) {
      // The hit effect faces outward, and a zero outward vector falls back to the identity
      // rotation. The local copy then restarts its flash.
      DiskPrefab.HitEffects?.Create(point, outward.sqrMagnitude > 0f ? Quaternion.LookRotation(outward) : Quaternion.identity, null, 1f, -1, default(ZDOID));

      GameObject instance = ZNetScene.instance != null ? ZNetScene.instance.FindInstance(disk) : null;
      ManaShieldDisk d = instance != null ? instance.GetComponent<ManaShieldDisk>() : null;
      if (d != null) {
        d._flash = FlashSeconds;
      }
    }
  }
}
