using Il2CppScheduleOne.Economy;
using Il2CppScheduleOne.Quests;
using UnityEngine;

namespace ScheduleTweaks
{
    internal static partial class RemoteDeals
    {
        /// <summary>
        /// How close the customer must stand to the deal's location to count as waiting there.
        /// </summary>
        private const float AtSpot = 3f;

        /// <summary>
        /// Null when the deal can be completed now; otherwise the reason, shown to the player in
        /// place of the Complete button. The customer is handed out whenever it is known.
        /// </summary>
        internal static string Blocker(Contract c, out Customer customer)
        {
            customer = CustomerOf(c);
            if (!On) return "Remote deals are off (Control > Automation).";
            // A contract completed here stays listed a moment before the game drops it.
            if (Done.TryGetValue(c.Pointer, out float until) && Time.realtimeSinceStartup < until) return "Completed moments ago.";
            if (customer == null || customer.NPC == null) return "No customer for this deal.";
            if (c.DeliveryLocation == null
                || Vector3.Distance(customer.NPC.transform.position, c.DeliveryLocation.transform.position) > AtSpot)
                return customer.NPC.FullName + " isn't waiting at the deal spot yet.";
            return PickProduct(c).Missing;
        }
    }
}
