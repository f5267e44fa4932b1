/*
 * Checks through xUnit facts what the plug-in does to event-text panels: which panels it finds,
 * how it rewrites their lines and colour tags, how it sets colour and size from the config, and
 * whether it draws with a bundled atlas or an OS-font overlay. Each fact lays out panels with
 * Panel, then writes settings and adds the plug-in with Start. It then steps quarter-second frames
 * with Frames and asserts on the TextMeshPro components and on any uGUI Text overlay that Overlay
 * finds. Game objects go through Make so that Dispose can destroy them, and WithoutPluginFile
 * hides one file of the plug-in's folder for a single fact.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Xunit;
using Object = UnityEngine.Object;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace VelraNia.BrutalMinusRU.Tests
{
    /// <summary>
    /// Drives the plug-in as the example host does: the config file first, then the panels, then
    /// the plug-in through AddComponent, then frames of the stand-in's loop. The stand-in's state
    /// is shared, so the tests run one at a time and each destroys what it made.
    /// </summary>
    public sealed class PluginTests : IDisposable
    {
        /// <summary>
        /// The folder beside the plug-in's assembly, where WithoutPluginFile looks for the word
        /// list and the bundled font file.
        /// </summary>
        static readonly string PluginFolder = Path.GetDirectoryName(typeof(Plugin).Assembly.Location);
        static readonly Color White = new Color(1, 1, 1, 1), Green = new Color(0, 1, 0, 1);
        /// <summary>
        /// Children go with their parents through Destroy, so overlays that the plug-in hangs under
        /// a panel are removed along with the objects listed here.
        /// </summary>
        readonly List<GameObject> made = new List<GameObject>();

        [Fact]
        public void FindsEventTextUnderThePanelOrByItsHeader()
        {
            // Only text objects named EventText count, found either under a parent whose name
            // starts EventPanel or by an "Events:" first line; the headless panel under Canvas and
            // the OtherText panel must stay as they are.
            var underPanel = Panel("Day: 3");
            var underClone = Panel("Day: 3", "EventPanel(Clone)");
            var headed = Panel("Events:\nDay: 3", "Canvas");
            var headless = Panel("Day: 3", "Canvas");
            var otherName = Panel("Events:", "EventPanel", "OtherText");
            Start();
            Frames(1);
            Assert.Equal("Дни: 3", underPanel.text);
            Assert.Equal("Дни: 3", underClone.text);
            Assert.Equal("СОБЫТИЯ:\nДни: 3", headed.text);
            Assert.Equal("Day: 3", headless.text);
            Assert.Equal("Events:", otherName.text);
        }

        [Fact]
        public void FindsALatePanelAtTheNextScanAndRunsOnPastADestroyedOne()
        {
            var kept = Panel("Day: 1");
            var destroyed = Panel("Day: 2");
            Start();
            Frames(1);
            // The late panel appears after the first scan and is missed until the next one: after
            // 5 more quarter-second frames (1.25 s) it is still English, and after the sixth (1.5
            // s) it is translated.
            var late = Panel("Day: 3");
            Object.Destroy(destroyed.gameObject);
            Frames(5);
            Assert.Equal("Day: 3", late.text);
            Frames(1);
            Assert.Equal("Дни: 3", late.text);
            // A panel that is already known is rewritten by the add-on and translated again on the
            // very next frame, without waiting for a rescan.
            kept.text = "Day: 4";
            Frames(1);
            Assert.Equal("Дни: 4", kept.text);
        }

        [Fact]
        public void TranslatesLinesAndAgainWhenTheAddOnRewritesThePanel()
        {
            // Covers a recoloured header, spaces kept inside a colour tag, an unknown weather left
            // in English, "- " bullets turned into "− ", a bare "-" given a trailing space, and an
            // unknown line left untouched.
            var panel = Panel("<color=#FFFFFF>Events:</color>\n<color=#FF0000> More scrap </color>\nWeather: Rainy\nWeather: Meteors\n" +
                "- Extra turrets\n- Difficulty: Hard\n-\nMasked crew");
            var empty = Panel("");
            Start();
            Frames(1);
            Assert.Equal("<color=#00FF00>СОБЫТИЯ:</color>\n<color=#FF0000> Больше лома </color>\nПогода: Дождь\nПогода: Meteors\n" +
                "− Больше турелей\n− Итог: Трудно\n− \nMasked crew", panel.text);
            Assert.Equal("", empty.text);
            panel.text = "Day: 5";
            Frames(1);
            Assert.Equal("Дни: 5", panel.text);
        }

        [Fact]
        public void MutedColoursSwapOnlyListedSixDigitColourTags()
        {
            // Only six-digit <color=#...> tags in the list are swapped, whatever their letter
            // case; #123456, the short <#...> form and the eight-digit form stay as written.
            var panel = Panel("<color=#FFFFFF>Events:</color>\n<color=#ff0000>a</color>\n<color=#123456>b</color>\n<#FF0000>c\n<color=#FF0000AA>d");
            Start("MutedColors = true\n");
            Frames(1);
            Assert.Equal("<color=#A6DE95>СОБЫТИЯ:</color>\n<color=#F18A80>a</color>\n<color=#123456>b</color>\n<#FF0000>c\n<color=#FF0000AA>d", panel.text);
            Assert.Equal(new Color(.66f, .82f, .63f, 1), panel.color);
        }

        [Fact]
        public void ForcesTheBaseColourAndScalesFromTheOriginalSize()
        {
            var panel = Panel("Day: 1");
            panel.color = new Color(1, 0, 0, .5f);
            Start();
            Frames(3);
            Assert.Equal(new Color(0, 1, 0, .5f), panel.color);
            // 16.4 is 20 × 0.82 applied once to the original size; compounding over 3 frames would
            // give about 11.03.
            Assert.Equal(16.4f, panel.fontSize, 3);
        }

        [Fact]
        public void ClampsTheScale()
        {
            var panel = Panel("Day: 1");
            Start("FontScaleV2 = 2.0\n");
            Frames(1);
            // A requested scale of 2.0 ends at 24 = 20 × 1.2, so the scale is held at 1.2 at most.
            Assert.Equal(24f, panel.fontSize, 3);
        }

        [Fact]
        public void ChangesOnlyTheColourWhenChangeFontIsOff()
        {
            var panel = Panel("Day: 1");
            var original = panel.font = ScriptableObject.CreateInstance<TMP_FontAsset>();
            Start("ChangeFont = false\n");
            Frames(1);
            Assert.Same(original, panel.font);
            Assert.Equal(20f, panel.fontSize);
            Assert.Equal(Green, panel.color);
            Assert.Null(Overlay(panel));
        }

        [Fact]
        public void DrawsTheOsFontInAnOverlayAndDrivesTheLayoutHeight()
        {
            // The short <#00FF00> tag and <br> reach the overlay as <color=#00FF00> and a newline.
            var fitted = Panel("<#00FF00>Day: 1<br>Day: 2", extra: typeof(ContentSizeFitter));
            var owned = Panel("Day: 3", extra: new[] { typeof(ContentSizeFitter), typeof(LayoutElement) });
            var grouped = Panel("Day: 4");
            grouped.transform.parent.gameObject.AddComponent<LayoutGroup>();
            var free = Panel("Day: 5");
            Start();
            Frames(1);
            var overlay = Overlay(fitted);
            Assert.Equal("<color=#00FF00>Дни: 1\nДни: 2", overlay.text);
            Assert.Equal("JetBrains Mono", overlay.font.name);
            Assert.Equal(16, overlay.fontSize);
            var rect = (RectTransform)overlay.transform;
            // These follow from the margins (left 1, top 2, right 3, bottom 4): offsetMin is
            // (left, bottom) and offsetMax is (−right, −top).
            Assert.Equal((1f, 4f, -3f, -2f), (rect.offsetMin.x, rect.offsetMin.y, rect.offsetMax.x, rect.offsetMax.y));
            // Zero visible characters hide the TextMeshPro text, so only the overlay shows.
            Assert.Equal(0, fitted.maxVisibleCharacters);
            // The layout height is the overlay's height plus the top margin 2 and the bottom
            // margin 4.
            Assert.Equal(overlay.preferredHeight + 2 + 4, fitted.GetComponent<LayoutElement>().preferredHeight);
            // A LayoutElement that the panel already had is left at its own -1.
            Assert.Equal(-1, owned.GetComponent<LayoutElement>().preferredHeight);
            Assert.NotNull(grouped.GetComponent<LayoutElement>());
            Assert.Null(free.GetComponent<LayoutElement>());
        }

        [Fact]
        public void PrefersTheBundledAtlasWhenAsked()
        {
            var panel = Panel("Day: 1");
            panel.fontStyle = FontStyles.Bold;
            panel.enableAutoSizing = true;
            Start("PreferBundledFont = true\n");
            Frames(1);
            var required = (string)typeof(Plugin).GetField("RequiredGlyphs", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);
            Assert.Equal("VelraNia JetBrains Mono", panel.font.name);
            Assert.All(required, c => Assert.True(panel.font.HasCharacter(c, false, false), "missing " + c));
            Assert.Equal(FontStyles.Normal, panel.fontStyle);
            Assert.False(panel.enableAutoSizing);
            Assert.Equal(16.4f, panel.fontSize, 3);
            Assert.Null(Overlay(panel));
        }

        [Fact]
        public void FallsBackToTheOsFontWhenTheBundledFileIsMissing()
        {
            var panel = Panel("Day: 1");
            // Panel never sets a font, so the null font shows that the bundled atlas was not
            // applied and the overlay was used.
            WithoutPluginFile("JetBrainsMono-Regular.ttf", () => { Start("PreferBundledFont = true\n"); Frames(1); });
            Assert.Null(panel.font);
            Assert.Equal("Дни: 1", Overlay(panel).text);
        }

        [Fact]
        public void StaysIdleWithoutTheWordList()
        {
            var panel = Panel("Day: 1");
            WithoutPluginFile("translations.tsv", () => { Start(); Frames(1); });
            Assert.Equal("Day: 1", panel.text);
            Assert.Equal(White, panel.color);
        }

        public void Dispose()
        {
            foreach (var go in made) Object.Destroy(go);
        }

        /// <summary>Writes the settings as a user edits the config file, then loads the plug-in as the loader does.</summary>
        void Start(string settings = "")
        {
            Directory.CreateDirectory("BepInEx/config");
            // The file name matches the config path that the stub's plug-in base class builds from
            // the GUID. Each Start overwrites it, so settings from an earlier fact never carry
            // over, and an empty settings string leaves every key at its default.
            File.WriteAllText("BepInEx/config/VelraNia.BrutalMinusRU.cfg", "[Appearance]\n" + settings);
            Make("BepInEx_Manager").AddComponent<Plugin>();
        }

        /// <summary>An EventText-style panel as the events add-on builds it: size 20, white, margins 1, 2, 3, 4.</summary>
        TextMeshProUGUI Panel(string text, string parent = "EventPanel", string name = "EventText", params Type[] extra)
        {
            // The holder's name is the parent name that the detection facts vary.
            var holder = Make(parent, typeof(RectTransform));
            var go = Make(name, new[] { typeof(RectTransform), typeof(TextMeshProUGUI) }.Concat(extra).ToArray());
            go.transform.SetParent(holder.transform, false);
            var panel = go.GetComponent<TextMeshProUGUI>();
            panel.text = text;
            panel.fontSize = 20;
            panel.color = White;
            panel.margin = new Vector4(1, 2, 3, 4);
            return panel;
        }

        GameObject Make(string name, params Type[] components)
        {
            var go = new GameObject(name, components);
            made.Add(go);
            return go;
        }

        /// <summary>Quarter-second frames, so the plug-in's 1.5-second rescan falls on a frame exactly.</summary>
        static void Frames(int count)
        {
            for (int i = 0; i < count; i++) FrameLoop.RunFrame(.25f);
        }

        /// <summary>
        /// SingleOrDefault throws when two overlays hang under one panel, so this also checks that
        /// the plug-in added at most one.
        /// </summary>
        static Text Overlay(TextMeshProUGUI panel) => Resources.FindObjectsOfTypeAll<Text>().SingleOrDefault(t => t.transform.parent == panel.transform);

        static void WithoutPluginFile(string name, Action action)
        {
            string path = Path.Combine(PluginFolder, name);
            // The file is moved aside rather than deleted, and the finally block puts it back even
            // when the action throws, so later facts still find it.
            File.Move(path, path + ".away");
            try { action(); }
            finally { File.Move(path + ".away", path); }
        }
    }
}
