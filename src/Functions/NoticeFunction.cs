using System.Collections;
using System.Linq;
using TMPro;
using UnityEngine;

namespace MelvoTec.Functions;

public static class NoticeFunction
{
    /// <summary>
    /// Shows rich text on screen in the given size, colour (such as "#808080"), font and width.
    /// It fades in, holds, fades out and is then removed. A font that is not loaded falls back to
    /// the default one.
    /// </summary>
    public static void ShowNotice(string text, float size, string color, string font, float width, float fadeIn = 0.3f, float hold = 2f, float fadeOut = 0.5f)
    {
        GameObject canvasObject = new GameObject("MelvoTecNotice");
        canvasObject.AddComponent<Canvas>().renderMode = RenderMode.ScreenSpaceOverlay;

        GameObject textObject = new GameObject("NoticeText", typeof(RectTransform));
        textObject.transform.SetParent(canvasObject.transform, false);

        TextMeshProUGUI notice = textObject.AddComponent<TextMeshProUGUI>();
        notice.richText = true;
        notice.text = text;
        notice.fontSize = size;
        notice.font = Resources.FindObjectsOfTypeAll<TMP_FontAsset>().FirstOrDefault(asset => asset.name == font)
                      ?? TMP_Settings.defaultFontAsset;
        notice.color = ColorUtility.TryParseHtmlString(color, out Color parsed) ? parsed : Color.white;
        notice.rectTransform.sizeDelta = new Vector2(width, size * 4f);
        notice.alpha = 0f;

        notice.StartCoroutine(Fade(notice, canvasObject, fadeIn, hold, fadeOut));
    }

    private static IEnumerator Fade(TMP_Text notice, GameObject root, float fadeIn, float hold, float fadeOut)
    {
        for (float t = 0f; t < fadeIn; t += Time.deltaTime)
        {
            notice.alpha = t / fadeIn;
            yield return null;
        }

        notice.alpha = 1f;
        yield return new WaitForSeconds(hold);

        for (float t = 0f; t < fadeOut; t += Time.deltaTime)
        {
            notice.alpha = 1f - t / fadeOut;
            yield return null;
        }

        Object.Destroy(root);
    }
}
