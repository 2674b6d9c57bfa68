/*
 * Each frame, Update watches for the block button while the local player holds a Mana Shield staff
 * and no other game window is up. It then fills a panel of tiles on a screen-space canvas that is
 * built once and kept across scenes. Tiles are rebuilt on every open from the staff's level and
 * stored options. Each tile's click writes the choice back through StaffOptions, posts it to the
 * top-left message area and closes the menu. All picks act on the item held in _staff, and the
 * menu shuts as soon as the player stops wielding that item. Closing records the frame so the same
 * press neither reopens the menu nor reaches the player.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using ManaShield.Core;
using ManaShield.Shield;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace ManaShield.UI
{
    // The Mana Shield's pick menu.
    //
    // `block` with the staff in hand opens a row of tiles: MAX, one per size up to the
    // staff's level, and walk-through on or off. Hover a tile and its text appears; click
    // one and the menu closes. Escape, block again, or putting the staff away closes it too.
    internal static class ShieldMenu
    {
        /// <summary>
        /// White at 35% alpha, used for the walk-through icon and caption while walk-through is
        /// off.
        /// </summary>
        private static readonly Color Dimmed = new Color(1f, 1f, 1f, 0.35f);

        /// <summary>
        /// Tiles wrap after eight columns: a level 7 staff has 9 tiles, so it gets 8 columns and 2
        /// rows.
        /// </summary>
        private const int MaxColumns = 8;
        /// <summary>
        /// Font size of the bottom label.
        /// </summary>
        private const float LabelFontSize = 20f;
        /// <summary>
        /// Height of the title row, and also the margin added once to the panel width and twice to
        /// its height.
        /// </summary>
        private const float TitleHeight = 40f;
        private const float LabelHeight = 34f;
        /// <summary>
        /// Extra horizontal room that sets the walk-through tile apart and widens the grid to fit
        /// it.
        /// </summary>
        private const float Gap = 16f;

        private static GameObject _canvas;
        private static RectTransform _panel;
        private static RectTransform _grid;
        private static TextMeshProUGUI _title;
        private static TextMeshProUGUI _label;
        private static readonly List<GameObject> Tiles = new List<GameObject>();
        /// <summary>
        /// The item the menu was opened for. Update compares it with the wielded weapon, and every
        /// pick and text helper reads it.
        /// </summary>
        private static ItemDrop.ItemData _staff;
        /// <summary>
        /// Frame number of the last real close, or -1 before any close; read by CanOpen and
        /// BlocksInput.
        /// </summary>
        private static int _closedFrame = -1;

        /// <summary>
        /// False until the canvas exists; Unity's bool conversion also treats a destroyed canvas as
        /// missing.
        /// </summary>
        public static bool IsOpen => _canvas && _canvas.activeSelf;

        // True while the menu is open and on the frame it closed, so the closing click
        // doesn't also reach the player.
        public static bool BlocksInput => IsOpen || _closedFrame == Time.frameCount;

        /// <summary>
        /// Meant to run once per frame. While open it only checks the close conditions and returns,
        /// so a block press that closes the menu can't reopen it in the same call.
        /// </summary>
        public static void Update()
        {
            var player = Player.m_localPlayer;
            if (IsOpen)
            {
                // Any of these closes the menu: a missing or dead player, a different weapon,
                // another game window, Escape, block again, or the gamepad B button.
                if (!player || player.IsDead() || player.GetCurrentWeapon() != _staff
                    || InventoryGui.IsVisible() || Menu.IsVisible() || Minimap.IsOpen() || Console.IsVisible()
                    || ZInput.GetKeyDown(KeyCode.Escape) || BlockPressed() || ZInput.GetButtonDown("JoyButtonB"))
                {
                    Close();
                }

                return;
            }

            // Opening needs a block press, a player and CanOpen. The wielded item is then checked,
            // so blocking with any other weapon leaves the menu shut.
            if (player && BlockPressed() && CanOpen(player))
            {
                var staff = player.GetCurrentWeapon();
                if (ManaShieldItem.IsManaShield(staff))
                {
                    Open(staff);
                }
            }
        }

        private static bool BlockPressed() => ZInput.GetButtonDown("Block") || ZInput.GetButtonDown("JoyBlock");

        /// <summary>
        /// Refuses on the frame the menu closed, while Casting.Busy is set, and while any game
        /// window, text input, radial, piece selection or focused chat is up. A missing chat
        /// instance counts as unfocused.
        /// </summary>
        private static bool CanOpen(Player player)
        {
            return !player.IsDead() && !player.InPlaceMode() && _closedFrame != Time.frameCount
                && !Casting.Busy
                && !InventoryGui.IsVisible() && !Menu.IsVisible() && !Minimap.IsOpen() && !Console.IsVisible()
                && !global::TextInput.IsVisible() && !StoreGui.IsVisible() && !Hud.InRadial()
                && !Hud.IsPieceSelectionVisible()
                && (!Chat.instance || !Chat.instance.HasFocus());
        }

        /// <summary>
        /// The canvas is made lazily. If the HUD doesn't exist yet, nothing opens and _staff is
        /// left unchanged. _staff is set before BuildTiles and Summary because both read it, and
        /// the canvas is shown last.
        /// </summary>
        private static void Open(ItemDrop.ItemData staff)
        {
            if (!EnsureCanvas())
            {
                return;
            }

            _staff = staff;
            BuildTiles();
            _title.text = Localization.instance.Localize("$item_ds_manashield");
            _label.text = Summary();
            _canvas.SetActive(true);
            Log.Debug($"Opened the staff menu (level {ManaShieldItem.LevelOf(staff)}, size pick {StaffOptions.SizePick(staff)}, walk-through {StaffOptions.WalkThrough(staff)})");
        }

        /// <summary>
        /// A no-op when already closed, so _closedFrame and the 0.2 second take-input delay are set
        /// only on a real close.
        /// </summary>
        public static void Close()
        {
            if (!IsOpen)
            {
                return;
            }

            _canvas.SetActive(false);
            _closedFrame = Time.frameCount;
            PlayerController.SetTakeInputDelay(0.2f);
        }

        /// <summary>
        /// Pick 0 means MAX and any other value is a level number. If a shield or disk already
        /// exists, the message adds the next-cast note, because the stored size only takes effect
        /// on a later cast.
        /// </summary>
        private static void PickSize(int pick)
        {
            StaffOptions.SetSizePick(_staff, pick);
            var name = SizeName(pick);
            if (Mana.HasShield || Mana.HasDisk)
            {
                name += " " + Localization.instance.Localize("$ds_ms_menu_nextcast");
            }
            Picked(name, pick == 0 ? MenuIcons.MaxIcon() : MenuIcons.SizeIcon(pick, ManaShieldItem.MaxLevel));
            Log.Debug($"Size pick {pick}: next bubble {StaffOptions.BubbleDiameter(_staff):0.#} m, next wall {StaffOptions.DiskDiameter(_staff):0.#} m");
        }

        /// <summary>
        /// Flips the stored flag. Unlike a size pick, it is applied at once to an existing shield
        /// or disk through OpenState.ApplyStaff.
        /// </summary>
        private static void PickWalkThrough()
        {
            var player = Player.m_localPlayer;
            var on = !StaffOptions.WalkThrough(_staff);
            StaffOptions.SetWalkThrough(_staff, on);
            if (Mana.HasShield || Mana.HasDisk)
            {
                OpenState.ApplyStaff(player, _staff);
            }
            Picked(WalkName(on, player), MenuIcons.WalkIcon());
            Log.Debug("Walk-through " + (on ? "on" : "off"));
        }

        /// <summary>
        /// Both pick handlers end here, so every click plays the HUD's select effect, shows
        /// "&lt;staff name&gt;: text" with the icon, and closes the menu.
        /// </summary>
        private static void Picked(string text, Sprite icon)
        {
            if (Hud.instance)
            {
                Hud.instance.m_selectItemEffect.Create(Hud.instance.transform.position, Quaternion.identity);
            }
            MessageHud.instance?.ShowMessage(MessageHud.MessageType.TopLeft,
                Localization.instance.Localize("$item_ds_manashield") + ": " + text, 0, icon);
            Close();
        }

        /// <summary>
        /// Formats the bubble and disk diameters for a level with one decimal in invariant culture.
        /// Near-equal values give one number (5 and 5 → "5"); otherwise both are shown (8 and 6.5 →
        /// "8 / 6.5"). The result fills the localized meters string.
        /// </summary>
        private static string Meters(int level)
        {
            var bubble = PluginConfig.BubbleDiameterFor(level);
            var disk = PluginConfig.DiskDiameterFor(level);
            var text = Mathf.Approximately(bubble, disk)
                ? bubble.ToString("0.#", CultureInfo.InvariantCulture)
                : bubble.ToString("0.#", CultureInfo.InvariantCulture) + " / " + disk.ToString("0.#", CultureInfo.InvariantCulture);
            return Localization.instance.Localize("$ds_ms_menu_meters", new[] { text });
        }

        /// <summary>
        /// MAX shows the staff's own level. Any other pick shows the level returned by
        /// StaffSettings.EffectiveLevel for the staff level and the pick.
        /// </summary>
        private static string SizeName(int pick)
        {
            var level = ManaShieldItem.LevelOf(_staff);
            return pick == 0
                ? Localization.instance.Localize("$ds_ms_menu_max", new[] { Meters(level) })
                : Localization.instance.Localize("$ds_ms_menu_size", new[] { Meters(StaffSettings.EffectiveLevel(level, pick)) });
        }

        /// <summary>
        /// Who may walk through comes from OpenState.ScopeFor. Any scope other than Everyone or Guild
        /// reads as self.
        /// </summary>
        private static string WalkName(bool on, Player player)
        {
            var key = OpenState.ScopeFor(player) switch
            {
                OpenScope.Everyone => "$ds_ms_menu_who_all",
                OpenScope.Guild => "$ds_ms_menu_who_guild",
                _ => "$ds_ms_menu_who_self",
            };
            return Localization.instance.Localize(on ? "$ds_ms_menu_walk_on" : "$ds_ms_menu_walk_off",
                new[] { Localization.instance.Localize(key) });
        }

        /// <summary>
        /// The label's text whenever no tile is hovered: the current size and walk-through state,
        /// joined by a dot.
        /// </summary>
        private static string Summary()
        {
            return SizeName(StaffOptions.SizePick(_staff)) + "   ·   " + WalkName(StaffOptions.WalkThrough(_staff), Player.m_localPlayer);
        }

        /// <summary>
        /// The grid outlives each open, so the previous tiles are destroyed before the new ones are
        /// made.
        /// </summary>
        private static void BuildTiles()
        {
            foreach (var tile in Tiles)
            {
                UnityEngine.Object.Destroy(tile);
            }
            Tiles.Clear();

            // Uses the radial's own icon spacing, or 64 when the HUD or its spacing is missing.
            var spacing = Hud.instance && Hud.instance.m_pieceIconSpacing > 0f ? Hud.instance.m_pieceIconSpacing : 64f;
            var level = ManaShieldItem.LevelOf(_staff);
            var pick = StaffOptions.SizePick(_staff);
            // A stored pick above the staff's level lights the MAX ring instead. Only the display
            // changes; the stored value is left as it is.
            if (pick > level)
            {
                pick = 0;
            }

            // MAX, then each level up to the staff's, then walk-through.
            var levels = level + 1;
            // Example: level 3 gives 4 size tiles (MAX, 1, 2, 3) plus walk-through, 5 in all, so 5
            // columns and 1 row. At spacing 64 the grid is 5*64+16 = 336 wide, and the panel is
            // max(336, 420)+40 = 460 wide and 64+40+34+40 = 178 high.
            var count = levels + 1;
            var columns = Mathf.Min(count, MaxColumns);
            var rows = Mathf.CeilToInt((float)count / columns);
            var gridWidth = columns * spacing + Gap;
            _grid.sizeDelta = new Vector2(gridWidth, rows * spacing);
            _panel.sizeDelta = new Vector2(Mathf.Max(gridWidth, 420f) + TitleHeight,
                rows * spacing + TitleHeight + LabelHeight + TitleHeight);

            for (var i = 0; i < count; i++)
            {
                var tile = CreateTile();
                var rect = (RectTransform)tile.transform;
                // Anchored at the grid's top-left, so x grows right and y is negative going down.
                rect.anchorMax = rect.anchorMin = new Vector2(0f, 1f);
                rect.pivot = new Vector2(0.5f, 0.5f);
                var extra = i >= levels ? Gap : 0f;   // walk-through sits off on its own
                // Centre of a cell. For i=4 at spacing 64: x = 4.5*64 + 16 = 304 and y = -32. With
                // 8 columns, i=8 wraps to column 0 of row 1.
                rect.anchoredPosition = new Vector2((i % columns + 0.5f) * spacing + extra, -(i / columns + 0.5f) * spacing);

                // Declared inside the loop so each tile's closures capture their own values.
                System.Action click;
                string hover;
                bool lit;
                var bright = true;
                Sprite icon;
                string caption;
                if (i < levels)
                {
                    // The option equals the index: 0 is MAX, and n is size n.
                    var option = i;
                    icon = option == 0 ? MenuIcons.MaxIcon() : MenuIcons.SizeIcon(option, ManaShieldItem.MaxLevel);
                    caption = option == 0 ? Localization.instance.Localize("$ds_ms_menu_maxshort") : Meters(option);
                    lit = option == pick;
                    hover = SizeName(option);
                    click = () => PickSize(option);
                }
                else
                {
                    var on = StaffOptions.WalkThrough(_staff);
                    icon = MenuIcons.WalkIcon();
                    caption = Localization.instance.Localize(on ? "$ds_ms_menu_on" : "$ds_ms_menu_off");
                    lit = on;
                    // Only the walk-through tile dims, and only while it is off; size tiles always
                    // stay bright.
                    bright = on;
                    hover = WalkName(on, Player.m_localPlayer) + "   ·   " + Localization.instance.Localize(on ? "$ds_ms_menu_turn_off" : "$ds_ms_menu_turn_on");
                    click = PickWalkThrough;
                }

                // Both prefab and fallback tiles have children named "icon" and "selected". Any
                // child that is missing is skipped.
                var iconTransform = tile.transform.Find("icon");
                if (iconTransform)
                {
                    var image = iconTransform.GetComponent<Image>();
                    if (image != null)
                    {
                        image.sprite = icon;
                        image.color = bright ? Color.white : Dimmed;
                        // The icon image is hidden when no sprite was found.
                        image.enabled = icon != null;
                    }
                }

                // The amber ring marks the setting in use.
                var ring = tile.transform.Find("selected");
                if (ring)
                {
                    ring.gameObject.SetActive(lit);
                }

                AddCaption(tile, caption, bright);

                // CreateTile ensures a handler on both its paths, so this lookup isn't
                // null-checked.
                var input = tile.GetComponent<UIInputHandler>();
                input.m_onLeftDown = _ => click();
                // Hovering swaps the label to the tile's text, and leaving restores the summary.
                input.m_onPointerEnter = _ => _label.text = hover;
                input.m_onPointerExit = _ => _label.text = Summary();
                Tiles.Add(tile);
            }
        }

        // A value under every tile; piece tiles don't carry one, so the label is made by
        // hand in the game's piece description font.
        private static void AddCaption(GameObject tile, string text, bool lit)
        {
            // Spans the tile's full width, 18 high and 2 above its bottom edge. It isn't a raycast
            // target, so clicks pass through to the tile.
            var go = new GameObject("ds_ms_caption", typeof(RectTransform), typeof(TextMeshProUGUI));
            go.transform.SetParent(tile.transform, false);
            var rect = (RectTransform)go.transform;
            rect.anchorMin = new Vector2(0f, 0f);
            rect.anchorMax = new Vector2(1f, 0f);
            rect.pivot = new Vector2(0.5f, 0f);
            rect.anchoredPosition = new Vector2(0f, 2f);
            rect.sizeDelta = new Vector2(0f, 18f);
            var label = go.GetComponent<TextMeshProUGUI>();
            // When the HUD or its font is missing, the default TextMeshPro font is kept.
            var source = Hud.instance ? Hud.instance.m_pieceDescription : null;
            if (source && source.font)
            {
                label.font = source.font;
            }
            label.text = text;
            label.fontSize = 15f;
            label.fontStyle = FontStyles.Bold;
            label.color = lit ? Color.white : Dimmed;
            label.alignment = TextAlignmentOptions.Center;
            label.textWrappingMode = TextWrappingModes.NoWrap;
            label.outlineWidth = 0.25f;
            label.outlineColor = new Color32(0, 0, 0, 255);
            label.raycastTarget = false;
        }

        // The radial's own tile when there is one, without its tooltip and its upgrades tag.
        private static GameObject CreateTile()
        {
            // The clone is parented to the grid, and its tooltips are removed, including those on
            // inactive children. Handlers are cleared so it carries no radial callbacks before
            // BuildTiles assigns its own.
            if (Hud.instance && Hud.instance.m_pieceIconPrefab)
            {
                var tile = UnityEngine.Object.Instantiate(Hud.instance.m_pieceIconPrefab, _grid);
                tile.SetActive(true);
                foreach (var tooltip in tile.GetComponentsInChildren<UITooltip>(true))
                {
                    UnityEngine.Object.Destroy(tooltip);
                }
                var upgrades = tile.transform.Find("upgrade");
                if (upgrades)
                {
                    upgrades.gameObject.SetActive(false);
                }
                var input = tile.GetComponent<UIInputHandler>();
                if (input)
                {
                    input.m_onLeftDown = null;
                    input.m_onRightDown = null;
                    input.m_onPointerEnter = null;
                    input.m_onPointerExit = null;
                }
                else
                {
                    // A clone without a handler gets one, so BuildTiles can always assign
                    // callbacks.
                    tile.AddComponent<UIInputHandler>();
                }

                return tile;
            }

            // The prefab's look, drawn by hand only when it is missing.
            var fallback = new GameObject("tile", typeof(RectTransform), typeof(Image), typeof(UIInputHandler));
            fallback.transform.SetParent(_grid, false);
            ((RectTransform)fallback.transform).sizeDelta = new Vector2(56f, 56f);
            fallback.GetComponent<Image>().color = new Color(0f, 0f, 0f, 0.6f);

            var ring = new GameObject("selected", typeof(RectTransform), typeof(Image));
            ring.transform.SetParent(fallback.transform, false);
            Stretch((RectTransform)ring.transform, -3f);
            ring.GetComponent<Image>().color = new Color(1f, 0.65f, 0.1f, 0.9f);
            ring.GetComponent<Image>().raycastTarget = false;

            var bg = new GameObject("bg", typeof(RectTransform), typeof(Image));
            bg.transform.SetParent(fallback.transform, false);
            Stretch((RectTransform)bg.transform, 0f);
            bg.GetComponent<Image>().color = new Color(0.1f, 0.1f, 0.1f, 1f);
            bg.GetComponent<Image>().raycastTarget = false;

            var icon = new GameObject("icon", typeof(RectTransform), typeof(Image));
            icon.transform.SetParent(fallback.transform, false);
            Stretch((RectTransform)icon.transform, 6f);
            icon.GetComponent<Image>().preserveAspect = true;
            icon.GetComponent<Image>().raycastTarget = false;

            return fallback;
        }

        /// <summary>
        /// Built once and kept across scene loads. It returns false without a HUD, since styling
        /// reads the HUD's window and font. Sorting order 100 draws it over lower-ordered canvases,
        /// and the scaler matches a 1920x1080 reference, half by width and half by height.
        /// </summary>
        private static bool EnsureCanvas()
        {
            if (_canvas)
            {
                return true;
            }
            if (!Hud.instance)
            {
                return false;
            }

            _canvas = new GameObject("ManaShieldMenuCanvas", typeof(RectTransform), typeof(Canvas), typeof(CanvasScaler), typeof(GraphicRaycaster));
            UnityEngine.Object.DontDestroyOnLoad(_canvas);
            var canvas = _canvas.GetComponent<Canvas>();
            canvas.renderMode = RenderMode.ScreenSpaceOverlay;
            canvas.sortingOrder = 100;
            var scaler = _canvas.GetComponent<CanvasScaler>();
            scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
            scaler.referenceResolution = new Vector2(1920f, 1080f);
            scaler.matchWidthOrHeight = 0.5f;

            var panel = new GameObject("Panel", typeof(RectTransform), typeof(Image));
            panel.transform.SetParent(_canvas.transform, false);
            _panel = (RectTransform)panel.transform;
            _panel.anchorMin = _panel.anchorMax = new Vector2(0.5f, 0.5f);
            _panel.pivot = new Vector2(0.5f, 0.5f);
            // Centred on screen and raised 120.
            _panel.anchoredPosition = new Vector2(0f, 120f);
            StylePanel(panel.GetComponent<Image>());

            _title = CreateText("Title", 26f, new Color(1f, 0.75f, 0.3f));
            var titleRect = _title.rectTransform;
            titleRect.anchorMin = new Vector2(0f, 1f);
            titleRect.anchorMax = new Vector2(1f, 1f);
            titleRect.pivot = new Vector2(0.5f, 1f);
            titleRect.anchoredPosition = new Vector2(0f, -10f);
            titleRect.sizeDelta = new Vector2(0f, TitleHeight);

            var grid = new GameObject("Grid", typeof(RectTransform));
            grid.transform.SetParent(_panel, false);
            _grid = (RectTransform)grid.transform;
            _grid.anchorMin = _grid.anchorMax = new Vector2(0.5f, 1f);
            _grid.pivot = new Vector2(0.5f, 1f);
            // Hangs from the panel's top centre, 50 down, below the title.
            _grid.anchoredPosition = new Vector2(0f, -50f);

            _label = CreateText("Label", LabelFontSize, Color.white);
            var labelRect = _label.rectTransform;
            labelRect.anchorMin = new Vector2(0f, 0f);
            labelRect.anchorMax = new Vector2(1f, 0f);
            labelRect.pivot = new Vector2(0.5f, 0f);
            labelRect.anchoredPosition = new Vector2(0f, 10f);
            // Sits at the panel's bottom, 10 up, and 20 narrower than the panel (10 in from each
            // side).
            labelRect.sizeDelta = new Vector2(-20f, LabelHeight);

            // Built hidden; Open shows it after filling the tiles.
            _canvas.SetActive(false);
            return true;
        }

        // The game's own window frame, or plain dark backing when none is found.
        private static void StylePanel(Image image)
        {
            Image borrowed = null;
            if (Hud.instance.m_pieceSelectionWindow)
            {
                foreach (var candidate in Hud.instance.m_pieceSelectionWindow.GetComponentsInChildren<Image>(true))
                {
                    if (candidate.sprite && candidate.type == Image.Type.Sliced)
                    {
                        borrowed = candidate;
                        break;
                    }
                }
            }

            if (borrowed)
            {
                image.sprite = borrowed.sprite;
                image.type = Image.Type.Sliced;
                image.color = borrowed.color;
                image.pixelsPerUnitMultiplier = borrowed.pixelsPerUnitMultiplier;
            }
            else
            {
                image.color = new Color(0f, 0f, 0f, 0.85f);
            }
        }

        // Centred single-line text in the game's piece description font.
        private static TextMeshProUGUI CreateText(string name, float size, Color color)
        {
            var go = new GameObject(name, typeof(RectTransform), typeof(TextMeshProUGUI));
            go.transform.SetParent(_panel, false);
            var text = go.GetComponent<TextMeshProUGUI>();
            var source = Hud.instance.m_pieceDescription;
            if (source && source.font)
            {
                text.font = source.font;
            }
            text.fontSize = size;
            text.color = color;
            text.alignment = TextAlignmentOptions.Center;
            text.textWrappingMode = TextWrappingModes.NoWrap;
            text.overflowMode = TextOverflowModes.Ellipsis;
            text.raycastTarget = false;
            return text;
        }

        /// <summary>
        /// Fills the parent, inset by the given amount on each side; a negative inset grows past
        /// the edges.
        /// </summary>
        private static void Stretch(RectTransform rect, float inset)
        {
            rect.anchorMin = Vector2.zero;
            rect.anchorMax = Vector2.one;
            rect.offsetMin = new Vector2(inset, inset);
            rect.offsetMax = new Vector2(-inset, -inset);
        }
    }
}
