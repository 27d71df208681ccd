using System.Collections.Generic;
using UnityEngine;

namespace VoidCrewVRUIFix
{
    /// <summary>
    /// A tiny bitmap font for text drawn straight into texture pixels: the FPS counter and the
    /// HUD layers' placeholders. Each glyph is 5 pixels wide and 7 tall, with a 1-pixel gap
    /// between characters.
    /// </summary>
    internal static class PixelFont
    {
        private const int GlyphWidth = 5;
        private const int GlyphHeight = 7;
        private const int Advance = GlyphWidth + 1;

        // One byte per row, top row first; bit 4 is the leftmost pixel. A character missing here
        // is drawn as a blank of the same width.
        private static readonly Dictionary<char, byte[]> Glyphs = new Dictionary<char, byte[]>
        {
            { '0', new byte[] { 0x0E, 0x11, 0x13, 0x15, 0x19, 0x11, 0x0E } },
            { '1', new byte[] { 0x04, 0x0C, 0x04, 0x04, 0x04, 0x04, 0x0E } },
            { '2', new byte[] { 0x0E, 0x11, 0x01, 0x02, 0x04, 0x08, 0x1F } },
            { '3', new byte[] { 0x1F, 0x02, 0x04, 0x02, 0x01, 0x11, 0x0E } },
            { '4', new byte[] { 0x02, 0x06, 0x0A, 0x12, 0x1F, 0x02, 0x02 } },
            { '5', new byte[] { 0x1F, 0x10, 0x1E, 0x01, 0x01, 0x11, 0x0E } },
            { '6', new byte[] { 0x06, 0x08, 0x10, 0x1E, 0x11, 0x11, 0x0E } },
            { '7', new byte[] { 0x1F, 0x01, 0x02, 0x04, 0x08, 0x08, 0x08 } },
            { '8', new byte[] { 0x0E, 0x11, 0x11, 0x0E, 0x11, 0x11, 0x0E } },
            { '9', new byte[] { 0x0E, 0x11, 0x11, 0x0F, 0x01, 0x02, 0x0C } },
            { '-', new byte[] { 0x00, 0x00, 0x00, 0x1F, 0x00, 0x00, 0x00 } },
            { 'A', new byte[] { 0x0E, 0x11, 0x11, 0x1F, 0x11, 0x11, 0x11 } },
            { 'B', new byte[] { 0x1E, 0x11, 0x11, 0x1E, 0x11, 0x11, 0x1E } },
            { 'C', new byte[] { 0x0E, 0x11, 0x10, 0x10, 0x10, 0x11, 0x0E } },
            { 'D', new byte[] { 0x1E, 0x11, 0x11, 0x11, 0x11, 0x11, 0x1E } },
            { 'E', new byte[] { 0x1F, 0x10, 0x10, 0x1E, 0x10, 0x10, 0x1F } },
            { 'F', new byte[] { 0x1F, 0x10, 0x10, 0x1E, 0x10, 0x10, 0x10 } },
            { 'H', new byte[] { 0x11, 0x11, 0x11, 0x1F, 0x11, 0x11, 0x11 } },
            { 'I', new byte[] { 0x0E, 0x04, 0x04, 0x04, 0x04, 0x04, 0x0E } },
            { 'J', new byte[] { 0x07, 0x02, 0x02, 0x02, 0x02, 0x12, 0x0C } },
            { 'O', new byte[] { 0x0E, 0x11, 0x11, 0x11, 0x11, 0x11, 0x0E } },
            { 'P', new byte[] { 0x1E, 0x11, 0x11, 0x1E, 0x10, 0x10, 0x10 } },
            { 'R', new byte[] { 0x1E, 0x11, 0x11, 0x1E, 0x14, 0x12, 0x11 } },
            { 'S', new byte[] { 0x0F, 0x10, 0x10, 0x0E, 0x01, 0x01, 0x1E } },
            { 'T', new byte[] { 0x1F, 0x04, 0x04, 0x04, 0x04, 0x04, 0x04 } },
            { 'U', new byte[] { 0x11, 0x11, 0x11, 0x11, 0x11, 0x11, 0x0E } },
            { 'V', new byte[] { 0x11, 0x11, 0x11, 0x11, 0x11, 0x0A, 0x04 } },
        };

        /// <summary>The width in pixels of the text drawn at the given scale; no gap follows the last character.</summary>
        public static int Width(string text, int scale)
        {
            return string.IsNullOrEmpty(text) ? 0 : (text.Length * Advance - 1) * scale;
        }

        /// <summary>
        /// Draws the text into a pixel buffer laid out for Texture2D.SetPixels32 (row 0 at the
        /// bottom), with its bottom-left corner at (x, y). Each font pixel becomes a scale x scale
        /// block; pixels that fall outside the buffer are skipped.
        /// </summary>
        public static void Draw(Color32[] pixels, int width, int height, string text, int x, int y, int scale, Color32 colour)
        {
            for (int i = 0; i < text.Length; i++)
            {
                byte[] glyph;
                if (!Glyphs.TryGetValue(text[i], out glyph))
                {
                    continue;
                }
                int left = x + i * Advance * scale;
                for (int row = 0; row < GlyphHeight; row++)
                {
                    // The glyph's top row is drawn highest, so it lands on the buffer's upper rows.
                    int bottom = y + (GlyphHeight - 1 - row) * scale;
                    for (int column = 0; column < GlyphWidth; column++)
                    {
                        if ((glyph[row] & (0x10 >> column)) != 0)
                        {
                            Fill(pixels, width, height, left + column * scale, bottom, scale, colour);
                        }
                    }
                }
            }
        }

        private static void Fill(Color32[] pixels, int width, int height, int left, int bottom, int size, Color32 colour)
        {
            for (int py = Mathf.Max(0, bottom); py < Mathf.Min(height, bottom + size); py++)
            {
                for (int px = Mathf.Max(0, left); px < Mathf.Min(width, left + size); px++)
                {
                    pixels[py * width + px] = colour;
                }
            }
        }
    }
}
