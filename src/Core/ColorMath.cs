/*
 * Colour helpers for the open-shield tint: reading a guild's "#rrggbb" colour and brightening it
 * so it shows on the dome.
 */
namespace ManaShield.Core
{
    public static class ColorMath
    {
        /// <summary>"#rrggbb" or "rrggbb" into 0..1 channels; false (and black) for anything else.</summary>
        public static bool TryParseHex(string text, out float r, out float g, out float b)
        {
            r = g = b = 0f;
            if (text == null) return false;
            string hex = text.StartsWith('#') ? text.Substring(1) : text;
            if (hex.Length != 6) return false;
            var c = new int[6];
            for (int i = 0; i < 6; i++)
            {
                c[i] = Digit(hex[i]);
                if (c[i] < 0) return false;
            }
            r = (c[0] * 16 + c[1]) / 255f;
            g = (c[2] * 16 + c[3]) / 255f;
            b = (c[4] * 16 + c[5]) / 255f;
            return true;
        }

        /// <summary>Scales the colour so its brightest channel is 1; black stays black.</summary>
        public static void Brighten(ref float r, ref float g, ref float b)
        {
            float max = System.Math.Max(r, System.Math.Max(g, b));
            if (max <= 0f) return;
            r /= max;
            g /= max;
            b /= max;
        }

        private static int Digit(char c)
        {
            if (c >= '0' && c <= '9') return c - '0';
            if (c >= 'a' && c <= 'f') return c - 'a' + 10;
            if (c >= 'A' && c <= 'F') return c - 'A' + 10;
            return -1;
        }
    }
}
