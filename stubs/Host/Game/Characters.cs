/*
 * Stand-in for the game's characters: Character (health, a walk driven by a move direction and a
 * speed, the per-physics-step update, damage), Humanoid (inventory, the right-hand weapon, attacks),
 * Player (the local player, custom data, controls, blocking, messages; input lives in
 * PlayerController) and Attack (a weapon's attack: runs a short while and fires its projectiles at
 * its trigger, part-way through).
 */
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class Character : MonoBehaviour
{
    private static readonly List<Character> s_characters = new List<Character>();
    public float m_health = 100f;
    public float m_walkSpeed = 4f;
    private Rigidbody m_body;
    private ZNetView m_nview;
    private CapsuleCollider m_collider;
    private Vector3 m_moveDir;
    protected Vector3 m_controlDir;
    private bool m_dead;

    public static List<Character> GetAllCharacters() => s_characters;

    protected virtual void Awake()
    {
        m_body = GetComponent<Rigidbody>();
        m_nview = GetComponent<ZNetView>();
        m_collider = GetComponent<CapsuleCollider>();
        s_characters.Add(this);
    }

    protected virtual void OnDestroy() => s_characters.Remove(this);

    /// <summary>The AI's (or the host's) walk: a direction of length up to 1, times m_walkSpeed.</summary>
    public void SetMoveDir(Vector3 dir) => m_moveDir = Vector3.ClampMagnitude(new Vector3(dir.x, 0f, dir.z), 1f);

    /// <summary>Host: walk at this horizontal velocity (zero stops).</summary>
    public void Walk(Vector3 velocity)
    {
        var flat = new Vector3(velocity.x, 0f, velocity.z);
        float speed = flat.magnitude;
        if (speed > 0f) m_walkSpeed = speed;
        SetMoveDir(speed > 0f ? flat / speed : Vector3.zero);
    }

    /// <summary>Each physics step (the game's updater runs it for every character) the body's
    /// horizontal velocity follows the move direction (the host's walk first, else the player's
    /// controls); its vertical velocity is left to gravity, but walking never lifts a character:
    /// one pushed up less than a step (0.5 m) is put back down.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public virtual void CustomFixedUpdate(float fixedDeltaTime)
    {
        if (m_body == null || m_nview == null || !m_nview.IsValid()) return;
        Vector3 dir = IsDead() ? Vector3.zero : m_moveDir != Vector3.zero ? m_moveDir : m_controlDir;
        Vector3 h = dir * m_walkSpeed, p = m_body.position;
        float vy = m_body.linearVelocity.y;
        if (p.y > 0f && p.y < 0.5f && vy >= 0f)
        {
            m_body.position = new Vector3(p.x, 0f, p.z);
            vy = 0f;
        }
        m_body.linearVelocity = new Vector3(h.x, vy, h.z);
    }

    /// <summary>Takes the hit's total damage off health; a creature at 0 is removed, a player stays dead.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Damage(HitData hit)
    {
        if (hit == null || IsDead()) return;
        float total = hit.GetTotalDamage();
        if (total <= 0f) return;
        SetHealth(GetHealth() - total);
        if (GetHealth() > 0f) return;
        m_dead = true;
        if (!(this is Player)) ZNetScene.instance?.Destroy(gameObject);
    }

    /// <summary>Host: a melee hit of this character, as a landed weapon swing gives it.</summary>
    public HitData MeleeHit(float damage)
    {
        var hit = new HitData { m_hitType = this is Player ? HitData.HitType.PlayerHit : HitData.HitType.EnemyHit };
        hit.m_damage.m_slash = damage;
        hit.SetAttacker(this);
        return hit;
    }

    public float GetHealth() => m_nview != null && m_nview.IsValid() ? m_nview.GetZDO().GetFloat("health", m_health) : m_health;
    public float GetMaxHealth() => m_health;

    public void SetHealth(float health)
    {
        if (m_nview != null && m_nview.IsValid()) m_nview.GetZDO().Set("health", Mathf.Clamp(health, 0f, m_health));
    }

    public bool IsDead() => m_dead;
    // Nothing in the stand-in seats, teleports or staggers a character.
    public bool IsAttached() => false;
    public bool IsTeleporting() => false;
    public bool IsStaggering() => false;

    public Vector3 GetCenterPoint() => m_collider != null ? m_collider.bounds.center : transform.position + Vector3.up;

    public ZDOID GetZDOID() => m_nview != null && m_nview.IsValid() ? m_nview.GetZDO().m_uid : ZDOID.None;

    internal Collider GetCollider() => m_collider;
}

