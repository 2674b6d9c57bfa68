/*
 * Each frame, Update clones the eitr bar's UI hierarchy once per Hud instance and tints the copy's
 * bars. It then resizes, moves and fills the copy from the shield's current and maximum mana.
 * Create finds the copy's fast bar, slow bar, text and animator by rebuilding each original
 * component's path under the eitr root and looking that path up in the clone. Showing and hiding
 * go through the cloned animator's "Visible" flag when there is one; otherwise the whole object is
 * switched on or off. All state is static, so there is one bar for the current Hud.
 */
using ManaShield.Shield;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace ManaShield.UI;

/// <summary>The mana bar: a copy of the eitr bar -- same stone frame, same animations -- tinted blue.
/// The copy follows the eitr bar's position, shifted by the configured vertical offset, and its width
/// follows the maximum mana.</summary>
internal static class ManaHud
{
    /// <summary>
    /// Extra root width on top of the fill width, so the root is always 16 pixels wider than the
    /// bars.
    /// </summary>
    private const float BorderBuffer = 16f;

    private static Hud _hud;
    private static RectTransform _root;
    private static Animator _animator;
    private static GuiBar _fast, _slow;
    private static TMP_Text _text;
    /// <summary>
    /// Starts large so a full bar with no shield stays hidden from the first frame instead of
    /// showing for a second.
    /// </summary>
    private static float _hideTimer = 99999f;

    public static void Update(Hud hud, Player player, float dt)
    {
        if (hud == null || player == null || hud.m_eitrBarRoot == null) return;
        // Rebuilt when the Hud instance changes or when Unity has destroyed the previous copy,
        // because a destroyed root compares equal to null.
        if (_hud != hud || _root == null) Create(hud);
        if (_root == null) return; // creation failed

        var mana = Shield.Mana.Current;
        var max = Shield.Mana.Max;
        // Resetting the timer here keeps the bar hidden when mana becomes available while already
        // full.
        if (max <= 0f) { SetVisible(false); _hideTimer = 99999f; return; }

        // Any missing mana or an active shield holds the timer at zero. Full mana counts up, and
        // the bar hides after one second.
        if (mana < max || Shield.Mana.HasShield) _hideTimer = 0f; else _hideTimer += dt;
        SetVisible(_hideTimer < 1f);

        if (_text != null) _text.text = Mathf.CeilToInt(mana).ToString();
        // For example, a maximum of 100 at 2 pixels per mana gives bars 200 wide and a root 216
        // wide.
        var width = max * PluginConfig.BarPixelsPerMana.Value;
        _root.SetSizeWithCurrentAnchors(RectTransform.Axis.Horizontal, width + BorderBuffer);
        _fast?.SetWidth(width);
        _slow?.SetWidth(width);
        // Recomputed every frame, so the copy moves along with the eitr bar.
        _root.anchoredPosition = hud.m_eitrBarRoot.anchoredPosition + new Vector2(0f, PluginConfig.BarOffsetY.Value);
        // The division is safe because a maximum of zero or below returned earlier.
        _fast?.SetValue(mana / max);
        _slow?.SetValue(mana / max);
    }

    private static void SetVisible(bool visible)
    {
        if (_animator != null) _animator.SetBool("Visible", visible);
        else _root.gameObject.SetActive(visible);
    }

    private static void Create(Hud hud)
    {
        _hud = hud;
        _root = null;
        var eitr = hud.m_eitrBarRoot;
        // Placed under the same parent as the original so anchors and layout match.
        var copy = Object.Instantiate(eitr.gameObject, eitr.parent, false);
        copy.name = "ds_ms_manabar";
        _root = copy.GetComponent<RectTransform>();
        // A reference the Hud leaves unassigned yields null here, and the later ?. calls skip that
        // part.
        _fast = Find<GuiBar>(eitr, hud.m_eitrBarFast ? hud.m_eitrBarFast.transform : null, copy.transform);
        _slow = Find<GuiBar>(eitr, hud.m_eitrBarSlow ? hud.m_eitrBarSlow.transform : null, copy.transform);
        _text = Find<TMP_Text>(eitr, hud.m_eitrText ? hud.m_eitrText.transform : null, copy.transform);
        _animator = Find<Animator>(eitr, hud.m_eitrAnimator ? hud.m_eitrAnimator.transform : null, copy.transform);
        var blue = Tint.Blue;
        Paint(_fast, new Color(blue.r, blue.g, blue.b, 1f));
        // The slow bar is blue mixed 55% toward white, so it stands apart from the opaque fast
        // bar.
        Paint(_slow, Color.Lerp(blue, Color.white, 0.55f));
        Log.Info($"Mana bar created from the eitr bar (fast {_fast != null}, slow {_slow != null}, text {_text != null}, animator {_animator != null}).");
    }

    private static void Paint(GuiBar bar, Color color)
    {
        // Missing bars or images are skipped silently.
        var image = bar != null && bar.m_bar != null ? bar.m_bar.GetComponent<Image>() : null;
        if (image != null) image.color = color;
    }

    /// <summary>The matching component in the copy for a component in the original hierarchy.</summary>
    private static T Find<T>(Transform originalRoot, Transform original, Transform copyRoot) where T : Component
    {
        if (original == null) return null;
        if (original == originalRoot) return copyRoot.GetComponent<T>();
        // A component outside the eitr hierarchy has no counterpart in the clone.
        if (!original.IsChildOf(originalRoot)) return null;
        var path = original.name;
        // Builds a slash-separated path relative to the root, such as "A/B/C", leaving out the
        // root's own name because Transform.Find searches below copyRoot.
        for (var t = original.parent; t != null && t != originalRoot; t = t.parent) path = t.name + "/" + path;
        return copyRoot.Find(path) is Transform found ? found.GetComponent<T>() : null;
    }
}
