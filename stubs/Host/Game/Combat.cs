/*
 * Stand-in for the game's combat parts: Projectile (flight with gravity and drag, the shield check
 * each physics step, hits on characters and on the ground at y = 0), HitData with its DamageTypes,
 * EffectList (effect prefabs spawned at a point), ShieldGenerator (fuel in the ZDO, a dome that grows
 * while fuelled and shrinks without, blocking projectiles that enter it), the camera's
 * ShieldDomeImageEffect (shield colours and noise, kept as plain data) and ShieldDomeParticleColor.
 */
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class Projectile : MonoBehaviour
{
    public HitData.DamageTypes m_damage;
    public float m_aoe;
    public float m_gravity;
    public float m_drag;
    public float m_ttl = 4f;
    public float m_attackForce;
    public float m_healthReturn;
    public float m_eitrAdd;
    public float m_adrenaline;
    public float m_raiseSkillAmount;
    public string m_statusEffect = "";
    public bool m_hitMidFlight;
    public bool m_spawnOnTtl;
    public bool m_bounce;
    public bool m_respawnItemOnHit;
    public bool m_canHitWater;
    public bool m_onlyStopOnTerrain;
    public bool m_stayAfterHitStatic;
    public bool m_stayAfterHitDynamic;
    public GameObject m_spawnOnHit;
    public EffectList m_hitEffects = new EffectList();
    public EffectList m_hitWaterEffects = new EffectList();
    public EffectList m_spawnOnHitEffects = new EffectList();
    private Vector3 m_vel;
    private bool m_didHit;
    private float m_age;
    private Character m_owner;
    [System.NonSerialized] private ItemDrop.ItemData m_weapon;

    internal Vector3 Velocity => m_vel;
    internal bool DidHit => m_didHit;

    /// <summary>Sets the shooter, the velocity and the weapon; a hit that carries damage replaces the
    /// projectile's own.</summary>
    public void Setup(Character owner, Vector3 velocity, float hitNoise, HitData hitData, ItemDrop.ItemData item, ItemDrop.ItemData ammo)
    {
        m_owner = owner;
        m_vel = velocity;
        m_weapon = item;
        if (hitData != null && hitData.GetTotalDamage() > 0f) m_damage = hitData.m_damage;
        if (velocity.sqrMagnitude > 1e-6f) transform.rotation = Quaternion.LookRotation(velocity);
    }

    /// <summary>Host: fires the plain test shot ("projectile_shot") with pierce damage.</summary>
    public static Projectile Shoot(Vector3 from, Vector3 velocity, float damage, Character owner = null)
    {
        GameObject go = Object.Instantiate(ZNetScene.instance.GetPrefab("projectile_shot"), from, Quaternion.identity);
        var p = go.GetComponent<Projectile>();
        var hit = new HitData { m_ranged = true };
        hit.m_damage.m_pierce = damage;
        p.Setup(owner, velocity, 0f, hit, null, null);
        return p;
    }

    private void FixedUpdate()
    {
        if (m_didHit) return;
        float dt = Time.fixedDeltaTime;
        m_vel += Vector3.down * (m_gravity * dt);
        m_vel -= m_vel * Mathf.Clamp01(m_drag * dt);
        Vector3 before = transform.position, now = before + m_vel * dt;
        transform.position = now;
        if (m_vel.sqrMagnitude > 1e-6f) transform.rotation = Quaternion.LookRotation(m_vel);
        ShieldGenerator.CheckProjectile(this);
        if (m_didHit) return;
        if (HitCharacter(before, now, out Character target, out Vector3 point))
        {
            OnHit(target.GetCollider(), point, false, -m_vel.normalized);
            return;
        }
        if (now.y <= 0f)
        {
            Vector3 ground = before.y > now.y ? Vector3.Lerp(before, now, before.y / (before.y - now.y)) : now;
            ground.y = 0f;
            OnHit(null, ground, false, Vector3.up);
            return;
        }
        m_age += dt;
        if (m_age < m_ttl) return;
        if (m_spawnOnTtl) OnHit(null, now, false, Vector3.up);
        else ZNetScene.instance.Destroy(gameObject);
        enabled = false;
    }

    /// <summary>The first living character other than the shooter that this step's path touches,
    /// sampled every 0.2 m, reaching as far as the projectile's sphere collider.</summary>
    private bool HitCharacter(Vector3 before, Vector3 now, out Character target, out Vector3 point)
    {
        var sphere = GetComponent<SphereCollider>();
        float reach = sphere != null ? sphere.radius : 0.1f;
        int steps = Mathf.Max(1, Mathf.CeilToInt((now - before).magnitude / 0.2f));
        for (int i = 1; i <= steps; i++)
        {
            point = Vector3.Lerp(before, now, i / (float)steps);
            foreach (Character c in Character.GetAllCharacters())
            {
                Collider col = c != null && c != m_owner && !c.IsDead() ? c.GetCollider() : null;
                if (col != null && (col.ClosestPoint(point) - point).sqrMagnitude <= reach * reach) { target = c; return true; }
            }
        }
        target = null;
        point = now;
        return false;
    }

    /// <summary>Damages a hit character (never the shooter), plays the hit effects, spawns
    /// m_spawnOnHit and removes the projectile. Runs once.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnHit(Collider collider, Vector3 hitPoint, bool water, Vector3 normal)
    {
        if (m_didHit) return;
        m_didHit = true;
        Character target = collider != null ? collider.GetComponent<Character>() : null;
        if (target != null && target != m_owner)
        {
            var hit = new HitData
            {
                m_damage = m_damage, m_ranged = true,
                m_hitType = m_owner is Player ? HitData.HitType.PlayerHit : HitData.HitType.EnemyHit
            };
            hit.SetAttacker(m_owner);
            target.Damage(hit);
        }
        Quaternion rot = normal.sqrMagnitude > 1e-6f ? Quaternion.LookRotation(normal) : Quaternion.identity;
        (water ? m_hitWaterEffects : m_hitEffects)?.Create(hitPoint, rot);
        if (m_spawnOnHit != null)
        {
            Object.Instantiate(m_spawnOnHit, hitPoint, rot);
            m_spawnOnHitEffects?.Create(hitPoint, rot);
        }
        ZNetScene.instance.Destroy(gameObject);
    }
}

