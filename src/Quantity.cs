/*
 * Raises the delivery listing's quantity limit to four digits. The Initialize postfix lets the
 * input field accept four characters and widens it. The SetQuantity postfix stores requested
 * amounts up to 9999 that the game's method left lower. The ValidateInput prefix skips the game's
 * check for typed values from 1000 to 9999.
 */
using System;
using HarmonyLib;
using Il2CppScheduleOne.UI.Phone.Delivery;
using UnityEngine;
using UnityEngine.UI;

namespace ScheduleTweaks;

/// <summary>
/// Order quantity ceiling raised from 999 to 9,999; the quantity field is widened
/// to fit four digits.
/// </summary>
[HarmonyPatch(typeof(ListingEntry), nameof(ListingEntry.Initialize))]
internal static class ListingInitPatch
{
    private static void Postfix(ListingEntry __instance)
    {
        InputField field = __instance.QuantityInput;
        if (field == null)
        {
            return;
        }
        field.characterLimit = 4;

        RectTransform rt = field.GetComponent<RectTransform>();
        // Widths of zero are left alone; a field 60 units wide becomes 81.
        if (rt != null && rt.sizeDelta.x > 0f)
        {
            rt.sizeDelta = new Vector2(rt.sizeDelta.x * 1.35f, rt.sizeDelta.y);
        }
        LayoutElement le = field.GetComponent<LayoutElement>();
        if (le != null && le.preferredWidth > 0f)
        {
            le.preferredWidth = le.preferredWidth * 1.35f;
        }

        // Shrink the text to fit when it doesn't.
        Text text = field.textComponent;
        if (text != null)
        {
            text.resizeTextForBestFit = true;
            text.resizeTextMaxSize = text.fontSize;
            // Example: font size 20 may shrink to 10, while size 14 stops at the floor of 8.
            text.resizeTextMinSize = Math.Max(8, text.fontSize / 2);
            text.horizontalOverflow = HorizontalWrapMode.Wrap;
            text.verticalOverflow = VerticalWrapMode.Truncate;
        }
    }
}

[HarmonyPatch(typeof(ListingEntry), nameof(ListingEntry.SetQuantity))]
internal static class ListingSetQuantityPatch
{
    private static void Postfix(ListingEntry __instance, int quant, bool notify)
    {
        // Acts only when the stored quantity ended up below the request and the request is at most
        // 9999. For example, 2500 is written straight to the backing field, while 12000 keeps
        // whatever the game's method stored.
        if (quant <= __instance.SelectedQuantity || quant > 9999)
        {
            return;
        }
        __instance._SelectedQuantity_k__BackingField = quant;
        // Updates the text without firing the field's change events; onQuantityChanged is raised
        // only when notify asks for it.
        __instance.QuantityInput?.SetTextWithoutNotify(quant.ToString());
        if (notify)
        {
            __instance.onQuantityChanged?.Invoke();
        }
    }
}

[HarmonyPatch(typeof(ListingEntry), nameof(ListingEntry.ValidateInput))]
internal static class ListingValidatePatch
{
    private static bool Prefix(ListingEntry __instance)
    {
        InputField field = __instance.QuantityInput;
        if (field == null)
        {
            return true;
        }
        if (!int.TryParse(field.text, out int quant))
        {
            return true;
        }
        // Returning false skips the game's ValidateInput: "1500" bypasses it, while "500", "12000"
        // or text that does not parse run it as before.
        return !(quant > 999 && quant <= 9999);
    }
}
