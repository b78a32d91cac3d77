using HarmonyLib;
using Il2CppScheduleOne.Economy;
using Il2CppScheduleOne.Messaging;

namespace ScheduleTweaks;

// Quiets the texts a buyer sends around an offer that is being auto-accepted.
internal static class DealNotifications
{
    internal static bool CompletingRemotely;
    // conversation pointer -> real time until which its messages arrive without a notification
    static readonly Dictionary<nint, float> Silent = new();

    internal static void SilenceOffer(Customer c)
    {
        // Silencing happens only on the host, and only with both options on.
        if (!Mod.AutoAcceptDeals.Value || !Mod.MuteOfferTexts.Value || !Net.IsHost) return;
        var conv = c?.NPC?.MSGConversation;
        // Silence lasts 6 seconds of real time from the offer.
        if (conv != null) Silent[conv.Pointer] = UnityEngine.Time.realtimeSinceStartup + 6f;
    }

    internal static bool IsSilent(MSGConversation conv)
    {
        if (conv == null || !Silent.TryGetValue(conv.Pointer, out float until)) return false;
        if (UnityEngine.Time.realtimeSinceStartup <= until) return true;
        // An expired entry is removed on the first check after it runs out.
        Silent.Remove(conv.Pointer);
        return false;
    }
}

[HarmonyPatch(typeof(Customer), nameof(Customer.NotifyPlayerOfContract))]
internal static class SilenceOfferPatch
{
    private static void Prefix(Customer __instance, bool canAccept)
    {
        // Only offers the player can accept are silenced.
        if (canAccept) DealNotifications.SilenceOffer(__instance);
    }
}

// Messages from a silenced conversation are still delivered, just without a notification.
[HarmonyPatch(typeof(MSGConversation), nameof(MSGConversation.SendMessage))]
internal static class SilentMessagePatch
{
    private static bool _inside;

    private static bool Prefix(MSGConversation __instance, Il2CppScheduleOne.Messaging.Message message,
                               bool notify, bool network)
    {
        // The nested SendMessage comes back through this prefix. The flag lets that call run the
        // original method.
        if (_inside || !notify || !DealNotifications.IsSilent(__instance)) return true;
        _inside = true;
        // Resent with notify off, keeping the caller's network flag.
        try { __instance.SendMessage(message, false, network); }
        finally { _inside = false; }
        // Skips the original so the message is delivered only once.
        return false;
    }
}

// Skips the deal completion popup for deals completed remotely, when that option is on.
[HarmonyPatch(typeof(Il2CppScheduleOne.UI.DealCompletionPopup), nameof(Il2CppScheduleOne.UI.DealCompletionPopup.PlayPopup))]
internal static class RemoteCompletePopupPatch
{
    /// <summary>
    /// The popup is skipped only when both the remote flag and the option are on.
    /// </summary>
    private static bool Prefix() => !(DealNotifications.CompletingRemotely && Mod.MuteRemoteCompletePopup.Value);
}
