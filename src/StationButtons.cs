/*
 * Adds a Pack/Unpack mode switch to the brick press and packaging station screens through Harmony
 * postfixes and prefixes on their canvases. On open, the host builds a toggle button and, when an
 * output slot is given, a 5 by 4 grid of cloned output slots, once per canvas, and keeps them in
 * Screens under the canvas pointer. Refresh reads the station's mode from BrickUnpack, hides or
 * restores native labels and extra inputs, docks the real output slot into the grid and calls
 * Arrange for positions. UpdateUI runs after the game's own update to rewrite the instruction and
 * Begin label. The Begin prefix replaces the game's action with one unpack step in unpack mode,
 * and Close clears the clones.
 */
using System.Collections.Generic;
using HarmonyLib;
using Il2CppFishNet.Object;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using Il2CppScheduleOne.Core.Items.Framework;
using Il2CppScheduleOne.EntityFramework;
using Il2CppScheduleOne.ItemFramework;
using Il2CppScheduleOne.ObjectScripts;
using Il2CppScheduleOne.UI;
using Il2CppScheduleOne.UI.Stations;
using Il2CppTMPro;
using UnityEngine;
using UnityEngine.UI;

namespace ScheduleTweaks;

// Pack / unpack switch on brick presses and packaging stations.
internal static class StationButtons
{
    /// <summary>
    /// 5 columns by 4 rows gives 20 cells: the real output slot takes cell 0 and 19 clones fill the
    /// rest. Cell is the slot side, Gap the spacing between cells, ColumnGap the space between the
    /// input column and the grid.
    /// </summary>
    private const int Cols = 5;
    private const int Rows = 4;
    private const float Cell = 64f;
    private const float Gap = 6f;
    private const float ColumnGap = 40f;

    /// <summary>
    /// One Screen per canvas, keyed by its native pointer, so the built buttons and grid are reused
    /// when the same canvas opens again.
    /// </summary>
    private static readonly Dictionary<nint, Screen> Screens = new();
    /// <summary>
    /// Begin label's text as first seen by UpdateUI, keyed by the Begin button pointer, so pack
    /// mode can put it back after "UNPACK" overwrote it.
    /// </summary>
    private static readonly Dictionary<nint, string> BeginText = new();

    /// <summary>
    /// Per-canvas UI state built once in OnOpen and read by Refresh, Arrange and OnClose.
    /// </summary>
    private class Screen
    {
        public BuildableItem Station;
        public Button Toggle;
        public Text ToggleLabel;
        public GameObject Grid;
        public ItemSlotUI Output;
        /// <summary>
        /// OutParent, OutIndex and the Out rect values record the native output slot's place before
        /// it is ever docked, so Refresh can return it exactly.
        /// </summary>
        public Transform OutParent;
        public int OutIndex;
        public Vector2 OutMin, OutMax, OutPivot, OutPos, OutSize;
        public Button Begin;
        public List<ItemSlotUI> SlotUIs = new();
        public List<GameObject> HideInUnpack = new();
        /// <summary>
        /// activeSelf of each hidden object, captured the first time Refresh sees it; later
        /// refreshes restore from this, since the live value is already false once unpack has
        /// hidden it.
        /// </summary>
        public Dictionary<nint, bool> WasActive = new();
        public List<RectTransform> Inputs = new();
        /// <summary>
        /// anchoredPosition of inputs, Begin and Toggle recorded on the first Arrange, used to put
        /// them back in pack mode.
        /// </summary>
        public Dictionary<nint, Vector2> Home = new();
    }

