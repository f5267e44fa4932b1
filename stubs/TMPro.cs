// Stand-in for TextMeshPro: plain data. Like the TextMeshPro that the game ships, the font asset
// has no CreateFontAsset factories, so fonts are made by hand or drawn by an overlay.
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.TextCore;
using UnityEngine.TextCore.LowLevel;

namespace TMPro
{
    public enum FontStyles { Normal, Bold }
    public enum AtlasPopulationMode { Static, Dynamic }

    public class TMP_Text : UnityEngine.UI.Graphic
    {
        public string text;
        public float fontSize = 36;
        public int maxVisibleCharacters = 99999;
        public Vector4 margin;
        public TMP_FontAsset font;
        public Material fontSharedMaterial;
        public FontStyles fontStyle;
        public bool enableAutoSizing;
        public RectTransform rectTransform => (RectTransform)transform;
    }

    public class TextMeshProUGUI : TMP_Text { }

    public class TMP_Character
    {
        public uint unicode;
        public Glyph glyph;

        public TMP_Character(uint unicode, TMP_FontAsset fontAsset, Glyph glyph) { this.unicode = unicode; this.glyph = glyph; }
    }

    public class TMP_FontAsset : ScriptableObject
    {
        readonly Dictionary<uint, TMP_Character> characterLookup = new Dictionary<uint, TMP_Character>();

        public string version { get; private set; }
        public FaceInfo faceInfo { get; set; }
        public AtlasPopulationMode atlasPopulationMode { get; set; }
        public int atlasWidth { get; private set; }
        public int atlasHeight { get; private set; }
        public int atlasPadding { get; private set; }
        public GlyphRenderMode atlasRenderMode { get; private set; }
        public Texture2D[] atlasTextures { get; set; }
        public List<Glyph> glyphTable { get; } = new List<Glyph>();
        public List<TMP_Character> characterTable { get; } = new List<TMP_Character>();
        public Material material;

        /// <summary>Builds the look-up that HasCharacter reads from the character table.</summary>
        public void ReadFontAssetDefinition()
        {
            characterLookup.Clear();
            foreach (var character in characterTable) characterLookup[character.unicode] = character;
        }

        /// <summary>A static asset adds nothing: true only when every character is already there.</summary>
        public bool TryAddCharacters(string characters)
        {
            foreach (char c in characters) if (!HasCharacter(c)) return false;
            return true;
        }

        public bool HasCharacter(char character, bool searchFallbacks = false, bool tryAddCharacter = false) => characterLookup.ContainsKey(character);
    }
}
