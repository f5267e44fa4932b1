// Stand-in for Unity's TextCore font engine: a font file is read with SixLabors.Fonts, and atlas
// packing places glyph rects without rasterising them.
using System;
using System.Collections.Generic;
using System.IO;
using SixLabors.Fonts;
using SixLabors.Fonts.Unicode;
using Face = SixLabors.Fonts.Font;

namespace UnityEngine.TextCore
{
    public struct GlyphRect
    {
        public int x, y, width, height;
        public GlyphRect(int x, int y, int width, int height) { this.x = x; this.y = y; this.width = width; this.height = height; }
    }

    public struct GlyphMetrics
    {
        public float width, height, horizontalAdvance;
    }

    public class Glyph
    {
        public uint index;
        public GlyphMetrics metrics;
        public GlyphRect glyphRect;
    }

    public struct FaceInfo
    {
        public string familyName, styleName;
        public float pointSize, ascentLine, descentLine, lineHeight;
    }
}

namespace UnityEngine.TextCore.LowLevel
{
    public enum FontEngineError { Success, Invalid_File_Path, Invalid_File_Format }
    public enum GlyphRenderMode { SDFAA }
    public enum GlyphPackingMode { BestShortSideFit }
    public enum GlyphLoadFlags { LOAD_DEFAULT }

    public static class FontEngine
    {
        static Face face;
        /// <summary>Glyphs of the loaded face met so far, by glyph index, in the face's units.</summary>
        static readonly Dictionary<uint, SixLabors.Fonts.GlyphMetrics> known = new Dictionary<uint, SixLabors.Fonts.GlyphMetrics>();

        public static FontEngineError InitializeFontEngine() => FontEngineError.Success;

        public static FontEngineError LoadFontFace(string filePath, int pointSize)
        {
            if (!File.Exists(filePath)) return FontEngineError.Invalid_File_Path;
            try { face = new FontCollection().Add(filePath).CreateFont(pointSize); }
            catch (Exception) { return FontEngineError.Invalid_File_Format; }
            known.Clear();
            return FontEngineError.Success;
        }

        public static FaceInfo GetFaceInfo()
        {
            var metrics = face.FontMetrics;
            float scale = face.Size / metrics.UnitsPerEm;
            return new FaceInfo
            {
                familyName = face.Family.Name, styleName = metrics.Description.FontSubFamilyNameInvariantCulture, pointSize = face.Size,
                ascentLine = metrics.HorizontalMetrics.Ascender * scale, descentLine = metrics.HorizontalMetrics.Descender * scale,
                lineHeight = metrics.HorizontalMetrics.LineHeight * scale
            };
        }

        /// <summary>The face's glyph index for the character; 0 and false when it has none.</summary>
        public static bool TryGetGlyphIndex(uint unicode, out uint glyphIndex)
        {
            glyphIndex = 0;
            if (!face.TryGetGlyphs(new CodePoint(unicode), out var glyphs)) return false;
            var metrics = glyphs[0].GlyphMetrics;
            glyphIndex = metrics.GlyphId;
            if (glyphIndex != 0) known[glyphIndex] = metrics;
            return glyphIndex != 0;
        }

        public static bool TryGetGlyphWithIndexValue(uint glyphIndex, GlyphLoadFlags flags, out Glyph glyph)
        {
            glyph = null;
            // Only indexes first met through TryGetGlyphIndex since the last LoadFontFace are
            // found in this stub; Unity's engine loads any glyph index of the face.
            if (!known.TryGetValue(glyphIndex, out var metrics)) return false;
            float scale = face.Size / metrics.UnitsPerEm;
            glyph = new Glyph
            {
                index = glyphIndex,
                metrics = new TextCore.GlyphMetrics { width = metrics.Width * scale, height = metrics.Height * scale, horizontalAdvance = metrics.AdvanceWidth * scale }
            };
            return true;
        }

        /// <summary>
        /// Places each glyph, padded on every side, in the free rect that leaves the shortest side
        /// over, splits what is left of that rect into two free rects and records the used one.
        /// </summary>
        static bool TryAddGlyphsToTexture(List<uint> glyphIndexes, int padding, GlyphPackingMode packingMode, List<GlyphRect> freeGlyphRects,
            List<GlyphRect> usedGlyphRects, GlyphRenderMode renderMode, Texture2D texture, out Glyph[] glyphs)
        {
            var placed = new List<Glyph>();
            foreach (uint index in glyphIndexes)
            {
                if (!TryGetGlyphWithIndexValue(index, GlyphLoadFlags.LOAD_DEFAULT, out var glyph)) continue;
                int width = (int)Math.Ceiling(glyph.metrics.width) + padding * 2, height = (int)Math.Ceiling(glyph.metrics.height) + padding * 2;
                int best = -1, bestSide = int.MaxValue;
                for (int i = 0; i < freeGlyphRects.Count; i++)
                {
                    var free = freeGlyphRects[i];
                    // The packing mode is ignored: this stub always takes the free rect with the
                    // least smaller leftover side, e.g. a 14×16 padded glyph leaves min(6,4)=4 in
                    // a 20×20 rect and min(2,24)=2 in a 16×40 rect, so the 16×40 one wins.
                    int side = Math.Min(free.width - width, free.height - height);
                    if (side >= 0 && side < bestSide) { best = i; bestSide = side; }
                }
                if (best < 0) continue;
                var chosen = freeGlyphRects[best];
                freeGlyphRects.RemoveAt(best);
                if (chosen.width > width) freeGlyphRects.Add(new GlyphRect(chosen.x + width, chosen.y, chosen.width - width, height));
                if (chosen.height > height) freeGlyphRects.Add(new GlyphRect(chosen.x, chosen.y + height, chosen.width, chosen.height - height));
                usedGlyphRects.Add(new GlyphRect(chosen.x, chosen.y, width, height));
                glyph.glyphRect = new GlyphRect(chosen.x + padding, chosen.y + padding, width - padding * 2, height - padding * 2);
                placed.Add(glyph);
            }
            glyphs = placed.ToArray();
            return placed.Count == glyphIndexes.Count;
        }
    }
}