    // A text button laid out below an existing one.
    private static (Button, Text) MakeButton(RectTransform like, float below, float widthScale,
        string text, System.Action onClick)
    {
        // The new button is a sibling of like, with the same anchors and pivot, its width scaled
        // by widthScale and its position moved down by below.
        var go = new GameObject("TweaksButton");
        go.transform.SetParent(like.parent, false);

        var rt = go.AddComponent<RectTransform>();
        rt.anchorMin = like.anchorMin;
        rt.anchorMax = like.anchorMax;
        rt.pivot = like.pivot;
        rt.sizeDelta = new Vector2(like.sizeDelta.x * widthScale, like.sizeDelta.y);
        // With Begin at y -100 and 40 high, OnOpen passes below 52, so the toggle sits at y -152,
        // 12 units under Begin's bottom edge.
        rt.anchoredPosition = like.anchoredPosition - new Vector2(0f, below);

        // Ignored by any layout group on the parent, so the position set above holds.
        go.AddComponent<LayoutElement>().ignoreLayout = true;

        var img = go.AddComponent<Image>();
        img.color = Ui.Neutral;

        var btn = go.AddComponent<Button>();
        btn.targetGraphic = img;
        btn.onClick.AddListener((UnityEngine.Events.UnityAction)new System.Action(() =>
        {
            // A failing handler is logged rather than thrown back into the button's click
            // dispatch.
            try { onClick(); } catch (System.Exception ex) { Mod.Warn("Station button failed: " + ex.Message); }
        }));

        var tgo = new GameObject("Text");
        tgo.transform.SetParent(go.transform, false);
        var trt = tgo.AddComponent<RectTransform>();
        trt.anchorMin = Vector2.zero; trt.anchorMax = Vector2.one;
        trt.offsetMin = Vector2.zero; trt.offsetMax = Vector2.zero;
        var t = tgo.AddComponent<Text>();
        // Falls back to the built-in Arial font when Ui.GameFont is null.
        t.font = Ui.GameFont ?? Resources.GetBuiltinResource<Font>("Arial.ttf");
        t.fontSize = 18;
        t.fontStyle = FontStyle.Bold;
        t.alignment = TextAnchor.MiddleCenter;
        t.color = Color.white;
        // Off so clicks go through to the button's image, the target graphic.
        t.raycastTarget = false;
        t.text = text;
        return (btn, t);
    }

    /// <summary>
    /// Only the host gets the switch. The Screen is built only when none exists for this canvas or
    /// its toggle has been destroyed; later opens reuse it and just rebind the station and refresh.
    /// </summary>
    internal static void OnOpen(Component canvas, Button begin, ItemSlotUI outputUI,
        BuildableItem station, IEnumerable<GameObject> extraInputs, IEnumerable<ItemSlotUI> inputs)
    {
        if (begin == null || station == null) return;
        if (!Net.IsHost) return;

        // The Unity null check on s.Toggle catches a toggle destroyed with its scene, causing a
        // full rebuild.
        if (!Screens.TryGetValue(canvas.Pointer, out var s) || s.Toggle == null)
        {
            s = new Screen();

            // Pack / Unpack switch, just below Begin and a little wider.
            var r = begin.GetComponent<RectTransform>();
            (s.Toggle, s.ToggleLabel) = MakeButton(r, r.rect.height + 12f, 1.4f, "",
                () => Toggle(canvas));

            // Unpack view: in unpack mode the output slot moves into a grid together
            // with clones of it that show the station's extra output slots.
            if (outputUI != null)
            {
                // The native output slot's parent, sibling index and rect are saved before
                // anything moves it.
                var oRT = outputUI.GetComponent<RectTransform>();
                s.Output = outputUI;
                s.OutParent = oRT.parent;
                s.OutIndex = oRT.GetSiblingIndex();
                s.OutMin = oRT.anchorMin; s.OutMax = oRT.anchorMax; s.OutPivot = oRT.pivot;
                s.OutPos = oRT.anchoredPosition; s.OutSize = oRT.sizeDelta;

                var gridGO = new GameObject("UnpackOutputs");
                gridGO.transform.SetParent(oRT.parent, false);
                var gridRT = gridGO.AddComponent<RectTransform>();
                gridRT.anchorMin = oRT.anchorMin; gridRT.anchorMax = oRT.anchorMax;
                gridRT.pivot = new Vector2(0f, 1f);
                // 5 * 64 + 4 * 6 = 344 wide and 4 * 64 + 3 * 6 = 274 high, matching the cell
                // layout below.
                gridRT.sizeDelta = new Vector2(Cols * Cell + (Cols - 1) * Gap, Rows * Cell + (Rows - 1) * Gap);
                gridGO.AddComponent<LayoutElement>().ignoreLayout = true;   // positioned in Arrange
                var grid = gridGO.AddComponent<GridLayoutGroup>();
                grid.cellSize = new Vector2(Cell, Cell);
                grid.spacing = new Vector2(Gap, Gap);
                grid.constraint = GridLayoutGroup.Constraint.FixedColumnCount;
                grid.constraintCount = Cols;
                grid.childAlignment = TextAnchor.UpperLeft;

                // Cols * Rows - 1 = 19 clones, since the real output slot is docked as the first
                // cell.
                for (int i = 0; i < Cols * Rows - 1; i++)
                {
                    // Each clone copies the output slot's whole hierarchy, including its label, so
                    // text containing "Output" is hidden in both TMP and legacy Text.
                    var clone = Object.Instantiate(outputUI.gameObject, gridGO.transform);
                    // Hide any "Output" label in the clone
                    foreach (var tmp in clone.GetComponentsInChildren<TMP_Text>(true))
                        if (tmp != null && tmp.text != null && tmp.text.Contains("Output"))
                            tmp.gameObject.SetActive(false);
                    foreach (var txt in clone.GetComponentsInChildren<Text>(true))
                        if (txt != null && txt.text != null && txt.text.Contains("Output"))
                            txt.gameObject.SetActive(false);
                    s.SlotUIs.Add(clone.GetComponent<ItemSlotUI>());
                }
                // Grid exists only when an output slot was passed; Refresh and Arrange make no
                // layout change without it.
                s.Grid = gridGO;

                // The station's own slot labels, found by scanning the output's parent.
                foreach (var tmp in outputUI.transform.parent.GetComponentsInChildren<TMP_Text>(true))
                    if (tmp != null && (tmp.text == "Output" || tmp.text == "Product" || tmp.text == "Packaging")
                        && !tmp.transform.IsChildOf(gridGO.transform))
                        s.HideInUnpack.Add(tmp.gameObject);
            }

            // The brick press passes its product slots after the first here, so only the first
            // stays visible in unpack mode.
            if (extraInputs != null)
                foreach (var g in extraInputs)
                    if (g != null) s.HideInUnpack.Add(g);
            // These form the input column that Arrange stacks left of the grid.
            if (inputs != null)
                foreach (var i in inputs)
                    if (i != null) s.Inputs.Add(i.GetComponent<RectTransform>());

            s.Begin = begin;
            Screens[canvas.Pointer] = s;
        }

        // Set on every open, so a reused canvas always points at the station it now shows.
        s.Station = station;

        // Called before Refresh, which reads ExtraOutputs.Get for this station.
        ExtraOutputs.Ensure(station);

        // Show the current mode at once rather than waiting for the next UpdateUI.
        BrickUnpack.SetPlayerOpen(station, true);
        Refresh(s);
    }

