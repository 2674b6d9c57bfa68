/*
 * Stand-in for the game's built-in prefabs: builds in code, with blank art, every prefab src/ names
 * (StaffShield, StaffFireball, StaffIceShards, Bronze, ShieldCore, HelmetMage, piece_shieldgenerator,
 * the crafting stations, the effects) and those the runner spawns (Player, Creature, TreeLog, Cart,
 * Boat, a building Piece and a plain test shot), under HostLoop.PrefabRoot, each registered into
 * ZNetScene and the items into ObjectDB. Needs ZNetScene.instance and ObjectDB.instance.
 */
using UnityEngine;

public static class VanillaPrefabs
{
    private static Shader s_particles, s_standard;

    public static void Build()
    {
        s_particles = Shader.Register("Particles/Standard Unlit2", "_MainTex", "_Color", "_EmissionColor", "_Cull", "_SrcBlend", "_DstBlend", "_ZWrite");
        s_standard = Shader.Register("Standard", "_MainTex", "_Color", "_EmissionColor", "_EmissionMap");

        GameObject explosion = Fx("fx_fireball_staff_explosion", new Color(1f, 0.5f, 0.1f));
        GameObject iceHit = Fx("fx_iceshard_hit", new Color(0.6f, 0.85f, 1f));
        GameObject staffFx = Fx("vfx_StaffShield", new Color(0.4f, 0.7f, 1f));
        staffFx.AddComponent<ShieldDomeParticleColor>();

        ItemDrop shield = Staff("StaffShield", "staffshield");
        shield.m_itemData.m_shared.m_attack = new Attack
        {
            m_attackAnimation = "staff_shield", m_attackType = Attack.AttackType.None, m_attackEitr = 30f,
            m_startEffect = Effects(staffFx)
        };

        GameObject fireball = ProjectilePrefab("staff_fireball_projectile", 5f, 4f, 0.3f, explosion, null);
        fireball.GetComponent<Projectile>().m_aoe = 2f;
        ItemDrop fire = Staff("StaffFireball", "stafffireball");
        fire.m_itemData.m_shared.m_damages.m_fire = 60f;
        fire.m_itemData.m_shared.m_damages.m_blunt = 20f;
        fire.m_itemData.m_shared.m_attack = new Attack
        {
            m_attackAnimation = "staff_fireball", m_attackType = Attack.AttackType.Projectile, m_attackProjectile = fireball,
            m_projectileVel = 20f, m_projectileAccuracy = 2f, m_attackEitr = 35f
        };

        GameObject shard = ProjectilePrefab("staff_iceshard_projectile", 0f, 2f, 0.15f, iceHit, new Color(0.6f, 0.85f, 1f));
        ItemDrop ice = Staff("StaffIceShards", "stafficeshards");
        ice.m_itemData.m_shared.m_damages.m_frost = 10f;
        ice.m_itemData.m_shared.m_damages.m_pierce = 5f;
        ice.m_itemData.m_shared.m_attack = new Attack
        {
            m_attackAnimation = "staff_rapidfire", m_attackType = Attack.AttackType.Projectile, m_attackProjectile = shard,
            m_projectileVel = 40f, m_projectiles = 3, m_projectileAccuracy = 6f, m_attackEitr = 5f
        };

        Item("Bronze", "bronze", 100, 1);
        Item("ShieldCore", "shieldcore", 10, 1);
        Item("HelmetMage", "helmet_mage", 1, 4);
        ProjectilePrefab("projectile_shot", 0f, 5f, 0.1f, null, null);

        ShieldGeneratorPrefab();
        foreach (string station in new[] { "piece_workbench", "forge", "piece_stonecutter", "piece_cauldron", "piece_artisanstation",
                     "blackforge", "piece_magetable", "piece_MeadCauldron", "piece_preptable" })
        {
            GameObject go = Prefab(station);
            go.AddComponent<ZNetView>();
            go.AddComponent<Piece>();
            go.AddComponent<CraftingStation>();
        }

        Body("Player", true, new Vector3(0.5f, 1.8f, 0f)).AddComponent<Player>().m_health = 1000f;
        var creature = Body("Creature", true, new Vector3(0.5f, 1.8f, 0f)).AddComponent<Character>();
        creature.m_health = 200f;
        creature.m_walkSpeed = 3f;
        GameObject log = Body("TreeLog", true, new Vector3(0.6f, 0.6f, 4f));
        ImpactEffect impact = log.AddComponent<ImpactEffect>();
        impact.m_damages.m_blunt = 200f;
        impact.m_minVelocity = 1f;
        impact.m_maxVelocity = 8f;
        log.AddComponent<TreeLog>();
        Body("Cart", true, new Vector3(1.4f, 1f, 2.4f)).AddComponent<Vagon>();
        Body("Boat", false, new Vector3(2f, 1f, 6f)).AddComponent<Ship>();
        GameObject piece = Prefab("Piece");
        piece.AddComponent<ZNetView>();
        var wall = piece.AddComponent<BoxCollider>();
        wall.size = new Vector3(2f, 2f, 0.2f);
        wall.center = new Vector3(0f, 1f, 0f);
        piece.AddComponent<WearNTear>().m_health = 400f;
    }

