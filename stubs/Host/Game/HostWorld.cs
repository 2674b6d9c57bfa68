/*
 * Stand-in for the game's world start-up and the player's hands: HostWorld builds the scene the
 * plug-in runs in (network, prefabs, item database, camera, HUD, message area, Game), logs the
 * local player in and out with its custom data kept in <data>/profile.txt, runs frames, and carries
 * out each runner command (items, presses, keys, menu clicks, shots, hits, walks, spawns) and
 * reports what a player would see. Everything it reports is read from the live objects.
 */
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// Static driver that a runner calls in order: Build first, because Login, Give, Spawn and the
/// reports read the scene objects it creates, then Login, then any mix of commands. Time moves only
/// through Frame, which wraps HostLoop.Frame in ZInput.BeginFrame and EndFrame; Press and Key
/// therefore only queue input, and RunPress steps frames until ZInput has taken it. The profile is
/// plain key=value lines: Login splits each at its first '=' and skips lines with no '=' or a
/// leading one, and SaveProfile writes them back. Static fields keep the data folder, the hovered
/// menu tile and a count of spawned players across calls.
/// </summary>
public static class HostWorld
{
    public const float FrameTime = 1f / 60f;
    private const long PlayerId = 1L;
    private static string s_dataDir;
    private static GameObject s_hovered;
    private static int s_spawnedPlayers;

    private static string ProfilePath => Path.Combine(s_dataDir ?? ".", "profile.txt");

    // The scene: network, prefabs, item database, camera, HUD, messages and Game. Runs no frame.
    public static void Build(string dataDir)
    {
        s_dataDir = dataDir;
        new GameObject("_NetScene", typeof(ZNet), typeof(ZNetScene), typeof(ObjectDB));
        if (ZRoutedRpc.instance == null) new ZRoutedRpc();
        VanillaPrefabs.Build();

        var cam = new GameObject("Main Camera");
        cam.SetActive(false);
        cam.transform.position = new Vector3(0f, 3f, -6f);
        cam.AddComponent<Camera>();
        var gradient = new Gradient();
        gradient.SetKeys(
            new[] { new GradientColorKey(new Color(0.05f, 0.1f, 0.45f), 0f), new GradientColorKey(new Color(0.2f, 0.5f, 1f), 1f) },
            new[] { new GradientAlphaKey(1f, 0f), new GradientAlphaKey(1f, 1f) });
        cam.AddComponent<ShieldDomeImageEffect>().m_shieldColorGradient = gradient;
        cam.SetActive(true);

        BuildHud();
        new GameObject("_GameMain", typeof(Game));
    }

    private static GameObject Ui(string name, Transform parent, params System.Type[] components)
    {
        var go = new GameObject(name, components);
        go.AddComponent<RectTransform>();
        if (parent != null) go.transform.SetParent(parent, false);
        return go;
    }

    private static GuiBar Bar(string name, Transform parent, Color color)
    {
        var bar = Ui(name, parent).AddComponent<GuiBar>();
        var fill = Ui("bar", bar.transform, typeof(Image));
        fill.GetComponent<Image>().color = color;
        bar.m_bar = (RectTransform)fill.transform;
        bar.m_bar.sizeDelta = new Vector2(0f, 12f);
        bar.SetWidth(100f);
        return bar;
    }

    // The HUD canvas: the eitr bar (hidden: the player has no eitr), the piece tile prefab, the
    // piece description text and the piece selection window with its sliced frame.
    private static void BuildHud()
    {
        var root = Ui("hudroot", null, typeof(Canvas));
        var hud = root.AddComponent<Hud>();
        root.AddComponent<MessageHud>();

        var eitr = Ui("EitrBar", root.transform, typeof(Animator));
        hud.m_eitrBarRoot = (RectTransform)eitr.transform;
        hud.m_eitrBarRoot.anchoredPosition = new Vector2(0f, -480f);
        hud.m_eitrBarRoot.sizeDelta = new Vector2(116f, 24f);
        hud.m_eitrAnimator = eitr.GetComponent<Animator>();
        hud.m_eitrAnimator.SetBool("Visible", false);
        hud.m_eitrBarSlow = Bar("bar_slow", eitr.transform, new Color(0.8f, 0.5f, 0.9f));
        hud.m_eitrBarFast = Bar("bar_fast", eitr.transform, new Color(0.6f, 0.2f, 0.8f));
        hud.m_eitrText = Ui("EitrText", eitr.transform, typeof(TextMeshProUGUI)).GetComponent<TextMeshProUGUI>();

        hud.m_pieceDescription = Ui("PieceDescription", root.transform, typeof(TextMeshProUGUI)).GetComponent<TextMeshProUGUI>();
        hud.m_pieceDescription.font = ScriptableObject.CreateInstance<TMP_FontAsset>();
        var window = Ui("PieceSelection", root.transform);
        var frame = Ui("frame", window.transform, typeof(Image)).GetComponent<Image>();
        frame.sprite = Sprite.Create(new Texture2D(32, 32) { name = "woodpanel" }, new Rect(0, 0, 32, 32), new Vector2(0.5f, 0.5f));
        frame.type = Image.Type.Sliced;
        window.SetActive(false);
        hud.m_pieceSelectionWindow = window;

        var tile = Ui("pieceicon", HostLoop.PrefabRoot.transform, typeof(Image), typeof(UIInputHandler), typeof(UITooltip));
        ((RectTransform)tile.transform).sizeDelta = new Vector2(56f, 56f);
        Ui("icon", tile.transform, typeof(Image));
        Ui("selected", tile.transform, typeof(Image)).SetActive(false);
        Ui("upgrade", tile.transform, typeof(Image));
        hud.m_pieceIconPrefab = tile;
    }

