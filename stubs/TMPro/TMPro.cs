// Stand-in for TextMesh Pro (Il2CppTMPro): TMP_Text and TextMeshProUGUI hold their values. preferredHeight
// is the plainest measure: fontSize times the number of lines (0 for no text).
using UnityEngine;
using UnityEngine.UI;

namespace Il2CppTMPro
{
    public enum TextAlignmentOptions { TopLeft = 257, MidlineLeft = 4097 }

    public class TMP_FontAsset : Object
    {
    }

    public class TMP_Text : MaskableGraphic
    {
        private string _text = "";

        public string text { get => _text; set => _text = value ?? ""; }
        public TMP_FontAsset font { get; set; }
        public float fontSize { get; set; } = 36f;
        public Material fontMaterial { get; set; }
        public TextAlignmentOptions alignment { get; set; } = TextAlignmentOptions.TopLeft;
        public bool enableWordWrapping { get; set; } = true;
        public float preferredHeight => _text.Length == 0 ? 0f : fontSize * _text.Split('\n').Length;
    }

    public class TextMeshProUGUI : TMP_Text
    {
    }
}
