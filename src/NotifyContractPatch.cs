/*
 * Harmony postfix on Customer.NotifyPlayerOfContract that queues the customer for auto-accept, but
 * only for offers the player can accept that are not counter-offers.
 */
using HarmonyLib;
using Il2CppScheduleOne.Economy;
using Il2CppScheduleOne.Quests;
using Il2CppScheduleOne.UI.Phone.Messages;

namespace ScheduleTweaks
{
    [HarmonyPatch(typeof(Customer), nameof(Customer.NotifyPlayerOfContract))]
    internal static class NotifyContractPatch
    {
        private static void Postfix(Customer __instance, ContractInfo contract,
            MessageChain offerMessage, bool canAccept)
        {
            if (!canAccept) return;
            if (contract == null || contract.IsCounterOffer) return;
            AutoAccept.Enqueue(__instance);
        }
    }
}
