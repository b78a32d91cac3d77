// Stand-in for the game's Il2CppScheduleOne.UI: the HUD and its quest panels, the deal completion popup
// and the notifications (both record what they showed), the gameplay menu, the exit action, item slot UI,
// selectables and the laundering screen's minimum amount. A quest panel labels a quest with its title (a
// contract adds "(Expires in ...)") and shows one entry row per quest entry under EntryContainer.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Il2CppScheduleOne.DevUtilities;
using Il2CppScheduleOne.Economy;
using Il2CppScheduleOne.ItemFramework;
using Il2CppScheduleOne.Quests;
using Il2CppTMPro;
using UnityEngine;
using UnityEngine.UI;

namespace Il2CppScheduleOne.UI
{
    public class ExitAction : Il2CppSystem.Object
    {
        public bool Used;
    }

    public class UISelectable : MonoBehaviour
    {
    }

    public class UIPanel : MonoBehaviour
    {
        public List<UISelectable> Selectables = new List<UISelectable>();

        public void AddSelectable(UISelectable selectable) => Selectables.Add(selectable);
    }

    public class ItemSlotUI : MonoBehaviour
    {
        public ItemSlot assignedSlot;

        public void AssignSlot(ItemSlot s) => assignedSlot = s;

        public void ClearSlot() => assignedSlot = null;
    }

    public class HUD : Singleton<HUD>
    {
        public RectTransform QuestEntryContainer;
    }

    public class QuestEntryHUDUI : MonoBehaviour
    {
        public QuestEntry Entry;
        public TextMeshProUGUI MainLabel;
    }

    public class QuestHUDUI : MonoBehaviour
    {
        public Quest Quest;
        public TextMeshProUGUI MainLabel;
        public RectTransform EntryContainer;
        public Image Shade;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Initialize(Quest quest)
        {
            Quest = quest;
            UpdateUI();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void UpdateUI()
        {
            UpdateMainLabel();
            if (Quest == null) return;
            var container = EntryContainer != null ? (Transform)EntryContainer : transform;
            var rows = new List<QuestEntryHUDUI>(container.GetComponentsInChildren<QuestEntryHUDUI>(true));
            for (int i = 0; i < Quest.Entries.Count; i++)
            {
                if (i >= rows.Count)
                {
                    var go = new GameObject("Entry");
                    go.transform.SetParent(container, false);
                    go.AddComponent<RectTransform>();
                    var row = go.AddComponent<QuestEntryHUDUI>();
                    row.MainLabel = go.AddComponent<TextMeshProUGUI>();
                    rows.Add(row);
                }
                rows[i].Entry = Quest.Entries[i];
                if (rows[i].MainLabel != null) rows[i].MainLabel.text = Quest.Entries[i].Title;
            }
            for (int i = Quest.Entries.Count; i < rows.Count; i++) Object.Destroy(rows[i].gameObject);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void UpdateMainLabel()
        {
            if (MainLabel == null || Quest == null) return;
            var contract = Quest.TryCast<Contract>();
            MainLabel.text = contract != null ? $"{Quest.Title} (Expires in {contract.GetExpiryText()})" : Quest.Title;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Destroy() => Object.Destroy(gameObject);
    }

    public class DealCompletionPopup : Singleton<DealCompletionPopup>
    {
        public int PlayCount;
        public Customer LastCustomer;
        public float LastPayment;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void PlayPopup(Customer customer, float payment)
        {
            PlayCount++;
            LastCustomer = customer;
            LastPayment = payment;
        }
    }

    public class NotificationsManager : Singleton<NotificationsManager>
    {
        public class Notification
        {
            public string Title;
            public string Subtitle;
            public Sprite Icon;
            public float Duration;
        }

        public List<Notification> Sent = new List<Notification>();

        public void SendNotification(string title, string subtitle, Sprite icon, float duration = 5f, bool playSound = true) =>
            Sent.Add(new Notification { Title = title, Subtitle = subtitle, Icon = icon, Duration = duration });
    }

    public class GameplayMenu : Singleton<GameplayMenu>
    {
        public enum EGameplayScreen
        {
            Phone,
        }

        public Camera OverlayCamera;
        public EGameplayScreen CurrentScreen;
        public bool IsOpen;

        public void SetScreen(EGameplayScreen screen) => CurrentScreen = screen;

        public void Open() => IsOpen = true;

        public void Close() => IsOpen = false;
    }
}