public class HitData
{
    public enum HitType { EnemyHit = 1, PlayerHit }

    [System.Serializable]
    public struct DamageTypes
    {
        public float m_damage, m_blunt, m_slash, m_pierce, m_fire, m_frost, m_lightning, m_poison, m_spirit;

        /// <summary>Everything a character takes.</summary>
        public float GetTotalDamage() => m_damage + m_blunt + m_slash + m_pierce + m_fire + m_frost + m_lightning + m_poison + m_spirit;
    }

    public DamageTypes m_damage;
    public bool m_ranged;
    public HitType m_hitType;
    private ZDOID m_attacker;

    public void SetAttacker(Character attacker) => m_attacker = attacker != null ? attacker.GetZDOID() : ZDOID.None;

    public Character GetAttacker()
    {
        GameObject go = ZNetScene.instance != null ? ZNetScene.instance.FindInstance(m_attacker) : null;
        return go != null ? go.GetComponent<Character>() : null;
    }

    public float GetTotalDamage() => m_damage.GetTotalDamage();
}

[System.Serializable]
public class EffectList
{
    public EffectData[] m_effectPrefabs = new EffectData[0];

    [System.Serializable]
    public class EffectData
    {
        public GameObject m_prefab;
        public bool m_enabled = true;
        public int m_variant = -1;
        public bool m_attach;
        public bool m_follow;
        public bool m_inheritParentRotation;
        public bool m_inheritParentScale;
        public bool m_multiplyParentVisualScale;
        public bool m_randomRotation;
        public bool m_scale;
        public string m_childTransform = "";
    }

