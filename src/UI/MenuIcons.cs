/*
 * Draws 128×128 icons in software into Color arrays. Each shape — filled disc, ring or thick
 * segment — is a signed-distance function passed to Paint, which blends anti-aliased coverage over
 * the pixels inside the shape's bounding box. Shapes drawn later in a method cover earlier ones.
 * ToSprite then uploads the finished array into a texture and wraps it in a sprite. Each icon is
 * cached in a static field, so it is built only on the first call.
 */
using System;
using UnityEngine;

namespace ManaShield.UI;

/// <summary>Vector-drawn sprites for the menu buttons: a walking figure beside a disc, and a size ladder --
/// bigger rings reading as a bigger size, with an upward arrow on the top badge.
/// Procedural so the graphics need no art assets.</summary>
internal static class MenuIcons
{
    private static readonly Color Cyan = new(0.35f, 0.9f, 1f, 1f);
    private static readonly Color White = new(1f, 1f, 1f, 1f);
    /// <summary>
    /// Slot 0 is never filled, because levels are clamped to at least 1.
    /// </summary>
    private static readonly Sprite[] SizeIcons = new Sprite[8]; // index = size level

    private const int Size = 128;
    private static Sprite _maxIcon, _walkIcon;

    /// <summary>Ring for a size level: bigger radius with level.</summary>
    public static Sprite SizeIcon(int level, int maxLevel)
    {
        // Levels outside the array are clamped, so 0 draws level 1 and 12 draws level 7.
        level = Mathf.Clamp(level, 1, SizeIcons.Length - 1);
        // The cache is keyed by level alone, so the radius from the first maxLevel seen for a
        // level is the one reused.
        if (SizeIcons[level] != null) return SizeIcons[level];
        // Radius runs from 16 at level 1 to 54 at maxLevel. With maxLevel 4, level 2 gives 16 +
        // 38/3 ≈ 28.7. A maxLevel of 1 or less always gives 54.
        var r = Mathf.Lerp(16f, 54f, maxLevel > 1 ? (level - 1f) / (maxLevel - 1f) : 1f);
        var px = new Color[Size * Size];
        // The translucent fill goes down first so the ring outline is drawn over its edge.
        Fill(px, 64f, 64f, r, new Color(Cyan.r, Cyan.g, Cyan.b, 0.18f));
        Ring(px, 64f, 64f, r, 5f, Cyan);
        return SizeIcons[level] = ToSprite(px, "ds_ms_size" + level);
    }

    /// <summary>The top badge: two rings with an upward arrow inside.</summary>
    public static Sprite MaxIcon()
    {
        if (_maxIcon != null) return _maxIcon;
        var px = new Color[Size * Size];
        Fill(px, 64f, 64f, 54f, new Color(Cyan.r, Cyan.g, Cyan.b, 0.18f));
        Ring(px, 64f, 64f, 54f, 5f, Cyan);
        // A thinner, half-transparent inner ring at radius 40 inside the outer one.
        Ring(px, 64f, 64f, 40f, 3f, new Color(Cyan.r, Cyan.g, Cyan.b, 0.6f));
        // Texture rows count upward from the bottom, so the tip at y 88 points up and the two
        // following strokes form the arrowhead.
        Line(px, 64f, 46f, 64f, 86f, 4f, White); // arrow shaft
        Line(px, 64f, 88f, 52f, 74f, 4f, White);
        Line(px, 64f, 88f, 76f, 74f, 4f, White);
        return _maxIcon = ToSprite(px, "ds_ms_sizemax");
    }

    public static Sprite WalkIcon()
    {
        if (_walkIcon != null) return _walkIcon;
        var px = new Color[Size * Size];
        // The disc is centred right of the middle and reaches x 146, so Paint's clamping cuts it
        // off at the right edge.
        Fill(px, 96f, 64f, 50f, new Color(Cyan.r, Cyan.g, Cyan.b, 0.16f));
        Ring(px, 96f, 64f, 50f, 5f, Cyan);
        // A walking stickman.
        Fill(px, 64f, 102f, 10f, White); // head
        // Segments share endpoints, for example the hip at (50, 60), so the round caps join the
        // limbs without gaps.
        Line(px, 61f, 89f, 50f, 60f, 6.5f, White); // spine
        Line(px, 59f, 84f, 74f, 74f, 6.5f, White); // arms
        Line(px, 74f, 74f, 84f, 86f, 6.5f, White);
        Line(px, 59f, 84f, 44f, 76f, 6.5f, White);
        Line(px, 44f, 76f, 36f, 86f, 6.5f, White);
        Line(px, 50f, 60f, 68f, 46f, 6.5f, White); // legs
        Line(px, 68f, 46f, 70f, 22f, 6.5f, White);
        Line(px, 50f, 60f, 38f, 40f, 6.5f, White);
        Line(px, 38f, 40f, 20f, 34f, 6.5f, White);
        return _walkIcon = ToSprite(px, "ds_ms_walk");
    }

