// Stand-in for TextMesh Pro (TMPro): a text is a Graphic holding its font, text, size and alignment.
using UnityEngine;
using UnityEngine.UI;

namespace TMPro
{
    public sealed class TMP_FontAsset : Object { }
    public enum TextAlignmentOptions { Left, Center }

    public class TMP_Text : Graphic
    {
        public TMP_FontAsset font;
        public string text;
        public float fontSize;
        public TextAlignmentOptions alignment;
    }

    public class TextMeshProUGUI : TMP_Text { }
}