    /// <summary>Host: an instance of a prefab at a point, facing its travel; a character walks at the
    /// velocity's horizontal part, a body moves with it.</summary>
    public static GameObject Spawn(string name, Vector3 position, Vector3 velocity)
    {
        GameObject prefab = ZNetScene.instance.GetPrefab(name);
        if (prefab == null) return null;
        var flat = new Vector3(velocity.x, 0f, velocity.z);
        GameObject go = Object.Instantiate(prefab, position, flat.sqrMagnitude > 1e-6f ? Quaternion.LookRotation(flat) : Quaternion.identity);
        var character = go.GetComponent<Character>();
        var body = go.GetComponent<Rigidbody>();
        if (character != null) character.Walk(velocity);
        else if (body != null) body.linearVelocity = velocity;
        return go;
    }

        private static GameObject Child(string name, Transform parent)
    {
        var go = new GameObject(name);
        go.transform.SetParent(parent, false);
        return go;
    }

    private static GameObject Prefab(string name)
    {
        GameObject go = Child(name, HostLoop.PrefabRoot.transform);
        ZNetScene.instance.AddPrefab(go);
        return go;
    }

    private static EffectList Effects(GameObject fx) =>
        new EffectList { m_effectPrefabs = new[] { new EffectList.EffectData { m_prefab = fx } } };

    private static Material Mat(Shader shader, string name, Color color)
    {
        var m = new Material(shader) { name = name };
        m.SetColor("_Color", color);
        return m;
    }

    private static void Particles(GameObject go, Color color)
    {
        var ps = go.GetComponent<ParticleSystem>();
        if (ps == null) ps = go.AddComponent<ParticleSystem>();
        var main = ps.main;
        main.startColor = new ParticleSystem.MinMaxGradient(color);
        var r = go.GetComponent<ParticleSystemRenderer>();
        if (r == null) r = go.AddComponent<ParticleSystemRenderer>();
        r.sharedMaterial = Mat(s_particles, go.name + "_mat", color);
    }

    private static GameObject Fx(string name, Color color)
    {
        GameObject go = Prefab(name);
        Particles(go, color);
        return go;
    }

    private static ItemDrop Item(string name, string token, int maxStack, int maxQuality)
    {
        GameObject go = Prefab(name);
        go.AddComponent<ZNetView>();
        var drop = go.AddComponent<ItemDrop>();
        var shared = drop.m_itemData.m_shared;
        shared.m_name = "$item_" + token;
        shared.m_description = "$item_" + token + "_description";
        shared.m_maxStackSize = maxStack;
        shared.m_maxQuality = maxQuality;
        ObjectDB.instance.m_items.Add(go);
        return drop;
    }

