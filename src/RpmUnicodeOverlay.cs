/*
 * Draws characters beyond the base monitor's text range on top of a monitor screen. SetPage runs
 * first for each page: Mask records every code point above 0x24F with its row, column, cell count
 * and colour, and blanks it so the base text keeps its layout. The font file is loaded once into a
 * static table shared by all instances. RenderUnicode then clears the screen, draws the
 * background, rasterises uncached glyphs into a 1024-pixel atlas and draws one textured quad per
 * glyph. After any exception, pages pass through unchanged and only the background is drawn.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using UnityEngine;

namespace Veldalix
{
    public class RpmUnicodeOverlay: InternalModule
    {
        /// <summary>
        /// Keyed by code point; each value is a 16-row 1-bit bitmap, so its byte length is twice
        /// the glyph width.
        /// </summary>
        static Dictionary<int, byte[]> font;
        /// <summary>
        /// Set after one failed load so no overlay retries reading the file.
        /// </summary>
        static bool fontFailed;
        /// <summary>
        /// Each glyph gets an 18-pixel tile with a 1-pixel border around its 16x16 bitmap; 56 tiles
        /// use 1008 of the 1024 pixels per row.
        /// </summary>
        const int AtlasSize = 1024, Tile = 18, TilesPerRow = 56;
        [KSPField]
        public string backgroundTextureURL = "JSI/RasterPropMonitor/Library/Textures/bg01";
        readonly List<RpmUnicodeGlyph> glyphs = new List<RpmUnicodeGlyph>();
        /// <summary>
        /// Its count is also the index of the next free tile.
        /// </summary>
        readonly Dictionary<int, Rect> atlasRects = new Dictionary<int, Rect>();
        Texture2D atlas, background;
        Material material;
        int columns, rows;
        bool failed;
        /// <summary>
        /// Width and height are the text grid in cells, kept for sizing cells at render time. An
        /// error, a missing font or a page with no masked glyphs returns the page unchanged.
        /// </summary>
        public string SetPage(string page, int width, int height)
        {
            columns = Math.Max(1, width); rows = Math.Max(1, height);
            if (failed)
                return page;
            try {
                string masked = RpmUnicodeText.Mask(page, glyphs);
                if (glyphs.Count == 0)
                    return page;
                if (!EnsureFont()) {
                    // Clearing the list makes RenderUnicode skip glyphs, matching the unmasked
                    // page returned here.
                    glyphs.Clear();
                    return page;
                }
                return masked;
            } catch (Exception ex) {
                failed = true; glyphs.Clear();
                Log.Exception("RPM Unicode text", ex);
                return page;
            }
        }
        /// <summary>
        /// Loads the shared font on first use and creates this instance's material and atlas; a
        /// missing shader throws, so SetPage marks the instance failed.
        /// </summary>
        bool EnsureFont()
        {
            if (fontFailed)
                return false;
            if (font == null) {
                try {
                    using (var file = File.OpenRead(Path.Combine(KSPUtil.ApplicationRootPath, "GameData/Veldalix/Fonts/unicode.bin")))
                        font = RpmUnicodeFontData.Read(file);
                    Log.Info("RPM Unicode font: loaded " + font.Count + " glyphs");
                } catch (Exception ex) {
                    fontFailed = true;
                    Log.Exception("RPM Unicode font", ex);
                    return false;
                }
            }
            if (material == null) {
                var shader = RpmShaderLoader.Load() as Shader;
                if (shader == null)
                    shader = Shader.Find("RPM/FontShader");
                if (shader == null)
                    throw new InvalidOperationException("RPM font shader is not loaded");
                material = new Material(shader);
                atlas = new Texture2D(AtlasSize, AtlasSize, TextureFormat.RGBA32, false);
                atlas.filterMode = FilterMode.Point;
                atlas.wrapMode = TextureWrapMode.Clamp;
                material.mainTexture = atlas;
            }
            return true;
        }
        /// <summary>
        /// Returns a code's atlas UV rect, rasterising it into the next free tile on first use and
        /// setting changed so the caller uploads once. For tile index 57: x = 57 % 56 * 18 + 1 =
        /// 19, y = 57 / 56 * 18 + 1 = 19.
        /// </summary>
        Rect Glyph(int code, ref bool changed)
        {
            if (atlasRects.TryGetValue(code, out var rect))
                return rect;
            if (!font.TryGetValue(code, out var glyph))
                glyph = font[63];
            // A row takes width/8 bytes over 16 rows, so a 32-byte entry is 16 pixels wide and a
            // 16-byte one is 8.
            int width = glyph.Length / 2, x = atlasRects.Count % TilesPerRow * Tile + 1,
                y = atlasRects.Count / TilesPerRow * Tile + 1;
            var colors = new Color32[256];
            for (int row = 0; row < 16; row++) {
                for (int column = 0; column < width; column++) {
                    // Bits are read most significant first: column 0 is bit 0x80 of the row's
                    // first byte.
                    bool set = (glyph[row * (width / 8) + column / 8] & (0x80 >> column % 8)) != 0;
                    // Texture rows start at the bottom, so bitmap row 0 lands on the block's top
                    // row; columns past width stay transparent.
                    colors[(15 - row) * 16 + column] = new Color32(255, 255, 255, (byte)(set ? 255 : 0));
                }
            }
            atlas.SetPixels32(x, y, 16, 16, colors);
            // The rect spans only the glyph's width, so an 8-pixel glyph samples the left half of
            // its tile.
            rect = new Rect(x / (float)AtlasSize, y / (float)AtlasSize, width / (float)AtlasSize, 16f / AtlasSize);
            atlasRects.Add(code, rect);
            changed = true;
            return rect;
        }
        /// <summary>
        /// Returns true in every case, including after an error; the pixel matrix puts the origin
        /// at the top left so rows map down the screen.
        /// </summary>
        public bool RenderUnicode(RenderTexture screen, float cameraAspect)
        {
            var saved = RenderTexture.active;
            GL.PushMatrix();
            try {
                RenderTexture.active = screen;
                GL.LoadPixelMatrix(0, screen.width, screen.height, 0);
                GL.Clear(true, true, Color.black);
                if (background == null)
                    background = GameDatabase.Instance.GetTexture(backgroundTextureURL, false);
                if (background != null)
                    Graphics.DrawTexture(new Rect(0, 0, screen.width, screen.height), background);
                if (failed || glyphs.Count == 0 || material == null)
                    return true;
                // 56 * (1024 / 18) = 3136 tiles; if this page could overflow, the cache restarts
                // at tile 0 and new glyphs overwrite old pixels.
                if (atlasRects.Count + glyphs.Count > 56 * (AtlasSize / Tile))
                    atlasRects.Clear();
                bool changed = false;
                // All missing glyphs are rasterised before GL.Begin so the atlas is uploaded once,
                // outside the quad batch.
                foreach (var glyph in glyphs)
                    Glyph(glyph.code, ref changed);
                if (changed)
                    atlas.Apply(false, false);
                float cw = screen.width / (float)columns, ch = screen.height / (float)rows;
                if (!material.SetPass(0))
                    throw new InvalidOperationException("RPM font shader pass could not be set");
                GL.Begin(GL.QUADS);
                foreach (var glyph in glyphs) {
                    // Glyphs outside the grid set by SetPage are skipped.
                    if (glyph.column >= columns || glyph.row >= rows)
                        continue;
                    var uv = atlasRects[glyph.code];
                    // A two-cell glyph at column 3 runs from 3*cw to 5*cw.
                    float left = glyph.column * cw, top = glyph.row * ch, right = left + glyph.cells * cw;
                    uint color = glyph.color;
                    // Colour is packed 0xRRGGBBAA and the alpha byte is divided by 510, so the
                    // default uint.MaxValue gives white at alpha 0.5.
                    GL.Color(new Color((color >> 24) / 255f, (color >> 16 & 255u) / 255f, (color >> 8 & 255u) / 255f, (color & 255u) / 510f));
                    // yMax pairs with the top edge because the bitmap was stored flipped in the
                    // bottom-up texture.
                    GL.TexCoord2(uv.xMin, uv.yMax); GL.Vertex3(left, top, 0);
                    GL.TexCoord2(uv.xMax, uv.yMax); GL.Vertex3(right, top, 0);
                    GL.TexCoord2(uv.xMax, uv.yMin); GL.Vertex3(right, top + ch, 0);
                    GL.TexCoord2(uv.xMin, uv.yMin); GL.Vertex3(left, top + ch, 0);
                }
                GL.End();
                return true;
            } catch (Exception ex) {
                // Only the first error is logged; once failed is set, later frames return after
                // the background.
                if (!failed)
                    Log.Exception("RPM Unicode rendering", ex);
                failed = true;
                return true;
            } finally {
                // Restores the matrix and previous render target even when an exception was
                // caught.
                GL.PopMatrix();
                RenderTexture.active = saved;
            }
        }
        void OnDestroy()
        {
            if (material != null)
                UnityEngine.Object.Destroy(material);
            if (atlas != null)
                UnityEngine.Object.Destroy(atlas);
        }
    }
    public static class RpmUnicodeText
    {
        /// <summary>
        /// Joins a valid surrogate pair into one code point; a lone surrogate comes back as its own
        /// code unit.
        /// </summary>
        public static int CodeAt(string text, int index)
        {
            return char.IsHighSurrogate(text[index]) && index + 1 < text.Length && char.IsLowSurrogate(text[index + 1]) ?
                char.ConvertToUtf32(text[index], text[index + 1]) : text[index];
        }
        /// <summary>
        /// Han ideographs, CJK symbols and punctuation, and fullwidth forms take two cells; all
        /// else one.
        /// </summary>
        public static int CellWidth(int code)
        {
            return ChinesePronunciation.IsHan(code) || (code >= 0x3000 && code <= 0x303F) ||
                (code >= 0xFF01 && code <= 0xFF60) || (code >= 0xFFE0 && code <= 0xFFE6) ? 2 : 1;
        }
        public static int Cells(string text)
        {
            int result = 0;
            for (int index = 0; index < text.Length; index++) {
                int code = CodeAt(text, index);
                result += CellWidth(code);
                if (code > 0xFFFF)
                    index++;
            }
            return result;
        }
        /// <summary>
        /// Counts UTF-16 units that fit in cells without splitting a pair: for "A中B" with 2 cells,
        /// A leaves 1, 中 needs 2, so the result is 1.
        /// </summary>
        public static int PrefixLength(string text, int cells)
        {
            int index = 0;
            while (index < text.Length) {
                int code = CodeAt(text, index), width = CellWidth(code);
                if (width > cells)
                    break;
                cells -= width;
                index += code > 0xFFFF ? 2 : 1;
            }
            return index;
        }
        /// <summary>
        /// Colour tags and the "[[]" escape are copied through for the base renderer; only code
        /// points above 0x24F become glyphs.
        /// </summary>
        public static string Mask(string page, List<RpmUnicodeGlyph> glyphs)
        {
            glyphs.Clear();
            var output = new System.Text.StringBuilder(page.Length);
            int column = 0, row = 0; uint color = uint.MaxValue; int index = 0;
            while (index < page.Length) {
                char letter = page[index];
                if (letter == '\r') {
                    output.Append(letter);
                    index++;
                } else if (letter == '\n') {
                    output.Append(letter);
                    // A new line resets the colour, so a colour tag lasts only to the end of its
                    // line.
                    index++; column = 0; row++; color = uint.MaxValue;
                } else if (letter == '[' && index + 2 < page.Length && page.Substring(index, 3) == "[[]") {
                    output.Append("[[]");
                    // The escape shows one character, so it advances one column.
                    column++; index += 3;
                } else if (letter == '[' && index + 10 < page.Length && page[index + 1] == '#' && page[index + 10] == ']' &&
                    uint.TryParse(page.Substring(index + 2, 8), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out uint parsed)) {
                    // An 11-character "[#RRGGBBAA]" tag takes no cell and colours later glyphs on
                    // this line.
                    output.Append(page, index, 11);
                    color = parsed;
                    index += 11;
                } else {
                    int code = CodeAt(page, index), cells = CellWidth(code), consumed = code > 0xFFFF ? 2 : 1;
                    if (code > 0x24F) {
                        glyphs.Add(new RpmUnicodeGlyph { code = code, column = column, row = row, cells = cells, color = color });
                        // Padding with one space per cell keeps the following text in the columns
                        // the glyph is drawn over.
                        output.Append(' ', cells);
                    } else {
                        output.Append(page, index, consumed);
                    }
                    column += cells; index += consumed;
                }
            }
            return output.ToString();
        }
    }
}