    // The "Player" prefab at the origin facing +z, with input, as the local player; its custom data
    // comes from the profile.
    public static Player Login()
    {
        if (Player.m_localPlayer != null) return Player.m_localPlayer;
        var go = UnityEngine.Object.Instantiate(ZNetScene.instance.GetPrefab("Player"), Vector3.zero, Quaternion.identity);
        go.AddComponent<PlayerController>();
        var player = go.GetComponent<Player>();
        player.SetLocalPlayer();
        player.SetPlayerID(PlayerId);
        player.m_customData.Clear();
        if (File.Exists(ProfilePath))
            foreach (var line in File.ReadAllLines(ProfilePath))
            {
                int eq = line.IndexOf('=');
                if (eq > 0) player.m_customData[line.Substring(0, eq)] = line.Substring(eq + 1);
            }
        return player;
    }

    public static void Logout()
    {
        var player = Player.m_localPlayer;
        if (player == null) return;
        SaveProfile();
        ZNetScene.instance.Destroy(player.gameObject);
        Player.m_localPlayer = null;
    }

    // Writes the local player's custom data to the profile (Logout does it; the runner may at quit).
    public static void SaveProfile()
    {
        var player = Player.m_localPlayer;
        if (player == null) return;
        var sb = new StringBuilder();
        foreach (var kv in player.m_customData) sb.Append(kv.Key).Append('=').Append(kv.Value).Append('\n');
        if (s_dataDir != null) Directory.CreateDirectory(s_dataDir);
        File.WriteAllText(ProfilePath, sb.ToString());
    }

    // One frame. Presses go down in the first frame that holds a physics step (a frame boundary
    // within 0.1 ms counts as not holding one), so PlayerController and Update both see them once.
    public static void Frame()
    {
        // A step is counted when the next fixed time, fixedTime + fixedDeltaTime, falls before
        // this frame's end, time + FrameTime, minus 1e-4 s. For example, with fixedTime 0.02,
        // fixedDeltaTime 0.02 and time 0.0333, the check is 0.04 <= 0.0499, so the presses go down
        // this frame.
        bool steps = Time.fixedTime + Time.fixedDeltaTime <= Time.time + FrameTime - 1e-4f;
        ZInput.BeginFrame(steps);
        HostLoop.Frame(FrameTime);
        ZInput.EndFrame();
    }

    public static void Wait(float seconds)
    {
        // Rounds to whole frames and never runs fewer than one: Wait(0.1) runs 6 frames, and
        // Wait(0) still runs 1.
        int frames = Mathf.Max(1, Mathf.RoundToInt(seconds / FrameTime));
        for (int i = 0; i < frames; i++) Frame();
    }

    // Runs frames until the queued presses have been down for one frame.
    private static void RunPress()
    {
        // Stops after 4 frames. If none of them holds a physics step, the presses stay pending and
        // go down in a later frame.
        for (int i = 0; i < 4 && ZInput.Pending; i++) Frame();
    }

    private static GameObject ItemPrefab(string prefab) =>
        ObjectDB.instance.GetItemPrefab(prefab) ?? ZNetScene.instance.GetPrefab(prefab);

    public static ItemDrop.ItemData Give(string prefab, int level = 1)
    {
        var player = Player.m_localPlayer;
        return player != null ? player.GetInventory().AddItem(ItemPrefab(prefab), level) : null;
    }

    // Equips the last carried item of that prefab.
    public static bool Equip(string prefab)
    {
        var player = Player.m_localPlayer;
        if (player == null) return false;
        var items = player.GetInventory().GetAllItems();
        for (int i = items.Count - 1; i >= 0; i--)
            if (items[i].m_dropPrefab != null && items[i].m_dropPrefab.name == prefab) return player.EquipItem(items[i]);
        return false;
    }

    public static void Press(string button)
    {
        ZInput.Press(button);
        RunPress();
    }

