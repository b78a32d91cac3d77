// Stand-in for the game's Il2CppScheduleOne.Quests: quests with their state, tracking and entries, and
// contracts (deals) with customer, dealer, payment, products, delivery window and expiry. Contracts holds
// the active contracts; Complete takes a contract off it. Expiry is a game day (ElapsedDays) and an HHmm
// time, measured against the TimeManager's clock; the expiry text reads like "19h40m".
using System;
using Il2CppFishNet.Object;
using Il2CppScheduleOne.DevUtilities;
using Il2CppScheduleOne.Economy;
using Il2CppScheduleOne.GameTime;
using Il2CppScheduleOne.Product;
using Il2CppSystem.Collections.Generic;
using UnityEngine;

namespace Il2CppScheduleOne.Quests
{
    public enum EQuestState
    {
        Inactive,
        Active,
        Completed,
        Cancelled,
    }

    public class QuestEntry : Il2CppSystem.Object
    {
        public string Title;
        public EQuestState State;
    }

    /// <summary>A delivery window as HHmm times.</summary>
    public class QuestWindowConfig : Il2CppSystem.Object
    {
        public int WindowStartTime;
        public int WindowEndTime;
    }

    public class Quest : MonoBehaviour
    {
        public string Title;
        public EQuestState State;
        public List<QuestEntry> Entries = new List<QuestEntry>();

        public bool IsTracked { get; set; }

        public void SetIsTracked(bool tracked) => IsTracked = tracked;

        public virtual void Complete() => State = EQuestState.Completed;
    }

    public class Contract : Quest
    {
        public static List<Contract> Contracts = new List<Contract>();

        public NetworkObject Customer;
        public Dealer Dealer;
        public float Payment;
        public ProductList ProductList;
        public DeliveryLocation DeliveryLocation;
        public QuestWindowConfig DeliveryWindow;
        public int ExpiryDay;
        public int ExpiryTime;

        public override void Complete()
        {
            base.Complete();
            Contracts.Remove(this);
        }

        public int GetMinsUntilExpiry() => ExpiryDay * 1440 + Minutes(ExpiryTime) - Now();

        public string GetExpiryText()
        {
            int mins = Math.Max(0, GetMinsUntilExpiry());
            return mins >= 60 ? $"{mins / 60}h{mins % 60}m" : $"{mins}m";
        }

        /// <summary>Expires at the first end of its delivery window after now.</summary>
        internal void SetExpiryToWindowEnd()
        {
            int now = Now();
            int end = (now / 1440) * 1440 + Minutes(DeliveryWindow?.WindowEndTime ?? 0);
            if (end <= now) end += 1440;
            ExpiryDay = end / 1440;
            int m = end % 1440;
            ExpiryTime = m / 60 * 100 + m % 60;
        }

        private static int Minutes(int hhmm) => hhmm / 100 * 60 + hhmm % 100;

        // Game minutes since the first day, from the TimeManager (0 without one).
        private static int Now()
        {
            if (!NetworkSingleton<TimeManager>.InstanceExists) return 0;
            var tm = NetworkSingleton<TimeManager>.Instance;
            return tm.ElapsedDays * 1440 + Minutes(tm.CurrentTime);
        }
    }

    public class ContractInfo : Il2CppSystem.Object
    {
        public float Payment;
        public ProductList Products;
        public DeliveryLocation DeliveryLocation;
        public bool IsCounterOffer;
    }
}