    /// <summary>One copy of each enabled effect (of the variant, if one is asked) at the point; an
    /// attached effect goes under the parent (or its named child), a scaling one takes the scale.</summary>
    public GameObject[] Create(Vector3 basePos, Quaternion baseRot, Transform baseParent = null, float scale = 1f, int variant = -1, ZDOID parentID = default)
    {
        var made = new List<GameObject>();
        if (m_effectPrefabs == null) return made.ToArray();
        foreach (EffectData e in m_effectPrefabs)
        {
            if (e == null || !e.m_enabled || e.m_prefab == null || (variant >= 0 && e.m_variant >= 0 && e.m_variant != variant)) continue;
            GameObject go = Object.Instantiate(e.m_prefab, basePos, baseRot);
            if (e.m_scale) go.transform.localScale = e.m_prefab.transform.localScale * scale;
            if (e.m_attach && baseParent != null)
            {
                Transform child = string.IsNullOrEmpty(e.m_childTransform) ? null : baseParent.Find(e.m_childTransform);
                go.transform.SetParent(child != null ? child : baseParent, true);
            }
            made.Add(go);
        }
        return made.ToArray();
    }
}

public class ShieldGenerator : MonoBehaviour
{
    private static readonly List<ShieldGenerator> s_generators = new List<ShieldGenerator>();
    private static ShieldDomeImageEffect m_shieldDomeEffect;
    public GameObject m_shieldDome;
    public Switch m_addFuelSwitch;
    public List<ItemDrop> m_fuelItems = new List<ItemDrop>();
    public int m_maxFuel = 10;
    public int m_defaultFuel;
    public float m_fuelPerDamage = 0.01f;
    public float m_minShieldRadius = 10f;
    public float m_maxShieldRadius = 20f;
    /// <summary>Metres a second the dome grows or shrinks.</summary>
    public float m_startStopSpeed = 10f;
    public bool m_offWhenNoFuel = true;
    public bool m_enableAttack = true;
    public ParticleSystem[] m_energyParticles = new ParticleSystem[0];
    public EffectList m_shieldStart = new EffectList();
    public EffectList m_shieldStop = new EffectList();
    public EffectList m_shieldHitEffects = new EffectList();
    private ZNetView m_nview;
    private float m_radius;
    private float m_lastFuel;
    private float m_lastHitTime = -100f;
    private bool m_on;

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        if (m_shieldDomeEffect == null)
        {
            Camera cam = Utils.GetMainCamera();
            if (cam != null) m_shieldDomeEffect = cam.GetComponent<ShieldDomeImageEffect>();
        }
        if (m_defaultFuel > 0 && m_nview != null && m_nview.IsValid() && m_nview.GetZDO().GetFloat(ZDOVars.s_fuel, -1f) < 0f) SetFuel(m_defaultFuel);
        s_generators.Add(this);
        ScaleDome();
    }

    private void OnDestroy() => s_generators.Remove(this);

    private Vector3 DomeCenter => m_shieldDome != null ? m_shieldDome.transform.position : transform.position;

    private void ScaleDome()
    {
        if (m_shieldDome != null) m_shieldDome.transform.localScale = Vector3.one * (2f * m_radius);
    }

    /// <summary>The dome turns on with fuel (starting its effects) and its radius moves toward the
    /// maximum; without fuel it turns off and shrinks to nothing.</summary>
    private void Update()
    {
        float fuel = GetFuel();
        bool on = fuel > 0f || !m_offWhenNoFuel;
        if (on != m_on)
        {
            m_on = on;
            (on ? m_shieldStart : m_shieldStop)?.Create(DomeCenter, Quaternion.identity);
        }
        m_radius = Mathf.MoveTowards(m_radius, on ? m_maxShieldRadius : 0f, m_startStopSpeed * Time.deltaTime);
        m_lastFuel = m_maxFuel > 0 ? Mathf.Clamp01(fuel / m_maxFuel) : 0f;
        ScaleDome();
    }

    public float GetFuel() => m_nview != null && m_nview.IsValid() ? m_nview.GetZDO().GetFloat(ZDOVars.s_fuel, 0f) : 0f;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetFuel(float fuel)
    {
        if (m_nview != null && m_nview.IsValid()) m_nview.GetZDO().Set(ZDOVars.s_fuel, Mathf.Clamp(fuel, 0f, m_maxFuel));
    }

    /// <summary>Run by each projectile every physics step: the first fuelled dome its last step entered
    /// from outside stops it at the surface and pays for its damage in fuel.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static void CheckProjectile(Projectile projectile)
    {
        if (projectile == null || projectile.DidHit) return;
        Vector3 now = projectile.transform.position;
        Vector3 before = now - projectile.Velocity * Time.fixedDeltaTime;
        for (int i = 0; i < s_generators.Count; i++)
        {
            ShieldGenerator g = s_generators[i];
            if (g == null || g.m_radius <= 0f || g.GetFuel() <= 0f) continue;
            Vector3 center = g.DomeCenter;
            if (!Enters(before, now, center, g.m_radius, out Vector3 point)) continue;
            Vector3 normal = (point - center).normalized;
            projectile.OnHit(null, point, false, normal);
            g.m_shieldHitEffects?.Create(point, Quaternion.LookRotation(normal));
            g.m_lastHitTime = Time.time;
            g.SetFuel(g.GetFuel() - projectile.m_damage.GetTotalDamage() * g.m_fuelPerDamage);
            return;
        }
    }

    /// <summary>True when a segment starting outside the sphere meets it; point is the first contact.</summary>
    private static bool Enters(Vector3 a, Vector3 b, Vector3 c, float r, out Vector3 point)
    {
        point = b;
        Vector3 d = b - a, f = a - c;
        float A = d.sqrMagnitude, B = 2f * Vector3.Dot(f, d), C = f.sqrMagnitude - r * r;
        float disc = B * B - 4f * A * C;
        if (C <= 0f || A < 1e-12f || disc < 0f) return false;
        float t = (-B - Mathf.Sqrt(disc)) / (2f * A);
        if (t < 0f || t > 1f) return false;
        point = a + d * t;
        return true;
    }
}