    /// <summary>
    /// Refresh reads the mode back from IsUnpack instead of using the requested value, so the label
    /// shows the mode the station actually holds after TrySet.
    /// </summary>
    private static void Toggle(Component canvas)
    {
        if (!Screens.TryGetValue(canvas.Pointer, out var s) || s.Station == null) return;
        BrickUnpack.TrySet(s.Station, !BrickUnpack.IsUnpack(s.Station));
        Refresh(s);
    }

    private static void Refresh(Screen sc)
    {
        bool unpack = BrickUnpack.IsUnpack(sc.Station);

        if (sc.ToggleLabel != null) sc.ToggleLabel.text = unpack ? "Mode: UNPACK" : "Mode: PACK";
        if (sc.Toggle != null) sc.Toggle.targetGraphic.color = unpack ? Ui.Warn : Ui.Neutral;

        // Without extra outputs the native layout is used as-is.
        List<ItemSlot> extras = unpack ? ExtraOutputs.Get(sc.Station) : null;
        // The grid is used only in unpack mode, with a non-null extras list and a built grid;
        // otherwise the native layout stays.
        bool useGrid = extras != null && sc.Grid != null;

        foreach (var go in sc.HideInUnpack)
        {
            if (go == null) continue;
            if (!sc.WasActive.ContainsKey(go.Pointer))
                sc.WasActive[go.Pointer] = go.activeSelf;
            // Hidden while the grid is shown, otherwise back to the first-seen state: an object
            // first seen inactive stays inactive in pack mode too.
            go.SetActive(!useGrid && sc.WasActive[go.Pointer]);
        }

        // The output slot docks into the grid while the grid is in use and goes
        // back to its own place otherwise.
        if (sc.Output != null)
        {
            var oRT = sc.Output.GetComponent<RectTransform>();
            // SetParent with false keeps local values and lets the grid layout size it; sibling
            // index 0 makes it the top-left cell.
            if (useGrid && oRT.parent != sc.Grid.transform)
            {
                oRT.SetParent(sc.Grid.transform, false);
                oRT.SetSiblingIndex(0);
            }
            else if (!useGrid && oRT.parent != sc.OutParent)
            {
                // Anchors, pivot, size and position are restored too, since the grid layout
                // overwrote them.
                oRT.SetParent(sc.OutParent, false);
                oRT.SetSiblingIndex(sc.OutIndex);
                oRT.anchorMin = sc.OutMin; oRT.anchorMax = sc.OutMax; oRT.pivot = sc.OutPivot;
                oRT.sizeDelta = sc.OutSize;
                oRT.anchoredPosition = sc.OutPos;
            }
        }

        // Arrange runs before the grid is shown and positions it while hidden.
        Arrange(sc, useGrid);

        if (sc.Grid != null)
        {
            sc.Grid.SetActive(useGrid);
            // Clones beyond the extra outputs are cleared.
            for (int i = 0; i < sc.SlotUIs.Count; i++)
            {
                var slot = sc.SlotUIs[i];
                if (slot == null) continue;
                if (extras != null && i < extras.Count)
                {
                    // Clone i shows extras[i]; with 3 extras, clones 0 to 2 are bound and clones 3
                    // to 18 are cleared.
                    slot.AssignSlot(extras[i]);
                }
                else
                {
                    slot.ClearSlot();
                }
            }
        }
    }

