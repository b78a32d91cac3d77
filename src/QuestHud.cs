/*
 * Keeps the quest HUD panels compact, holding panels that Harmony postfixes on Initialize register
 * and that a sweep of the HUD container every two seconds finds. Tick runs at most every half
 * second. It sorts contract panels by urgency into the sibling slots they already hold, cuts each
 * to one line, and folds those past the fit count. Non-contract panels, and every panel when the
 * setting is off, are restored. The count comes from the setting or from measuring screen space.
 * Folded deals are counted in a lazily built row placed after the last visible deal.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using Il2CppScheduleOne.DevUtilities;
using Il2CppScheduleOne.GameTime;
using Il2CppScheduleOne.Quests;
using Il2CppScheduleOne.UI;
using Il2CppTMPro;
using UnityEngine;
using UnityEngine.UI;

namespace ScheduleTweaks;

// The HUD quest panel, denser. Deals are cut down to one line with their
// details, sorted by urgency, and whatever doesn't fit folds into a
// "+N more" row.
internal static class QuestHud
{
    /// <summary>
    /// Huds holds every panel seen, in tracking order; Compacted holds those whose label and
    /// details are currently rewritten, which is what Restore undoes.
    /// </summary>
    private static readonly List<QuestHUDUI> Huds = new();
    private static readonly HashSet<QuestHUDUI> Compacted = new();

    internal static void Track(QuestHUDUI h)
    {
        if (h == null || Huds.Contains(h)) return;
        Huds.Add(h);
        // Zeroing the throttle makes the next Tick run at once.
        _next = 0f;
    }

    internal static void Untrack(QuestHUDUI h)
    {
        Huds.Remove(h);
        Compacted.Remove(h);
        DetailTexts.Remove(h);
    }

    /// <summary>
    /// Only forgets the "more" row reference, so EnsureMore builds a new one on next use.
    /// </summary>
    internal static void Reset()
    {
        Huds.Clear();
        Compacted.Clear();
        DetailTexts.Clear();
        _more = null;
    }

    private static GameObject _more;
    private static TextMeshProUGUI _moreText;
    /// <summary>
    /// _next throttles Tick to every 0.5 s and _nextScan the container sweep to every 2 s; _lastLog
    /// suppresses repeated identical log lines.
    /// </summary>
    private static float _next, _nextScan;
    private static string _lastLog;

    /// <summary>
    /// Detail text over 44 characters is cut to 43, trimmed, and given an ellipsis.
    /// </summary>
    private const int MaxDetail = 44;
    private const float BottomMargin = 0.22f; // keep clear of the two-line prompt

    internal static void Tick()
    {
        if (Time.realtimeSinceStartup < _next) return;
        _next = Time.realtimeSinceStartup + 0.5f;

        // Drops panels Unity reports as destroyed without going through Untrack.
        Huds.RemoveAll(h => h == null);
        Compacted.RemoveWhere(h => h == null);

        // Not every panel passes Initialize, so sweep for children we never saw.
        if (Time.realtimeSinceStartup > _nextScan && Singleton<HUD>.InstanceExists)
        {
            _nextScan = Time.realtimeSinceStartup + 2f;
            // The sweep also empties the label cache so DetailText looks every panel up again.
            DetailTexts.Clear();
            var c = Singleton<HUD>.Instance.QuestEntryContainer;
            if (c != null)
                foreach (var h in c.GetComponentsInChildren<QuestHUDUI>(true))
                    Track(h);
        }

        bool on = Mod.CompactQuestHud.Value;
        var byContract = new List<(QuestHUDUI h, Contract c)>();
        foreach (var h in Huds)
        {
            // A panel with no quest, or a quest that is not a Contract, falls to Restore, which
            // only acts on compacted panels.
            var c = h.Quest?.TryCast<Contract>();
            if (c != null && on)
                byContract.Add((h, c));
            else
                Restore(h);
        }
        if (byContract.Count == 0)
        {
            if (_more != null) _more.SetActive(false);
            return;
        }

        int now = 0;
        // Game time as minutes since midnight; stays 0 if the time manager is unavailable.
        try { now = TimeManager.GetMinSumFrom24HourTime(NetworkSingleton<TimeManager>.Instance.CurrentTime); } catch { }

        // Ascending urgency, so open windows with fewest minutes left come first; ties keep
        // tracking order.
        var open = byContract.Select(x =>
            (x.h, urgency: Urgency(x.c, now))).OrderBy(x => x.urgency).ToList();

        // The deals keep the slots they hold, most urgent first.
        var slots = open.Select(x => x.h.transform.GetSiblingIndex()).OrderBy(i => i).ToList();
        // Deals at sibling indices 2, 5 and 7 with the most urgent at 7 get index 2, so non-deal
        // entries between them keep their places.
        for (int i = 0; i < open.Count; i++)
            if (open[i].h.transform.GetSiblingIndex() != slots[i])
                open[i].h.transform.SetSiblingIndex(slots[i]);
        var parent = open[0].h.transform.parent?.GetComponent<RectTransform>();

        // A positive QuestHudMax overrides measuring; Fit always returns at least 1 when there are
        // deals.
        int fit = Mod.QuestHudMax.Value > 0 ? Mod.QuestHudMax.Value : Fit(parent, open.Select(x => x.h).ToList());

        int folded = 0, soon = 0, lastVisible = -1;
        for (int i = 0; i < open.Count; i++)
        {
            var h = open[i].h;
            bool show = i < fit;
            // Every deal is compacted, shown or folded.
            Compact(h);
            Fold(h.gameObject, show);
            if (show)
                lastVisible = h.transform.GetSiblingIndex();
            else
            {
                folded++;
                // Urgency below 10000 means the delivery window is open now.
                if (open[i].urgency < 10000) soon++;
            }
        }

        string line = $"[quest list] {Huds.Count} entries, {byContract.Count} deals, {folded} folded";
        if (line != _lastLog)
        {
            _lastLog = line;
            Mod.Log(line);
        }

        // Without a parent nothing was measured, so the row stays hidden.
        if (folded == 0 || parent == null)
        {
            if (_more != null) _more.SetActive(false);
            return;
        }

        EnsureMore(parent, open[0].h);
        _more.SetActive(true);
        _moreText.text = $"+{folded} more deal{(folded == 1 ? "" : "s")}"
            + (soon > 0 ? $"  ·  <color=#5EE65E>{soon} open now</color>" : "");
        // Right after the last visible deal.
        int at = Math.Min(lastVisible + 1, parent.childCount - 1);
        if (_more.transform.GetSiblingIndex() != at)
            _more.transform.SetSiblingIndex(at);
    }

    // How many rows fit between the top of the list and the prompt.
    private static int Fit(RectTransform parent, List<QuestHUDUI> deals)
    {
        if (parent == null) return deals.Count;
        // Screen-space overlay canvases convert with a null camera.
        var cam = parent.GetComponentInParent<Canvas>()?.renderMode == RenderMode.ScreenSpaceOverlay
            ? null : parent.GetComponentInParent<Canvas>()?.worldCamera;
        // Screen y of the list's top-left corner.
        float top = RectTransformUtility.WorldToScreenPoint(cam,
            parent.TransformPoint(new Vector3(parent.rect.xMin, parent.rect.yMax, 0))).y;
        var canvas = parent.GetComponentInParent<Canvas>();
        // Canvas scale turns screen pixels into layout units; floored at 0.01 so the division
        // cannot blow up.
        float px = Math.Max(0.01f, canvas != null ? canvas.scaleFactor : 1f);
        var vlg = parent.GetComponent<VerticalLayoutGroup>();
        float spacing = vlg != null ? vlg.spacing : 0f;
        // With top 900, a 1080-high screen and scale 1.5, avail is (900 − 237.6) / 1.5 = 441.6
        // minus the top padding.
        float avail = (top - Screen.height * BottomMargin) / px - (vlg != null ? vlg.padding.top : 0);

        // Height taken by visible non-deal children, each with its spacing.
        float other = 0f;
        for (int i = 0; i < parent.childCount; i++)
        {
            var ch = parent.GetChild(i);
            if (!ch.gameObject.activeSelf || ch.localScale.x < 0.5f) continue; // folded
            if (_more != null && ch == _more.transform) continue;
            var q = ch.GetComponent<QuestHUDUI>();
            if (q != null && deals.Contains(q)) continue; // measured at compact height
            other += ch.GetComponent<RectTransform>().rect.height + spacing;
        }

        // Our actual row heights; the placeholder guess covers a fresh list.
        var rows = deals.Where(h => Compacted.Contains(h) && h.transform.localScale.x > 0.5f)
            .Select(h => h.GetComponent<RectTransform>().rect.height).Where(x => x > 1).OrderBy(x => x).ToList();
        // Upper median of measured compact deal rows; without any, the first deal label's
        // preferred height plus 8, or 28.
        float row = rows.Count > 0 ? rows[rows.Count / 2]
            : (FirstDeal(deals)?.MainLabel?.preferredHeight ?? 20f) + 8f;
        row += spacing;

        float budget = avail - other;
        // With budget 300, row 30 and 12 deals, 360 exceeds it, so 26 is reserved for the row and
        // (300 − 26) / 30 gives 9 shown.
        if (deals.Count * row <= budget) return deals.Count;
        float more = 26f + spacing;
        return Math.Max(1, (int)((budget - more) / row));
    }

    private static QuestHUDUI FirstDeal(List<QuestHUDUI> l) => l.Count > 0 ? l[0] : null;

    // The detail labels of each panel, looked up again once one of them is gone.
    private static readonly Dictionary<QuestHUDUI, List<TMP_Text>> DetailTexts = new();

    private static void Compact(QuestHUDUI h)
    {
        Details(h, false);
        var main = h.MainLabel;
        if (main == null) return;
        string text = main.text ?? "";
        // Only "Deal for " labels are rewritten: "Deal for X (Expires in 2h)" becomes "X (2h)",
        // and "(Begins in " becomes "(in ".
        if (text.StartsWith("Deal for "))
        {
            string detail = DetailText(h);
            if (detail.Length > MaxDetail)
                detail = detail[..(MaxDetail - 1)].TrimEnd(' ', ',') + "…";
            var nm = text[9..].Replace("(Expires in ", "(").Replace("(Begins in ", "(in ");
            main.text = string.IsNullOrEmpty(detail) ? nm : nm + "  ·  " + detail;
        }
        // Kept to one line; the property is only written when it changes.
        if (main.enableWordWrapping) main.enableWordWrapping = false;
        // Marks the panel so Relabel recompacts it and Restore knows to undo it.
        Compacted.Add(h);
    }

    // The game rewrites the label on refresh; compact it again.
    internal static void Relabel(QuestHUDUI h)
    {
        // Compacted panels get their label rewritten again after the game's refresh; others are
        // left as the game wrote them.
        if (Compacted.Contains(h)) Compact(h);
    }

    private static void Restore(QuestHUDUI h)
    {
        // A folded flag stays invisible after toggles out of the list.
        Fold(h.gameObject, true);
        // Never-compacted panels need only the unfold.
        if (!Compacted.Remove(h)) return;
        Details(h, true);
        if (h.MainLabel != null) h.MainLabel.enableWordWrapping = true;
        // The panel is already out of Compacted, so the label postfix leaves the game's full text
        // alone; errors are ignored.
        try { h.UpdateMainLabel(); } catch { }
    }

    // The texts of the panel's entries, joined into one line.
    private static string DetailText(QuestHUDUI h)
    {
        if (!DetailTexts.TryGetValue(h, out var parts) || parts.Any(t => t == null))
        {
            parts = new List<TMP_Text>();
            foreach (var ch in h.GetComponentsInChildren<QuestEntryHUDUI>(true))
            {
                // The first text under each entry, inactive ones included, is its detail.
                var t = ch.GetComponentInChildren<TMP_Text>(true);
                if (t != null) parts.Add(t);
            }
            DetailTexts[h] = parts;
        }
        // Blank texts are skipped, so an empty result shows the name alone.
        return string.Join("  ·  ",
            parts.Select(t => t.text?.Trim()).Where(x => !string.IsNullOrEmpty(x)));
    }

    private static void Details(QuestHUDUI h, bool show)
    {
        // Without an entry container the panel's own children are folded, skipping the main label
        // and shade.
        var container = h.EntryContainer != null ? h.EntryContainer.transform : h.transform;
        for (int i = 0; i < container.childCount; i++)
        {
            var ch = container.GetChild(i);
            if (ch == h.transform) continue;
            if (h.MainLabel != null && ch == h.MainLabel.transform) continue;
            if (h.Shade != null && ch == h.Shade.transform) continue;
            Fold(ch.gameObject, show);
        }
    }

    // Lower is nearer: a delivery window that is open (0, ranked by how few
    // minutes are left on it) then a closed one (10000, by how soon it opens).
    private static int Urgency(Contract c, int now)
    {
        try
        {
            var w = c.DeliveryWindow;
            if (w == null) return 100000; // no window, no game-time meaning
            int open = TimeManager.GetMinSumFrom24HourTime(w.WindowStartTime);
            int close = TimeManager.GetMinSumFrom24HourTime(w.WindowEndTime);
            // Windows may cross midnight: open 1320 and close 120 count 30 as inside.
            bool during = open <= close ? now >= open && now < close : now >= open || now < close;
            // Open returns minutes until expiry; closed ranks by minutes until opening, e.g. open
            // 600 at now 700 gives 10000 + 1340.
            return during ? c.GetMinsUntilExpiry() : 10000 + (open - now + 1440) % 1440;
        }
        catch { return 100000; }
    }

    // Either way: LayoutElement.ignoreLayout drops a folded item from the
    // group, not localScale, which only decides whether anything is drawn.
    private static void Fold(GameObject go, bool show)
    {
        var le = go.GetComponent<LayoutElement>() ?? go.AddComponent<LayoutElement>();
        // Already in the requested state: skip, so repeated ticks do not force layout rebuilds.
        if (le.ignoreLayout == !show && (go.transform.localScale.x > 0.5f) == show) return;
        le.ignoreLayout = !show;
        go.transform.localScale = show ? Vector3.one : Vector3.zero;
        var parent = go.transform.parent?.GetComponent<RectTransform>();
        // The parent layout is rebuilt so the space is reclaimed or given back.
        if (parent != null) LayoutRebuilder.MarkLayoutForRebuild(parent);
    }

    private static void EnsureMore(Transform parent, QuestHUDUI like)
    {
        // Reused while under the same list; otherwise the old row is destroyed and rebuilt.
        if (_more != null && _more.transform.parent == parent) return;
        if (_more != null) GameObject.Destroy(_more);

        _more = new GameObject("ScheduleTweaks_MoreDeals");
        _more.transform.SetParent(parent, false);
        _more.AddComponent<RectTransform>();
        var le = _more.AddComponent<LayoutElement>();
        // 26 matches the height Fit reserves for this row.
        le.preferredHeight = 26f;
        le.minHeight = 26f;

        var go = new GameObject("Text");
        go.transform.SetParent(_more.transform, false);
        var rt = go.AddComponent<RectTransform>();
        rt.anchorMin = Vector2.zero;
        rt.anchorMax = Vector2.one;
        // The deal marker and its checkbox occupy the left.
        float x = like?.MainLabel != null ? like.MainLabel.rectTransform.offsetMin.x : 35f;
        rt.offsetMin = new Vector2(x, 0f);
        // Right edge extends 400 units past the row's right side so the text is not cut.
        rt.offsetMax = new Vector2(400f, 0f);

        _moreText = go.AddComponent<TextMeshProUGUI>();
        // Same look as the deal labels.
        if (like?.MainLabel != null)
        {
            _moreText.font = like.MainLabel.font;
            _moreText.fontSize = like.MainLabel.fontSize * 0.9f;
            _moreText.fontMaterial = like.MainLabel.fontMaterial;
        }
        _moreText.color = new Color(1f, 1f, 1f, 0.7f);
        _moreText.alignment = TextAlignmentOptions.MidlineLeft;
        _moreText.enableWordWrapping = false;
        // Takes no pointer input, so it does not block clicks.
        _moreText.raycastTarget = false;
    }
}

/// <summary>
/// New panels register as soon as the game initializes them.
/// </summary>
[HarmonyPatch(typeof(QuestHUDUI), nameof(QuestHUDUI.Initialize))]
internal static class QuestHudInitPatch
{
    private static void Postfix(QuestHUDUI __instance) => QuestHud.Track(__instance);
}

/// <summary>
/// Runs after the game rewrites the label, so the compact text wins.
/// </summary>
[HarmonyPatch(typeof(QuestHUDUI), nameof(QuestHUDUI.UpdateMainLabel))]
internal static class QuestHudLabelPatch
{
    private static void Postfix(QuestHUDUI __instance) => QuestHud.Relabel(__instance);
}

[HarmonyPatch(typeof(QuestHUDUI), nameof(QuestHUDUI.UpdateUI))]
internal static class QuestHudUpdatePatch
{
    private static void Postfix(QuestHUDUI __instance) => QuestHud.Relabel(__instance);
}

// Forget panels as they are destroyed.
[HarmonyPatch(typeof(QuestHUDUI), nameof(QuestHUDUI.Destroy))]
internal static class QuestHudDestroyPatch
{
    /// <summary>
    /// Runs before the game's Destroy, while the panel is still a valid key.
    /// </summary>
    private static void Prefix(QuestHUDUI __instance) => QuestHud.Untrack(__instance);
}
