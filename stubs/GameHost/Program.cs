// Example host standing in for the game and the BepInEx loader: it builds the events panel as the
// events add-on does, loads the plug-in as the loader does, then for each text file named on the
// command line writes the text into the panel, runs two seconds of frames and prints the panel.
// The working directory is the game's folder, where the plug-in's config file lies.
using System;
using System.IO;
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using VelraNia.BrutalMinusRU;

var canvas = new GameObject("Canvas", typeof(RectTransform));
var panel = new GameObject("EventPanel", typeof(RectTransform));
panel.transform.SetParent(canvas.transform, false);
var textObject = new GameObject("EventText", typeof(RectTransform), typeof(TextMeshProUGUI), typeof(ContentSizeFitter));
textObject.transform.SetParent(panel.transform, false);
var eventText = textObject.GetComponent<TextMeshProUGUI>();
eventText.font = ScriptableObject.CreateInstance<TMP_FontAsset>();
eventText.font.name = "LiberationSans SDF";
eventText.fontSize = 20;
eventText.color = new Color(1, 1, 1, 1);
eventText.margin = new Vector4(4, 4, 4, 4);

new GameObject("BepInEx_Manager").AddComponent<Plugin>();

foreach (string file in args)
{
    eventText.text = File.ReadAllText(file);
    for (int frame = 0; frame < 120; frame++) FrameLoop.RunFrame(1f / 60);
    Console.WriteLine($"--- {file}: font {eventText.font.name}, size {eventText.fontSize}, colour {eventText.color}, maxVisibleCharacters {eventText.maxVisibleCharacters}");
    Console.WriteLine(eventText.text);
    var overlay = Resources.FindObjectsOfTypeAll<Text>().FirstOrDefault(t => t.transform.parent == eventText.transform);
    if (overlay == null) continue;
    var layout = textObject.GetComponent<LayoutElement>();
    Console.WriteLine($"--- overlay: font {overlay.font.name}, size {overlay.fontSize}, preferred height {(layout == null ? "none" : layout.preferredHeight.ToString())}");
    Console.WriteLine(overlay.text);
}