    // Pack: everything back where the game put it. Unpack: the inputs in a column
    // on the left, the outputs grid beside them, Begin and Toggle below the grid.
    private static void Arrange(Screen sc, bool unpack)
    {
        // Without a grid nothing is rearranged, in either mode.
        if (sc.Begin == null || sc.Grid == null) return;
        var beginRT = sc.Begin.GetComponent<RectTransform>();
        var btnRT = sc.Toggle.GetComponent<RectTransform>();
        // Inputs plus Begin and Toggle, the transforms whose home positions are saved and
        // restored.
        var arranged = new List<RectTransform>(sc.Inputs) { beginRT, btnRT };

        // Homes are captured before the first unpack move, so even a station already in unpack
        // mode at open keeps its native positions.
        foreach (var r in arranged)
            if (r != null && !sc.Home.ContainsKey(r.Pointer)) sc.Home[r.Pointer] = r.anchoredPosition;

        if (!unpack)
        {
            foreach (var r in arranged)
                if (r != null && sc.Home.TryGetValue(r.Pointer, out var home)) r.anchoredPosition = home;
            return;
        }

        // Begin's home x is the centre of the unpack layout. inputTop is the native output's top
        // edge: OutPos.y -50, height 80, pivot 0.5 gives -50 + 40 = -10.
        float ax = sc.Home[beginRT.Pointer].x;

        // Top of the native output slot.
        float inputTop = sc.OutPos.y + sc.OutSize.y * (1f - sc.OutPivot.y);

        // The input column is as wide as the widest input.
        float inputW = 0f;
        // The widest input sets the column width; with no inputs it stays 0 and no ColumnGap is
        // added.
        foreach (var r in sc.Inputs)
            if (r != null) inputW = System.Math.Max(inputW, r.rect.width);
        const float gridW = Cols * Cell + (Cols - 1) * Gap;
        float gridH = Rows * Cell + (Rows - 1) * Gap;

        // With an 80 wide input, totalW = 80 + 40 + 344 = 464 and left = ax - 232, centring inputs
        // and grid on Begin.
        float totalW = ((inputW > 0f) ? inputW + ColumnGap : 0f) + gridW;
        float left = ax - totalW / 2f;
        float inputY = inputTop;
        // Each input's left edge is put at left and its top at inputY, corrected for its pivot,
        // then inputY drops by its height plus 12, stacking the inputs downward.
        foreach (var r in sc.Inputs)
        {
            if (r == null) continue;
            r.anchoredPosition = new Vector2(
                left + r.rect.width * r.pivot.x,
                inputY - r.rect.height * (1f - r.pivot.y));
            inputY -= r.rect.height + 12f;
        }

        var gridRT = sc.Grid.GetComponent<RectTransform>();
        // The grid takes Begin's anchors and a top-left pivot, so its anchoredPosition is its
        // top-left corner, at the same height as the inputs' top.
        gridRT.anchorMin = beginRT.anchorMin; gridRT.anchorMax = beginRT.anchorMax;
        gridRT.pivot = new Vector2(0f, 1f);
        gridRT.anchoredPosition = new Vector2(
            left + ((inputW > 0f) ? inputW + ColumnGap : 0f),
            inputTop);

        // Bottom of the grid, in Begin's parent space.
        Vector3 gridBottom = gridRT.TransformPoint(new Vector3(0f, -gridH, 0f));
        // The grid's bottom-left corner is taken through world space into Begin's parent, then 28
        // units are subtracted as margin.
        float startY = beginRT.parent.InverseTransformPoint(gridBottom).y - 28f;

        // Begin and Toggle move only vertically; x and z are kept.
        var beginPos = beginRT.localPosition;
        // Offsetting by height times (1 - pivot.y) puts Begin's top edge at startY.
        beginRT.localPosition = new Vector3(beginPos.x,
            startY - beginRT.rect.height * (1f - beginRT.pivot.y), beginPos.z);

        var togglePos = btnRT.localPosition;
        // The toggle was made with Begin's pivot and height, so this leaves a 12 unit gap between
        // Begin's bottom and the toggle's top.
        btnRT.localPosition = new Vector3(togglePos.x, beginRT.localPosition.y - beginRT.rect.height - 12f, togglePos.z);
    }