    public static bool Key(string keyName)
    {
        if (!System.Enum.TryParse(keyName, true, out KeyCode key)) return false;
        ZInput.PressKey(key);
        RunPress();
        return true;
    }

    // The open menu's tiles in order (none while it is closed).
    private static List<GameObject> MenuTiles(out GameObject canvas)
    {
        var tiles = new List<GameObject>();
        canvas = null;
        foreach (var c in Resources.FindObjectsOfTypeAll<Canvas>())
            if (c.gameObject.name == "ManaShieldMenuCanvas") canvas = c.gameObject;
        var grid = canvas != null && canvas.activeInHierarchy ? canvas.transform.Find("Panel/Grid") : null;
        if (grid != null)
            for (int i = 0; i < grid.childCount; i++)
                if (grid.GetChild(i).gameObject) tiles.Add(grid.GetChild(i).gameObject);
        return tiles;
    }

    public static bool Hover(int n)
    {
        var tiles = MenuTiles(out _);
        if (n < 0 || n >= tiles.Count) return false;
        if (s_hovered && s_hovered != tiles[n]) Pointer(s_hovered, h => h.m_onPointerExit);
        s_hovered = tiles[n];
        Pointer(s_hovered, h => h.m_onPointerEnter);
        return true;
    }

    public static bool Click(int n)
    {
        var tiles = MenuTiles(out _);
        if (n < 0 || n >= tiles.Count) return false;
        Pointer(tiles[n], h => h.m_onLeftDown);
        return true;
    }

    private static void Pointer(GameObject tile, System.Func<UIInputHandler, System.Action<UIInputHandler>> which)
    {
        var handler = tile.GetComponent<UIInputHandler>();
        if (handler != null) which(handler)?.Invoke(handler);
    }

    // A plain shot owned by nobody.
    public static Projectile Shoot(float damage, Vector3 from, Vector3 velocity) =>
        Projectile.Shoot(from, velocity, damage);

    // A creature at `from` lands a melee hit on the piece, else on the local player, and is removed.
    public static void Melee(float damage, Vector3 from, GameObject piece = null)
    {
        var player = Player.m_localPlayer;
        if (piece == null && player == null) return;
        var attacker = VanillaPrefabs.Spawn("Creature", from, Vector3.zero);
        var hit = attacker.GetComponent<Character>().MeleeHit(damage);
        if (piece != null) piece.GetComponent<WearNTear>().Damage(hit);
        else player.Damage(hit);
        ZNetScene.instance.Destroy(attacker);
        UnityEngine.Object.DestroyImmediate(attacker);
    }

    public static void Walk(Vector3 velocity, float seconds)
    {
        var player = Player.m_localPlayer;
        if (player == null) return;
        player.Walk(velocity);
        Wait(seconds);
        if (player) player.Walk(Vector3.zero);
    }

    // A spawned player gets a player id of its own, as each player's profile has.
    public static GameObject Spawn(string kind, Vector3 at, Vector3 velocity)
    {
        var go = VanillaPrefabs.Spawn(kind, at, velocity);
        var player = go != null ? go.GetComponent<Player>() : null;
        // The first spawned player gets id 2 and the next gets 3. The counter is never reset, not
        // even by Logout.
        if (player != null) player.SetPlayerID(PlayerId + ++s_spawnedPlayers);
        return go;
    }

    public static string Recipe(string item)
    {
        var prefab = ItemPrefab(item);
        var drop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
        var recipe = drop != null ? ObjectDB.instance.GetRecipe(drop.m_itemData) : null;
        if (recipe == null) return "recipe " + item + ": none\n";
        var sb = new StringBuilder("recipe " + item + ": ");
        sb.Append(recipe.m_craftingStation != null ? recipe.m_craftingStation.name + " level " + recipe.m_minStationLevel : "by hand");
        foreach (var r in recipe.m_resources)
            sb.Append(", ").Append(r.m_resItem != null ? r.m_resItem.name : "?").Append(' ').Append(r.m_amount)
              .Append(" (+").Append(r.m_amountPerLevel).Append(" a level)");
        var shared = drop.m_itemData.m_shared;
        sb.Append('\n').Append("item ").Append(item).Append(": ").Append(shared.m_maxQuality).Append(" levels, attack fires ")
          .Append(Fires(shared.m_attack)).Append(", secondary attack fires ").Append(Fires(shared.m_secondaryAttack));
        return sb.Append('\n').ToString();
    }

    private static string Fires(Attack attack) =>
        attack != null && attack.m_attackProjectile != null ? attack.m_attackProjectile.name : "nothing";

    private static string F(float v) => v.ToString("0.##", CultureInfo.InvariantCulture);

    private static string P(Vector3 v) => "(" + F(v.x) + ", " + F(v.y) + ", " + F(v.z) + ")";