public class Humanoid : Character
{
    private Inventory m_inventory;
    private ItemDrop.ItemData m_rightItem;
    private Attack m_currentAttack;

    protected override void Awake()
    {
        base.Awake();
        m_inventory = new Inventory();
    }

    public Inventory GetInventory() => m_inventory;

    public bool EquipItem(ItemDrop.ItemData item, bool triggerEquipEffects = true)
    {
        if (item == null || !m_inventory.ContainsItem(item)) return false;
        if (m_rightItem != null) UnequipItem(m_rightItem, triggerEquipEffects);
        m_rightItem = item;
        return true;
    }

    public void UnequipItem(ItemDrop.ItemData item, bool triggerEquipEffects = true)
    {
        if (item == null || item != m_rightItem) return;
        m_rightItem = null;
    }

    /// <summary>The equipped right-hand item while it is still carried, else null.</summary>
    public ItemDrop.ItemData GetCurrentWeapon()
    {
        if (m_rightItem != null && !m_inventory.ContainsItem(m_rightItem)) UnequipItem(m_rightItem);
        return m_rightItem;
    }

    /// <summary>Runs a copy of the weapon's attack (or secondary attack); false when there is none or
    /// one is already running.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool StartAttack(Character target, bool secondaryAttack)
    {
        if (IsDead() || InAttack()) return false;
        ItemDrop.ItemData weapon = GetCurrentWeapon();
        Attack attack = weapon?.m_shared == null ? null : secondaryAttack ? weapon.m_shared.m_secondaryAttack : weapon.m_shared.m_attack;
        if (attack == null || string.IsNullOrEmpty(attack.m_attackAnimation)) return false;
        m_currentAttack = attack.Clone();
        m_currentAttack.Start(this, weapon);
        return true;
    }

    public bool InAttack() => m_currentAttack != null;

    private void Update()
    {
        if (m_currentAttack != null && !m_currentAttack.Update(Time.deltaTime)) m_currentAttack = null;
    }
}

public class Player : Humanoid
{
    public static Player m_localPlayer;
    private static readonly List<Player> s_players = new List<Player>();
    public Dictionary<string, string> m_customData = new Dictionary<string, string>();
    private long m_playerID;
    private bool m_blocking;

    protected override void Awake()
    {
        base.Awake();
        if (m_customData == null) m_customData = new Dictionary<string, string>();
        s_players.Add(this);
    }

    protected override void OnDestroy()
    {
        base.OnDestroy();
        s_players.Remove(this);
        if (m_localPlayer == this) m_localPlayer = null;
    }

    public static List<Player> GetAllPlayers() => s_players;
    public void SetLocalPlayer() => m_localPlayer = this;
    public long GetPlayerID() => m_playerID;
    public void SetPlayerID(long id) => m_playerID = id;
    public bool InPlaceMode() => false;

    public void Message(MessageHud.MessageType type, string msg, int amount = 0, Sprite icon = null)
    {
        if (this == m_localPlayer && MessageHud.instance != null) MessageHud.instance.ShowMessage(type, msg, amount, icon);
    }

    /// <summary>One frame of controls: walk, start the primary or secondary attack, hold block.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetControls(Vector3 movedir, bool attack, bool attackHold, bool secondaryAttack, bool secondaryAttackHold,
        bool block, bool blockHold, bool jump, bool crouch, bool run, bool autoRun, bool dodge)
    {
        m_controlDir = Vector3.ClampMagnitude(new Vector3(movedir.x, 0f, movedir.z), 1f);
        m_blocking = block || blockHold;
        if (attack) StartAttack(null, false);
        else if (secondaryAttack) StartAttack(null, true);
    }

    public bool IsBlocking() => m_blocking && !IsDead() && !InAttack() && GetCurrentWeapon() != null;
}