    /// <summary>
    /// The Screen is kept so the next open reuses it; only slot bindings and the open flag are
    /// reset.
    /// </summary>
    internal static void OnClose(Component canvas)
    {
        if (!Screens.TryGetValue(canvas.Pointer, out var s)) return;
        // Clear the clones so they stop showing the station's slots.
        foreach (var cl in s.SlotUIs)
            if (cl != null) cl.ClearSlot();
        if (s.Station != null) BrickUnpack.SetPlayerOpen(s.Station, false);
    }

    // In unpack mode Begin unpacks one item instead of running the game's own action.
    internal static bool Begin(BuildableItem station)
    {
        // Harmony prefix result: true lets the game's Begin action run, false skips it.
        if (!BrickUnpack.IsUnpack(station)) return true;

        ExtraOutputs.Ensure(station);
        // One item per press; a false result only raises a toast.
        if (!BrickUnpack.UnpackOne(station)) Ui.Toast("Nothing to unpack, or no room in the output");
        return false;
    }

    /// <summary>
    /// Runs after each native UpdateUI. The Begin label is saved the first time it is seen; pack
    /// mode puts it back, unpack mode overwrites instruction, interactable state and label.
    /// </summary>
    internal static void UpdateUI(Component canvas, BuildableItem station, TMP_Text instruction, Button begin)
    {
        if (station == null || begin == null) return;

        // AutoSwitch is called even when no Screen exists; only with a Screen does a true result
        // refresh the layout.
        if (BrickUnpack.AutoSwitch(station)
            && Screens.TryGetValue(canvas.Pointer, out var sc))
            Refresh(sc);

        var label = begin.GetComponentInChildren<TMP_Text>(true);
        if (label != null && !BeginText.ContainsKey(begin.Pointer))
            BeginText[begin.Pointer] = label.text;

        if (!BrickUnpack.IsUnpack(station))
        {
            if (label != null && BeginText.TryGetValue(begin.Pointer, out var saved) && label.text != saved)
                label.text = saved;
            return;
        }

        var state = BrickUnpack.State(station);
        // TryCast gives null for a packaging station, which picks the package wording below.
        bool press = station.TryCast<BrickPress>() != null;

        if (instruction != null)
            instruction.text = state switch
            {
                PackagingStation.EState.CanBegin => press ? "Press Unpack to split a brick" : "Press Unpack to open a package",
                PackagingStation.EState.OutputSlotFull => "Output is full!",
                _ => press ? "Drag bricks into input slots" : "Drag packed product into the product slot"
            };

        // Begin is clickable in unpack mode only in the CanBegin state.
        begin.interactable = state == PackagingStation.EState.CanBegin;
        if (label != null) label.text = "UNPACK";
    }
}

