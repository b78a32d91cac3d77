using System.Collections.Generic;
using System.Linq;
using Il2CppScheduleOne.Economy;
using Il2CppScheduleOne.Product;
using Il2CppScheduleOne.Quests;
using UnityEngine;

namespace ScheduleTweaks;

/// <summary>One active deal.</summary>
internal class DealInfo
{
    /// <summary>The underlying quest.</summary>
    public Contract Contract;

    /// <summary>Item lines: (itemId, itemName, quantity, qualityTier).</summary>
    public List<(string ProductId, string Name, int Count, string MinQuality)> Items = new();

    /// <summary>Who the deal is with.</summary>
    public string Customer;

    /// <summary>Dealer handling the delivery, if any.</summary>
    public string Dealer;

    /// <summary>Payment amount.</summary>
    public float Payment;

    /// <summary>Delivery location name.</summary>
    public string Location;

    /// <summary>Window start, HHmm.</summary>
    public int WindowStart;

    /// <summary>Window end, HHmm.</summary>
    public int WindowEnd;

    /// <summary>Short expiry text (e.g. 19h40m).</summary>
    public string ExpiryText;

    /// <summary>Minutes until expiry (int.MaxValue unknown).</summary>
    public int MinsUntilExpiry;

    /// <summary>Quest tracked on the phone map.</summary>
    public bool Tracked;

    /// <summary>The contract was cancelled.</summary>
    public bool Cancelled;
}

/// <summary>Reads active deals from the game's contract list.</summary>
internal static class Deals
{
    /// <summary>All currently active deals, the player's own first, earliest window first.</summary>
    internal static List<DealInfo> Active()
    {
        List<DealInfo> list = new();
        var contracts = Contract.Contracts;
        if (contracts == null)
            return list;
        foreach (var c in contracts)
        {
            // Only quests in the Active state are listed.
            if (c == null || c.State != EQuestState.Active)
                continue;
            var deal = new DealInfo { Contract = c, Payment = c.Payment };
            // A null dealer marks the player's own deal, which the sort puts first.
            deal.Dealer = c.Dealer != null ? c.Dealer.FullName : null;
            deal.Tracked = c.IsTracked;
            deal.Cancelled = c.State == EQuestState.Cancelled;
            // If the customer lookup throws or finds no NPC, the contract title stands in as the
            // name.
            try
            {
                var cust = c.Customer != null ? c.Customer.GetComponent<Customer>() : null;
                deal.Customer = cust != null && cust.NPC != null ? cust.NPC.FullName : c.Title;
            }
            catch
            {
                deal.Customer = c.Title;
            }

            if (c.DeliveryLocation != null)
                deal.Location = c.DeliveryLocation.LocationName;
            // Without a delivery window, both times stay 0, which sorts the deal ahead of others
            // in its group.
            if (c.DeliveryWindow != null)
            {
                deal.WindowStart = c.DeliveryWindow.WindowStartTime;
                deal.WindowEnd = c.DeliveryWindow.WindowEndTime;
            }

            // If either call throws, minutes become int.MaxValue, even when they were already
            // read, so the deal sorts after known expiries. The text is then left null.
            try
            {
                deal.MinsUntilExpiry = c.GetMinsUntilExpiry();
                deal.ExpiryText = c.GetExpiryText();
            }
            catch
            {
                deal.MinsUntilExpiry = int.MaxValue;
            }

            if (c.ProductList != null && c.ProductList.entries != null)
            {
                foreach (var entry in c.ProductList.entries)
                    deal.Items.Add((entry.ProductID, AutoOrders.ItemName(entry.ProductID), entry.Quantity, entry.Quality.ToString()));
            }

            list.Add(deal);
        }
        // Deals without a dealer come before dealer deals; then earliest
        // window first, then soonest expiry.
        return list.OrderBy(x => x.Dealer != null)
            .ThenBy(x => x.WindowStart)
            .ThenBy(x => x.MinsUntilExpiry)
            .ToList();
    }

    /// <summary>Zero-pad a HHmm int for display.</summary>
    internal static string Time(int hhmm)
    {
        // Hours wrap past 24: 915 reads "09:15", and 2530 reads "01:30".
        return $"{(hhmm / 100) % 24:00}:{hhmm % 100:00}";
    }
}
