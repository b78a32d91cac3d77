using UnityEngine;
using UnityEngine.UI;

namespace ScheduleTweaks;

/// <summary>
/// The building blocks of the phone apps' UI: plain panels, texts, rounded buttons and a scrolling
/// list. Ui puts its own look on top of these.
/// </summary>
internal static class UIFactory
{
    private static Sprite _rounded;

    /// <summary>
    /// A panel with a solid Image. Anchors given are set as they are; stretch fills the parent.
    /// </summary>
    internal static GameObject Panel(string name, Transform parent, Color color, Vector2? anchorMin, Vector2? anchorMax, bool stretch)
    {
        var rt = NewRect(name, parent);
        if (stretch) Stretch(rt);
        if (anchorMin.HasValue) rt.anchorMin = anchorMin.Value;
        if (anchorMax.HasValue) rt.anchorMax = anchorMax.Value;
        rt.gameObject.AddComponent<Image>().color = color;
        return rt.gameObject;
    }

    internal static Text Text(string name, string text, Transform parent, int size, TextAnchor anchor, FontStyle style)
    {
        var txt = NewRect(name, parent).gameObject.AddComponent<Text>();
        txt.font = Resources.GetBuiltinResource<Font>("Arial.ttf");
        txt.text = text;
        txt.fontSize = size;
        txt.alignment = anchor;
        txt.fontStyle = style;
        txt.horizontalOverflow = HorizontalWrapMode.Wrap;
        return txt;
    }

    /// <summary>
    /// A container sized width x height with the rounded Image, and the Button one level below it
    /// with its label. The Button tints the container's Image.
    /// </summary>
    internal static (GameObject, Button, Text) RoundedButtonWithLabel(string name, string label, Transform parent,
        Color bg, float width, float height, int fontSize, Color textColor)
    {
        var box = NewRect(name, parent);
        box.sizeDelta = new Vector2(width, height);
        var le = box.gameObject.AddComponent<LayoutElement>();
        le.minWidth = le.preferredWidth = width;
        le.minHeight = le.preferredHeight = height;
        var img = box.gameObject.AddComponent<Image>();
        img.sprite = RoundedSprite();
        img.type = Image.Type.Sliced;
        img.color = bg;

        var inner = NewRect("Button", box);
        Stretch(inner);
        var button = inner.gameObject.AddComponent<Button>();
        button.targetGraphic = img;
        var txt = Text("Label", label, inner, fontSize, TextAnchor.MiddleCenter, FontStyle.Normal);
        Stretch(txt.rectTransform);
        txt.color = textColor;
        return (box.gameObject, button, txt);
    }

    /// <summary>
    /// A vertical scroll view filling the parent; returns the content, which grows downward from the top.
    /// </summary>
    internal static RectTransform ScrollableVerticalList(string name, Transform parent, out ScrollRect scroll)
    {
        var root = NewRect(name, parent);
        Stretch(root);
        scroll = root.gameObject.AddComponent<ScrollRect>();
        scroll.horizontal = false;
        scroll.movementType = ScrollRect.MovementType.Clamped;

        var viewport = NewRect("Viewport", root);
        Stretch(viewport);
        viewport.gameObject.AddComponent<Image>().color = Color.clear;   // catches drags between rows
        viewport.gameObject.AddComponent<RectMask2D>();

        var content = NewRect("Content", viewport);
        content.anchorMin = new Vector2(0f, 1f);
        content.anchorMax = new Vector2(1f, 1f);
        content.pivot = new Vector2(0.5f, 1f);
        content.anchoredPosition = Vector2.zero;
        content.sizeDelta = Vector2.zero;
        var layout = content.gameObject.AddComponent<VerticalLayoutGroup>();
        layout.spacing = 10f;
        layout.padding = new RectOffset(4, 4, 4, 4);
        layout.childControlWidth = true;
        layout.childControlHeight = true;
        layout.childForceExpandWidth = true;
        layout.childForceExpandHeight = false;
        content.gameObject.AddComponent<ContentSizeFitter>().verticalFit = ContentSizeFitter.FitMode.PreferredSize;

        scroll.viewport = viewport;
        scroll.content = content;
        return content;
    }

    private static RectTransform NewRect(string name, Transform parent)
    {
        var rt = new GameObject(name).AddComponent<RectTransform>();
        rt.SetParent(parent, false);
        rt.gameObject.layer = parent.gameObject.layer;
        return rt;
    }

    private static void Stretch(RectTransform rt)
    {
        rt.anchorMin = Vector2.zero;
        rt.anchorMax = Vector2.one;
        rt.offsetMin = Vector2.zero;
        rt.offsetMax = Vector2.zero;
    }

    /// <summary>
    /// A white square with rounded corners, sliced so the corners keep their size; made once.
    /// </summary>
    private static Sprite RoundedSprite()
    {
        if (_rounded != null) return _rounded;
        const int size = 32, radius = 10;
        var tex = new Texture2D(size, size, TextureFormat.RGBA32, false);
        for (int y = 0; y < size; y++)
            for (int x = 0; x < size; x++)
            {
                // How far the pixel centre lies from the nearest corner's circle centre, 0 along the
                // straight edges; the edge is softened over one pixel.
                float dx = Mathf.Max(0f, Mathf.Max(radius - x - 0.5f, x + 0.5f - (size - radius)));
                float dy = Mathf.Max(0f, Mathf.Max(radius - y - 0.5f, y + 0.5f - (size - radius)));
                tex.SetPixel(x, y, new Color(1f, 1f, 1f, Mathf.Clamp01(radius + 0.5f - Mathf.Sqrt(dx * dx + dy * dy))));
            }
        tex.Apply();
        tex.hideFlags = HideFlags.DontUnloadUnusedAsset;
        _rounded = Sprite.Create(tex, new Rect(0f, 0f, size, size), new Vector2(0.5f, 0.5f), 100f, 0,
            SpriteMeshType.FullRect, new Vector4(radius, radius, radius, radius));
        _rounded.hideFlags = HideFlags.DontUnloadUnusedAsset;
        return _rounded;
    }
}