// BrickPressCanvas
[HarmonyPatch(typeof(BrickPressCanvas), nameof(BrickPressCanvas.Open))]
internal static class BrickPressCanvasPatch
{
    /// <summary>
    /// The first product slot is the single input arranged in the column; the later slots are
    /// hidden while unpacking.
    /// </summary>
    private static void Postfix(BrickPressCanvas __instance, BrickPress press)
    {
        var extraInputs = new List<GameObject>();
        if (__instance.ProductSlotUIs != null)
            for (int i = 1; i < __instance.ProductSlotUIs.Length; i++)
                if (__instance.ProductSlotUIs[i] != null)
                    extraInputs.Add(__instance.ProductSlotUIs[i].gameObject);

        try
        {
            // Exceptions are logged with the full exception so a failure leaves the game's own
            // screen working.
            StationButtons.OnOpen(__instance, __instance.BeginButton,
                __instance.OutputSlotUI, press, extraInputs,
                __instance.ProductSlotUIs != null && __instance.ProductSlotUIs.Length > 0
                    ? new[] { __instance.ProductSlotUIs[0] } : null);
        }
        catch (System.Exception ex) { Mod.Warn("Brick press buttons failed: " + ex); }
    }
}

[HarmonyPatch(typeof(BrickPressCanvas), nameof(BrickPressCanvas.Close))]
internal static class BrickPressCanvasClosePatch
{
    private static void Postfix(BrickPressCanvas __instance)
    {
        // Any exception is swallowed, so closing the canvas is never interrupted.
        try { StationButtons.OnClose(__instance); } catch { }
    }
}

/// <summary>
/// Patched by method name string rather than nameof.
/// </summary>
[HarmonyPatch(typeof(BrickPressCanvas), "UpdateUI")]
internal static class BrickPressCanvasUpdatePatch
{
    private static void Postfix(BrickPressCanvas __instance)
    {
        // Failures are ignored silently; this runs on every UI update.
        try { StationButtons.UpdateUI(__instance, __instance.Press, __instance.InstructionLabel, __instance.BeginButton); } catch { }
    }
}

[HarmonyPatch(typeof(BrickPressCanvas), nameof(BrickPressCanvas.BeginButtonPressed))]
internal static class BrickPressCanvasBeginPatch
{
    /// <summary>
    /// On an exception false is returned, so the game's own Begin action is skipped as well.
    /// </summary>
    private static bool Prefix(BrickPressCanvas __instance)
    {
        try { return StationButtons.Begin(__instance.Press); }
        catch (System.Exception ex) { Mod.Warn("Unpack failed: " + ex.Message); return false; }
    }
}

// PackagingStationCanvas.
[HarmonyPatch(typeof(PackagingStationCanvas), nameof(PackagingStationCanvas.Open))]
internal static class PackagingStationCanvasPatch
{
    /// <summary>
    /// No extra inputs; product and packaging slots both stay visible and form the input column.
    /// </summary>
    private static void Postfix(PackagingStationCanvas __instance, PackagingStation station)
    {
        try
        {
            StationButtons.OnOpen(__instance, __instance.BeginButton,
                __instance.OutputSlotUI, station, null,
                new[] { __instance.ProductSlotUI, __instance.PackagingSlotUI });
        }
        catch (System.Exception ex) { Mod.Warn("Packaging station buttons failed: " + ex); }
    }
}

[HarmonyPatch(typeof(PackagingStationCanvas), nameof(PackagingStationCanvas.Close))]
internal static class PackagingStationCanvasClosePatch
{
    private static void Postfix(PackagingStationCanvas __instance)
    {
        // Exceptions are swallowed so closing goes on.
        try { StationButtons.OnClose(__instance); } catch { }
    }
}

[HarmonyPatch(typeof(PackagingStationCanvas), "UpdateUI")]
internal static class PackagingStationCanvasUpdatePatch
{
    private static void Postfix(PackagingStationCanvas __instance)
    {
        // The station comes from the canvas's Station field rather than an Open argument.
        try { StationButtons.UpdateUI(__instance, __instance.Station, __instance.InstructionLabel, __instance.BeginButton); } catch { }
    }
}

[HarmonyPatch(typeof(PackagingStationCanvas), nameof(PackagingStationCanvas.BeginButtonPressed))]
internal static class PackagingStationCanvasBeginPatch
{
    private static bool Prefix(PackagingStationCanvas __instance)
    {
        // Same contract as the brick press: false skips the game's action, including after an
        // exception.
        try { return StationButtons.Begin(__instance.Station); }
        catch (System.Exception ex) { Mod.Warn("Unpack failed: " + ex.Message); return false; }
    }
}
