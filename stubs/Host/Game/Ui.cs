/*
 * Stand-in for the game's UI: the Hud (eitr bar, piece-selection tile prefab and texts), GuiBar,
 * MessageHud (prints what a player would see to System.Console.Out and keeps the last lines for
 * the runner's `screen`), Localization ($tokens and $1.. words), the other windows (all closed),
 * Chat and the UI event handler and tooltip of a tile.
 */
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using TMPro;
using UnityEngine;

public class Hud : MonoBehaviour
{
    public static Hud instance { get; private set; }

    public RectTransform m_eitrBarRoot;
    public GuiBar m_eitrBarFast;
    public GuiBar m_eitrBarSlow;
    public TMP_Text m_eitrText;
    public Animator m_eitrAnimator;
    public GameObject m_pieceIconPrefab;
    public float m_pieceIconSpacing = 64f;
    public TMP_Text m_pieceDescription;
    public GameObject m_pieceSelectionWindow;
    public EffectList m_selectItemEffect = new EffectList();

    private void Awake() => instance = this;

    private void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    // Called by the loop each frame; the plug-in's HUD work is patched onto it.
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Update()
    {
    }

    public static bool InRadial() => false;

    public static bool IsPieceSelectionVisible() => false;
}

// A bar of a given full width; m_bar is the filled part, sized width × value.
public class GuiBar : MonoBehaviour
{
    public RectTransform m_bar;
    private float m_width;
    private float m_value = 1f;

    public void SetWidth(float width)
    {
        m_width = width;
        var rect = GetComponent<RectTransform>();
        if (rect != null) rect.sizeDelta = new Vector2(width, rect.sizeDelta.y);
        Apply();
    }

    public void SetValue(float value)
    {
        m_value = Mathf.Clamp01(value);
        Apply();
    }

    public float GetValue() => m_value;

    public float GetWidth() => m_width;

    private void Apply()
    {
        if (m_bar != null) m_bar.sizeDelta = new Vector2(m_width * m_value, m_bar.sizeDelta.y);
    }
}

public class MessageHud : MonoBehaviour
{
    public enum MessageType
    {
        TopLeft = 1,
        Center = 2,
    }

    public static MessageHud instance { get; private set; }

    // The last lines shown, oldest first (the runner's `screen`).
    public static readonly List<string> Recent = new List<string>();

    private void Awake() => instance = this;

    private void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    public void ShowMessage(MessageType type, string text, int amount = 0, Sprite icon = null)
    {
        var line = "[" + type + "] " + Localization.instance.Localize(text) + (amount > 1 ? " x" + amount : "");
        System.Console.Out.WriteLine(line);
        Recent.Add(line);
        if (Recent.Count > 5) Recent.RemoveAt(0);
    }
}

public class Localization
{
    public static Localization instance { get; } = new Localization();

    private static readonly Regex Token = new Regex(@"\$[A-Za-z_][A-Za-z0-9_]*");
    private readonly Dictionary<string, string> m_words = new Dictionary<string, string>();

    // Keys without the `$`.
    public void AddWord(string key, string value) => m_words[key] = value;

    // Each $token with a word is replaced by it; unknown tokens stay as they are.
    public string Localize(string text)
    {
        if (string.IsNullOrEmpty(text)) return text;
        return Token.Replace(text, m => m_words.TryGetValue(m.Value.Substring(1), out var word) ? word : m.Value);
    }

    public string Localize(string text, params string[] words)
    {
        text = Localize(text);
        for (var i = words.Length; i >= 1; i--) text = text.Replace("$" + i, words[i - 1]);
        return text;
    }
}

// The game's other windows: none of them is ever open here.
public static class InventoryGui
{
    public static bool IsVisible() => false;
}

public static class Menu
{
    public static bool IsVisible() => false;
}

public static class Minimap
{
    public static bool IsOpen() => false;
}

public static class Console
{
    public static bool IsVisible() => false;
}

public static class TextInput
{
    public static bool IsVisible() => false;
}

public static class StoreGui
{
    public static bool IsVisible() => false;
}

public class Chat : MonoBehaviour
{
    public static Chat instance { get; }

    public bool HasFocus() => false;
}

// Pointer events of a UI element; the runner's hover and click call them.
public class UIInputHandler : MonoBehaviour
{
    public System.Action<UIInputHandler> m_onLeftDown;
    public System.Action<UIInputHandler> m_onRightDown;
    public System.Action<UIInputHandler> m_onPointerEnter;
    public System.Action<UIInputHandler> m_onPointerExit;
}

public class UITooltip : MonoBehaviour
{
}