    private static Sprite ToSprite(Color[] px, string name)
    {
        // No mipmaps; clamp wrapping stops bilinear filtering from bleeding pixels in from the
        // opposite edge.
        var tex = new Texture2D(Size, Size, TextureFormat.RGBA32, false) { name = name, wrapMode = TextureWrapMode.Clamp, filterMode = FilterMode.Bilinear };
        tex.SetPixels(px);
        tex.Apply();
        // The rectangle covers the whole texture. The pivot is centred at 100 pixels per unit.
        var sprite = Sprite.Create(tex, new Rect(0, 0, Size, Size), new Vector2(0.5f, 0.5f), 100f);
        sprite.name = name;
        return sprite;
    }

    /// <summary>
    /// Distance is negative inside the disc and zero on its edge. The box is padded by one pixel
    /// for the soft edge.
    /// </summary>
    private static void Fill(Color[] px, float cx, float cy, float r, Color c) =>
        Paint(px, cx - r - 1, cy - r - 1, cx + r + 1, cy + r + 1, c, (x, y) => Mathf.Sqrt((x - cx) * (x - cx) + (y - cy) * (y - cy)) - r);

    /// <summary>
    /// A band `width` wide centred on radius r: distance to the circle minus half the width.
    /// </summary>
    private static void Ring(Color[] px, float cx, float cy, float r, float width, Color c) =>
        Paint(px, cx - r - width, cy - r - width, cx + r + width, cy + r + width, c, (x, y) => Mathf.Abs(Mathf.Sqrt((x - cx) * (x - cx) + (y - cy) * (y - cy)) - r) - width * 0.5f);

    private static void Line(Color[] px, float x0, float y0, float x1, float y1, float width, Color c) =>
        Paint(px, Mathf.Min(x0, x1) - width, Mathf.Min(y0, y1) - width, Mathf.Max(x0, x1) + width, Mathf.Max(y0, y1) + width, c, (x, y) =>
        {
            var dx = x1 - x0; var dy = y1 - y0;
            // Projects the point onto the segment and clamps t to [0,1], so the ends become round
            // caps. A zero-length segment uses t = 0 and draws a dot.
            var t = dx * dx + dy * dy > 0f ? Mathf.Clamp01(((x - x0) * dx + (y - y0) * dy) / (dx * dx + dy * dy)) : 0f;
            var ex = x - (x0 + dx * t); var ey = y - (y0 + dy * t);
            return Mathf.Sqrt(ex * ex + ey * ey) - width * 0.5f;
        });

    /// <summary>Anti-aliased coverage from a signed-distance function, alpha-blended over the pixels.</summary>
    private static void Paint(Color[] px, float xMin, float yMin, float xMax, float yMax, Color c, Func<float, float, float> distance)
    {
        // The bounding box is clamped to the texture, so shapes that run past an edge are clipped
        // instead of indexing out of range.
        var x0 = Mathf.Clamp(Mathf.FloorToInt(xMin), 0, Size - 1); var x1 = Mathf.Clamp(Mathf.CeilToInt(xMax), 0, Size - 1);
        var y0 = Mathf.Clamp(Mathf.FloorToInt(yMin), 0, Size - 1); var y1 = Mathf.Clamp(Mathf.CeilToInt(yMax), 0, Size - 1);
        for (var y = y0; y <= y1; y++)
            for (var x = x0; x <= x1; x++)
            {
                // Sampled at the pixel centre. Coverage is full at distance −0.5 or less and zero
                // at 0.5 or more, so a pixel centred on the edge (distance 0) gets 0.5.
                var coverage = Mathf.Clamp01(0.5f - distance(x + 0.5f, y + 0.5f));
                if (coverage <= 0f) continue;
                var src = c.a * coverage;
                var dst = px[y * Size + x];
                // Standard "over" compositing. For white at source alpha 0.5 over a clear pixel, a
                // = 0.5 and rgb = white × 0.5 / 0.5 = white.
                var a = src + dst.a * (1f - src);
                var rgb = a > 0f ? (c * src + dst * dst.a * (1f - src)) / a : Color.clear;
                // The colour arithmetic above also scales the alpha channel, so the composited
                // alpha is written back afterwards.
                rgb.a = a;
                px[y * Size + x] = rgb;
            }
    }
}
