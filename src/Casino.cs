/*
 * Adds a typed bet box to casino bet panels and can raise the bet slider's maximum to the player's
 * cash. The Open postfix calls OnPanelOpen, which builds one input field per panel on first open
 * and refreshes its text on every open. Typed values go through SetBet, which clamps them to the
 * slider, passes them to the game controller and refreshes the panel. The slider-changed postfix
 * copies the controller's bet back into the box.
 */
using HarmonyLib;
using Il2CppScheduleOne.Casino.UI;
using Il2CppScheduleOne.DevUtilities;
using Il2CppScheduleOne.Money;
using Il2CppInterop.Runtime.InteropTypes;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

namespace ScheduleTweaks;

/// <summary>
/// Casino betting: two tweaks.
/// Unlimited: the slider's maximum grows to your cash.
/// Typing: a number box under the slider; setting it drives the game's real
/// bet (SetLocalPlayerBet). Over your cash just warns.
/// </summary>
internal static class Casino
{
    /// <summary>
    /// Keyed by the panel's native pointer, so a reopened panel reuses its existing box instead of
    /// getting a second one.
    /// </summary>
    private static readonly Dictionary<nint, InputField> Fields = new();

    internal static float Cash()
        => NetworkSingleton<MoneyManager>.InstanceExists ? NetworkSingleton<MoneyManager>.Instance.cashBalance : 0f;

    internal static void OnPanelOpen(CasinoGameBetPanel panel)
    {
        // The maximum only grows: with max 1000 and cash 2500.7 it becomes 2500, while cash 300
        // leaves it at 1000.
        if (Mod.UnlimitedCasino.Value && panel._betSlider != null)
            panel._betSlider.maxValue = System.Math.Max(panel._betSlider.maxValue, Mathf.Floor(Cash()));
        Fields.TryGetValue(panel.Pointer, out var box);
        if (box == null)
        {
            var slider = panel._betSlider;
            if (slider == null) return;
            box = Ui.NumberField(slider.transform.parent, (int)panel._gameController.LocalPlayerBet, v => SetBet(panel, v), 160, 40, 9);
            var rt = slider.GetComponent<RectTransform>();
            var brt = box.GetComponent<RectTransform>();
            brt.anchorMin = rt.anchorMin; brt.anchorMax = rt.anchorMin; brt.pivot = new Vector2(0f, 1f);
            brt.sizeDelta = new Vector2(160, 40);
            // Puts the box's top-left corner 10 units below the slider's bottom-left corner for
            // any slider pivot, by stepping back width*pivot.x to the left edge and
            // height*(1-pivot.y) down to the bottom edge.
            brt.anchoredPosition = rt.anchoredPosition + new Vector2(-rt.rect.width * rt.pivot.x, -rt.rect.height * (1f - rt.pivot.y) - 10);
            box.textComponent.fontSize = 20;
            box.placeholder.Cast<Text>().text = "type bet";
            Fields[panel.Pointer] = box;
            Mod.Log($"Casino bet box added under the slider (slider max {MoneyManager.FormatAmount(slider.maxValue, false, false)}).");
        }
        box.text = ((int)panel._gameController.LocalPlayerBet).ToString();
    }

    private static void SetBet(CasinoGameBetPanel panel, int bet)
    {
        var slider = panel._betSlider;
        if (slider == null) return;
        // With max 2500, a typed 5000 becomes 2500, the box is rewritten to 2500 and the toast
        // below fires.
        float v = Mathf.Clamp(bet, slider.minValue, slider.maxValue);
        slider.value = v;
        panel._gameController.SetLocalPlayerBet(v);
        panel.RefreshDisplayedBet();
        panel.RefreshReadyButton();
        if (Fields.TryGetValue(panel.Pointer, out var box) && box != null) box.text = ((int)v).ToString();
        // A toast appears only when the bet was lowered. A bet under the minimum is raised without
        // any message.
        if (bet > v) Ui.Toast(bet > Cash() ? "You don't have that much cash on you" : $"Max bet here is {MoneyManager.FormatAmount(v, false, false)}");
    }

    // Keep the box showing the bet the slider set.
    internal static void SyncFromSlider(CasinoGameBetPanel panel)
    {
        // Skipped while the box has focus, so slider updates don't overwrite text the player is
        // still typing.
        if (Fields.TryGetValue(panel.Pointer, out var box) && box != null && !box.isFocused) box.text = ((int)panel._gameController.LocalPlayerBet).ToString();
    }
}

// ========= patches =========

[HarmonyPatch(typeof(CasinoGameBetPanel), nameof(CasinoGameBetPanel.Open))]
internal static class BetPanelOpenPatch
{
    private static void Postfix(CasinoGameBetPanel __instance)
    {
        try { Casino.OnPanelOpen(__instance); } catch (System.Exception e) { Mod.Warn("Casino bet box failed: " + e.Message); }
    }
}

[HarmonyPatch(typeof(CasinoGameBetPanel), nameof(CasinoGameBetPanel.BetSliderChanged))]
internal static class BetSliderPatch
{
    private static void Postfix(CasinoGameBetPanel __instance) { try { Casino.SyncFromSlider(__instance); } catch { } }
}
