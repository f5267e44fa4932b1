/*
 * Finds another add-on's event text panels, rewrites their English lines into Russian from a
 * tab-separated word list, and adjusts font, size and colour every frame. Awake loads the word
 * list and binds the settings. LateUpdate rescans the scene for panels every 1.5 seconds,
 * translates any panel whose text changed since the last pass, and then calls ApplyAppearance. On
 * the first panel it handles, InitializeFont tries an OS font and the bundled font file in a
 * configured order. The result is either a TextMeshPro font asset that replaces the panel font, or
 * a plain Unity font drawn by an overlay Text child. Per-panel state is kept in the panels
 * dictionary, keyed by the panel component.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using BepInEx;
using BepInEx.Configuration;
using TMPro;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.TextCore;
using UnityEngine.TextCore.LowLevel;
using UI = UnityEngine.UI;

namespace VelraNia.BrutalMinusRU
{
    /// <summary>
    /// The dependency attribute makes BepInEx load the panel's add-on before this one.
    /// </summary>
    [BepInPlugin("VelraNia.BrutalMinusRU", "Brutal Company Minus RU", "1.0.3")]
    [BepInDependency("Drinkable.BrutalCompanyMinus", "0.13.22")]
    public sealed class Plugin : BaseUnityPlugin
    {
        /// <summary>
        /// Every chosen font must contain all of these characters. Both font paths reject a font
        /// that lacks any of them, and the bundled atlas always includes them.
        /// </summary>
        const string RequiredGlyphs =
            "АБВГДЕЁЖЗИЙКЛМНОПРСТУФХЦЧШЩЪЫЬЭЮЯ" +
            "абвгдеёжзийклмнопрстуфхцчшщъыьэюя" +
            "ABCDEFGHIJKLMNOPQRSTUVWXYZ" +
            "abcdefghijklmnopqrstuvwxyz" +
            "0123456789" +
            "−—…!?.,:;+-x×%()[]";

        /// <summary>
        /// Translation table read from translations.tsv. Keys match case-insensitively, so
        /// "events:" and "Events:" hit the same entry.
        /// </summary>
        readonly Dictionary<string, string> words = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Panels found so far, with their per-panel state. A destroyed panel compares equal to
        /// null under Unity and is pruned at the next rescan.
        /// </summary>
        readonly Dictionary<TextMeshProUGUI, PanelState> panels = new Dictionary<TextMeshProUGUI, PanelState>();
        ConfigEntry<string> fontChoice;
        ConfigEntry<bool> preferBundledFont;
        ConfigEntry<float> fontScale;
        ConfigEntry<bool> softerColors, changeFont;
        /// <summary>
        /// Checked OS font. It is drawn through the overlay only while newFont stays null, because
        /// ApplyAppearance prefers newFont.
        /// </summary>
        Font sourceFont;
        TMP_FontAsset newFont;
        /// <summary>
        /// Set before any attempt is made, so a failed font search runs once rather than every
        /// frame.
        /// </summary>
        bool fontAttempted;
        float nextScan;
        bool enabledTranslation, errorLogged;
        /// <summary>
        /// Prefix labels and their Russian forms, used when a line is not in the word list as a
        /// whole. The rest of the line after the label is looked up separately.
        /// </summary>
        readonly string[,] labels = new string[,]
        {
            {"EventType Chances:", "Вероятности событий:"},
            {"Events:", "СОБЫТИЯ:"},
            {"Other:", "ПАРАМЕТРЫ:"},
            {"Difficulty:", "Сложность:"}, {"Day:", "Дни:"}, {"Quota:", "Квота:"},
            {"Ship Scrap:", "Лом на борту:"}, {"Moon risk:", "Риск луны:"},
            {"Weather:", "Погода:"}, {"Scrap Value:", "Цена лома:"},
            {"Scrap Amount:", "Кол-во лома:"}, {"Factory Size:", "Размер базы:"},
            {"Spawn Chance:", "Частота спавна:"}, {"Spawn Cap:", "Лимит монстров:"},
            {"Bonus enemy hp:", "Бонус здоровья:"}
        };
        /// <summary>
        /// Splits rich text into whole tags, plain text runs, and a lone '&lt;' that opens no
        /// closed tag, so that tags pass through untouched.
        /// </summary>
        static readonly Regex Tokens = new Regex(@"<[^>]*>|[^<]+|<", RegexOptions.Compiled);
        /// <summary>
        /// Matches only the six-digit &lt;color=#rrggbb&gt; form. Groups 1 and 3 keep the tag text
        /// around the colour, so only the colour digits change.
        /// </summary>
        static readonly Regex ColorTags = new Regex(@"(?i)(<color=#)([0-9a-f]{6})(>)", RegexOptions.Compiled);
        /// <summary>
        /// Replacement colours for the muted option, keyed by six hex digits and matched
        /// case-insensitively. Colours not listed here are left as they are.
        /// </summary>
        static readonly Dictionary<string, string> Palette = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            {"00FF00","A6DE95"},{"008000","78B99B"},{"FF0000","F18A80"},
            {"800000","E35D61"},{"280000","E35D61"},{"140000","E35D61"},
            {"FFFF00","E4CD79"},{"FFFFFF","E4E3DA"}
        };

        void Awake()
        {
            // Settings are read through Value on every frame, so changes to scale, colour and the
            // font switch apply while running. The font search itself still runs only once.
            fontChoice = Config.Bind("Appearance", "Font", "JetBrains Mono",
                "Preferred installed Windows font; same selection as version 1.0.1.");
            preferBundledFont = Config.Bind("Appearance", "PreferBundledFont", false,
                "False restores the 1.0.1 font selection and renderer; true prioritizes packaged JetBrains Mono.");
            fontScale = Config.Bind("Appearance", "FontScaleV2", .82f, "Relative to the original panel font size (0.65 - 1.20).");
            softerColors = Config.Bind("Appearance", "MutedColors", false, "Optional muted colors. False preserves original neon green and event colors.");
            changeFont = Config.Bind("Appearance", "ChangeFont", true, "Use one Cyrillic-capable font for the BCM panel.");
            try
            {
                // The list sits beside the plugin assembly and is read as UTF-8. A missing file
                // lands in the catch and leaves translation off.
                string file = Path.Combine(Path.GetDirectoryName(Info.Location), "translations.tsv");
                foreach (var line in File.ReadAllLines(file, Encoding.UTF8))
                {
                    if (line.Length == 0 || line.StartsWith("#")) continue;
                    int i = line.IndexOf('\t');
                    // Only the first tab splits the line, so values may contain tabs. A line that
                    // starts with a tab, or has none, is skipped. A later duplicate key overwrites
                    // the earlier one.
                    if (i > 0) words[line.Substring(0, i)] = line.Substring(i + 1);
                }
                // With no entries the plugin stays idle: LateUpdate returns at once, and no font
                // or colour change is ever made.
                enabledTranslation = words.Count > 0;
                Logger.LogInfo("Loaded " + words.Count + " Russian display translations.");
            }
            catch (Exception e) { Logger.LogError("Cannot load translations.tsv: " + e); }
        }

        void LateUpdate()
        {
            if (!enabledTranslation) return;
            try
            {
                // Rescans at most every 1.5 seconds of unscaled time, so pausing or slowing game
                // time does not stop detection. Translation below still runs every frame.
                if (Time.unscaledTime >= nextScan)
                {
                    nextScan = Time.unscaledTime + 1.5f;
                    // Dead keys are collected first because removing entries while enumerating the
                    // dictionary's keys throws.
                    var dead = new List<TextMeshProUGUI>();
                    foreach (var p in panels.Keys) if (p == null) dead.Add(p);
                    foreach (var d in dead) panels.Remove(d);
                    // This call also returns inactive objects and objects outside any scene;
                    // IsBrutalPanel filters those out with its scene check.
                    foreach (var p in Resources.FindObjectsOfTypeAll<TextMeshProUGUI>())
                        if (p != null && !panels.ContainsKey(p) && IsBrutalPanel(p))
                        {
                            // The size is recorded once, here, so the scaling in ApplyAppearance
                            // is always relative to the original and never compounds.
                            panels.Add(p, new PanelState { OriginalSize = p.fontSize, OriginalMaxVisible = p.maxVisibleCharacters });
                            Logger.LogInfo("Brutal Company Minus EventText panel detected.");
                        }
                }
                foreach (var e in panels)
                {
                    var p = e.Key;
                    if (p == null) continue;
                    var state = e.Value;
                    string raw = p.text;
                    // LastText holds the text as written after translation, so the plugin's own
                    // write is not translated again. When the other add-on replaces the text, the
                    // comparison fails and the new text is translated.
                    if (raw != state.LastText)
                    {
                        string translated = string.IsNullOrEmpty(raw) ? "" : Translate(raw);
                        if (translated != raw) p.text = translated;
                        state.LastText = translated;
                    }
                    ApplyAppearance(p, state);
                }
            }
            catch (Exception e)
            {
                // Only the first failure is logged. Any later exception silently ends that frame's
                // pass, skipping the remaining panels.
                if (!errorLogged) { errorLogged = true; Logger.LogWarning("Panel localization error: " + e); }
            }
        }

        static bool IsBrutalPanel(TextMeshProUGUI p)
        {
            // Rejects prefabs and objects that are not in a loaded scene.
            if (!p.gameObject.scene.IsValid() || !p.gameObject.scene.isLoaded) return false;
            if (!string.Equals(p.gameObject.name, "EventText", StringComparison.Ordinal)) return false;
            // A panel named EventText qualifies if any ancestor is EventPanel or its clone.
            // Otherwise its current text must contain one of the header words, in English or
            // already translated.
            for (var t = p.transform.parent; t != null; t = t.parent)
                if (t.name == "EventPanel" || t.name == "EventPanel(Clone)") return true;
            string s = p.text ?? "";
            return s.Contains("Events:") || s.Contains("Difficulty:") || s.Contains("СОБЫТИЯ:");
        }

        void ApplyAppearance(TextMeshProUGUI p, PanelState state)
        {
            // Font setup runs on the first panel that reaches this point and never again, even if
            // it found no font.
            if (changeFont.Value && !fontAttempted) InitializeFont(p);
            Color original = p.color;
            // The base colour is forced every frame, replacing whatever the panel had while
            // keeping its alpha.
            Color desired = softerColors.Value
                ? new Color(.66f, .82f, .63f, original.a)
                : new Color(0f, 1f, 0f, original.a);
            if (p.color != desired) p.color = desired;
            // With the font switch off, only the colour is managed and the panel keeps its own
            // size. An overlay made while it was on goes, with the height element added for it, and
            // the TMP glyphs show again; switching back on builds a new overlay.
            if (!changeFont.Value)
            {
                if (state.Overlay != null) { Destroy(state.Overlay.gameObject); state.Overlay = null; p.maxVisibleCharacters = state.OriginalMaxVisible; }
                if (state.AddedLayout) { Destroy(state.Layout); state.Layout = null; state.AddedLayout = false; }
                return;
            }
            // Example: an original size of 20 with scale .82 gives 16.4. A configured 2.0 is
            // clamped to 1.2, giving 24.
            float size = state.OriginalSize * Mathf.Clamp(fontScale.Value, .65f, 1.2f);
            if (newFont != null)
            {
                // Style and auto-sizing are reset once, at the swap, so auto-sizing cannot
                // override the computed size.
                if (p.font != newFont) { p.font = newFont; p.fontSharedMaterial = newFont.material; p.fontStyle = FontStyles.Normal; p.enableAutoSizing = false; }
                if (Mathf.Abs(p.fontSize - size) > .01f) p.fontSize = size;
                return;
            }
            // With neither a TMP asset nor an OS font, the panel is left as it is.
            if (sourceFont == null) return;
            if (state.Overlay == null)
            {
                // Overlay path: a Unity UI Text child draws the same text with the OS font, while
                // the TMP component stays in place for layout.
                var go = new GameObject("VelraNia_RussianText", typeof(RectTransform), typeof(CanvasRenderer), typeof(UI.Text));
                go.transform.SetParent(p.transform, false);
                var rt = (RectTransform)go.transform;
                rt.anchorMin = Vector2.zero; rt.anchorMax = Vector2.one; rt.pivot = p.rectTransform.pivot;
                // A TMP margin is left, top, right, bottom. The child is therefore inset by left
                // and bottom at its lower corner, and by right and top at its upper corner.
                var margin = p.margin; rt.offsetMin = new Vector2(margin.x, margin.w); rt.offsetMax = new Vector2(-margin.z, -margin.y);
                var text = go.GetComponent<UI.Text>();
                text.font = sourceFont; text.fontStyle = FontStyle.Normal; text.alignment = TextAnchor.UpperLeft;
                text.supportRichText = true; text.raycastTarget = false;
                text.horizontalOverflow = HorizontalWrapMode.Wrap; text.verticalOverflow = VerticalWrapMode.Truncate;
                text.resizeTextForBestFit = false; text.lineSpacing = 1f;
                state.Overlay = text;
                // A height element is added only when the panel's size is driven by a fitter or a
                // parent layout group, and only if the panel has no LayoutElement already. With an
                // existing one, Layout stays null and the height is never synced.
                if (p.GetComponent<UI.ContentSizeFitter>() != null || (p.transform.parent != null && p.transform.parent.GetComponent<UI.LayoutGroup>() != null))
                {
                    if (p.GetComponent<UI.LayoutElement>() == null) { state.Layout = p.gameObject.AddComponent<UI.LayoutElement>(); state.AddedLayout = true; state.Layout.layoutPriority = 100; }
                }
                Logger.LogInfo("Panel renderer: Unity UI Text (full Cyrillic; original TMP retained for BCM layout).");
            }
            var overlay = state.Overlay;
            // Unity UI Text takes whole sizes: 16.4 becomes 16, and the result is never below 1.
            int desiredSize = Mathf.Max(1, Mathf.RoundToInt(size));
            if (overlay.fontSize != desiredSize) overlay.fontSize = desiredSize;
            if (Mathf.Abs(p.fontSize - size) > .01f) p.fontSize = size;
            if (overlay.color != desired) overlay.color = desired;
            string display = p.text ?? "";
            // The overlay's rich text lacks TMP's <br> and short colour tags, so these become a
            // newline and <color=#...>. For example, <#FF0000AA> becomes <color=#FF0000AA>.
            display = Regex.Replace(display, @"(?i)<br\s*/?>", "\n");
            display = Regex.Replace(display, @"(?i)<#([0-9a-f]{6,8})>", "<color=#$1>");
            if (overlay.text != display) overlay.text = display;
            if (state.Layout != null && state.AddedLayout)
            {
                // The preferred height follows the overlay's wrapped text plus the top and bottom
                // margins. Changes under half a unit are ignored.
                float preferred = overlay.preferredHeight + p.margin.y + p.margin.w;
                if (Mathf.Abs(state.Layout.preferredHeight - preferred) > .5f) state.Layout.preferredHeight = preferred;
            }
            // Zero visible characters hides the TMP glyphs, so only the overlay shows, while the
            // TMP component keeps its text for layout.
            if (p.maxVisibleCharacters != 0) p.maxVisibleCharacters = 0;
        }

        void InitializeFont(TextMeshProUGUI panel)
        {
            fontAttempted = true;
            // Short-circuit evaluation: the second source is tried only if the first fails. The
            // bundled path takes the panel so it can borrow the panel's shader.
            bool loaded = preferBundledFont.Value
                ? TryBundledFont(panel) || TrySystemFont()
                : TrySystemFont() || TryBundledFont(panel);
            if (!loaded) Logger.LogWarning("No complete font could be loaded; keeping original panel.");
        }

        bool TryBundledFont(TextMeshProUGUI panel)
        {
            try
            {
                string ruPath = Path.Combine(Path.GetDirectoryName(Info.Location), "JetBrainsMono-Regular.ttf");
                // A missing file throws into the catch below, so this path returns false instead
                // of failing the caller.
                if (!File.Exists(ruPath)) throw new FileNotFoundException("Bundled font missing", ruPath);
                newFont = CreateBundledFont(ruPath, panel);
                Logger.LogInfo("BUNDLED FONT OK: JetBrains Mono; Cyrillic, Latin and digits checked.");
                return true;
            }
            catch (Exception e) { Logger.LogWarning("Bundled font failed: " + e.GetBaseException()); return false; }
        }

        bool TrySystemFont()
        {         
            // The configured name is tried first, then fixed fallbacks. The set skips any name
            // already tried, such as the configured name appearing again in the list.
            string[] candidates = { fontChoice.Value, "JetBrains Mono", "Cascadia Mono", "Consolas", "Lucida Console", "Arial" };
            var tried = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (string name in candidates)
            {
                if (string.IsNullOrEmpty(name) || !tried.Add(name)) continue;
                Font font = null;
                try
                {
                    var installed = Font.GetOSInstalledFontNames();
                    // Names not in the installed list are skipped without creating a font.
                    if (installed == null || Array.FindIndex(installed, n => string.Equals(n, name, StringComparison.OrdinalIgnoreCase)) < 0) continue;
                    font = Font.CreateDynamicFontFromOSFont(name, 32);
                    if (font == null) continue;
                    // Glyphs are requested at size 32 before the check. Any missing character
                    // rejects the font, which is destroyed before the next name is tried.
                    font.RequestCharactersInTexture(RequiredGlyphs, 32, FontStyle.Normal);
                    bool complete = true;
                    foreach (char ch in RequiredGlyphs) if (!font.HasCharacter(ch)) { complete = false; break; }
                    if (!complete) { Logger.LogWarning("Incomplete OS font: " + name); Destroy(font); continue; }
                    sourceFont = font;
                    Logger.LogInfo("OS font selected: " + name + " (Cyrillic, Latin, digits checked)");
                }
                catch (Exception e) { Logger.LogWarning("OS font " + name + ": " + e.Message); if (font != null) Destroy(font); continue; }
                // Reached only after a complete font is chosen, since every failure branch
                // continues the loop.
                break;
            }
            if (sourceFont == null) { Logger.LogWarning("No complete OS font found; trying the packaged font."); return false; }
            try
            {
                // The TMP factory that takes family, style and size is looked up by reflection.
                // When it is absent or fails, the checked OS font still serves the overlay.
                var create = typeof(TMP_FontAsset).GetMethod("CreateFontAsset",
                    BindingFlags.Static | BindingFlags.Public,
                    null, new[] { typeof(string), typeof(string), typeof(int) }, null);
                if (create != null)
                {
                    string[] fontNames = sourceFont.fontNames;
                    // Uses the font's first family name, or the configured name if the font
                    // reports none.
                    string baseName = fontNames != null && fontNames.Length > 0 ? fontNames[0] : fontChoice.Value;
                    var asset = create.Invoke(null, new object[] { baseName, "Regular", 64 }) as TMP_FontAsset;
                    if (asset != null)
                    {
                        // The asset is kept only if every required glyph can be added and it has a
                        // material; otherwise it is destroyed.
                        if (asset.TryAddCharacters(RequiredGlyphs) && asset.material != null)
                        {
                            newFont = asset;
                            Logger.LogInfo("Panel renderer: TMP dynamic OS font: " + baseName);
                            return true;
                        }
                        Destroy(asset);
                    }
                }
            }
            catch (Exception e) { Logger.LogInfo("TMP OS font unavailable: " + e.GetBaseException().Message); }
            Logger.LogInfo("Using Unity UI Text fallback with checked OS font.");
            // Returns true with sourceFont set and newFont null, which sends ApplyAppearance down
            // the overlay path.
            return true;
        }

        TMP_FontAsset CreateBundledFont(string path, TextMeshProUGUI panel)
        {
            // The atlas set is the required glyphs, printable ASCII from space to tilde, and every
            // character used in the translations except control and surrogate characters.
            var chars = new HashSet<char>(RequiredGlyphs);
            for (char ch = ' '; ch <= '~'; ch++) chars.Add(ch);
            foreach (string value in words.Values) foreach (char ch in value)
                    if (!char.IsControl(ch) && !char.IsSurrogate(ch)) chars.Add(ch);

            var sb = new StringBuilder();
            foreach (char ch in chars) sb.Append(ch);

            // A file-path factory that takes face index, sampling size, padding, render mode and
            // atlas size is tried first, by reflection.
            var pathFactory = typeof(TMP_FontAsset).GetMethod("CreateFontAsset",
                BindingFlags.Static | BindingFlags.Public,
                null, new[] { typeof(string), typeof(int), typeof(int), typeof(int), typeof(GlyphRenderMode), typeof(int), typeof(int) }, null);
            if (pathFactory != null)
            {
                TMP_FontAsset pathAsset = null;
                try
                {
                    pathAsset = pathFactory.Invoke(null, new object[] { path, 0, 64, 7, GlyphRenderMode.SDFAA, 2048, 2048 }) as TMP_FontAsset;
                    if (pathAsset != null)
                    {
                        pathAsset.TryAddCharacters(sb.ToString());
                        // Throws when a required glyph is missing. The catch then destroys the
                        // asset and falls through to building the atlas by hand.
                        CheckRequiredGlyphs(pathAsset);
                        pathAsset.name = "VelraNia JetBrains Mono";
                        Logger.LogInfo("Bundled font renderer: TMP file-path API.");
                        return pathAsset;
                    }
                }
                catch (Exception e) { Logger.LogWarning("TMP file factory: " + e.GetBaseException().Message); }
                if (pathAsset != null) Destroy(pathAsset);
            }

            FontEngine.InitializeFontEngine();
            var loadError = FontEngine.LoadFontFace(path, 64);
            if (loadError != FontEngineError.Success) throw new InvalidOperationException("FontEngine: " + loadError);
            var face = FontEngine.GetFaceInfo();
            var glyphIndices = new Dictionary<uint, uint>();
            var indexSet = new HashSet<uint>();
            foreach (char ch in chars)
            {
                uint index;
                // A glyph index of 0 means the font has no glyph for that character, so the
                // character is left out.
                if (!FontEngine.TryGetGlyphIndex(ch, out index) || index == 0) continue;
                glyphIndices.Add(ch, index);
                indexSet.Add(index);
            }
            // The atlas starts fully transparent: 2048 by 2048 one-byte pixels, all zero.
            var tex = new Texture2D(2048, 2048, TextureFormat.Alpha8, false);
            tex.name = "VelraNia JetBrains Mono Atlas"; tex.filterMode = FilterMode.Bilinear; tex.wrapMode = TextureWrapMode.Clamp;
            tex.LoadRawTextureData(new byte[2048 * 2048]); tex.Apply(false, false);
            var freeRects = new List<GlyphRect> { new GlyphRect(0, 0, 2047, 2047) };
            var usedRects = new List<GlyphRect>();
            // The packing method is found by its full signature, including the out Glyph[]
            // parameter, and may be non-public. Without it the build throws into TryBundledFont's
            // catch.
            var pack = typeof(FontEngine).GetMethod("TryAddGlyphsToTexture", BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic,
                null, new[] { typeof(List<uint>), typeof(int), typeof(GlyphPackingMode), typeof(List<GlyphRect>), typeof(List<GlyphRect>), typeof(GlyphRenderMode), typeof(Texture2D), typeof(Glyph[]).MakeByRefType() }, null);
            if (pack == null) throw new MissingMethodException("FontEngine atlas packing API not found");
            // Padding 7 and SDFAA match the atlas properties set on the asset below. The final
            // null slot receives the out array.
            object[] args = { new List<uint>(indexSet), 7, GlyphPackingMode.BestShortSideFit, freeRects, usedRects, GlyphRenderMode.SDFAA, tex, null };
            pack.Invoke(null, args);
            // Reflection writes the out parameter back into args[7].
            var packedGlyphs = args[7] as Glyph[];
            if (packedGlyphs == null) throw new InvalidOperationException("No packed glyphs");
            var glyphMap = new Dictionary<uint, Glyph>();
            // Several characters can share one glyph index, so each glyph is stored once per
            // index.
            foreach (var g in packedGlyphs) if (g != null && !glyphMap.ContainsKey(g.index)) glyphMap.Add(g.index, g);
            uint spaceIndex;
            // If packing returned no glyph for the space character, it is taken from the font
            // engine directly so that spaces keep their metrics.
            if (glyphIndices.TryGetValue(' ', out spaceIndex) && !glyphMap.ContainsKey(spaceIndex))
            {
                Glyph blankGlyph;
                if (FontEngine.TryGetGlyphWithIndexValue(spaceIndex, GlyphLoadFlags.LOAD_DEFAULT, out blankGlyph))
                    glyphMap.Add(spaceIndex, blankGlyph);
            }

            var asset = ScriptableObject.CreateInstance<TMP_FontAsset>();
            asset.name = "VelraNia JetBrains Mono"; SetAssetMember(asset, "version", "1.1.0");
            asset.faceInfo = face;
            // Static population means only the packed characters exist in this asset.
            asset.atlasPopulationMode = AtlasPopulationMode.Static;
            // These values are written through possibly non-public setters by SetAssetMember,
            // which throws if any setter is missing.
            SetAssetMember(asset, "atlasWidth", 2048); SetAssetMember(asset, "atlasHeight", 2048);
            SetAssetMember(asset, "atlasPadding", 7); SetAssetMember(asset, "atlasRenderMode", GlyphRenderMode.SDFAA);
            asset.atlasTextures = new[] { tex };
            asset.glyphTable.Clear(); asset.characterTable.Clear();
            foreach (var glyph in glyphMap.Values) asset.glyphTable.Add(glyph);
            foreach (var pair in glyphIndices)
            {
                Glyph glyph;
                // A character whose glyph was not packed gets no entry, and fails
                // CheckRequiredGlyphs if it is required.
                if (glyphMap.TryGetValue(pair.Value, out glyph)) asset.characterTable.Add(new TMP_Character(pair.Key, asset, glyph));
            }
            // Shader search order: mobile SDF, desktop SDF, then the panel's own shader if it has
            // a gradient-scale property. Finding none fails the build.
            var shader = Shader.Find("TextMeshPro/Mobile/Distance Field");
            if (shader == null) shader = Shader.Find("TextMeshPro/Distance Field");
            if (shader == null && panel.fontSharedMaterial != null && panel.fontSharedMaterial.HasProperty("_GradientScale")) shader = panel.fontSharedMaterial.shader;
            if (shader == null) throw new InvalidOperationException("TMP SDF shader not found");
            var material = new Material(shader); material.name = "VelraNia JetBrains Mono Material";
            material.mainTexture = tex; material.SetFloat("_TextureWidth", 2048); material.SetFloat("_TextureHeight", 2048);
            // A gradient scale of 8 is one more than the padding of 7 used for packing.
            material.SetFloat("_GradientScale", 8f); asset.material = material;
            tex.Apply(false, false);
            // Rebuilds the asset's lookup tables from the glyph and character tables filled above,
            // before the glyph check reads them.
            asset.ReadFontAssetDefinition();
            CheckRequiredGlyphs(asset);
            Logger.LogInfo("Bundled font renderer: TextCore static atlas; " + asset.characterTable.Count + " characters.");
            return asset;
        }

        static void SetAssetMember(TMP_FontAsset asset, string name, object value)
        {
            var property = typeof(TMP_FontAsset).GetProperty(name,
                BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
            // A non-public setter is accepted. A property with no setter at all throws, which
            // aborts the bundled font build.
            var setter = property == null ? null : property.GetSetMethod(true);
            if (setter == null) throw new MissingMethodException("TMP font property setter: " + name);
            setter.Invoke(asset, new[] { value });
        }

        static void CheckRequiredGlyphs(TMP_FontAsset asset)
        {
            if (asset.material == null) throw new InvalidOperationException("Font material missing");
            // Only glyphs in this asset count, with no fallback search and no dynamic adding. The
            // message gives the code point, for example Ё as U+0401.
            foreach (char ch in RequiredGlyphs) if (!asset.HasCharacter(ch, false, false)) throw new InvalidOperationException("Missing bundled glyph U+" + ((int)ch).ToString("X4"));
        }

        string Translate(string raw)
        {
            // Example: "<color=#FFFFFF>Events:</color>" splits into the opening tag, "Events:" and
            // the closing tag. Only the middle run is translated, line by line.
            string result = Tokens.Replace(raw, match =>
            {
                string token = match.Value;
                if (token.StartsWith("<")) return token;
                // The pattern keeps \r and \n out of each match, so line breaks pass through
                // unchanged.
                return Regex.Replace(token, @"[^\r\n]+", line => TranslateLine(line.Value));
            });
            // After translation, an events header coloured white is recoloured green.
            result = Regex.Replace(result, @"(?i)<color=#FFFFFF>(СОБЫТИЯ:)</color>",
                "<color=#00FF00>$1</color>");
            // Muted mode swaps only the listed colours, and only in the six-digit <color=#rrggbb>
            // form.
            if (softerColors.Value)
                result = ColorTags.Replace(result, m =>
                {
                    string soft;
                    return Palette.TryGetValue(m.Groups[2].Value, out soft)
                        ? m.Groups[1].Value + soft + m.Groups[3].Value : m.Value;
                });
            return result;
        }

        string TranslateLine(string line)
        {
            // Surrounding whitespace is kept as leading and trailing parts and rebuilt around the
            // translation.
            string core = line.Trim();
            if (core.Length == 0) return line;
            int start = line.IndexOf(core, StringComparison.Ordinal);
            string leading = line.Substring(0, start), trailing = line.Substring(start + core.Length);
            string translated;
            // A whole-line match wins over every other rule.
            if (words.TryGetValue(core, out translated)) return leading + translated + trailing;

            string marker = "";
            // A leading hyphen becomes a minus sign and a space: "- X" looks up "X" and returns "−
            // " followed by its translation. A lone "-" skips this branch.
            if (core.StartsWith("-") && core.Length > 1)
            {
                marker = "− ";
                core = core.Substring(1).TrimStart();
                if (words.TryGetValue(core, out translated)) return leading + marker + translated + trailing;
            }
            // Labels are tried in table order as case-insensitive prefixes. The text after the
            // label is looked up on its own, and stays in English if absent.
            for (int i = 0; i < labels.GetLength(0); i++)
            {
                if (!core.StartsWith(labels[i, 0], StringComparison.OrdinalIgnoreCase)) continue;
                string label = labels[i, 1];
                // Under a minus marker, the Difficulty label reads "Итог:" instead.
                if (marker.Length > 0 && labels[i, 0] == "Difficulty:") label = "Итог:";
                string value = core.Substring(labels[i, 0].Length).TrimStart();
                if (words.TryGetValue(value, out translated)) value = translated;
                // Marked lines and lines with a value drop trailing whitespace, so "  Day: 5 "
                // becomes "  Дни: 5", while "Day:" alone keeps its trailing text.
                if (marker.Length > 0) return leading + marker + label + " " + value;
                return leading + label + (value.Length > 0 ? " " + value : trailing);
            }
            // A line that is only a hyphen, which the marker branch skipped, still gets the minus
            // sign.
            if (line.Trim() == "-") return leading + "− " + trailing;
            return line;
        }

        /// <summary>
        /// Per-panel data kept between frames. OriginalSize and LastText are set by LateUpdate;
        /// Overlay, Layout and AddedLayout by ApplyAppearance's overlay path.
        /// </summary>
        sealed class PanelState
        {
            public float OriginalSize;
            public string LastText;
            public UI.Text Overlay;
            public int OriginalMaxVisible;
            public UI.LayoutElement Layout;
            /// <summary>
            /// True only when this plugin created the LayoutElement, which is the only case in
            /// which its height is driven.
            /// </summary>
            public bool AddedLayout;
        }
    }
}
