/*
 * Stand-in for TextMeshPro (namespace TMPro) as plain data: TMP_Text with its text and styling
 * fields, TextMeshProUGUI, TMP_FontAsset and the style enums. Nothing is drawn.
 */
using UnityEngine;
using UnityEngine.UI;

namespace TMPro
{
    [System.Flags]
    public enum FontStyles { Bold = 1 }
    public enum TextAlignmentOptions { TopLeft = 257, Center = 514 }
    public enum TextWrappingModes { NoWrap, Normal }
    public enum TextOverflowModes { Ellipsis = 1 }

    public class TMP_FontAsset : ScriptableObject { }

    public abstract class TMP_Text : Graphic
    {
        public virtual string text { get; set; } = "";
        public TMP_FontAsset font { get; set; }
        public float fontSize { get; set; } = 36f;
        public FontStyles fontStyle { get; set; }
        public TextAlignmentOptions alignment { get; set; } = TextAlignmentOptions.TopLeft;
        public TextWrappingModes textWrappingMode { get; set; } = TextWrappingModes.Normal;
        public TextOverflowModes overflowMode { get; set; }
        public float outlineWidth { get; set; }
        public Color32 outlineColor { get; set; } = new Color32(0, 0, 0, 255);
    }

    public class TextMeshProUGUI : TMP_Text { }
}
