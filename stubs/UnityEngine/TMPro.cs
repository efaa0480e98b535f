// Stand-in for TextMesh Pro's text component and font assets: the text, its style and its fade.
using UnityEngine;

namespace TMPro
{
    public class TMP_FontAsset : Object { }

    public class TMP_Text : MonoBehaviour
    {
        public string text;
        public float fontSize = 36f;
        public Color color = Color.white;
        public TMP_FontAsset font;
        public bool richText = true;
        public float alpha { get => color.a; set => color.a = value; }
        public RectTransform rectTransform => transform as RectTransform;
    }

    public class TextMeshProUGUI : TMP_Text { }

    public static class TMP_Settings
    {
        public static TMP_FontAsset defaultFontAsset;
    }
}