    /// <summary>A repairable staff with a shaft and a red orb at its tip, under "attach".</summary>
    private static ItemDrop Staff(string name, string token)
    {
        ItemDrop drop = Item(name, token, 1, 4);
        var shared = drop.m_itemData.m_shared;
        shared.m_useDurability = true;
        shared.m_canBeReparied = true;
        shared.m_animationState = ItemDrop.ItemData.AnimationState.Staves;
        Transform attach = Child("attach", drop.transform).transform;
        Child("shaft", attach).AddComponent<MeshRenderer>().sharedMaterial = Mat(s_standard, "staff_wood", new Color(0.4f, 0.3f, 0.2f));
        GameObject orb = Child("orb", attach);
        orb.transform.localPosition = new Vector3(0f, 1.2f, 0f);
        orb.AddComponent<MeshRenderer>().sharedMaterial = Mat(s_standard, "staff_orb", new Color(0.8f, 0.2f, 0.15f));
        return drop;
    }

    private static GameObject ProjectilePrefab(string name, float gravity, float ttl, float radius, GameObject hitFx, Color? glow)
    {
        GameObject go = Prefab(name);
        go.AddComponent<ZNetView>();
        go.AddComponent<SphereCollider>().radius = radius;
        var p = go.AddComponent<Projectile>();
        p.m_gravity = gravity;
        p.m_ttl = ttl;
        if (hitFx != null) p.m_hitEffects = Effects(hitFx);
        if (glow.HasValue) Particles(Child("visual", go.transform), glow.Value);
        return go;
    }

    private static void ShieldGeneratorPrefab()
    {
        GameObject go = Prefab("piece_shieldgenerator");
        go.AddComponent<ZNetView>();
        go.AddComponent<Piece>();
        go.AddComponent<WearNTear>();
        go.AddComponent<Rigidbody>().isKinematic = true;
        var box = go.AddComponent<BoxCollider>();
        box.size = new Vector3(2f, 2f, 2f);
        box.center = new Vector3(0f, 1f, 0f);
        Child("base", go.transform).AddComponent<MeshRenderer>().sharedMaterial = Mat(s_standard, "shieldgenerator_stone", Color.gray);
        Child("sfx", go.transform).AddComponent<ZSFX>();
        GameObject dome = Child("dome", go.transform);
        dome.transform.localPosition = new Vector3(0f, 1f, 0f);
        dome.AddComponent<MeshFilter>();
        dome.AddComponent<MeshRenderer>().sharedMaterial = Mat(s_standard, "shield_dome", new Color(0.3f, 0.65f, 1f, 0.3f));
        var gen = go.AddComponent<ShieldGenerator>();
        gen.m_shieldDome = dome;
        gen.m_addFuelSwitch = Child("addfuel", go.transform).AddComponent<Switch>();
        gen.m_shieldStart = Effects(Fx("fx_shieldgenerator_start", new Color(0.3f, 0.65f, 1f)));
        gen.m_shieldStop = Effects(Fx("fx_shieldgenerator_stop", new Color(0.3f, 0.65f, 1f)));
        gen.m_shieldHitEffects = Effects(Fx("fx_shieldgenerator_hit", new Color(0.5f, 0.8f, 1f)));
    }

    /// <summary>A networked body: a capsule (size = radius, height) for characters or a box of that size.</summary>
    private static GameObject Body(string name, bool gravity, Vector3 size)
    {
        GameObject go = Prefab(name);
        go.AddComponent<ZNetView>();
        go.AddComponent<Rigidbody>().useGravity = gravity;
        if (size.z == 0f)
        {
            var capsule = go.AddComponent<CapsuleCollider>();
            capsule.radius = size.x;
            capsule.height = size.y;
            capsule.center = new Vector3(0f, size.y * 0.5f, 0f);
        }
        else
        {
            var box = go.AddComponent<BoxCollider>();
            box.size = size;
            box.center = new Vector3(0f, size.y * 0.5f, 0f);
        }
        return go;
    }
}