    // What the player sees: the open menu, the mana bar, the player's health, blocking and weapon,
    // and the last messages.
    public static string Screen()
    {
        var sb = new StringBuilder();
        var tiles = MenuTiles(out var canvas);
        if (tiles.Count == 0) sb.Append("menu: closed\n");
        else
        {
            var panel = canvas.transform.Find("Panel");
            sb.Append("menu: ").Append(Text(panel, "Title")).Append('\n').Append("tiles:");
            foreach (var tile in tiles)
            {
                var selected = tile.transform.Find("selected");
                sb.Append(" [").Append(tile.GetComponentInChildren<TMP_Text>()?.text)
                  .Append(selected != null && selected.gameObject.activeSelf ? "*" : "").Append(']');
            }
            sb.Append("\nlabel: ").Append(Text(panel, "Label")).Append('\n');
        }

        var hud = Hud.instance;
        Transform bar = null;
        if (hud != null && hud.m_eitrBarRoot != null && hud.m_eitrBarRoot.parent != null)
            for (int i = 0; i < hud.m_eitrBarRoot.parent.childCount; i++)
            {
                var t = hud.m_eitrBarRoot.parent.GetChild(i);
                if (t != hud.m_eitrBarRoot && t.gameObject && t.GetComponent<Animator>() != null && t.Find("bar_fast") != null) bar = t;
            }
        if (bar == null) sb.Append("mana bar: none\n");
        else
        {
            var fast = bar.Find("bar_fast").GetComponent<GuiBar>();
            var anim = bar.GetComponent<Animator>();
            bool visible = bar.gameObject.activeInHierarchy && anim.GetBool("Visible");
            sb.Append("mana bar: ").Append(Text(bar, "EitrText")).Append(", fill ").Append(F(fast.GetValue()))
              .Append(", width ").Append(F(fast.GetWidth())).Append(visible ? ", visible" : ", hidden").Append('\n');
        }

        var player = Player.m_localPlayer;
        if (player == null) sb.Append("player: logged out\n");
        else
        {
            var weapon = player.GetCurrentWeapon();
            sb.Append("player: health ").Append(F(player.GetHealth())).Append('/').Append(F(player.GetMaxHealth()))
              .Append(", blocking ").Append(player.IsBlocking() ? "yes" : "no")
              .Append(", holding ").Append(weapon == null ? "nothing" : (weapon.m_dropPrefab != null ? weapon.m_dropPrefab.name : Localization.instance.Localize(weapon.m_shared.m_name)) + " level " + weapon.m_quality)
              .Append('\n');
        }

        sb.Append("messages:");
        foreach (var m in MessageHud.Recent) sb.Append("\n  ").Append(m);
        return sb.Append('\n').ToString();
    }

    // Where things are: the local player and every networked object (shields with their radius and
    // fuel, characters and pieces with their health).
    public static string Look()
    {
        var sb = new StringBuilder();
        var player = Player.m_localPlayer;
        if (player != null) sb.Append("player: at ").Append(P(player.transform.position)).Append(", facing ").Append(P(player.transform.forward)).Append('\n');
        foreach (var view in UnityEngine.Object.FindObjectsByType<ZNetView>(FindObjectsSortMode.None))
        {
            if (player != null && view.gameObject == player.gameObject) continue;
            sb.Append("object: ").Append(view.gameObject.name).Append(" at ").Append(P(view.transform.position))
              .Append(", facing ").Append(P(view.transform.forward));
            var gen = view.GetComponent<ShieldGenerator>();
            if (gen != null && gen.m_shieldDome != null)
                sb.Append(", radius ").Append(F(gen.m_shieldDome.transform.localScale.x * 0.5f)).Append(", fuel ").Append(F(gen.GetFuel()));
            var mesh = gen == null ? view.GetComponentInChildren<MeshRenderer>() : null;
            if (mesh != null) sb.Append(", size ").Append(F(Mathf.Max(mesh.bounds.size.x, Mathf.Max(mesh.bounds.size.y, mesh.bounds.size.z))));
            var c = view.GetComponent<Character>();
            if (c != null) sb.Append(", health ").Append(F(c.GetHealth()));
            var piece = view.GetComponent<WearNTear>();
            if (piece != null) sb.Append(", health ").Append(F(view.GetZDO().GetFloat("health", piece.m_health)));
            if (view.transform.localScale != Vector3.one) sb.Append(", scale ").Append(P(view.transform.localScale));
            sb.Append('\n');
        }

        return sb.ToString();
    }

    private static string Text(Transform parent, string child)
    {
        var t = parent != null ? parent.Find(child) : null;
        var text = t != null ? t.GetComponent<TMP_Text>() : null;
        return text != null ? text.text : "";
    }
}
