/*
 * Makes the management config panel scrollable by moving it inside a new masked viewport that
 * copies its anchors, pivot, position, size and sibling slot. Wrap runs after the game builds the
 * panel and stores the panel, viewport and ScrollRect in static fields. Tick reads those fields
 * and grows the panel's height to fit its lowest visible child. Cleanup runs after the panel is
 * destroyed, removes the viewport and clears the fields so Tick stops working.
 */
using HarmonyLib;
using Il2CppScheduleOne.Management;
using Il2CppScheduleOne.Management.UI;
using UnityEngine;
using UnityEngine.UI;

namespace ScheduleTweaks;
// The config panel builds into an area that never scrolls, so anything past the bottom is unreachable.
// Wrap it in a scroll viewport with the same rect, measure the real content bounds while it is open,
// and let it reach them.

internal static class ClipboardScroll
{
    static RectTransform _panel, _viewport;
    static ScrollRect _scroll;
    static float _next;

    internal static void Wrap(ManagementInterface ui)
    {
        ConfigPanel cp = ui?.loadedPanel;
        RectTransform container = ui?.PanelContainer;
        if (cp == null || container == null) return;
        RectTransform panel = cp.GetComponent<RectTransform>();
        if (panel == null || panel.parent == null) return;

        GameObject go = new GameObject("TweaksScrollViewport");
        go.transform.SetParent(panel.parent, false);
        RectTransform vp = go.AddComponent<RectTransform>();
        vp.anchorMin = panel.anchorMin; vp.anchorMax = panel.anchorMax;
        vp.pivot = panel.pivot; vp.anchoredPosition = panel.anchoredPosition;
        vp.sizeDelta = panel.sizeDelta;
        // Puts the viewport at the panel's old sibling position so it draws in the same order
        // among its siblings.
        vp.SetSiblingIndex(panel.GetSiblingIndex());
        go.AddComponent<RectMask2D>();
        // A fully transparent Image gives the viewport a graphic that can receive pointer events,
        // so scrolling works over empty areas without drawing anything.
        Image img = go.AddComponent<Image>(); img.color = Color.clear;

        // The height is read before the anchors change, because stretching the panel changes what
        // its rect reports.
        float height = panel.rect.height;
        panel.SetParent(vp, false);
        // With a top pivot and top-stretch anchors, the panel fills the viewport's width and hangs
        // down from its top edge, so a larger height extends it downward.
        panel.anchorMin = new Vector2(0, 1); panel.anchorMax = new Vector2(1, 1);
        panel.pivot = new Vector2(0.5f, 1);
        panel.anchoredPosition = Vector2.zero;
        panel.sizeDelta = new Vector2(0, height);

        _scroll = go.AddComponent<ScrollRect>();
        _scroll.content = panel; _scroll.viewport = vp;
        _scroll.horizontal = false; _scroll.vertical = true;
        _scroll.movementType = ScrollRect.MovementType.Clamped;
        _scroll.scrollSensitivity = 30;

        _panel = panel; _viewport = vp;
    }

    internal static void Cleanup()
    {
        if (_viewport != null) UnityEngine.Object.Destroy(_viewport.gameObject);
        _viewport = null; _panel = null; _scroll = null;
    }

    internal static void Tick()
    {
        // Runs at most once every 0.25 seconds of unscaled time and does nothing until Wrap has
        // run.
        if (_panel == null || _viewport == null || Time.unscaledTime < _next) return;
        _next = Time.unscaledTime + 0.25f;
        float minY = 0;
        foreach (RectTransform rt in _panel.GetComponentsInChildren<RectTransform>(false))
        {
            if (rt == null || rt == _panel) continue;
            Rect r = rt.rect;
            // Converts the bottom-left corner of each active child's rect into the panel's own
            // space.
            float y = _panel.InverseTransformPoint(rt.TransformPoint(new Vector3(r.xMin, r.yMin, 0))).y;
            if (y < minY) minY = y;
        }
        float top = _panel.rect.yMax;
        // With a top pivot, top is 0. Example: the lowest child ends at -900, so the height is
        // 920, unless the viewport is taller.
        float height = Mathf.Max(_viewport.rect.height, top - minY + 20f);
        // Changes of 1 unit or less are ignored, so the size is not rewritten on every check.
        if (Mathf.Abs(_panel.sizeDelta.y - height) > 1f) _panel.sizeDelta = new Vector2(0, height);
    }
}

[HarmonyPatch(typeof(ManagementInterface), nameof(ManagementInterface.InitializeConfigPanel))]
internal static class ConfigPanelScrollPatch
{
    private static void Postfix(ManagementInterface __instance)
    {
        // Any failure is logged as a warning, and the panel is left as the game built it.
        try { ClipboardScroll.Wrap(__instance); } catch (System.Exception ex) { Mod.Warn($"Clipboard scroll failed: {ex.Message}"); }
    }
}

[HarmonyPatch(typeof(ManagementInterface), nameof(ManagementInterface.DestroyConfigPanel))]
internal static class ConfigPanelScrollCleanup
{
    private static void Postfix() => ClipboardScroll.Cleanup();
}