/// <summary>A weapon's attack. A copy runs m_duration seconds; at m_triggerTime OnAttackTrigger fires
/// a projectile attack's projectiles from the character's chest along its forward.</summary>
[System.Serializable]
public class Attack
{
    public enum AttackType { Projectile = 2, None }

    public string m_attackAnimation = "";
    public AttackType m_attackType;
    public float m_attackStamina;
    public float m_attackEitr;
    public float m_attackHealth;
    public float m_attackHealthPercentage;
    public float m_attackAdrenaline;
    public float m_attackUseAdrenaline;
    public bool m_requiresReload;
    public bool m_bowDraw;
    public bool m_consumeItem;
    public EffectList m_hitEffect = new EffectList();
    public EffectList m_hitTerrainEffect = new EffectList();
    public EffectList m_startEffect = new EffectList();
    public EffectList m_triggerEffect = new EffectList();
    public EffectList m_trailStartEffect = new EffectList();
    public EffectList m_burstEffect = new EffectList();
    public GameObject m_attackProjectile;
    public float m_projectileVel = 10f;
    public int m_projectiles = 1;
    public int m_projectileBursts = 1;
    public float m_projectileAccuracy;
    public GameObject m_spawnOnTrigger;
    public GameObject m_spawnOnHit;
    public float m_duration = 0.6f;
    public float m_triggerTime = 0.3f;
    [System.NonSerialized] public Humanoid m_character;
    [System.NonSerialized] public ItemDrop.ItemData m_weapon;
    [System.NonSerialized] private float m_time;
    [System.NonSerialized] private bool m_triggered;

    public Attack Clone() => (Attack)MemberwiseClone();

    internal void Start(Humanoid character, ItemDrop.ItemData weapon)
    {
        m_character = character;
        m_weapon = weapon;
        m_time = 0f;
        m_triggered = false;
        m_startEffect?.Create(character.transform.position, character.transform.rotation, character.transform);
    }

    /// <summary>Advances the attack; false once it is over.</summary>
    internal bool Update(float dt)
    {
        m_time += dt;
        if (!m_triggered && m_time >= m_triggerTime)
        {
            m_triggered = true;
            OnAttackTrigger();
        }
        return m_time < m_duration;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnAttackTrigger()
    {
        if (m_character == null) return;
        Transform t = m_character.transform;
        m_triggerEffect?.Create(t.position, t.rotation, t);
        if (m_spawnOnTrigger != null) Object.Instantiate(m_spawnOnTrigger, t.position, t.rotation);
        if (m_attackType == AttackType.Projectile && m_attackProjectile != null) FireProjectiles(t);
    }

    /// <summary>m_projectiles × m_projectileBursts projectiles, fanned evenly across m_projectileAccuracy degrees.</summary>
    private void FireProjectiles(Transform t)
    {
        Vector3 origin = t.position + Vector3.up * 1.5f + t.forward * 0.6f;
        m_burstEffect?.Create(origin, t.rotation);
        var hit = new HitData
        {
            m_ranged = true,
            m_hitType = m_character is Player ? HitData.HitType.PlayerHit : HitData.HitType.EnemyHit
        };
        if (m_weapon?.m_shared != null) hit.m_damage = m_weapon.m_shared.m_damages;
        hit.SetAttacker(m_character);
        int n = Mathf.Max(1, m_projectiles) * Mathf.Max(1, m_projectileBursts);
        for (int i = 0; i < n; i++)
        {
            float yaw = n > 1 ? m_projectileAccuracy * (i / (n - 1f) - 0.5f) : 0f;
            Vector3 dir = Quaternion.Euler(0f, yaw, 0f) * t.forward;
            GameObject go = Object.Instantiate(m_attackProjectile, origin, Quaternion.LookRotation(dir));
            Projectile p = go.GetComponent<Projectile>();
            if (p != null) p.Setup(m_character, dir * m_projectileVel, 0f, hit, m_weapon, null);
        }
    }
}
