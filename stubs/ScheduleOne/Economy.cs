// Stand-in for the game's Il2CppScheduleOne.Economy: customers, their offers and deals, dealers and deal
// windows. A customer accepts offered items when they hold at least the contract's units of each product
// (a packed item counts its packaging's quantity); the contract is then paid into the player's cash,
// completed, and the deal popup plays. Weekly spend runs linearly from MinWeeklySpend to MaxWeeklySpend
// with the relationship (0..1). Deal windows: morning 06-12, afternoon 12-18, evening 18-24, late night 00-06.
using System;
using System.Runtime.CompilerServices;
using Il2CppFishNet.Object;
using Il2CppScheduleOne.DevUtilities;
using Il2CppScheduleOne.ItemFramework;
using Il2CppScheduleOne.Map;
using Il2CppScheduleOne.Messaging;
using Il2CppScheduleOne.Money;
using Il2CppScheduleOne.NPCs;
using Il2CppScheduleOne.Product;
using Il2CppScheduleOne.Quests;
using Il2CppScheduleOne.UI;
using Il2CppScheduleOne.UI.Phone.Messages;
using Il2CppSystem.Collections.Generic;
using UnityEngine;

namespace Il2CppScheduleOne.Economy
{
    public enum EDealWindow
    {
        Morning,
        Afternoon,
        Evening,
        LateNight,
    }

    public class DealWindowInfo : Il2CppSystem.Object
    {
        public int StartTime;
        public int EndTime;

        public DealWindowInfo(int startTime, int endTime) { StartTime = startTime; EndTime = endTime; }

        public static DealWindowInfo GetWindowInfo(EDealWindow window) => window switch
        {
            EDealWindow.Morning => new DealWindowInfo(600, 1200),
            EDealWindow.Afternoon => new DealWindowInfo(1200, 1800),
            EDealWindow.Evening => new DealWindowInfo(1800, 0),
            _ => new DealWindowInfo(0, 600),
        };
    }

    /// <summary>Where a deal is handed over.</summary>
    public class DeliveryLocation : MonoBehaviour
    {
        public string LocationName;
    }

    public class CustomerData : Il2CppSystem.Object
    {
        public float MinWeeklySpend;
        public float MaxWeeklySpend;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public float GetAdjustedWeeklySpend(float normalizedRelationship) =>
            Mathf.Lerp(MinWeeklySpend, MaxWeeklySpend, Mathf.Clamp01(normalizedRelationship));
    }

    public class Customer : MonoBehaviour
    {
        public static List<Customer> UnlockedCustomers = new List<Customer>();

        private NPC _npc;
        public CustomerData customerData;
        public Dealer AssignedDealer;
        public ContractInfo OfferedContractInfo;
        public Contract CurrentContract;

        /// <summary>The NPC this customer is; by default the NPC on the same object.</summary>
        public NPC NPC { get => _npc != null ? _npc : GetComponent<NPC>(); set => _npc = value; }

        /// <summary>The offer reaches the player: it becomes the pending offer and its texts arrive with a notification.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void NotifyPlayerOfContract(ContractInfo contract, MessageChain offerMessage, bool canAccept)
        {
            OfferedContractInfo = contract;
            var conv = NPC?.MSGConversation;
            if (conv == null || offerMessage == null) return;
            foreach (var line in offerMessage.Messages) conv.SendMessage(new Message(line), true, true);
        }

        /// <summary>The player accepted the pending offer for a window: it becomes the current, active contract.</summary>
        public void PlayerAcceptedContract(EDealWindow window)
        {
            var info = OfferedContractInfo;
            if (info == null) return;
            var w = DealWindowInfo.GetWindowInfo(window);
            var contract = new GameObject("Contract").AddComponent<Contract>();
            contract.Title = "Deal for " + NPC?.FullName;
            contract.State = EQuestState.Active;
            contract.Customer = GetComponent<NetworkObject>() ?? gameObject.AddComponent<NetworkObject>();
            contract.Payment = info.Payment;
            contract.ProductList = info.Products;
            contract.DeliveryLocation = info.DeliveryLocation;
            contract.DeliveryWindow = new QuestWindowConfig { WindowStartTime = w.StartTime, WindowEndTime = w.EndTime };
            contract.SetExpiryToWindowEnd();
            if (info.DeliveryLocation != null)
                contract.Entries.Add(new QuestEntry { Title = "Deliver to " + info.DeliveryLocation.LocationName, State = EQuestState.Active });
            Contract.Contracts.Add(contract);
            CurrentContract = contract;
            OfferedContractInfo = null;
        }

        /// <summary>Items handed over for the current contract; accepted when they cover its entries.</summary>
        public void OfferDealItems(List<ItemInstance> items, bool offeredByPlayer, out bool accepted)
        {
            var contract = CurrentContract;
            accepted = contract != null && Covers(items, contract.ProductList);
            if (!accepted) return;
            if (NetworkSingleton<MoneyManager>.InstanceExists) NetworkSingleton<MoneyManager>.Instance.ChangeCashBalance(contract.Payment);
            contract.Complete();
            CurrentContract = null;
            if (Singleton<DealCompletionPopup>.InstanceExists) Singleton<DealCompletionPopup>.Instance.PlayPopup(this, contract.Payment);
        }

        private static bool Covers(List<ItemInstance> items, ProductList list)
        {
            if (list == null) return true;
            var need = new System.Collections.Generic.Dictionary<string, int>();
            foreach (var e in list.entries)
                need[e.ProductID] = (need.TryGetValue(e.ProductID, out int n) ? n : 0) + e.Quantity;
            foreach (var kv in need)
            {
                int have = 0;
                foreach (var item in items)
                {
                    var p = item?.TryCast<ProductItemInstance>();
                    if (p != null && p.ID == kv.Key) have += p.Quantity * Math.Max(1, p.Amount);
                }
                if (have < kv.Value) return false;
            }
            return true;
        }
    }

    public class Dealer : NPC
    {
        public const int MAX_CUSTOMERS = 10;
        public static List<Dealer> AllPlayerDealers = new List<Dealer>();

        public bool IsRecruited;
        public float Cash;
        public NPCEnterableBuilding Home;
        public List<Customer> AssignedCustomers = new List<Customer>();
        public List<ItemSlot> Slots = new List<ItemSlot>();

        public List<ItemSlot> GetAllSlots() => new List<ItemSlot>(Slots);

        public void SetCash(float cash) => Cash = cash;

        /// <summary>The dealer's cash goes to the player.</summary>
        public void CollectCash()
        {
            if (NetworkSingleton<MoneyManager>.InstanceExists) NetworkSingleton<MoneyManager>.Instance.ChangeCashBalance(Cash);
            Cash = 0f;
        }

        /// <summary>Fills the slots in order with as much of the item as each can take.</summary>
        public void AddItemToInventory(ItemInstance item) => ItemFramework.Slots.Fill(Slots, item);

        public void AddCustomer_Server(string npcID)
        {
            foreach (var c in Customer.UnlockedCustomers)
            {
                if (c == null || c.NPC == null || c.NPC.ID != npcID || AssignedCustomers.Contains(c)) continue;
                AssignedCustomers.Add(c);
                c.AssignedDealer = this;
                return;
            }
        }

        public void SendRemoveCustomer(string npcID)
        {
            foreach (var c in AssignedCustomers.ToArray())
            {
                if (c == null || c.NPC == null || c.NPC.ID != npcID) continue;
                AssignedCustomers.Remove(c);
                if (c.AssignedDealer == this) c.AssignedDealer = null;
            }
        }
    }
}