/// <summary>The camera's shield look: a fuel colour gradient and noise textures; the domes
/// reported to it are not drawn here.</summary>
public class ShieldDomeImageEffect : MonoBehaviour
{
    public Gradient m_shieldColorGradient;
    public Texture2D m_noiseTexture;
    public Texture2D m_curlNoiseTexture;
    public float m_noiseSize = 1f;
    public float m_curlSize = 1f;
    public float m_curlStrength = 0.5f;
    public float m_edgeGlowDistance = 0.5f;
    public float m_refractStrength = 0.1f;
    private static Gradient s_staticGradient;

    private void Awake()
    {
        if (m_shieldColorGradient == null)
        {
            // Empty fuel shows a dim violet, full fuel a light blue.
            m_shieldColorGradient = new Gradient();
            m_shieldColorGradient.SetKeys(
                new[] { new GradientColorKey(new Color(0.6f, 0.2f, 0.8f), 0f), new GradientColorKey(new Color(0.3f, 0.65f, 1f), 1f) },
                new[] { new GradientAlphaKey(1f, 0f), new GradientAlphaKey(1f, 1f) });
        }
        if (m_noiseTexture == null) m_noiseTexture = new Texture2D(4, 4) { name = "shield_noise" };
        if (m_curlNoiseTexture == null) m_curlNoiseTexture = new Texture2D(4, 4) { name = "shield_curlnoise" };
        s_staticGradient = m_shieldColorGradient;
    }

    public void SetShieldData(ShieldGenerator shield, Vector3 position, float radius, float fuelFactor, float lastHitTime) { }
}

/// <summary>Tints an effect's particles with the shield colour (effects carry it; nothing reads it here).</summary>
public class ShieldDomeParticleColor : MonoBehaviour
{
}
