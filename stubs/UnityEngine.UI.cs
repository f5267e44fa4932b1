// Stand-in for Unity's UI module: plain data, no layout pass and no drawing.
namespace UnityEngine.UI
{
    public class Graphic : MonoBehaviour
    {
        public Color color;
        public bool raycastTarget = true;
    }

    public class Text : Graphic
    {
        public Font font;
        public FontStyle fontStyle;
        public TextAnchor alignment;
        public bool supportRichText, resizeTextForBestFit;
        public HorizontalWrapMode horizontalOverflow;
        public VerticalWrapMode verticalOverflow;
        public int fontSize = 14;
        public float lineSpacing = 1;
        public string text = "";

        /// <summary>Lines times font size times line spacing; wrapping is not measured here.</summary>
        public float preferredHeight => text.Length == 0 ? 0 : text.Split('\n').Length * fontSize * lineSpacing;
    }

    public class ContentSizeFitter : Component { }

    public class LayoutGroup : Component { }

    public class LayoutElement : Component
    {
        public int layoutPriority = 1;
        public float preferredHeight = -1;
    }
}
