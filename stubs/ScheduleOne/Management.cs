// Stand-in for the game's Il2CppScheduleOne.Management, .Management.UI and .UI.Management: transit
// entities (what workers carry items into and out of), the clipboard's configuration fields and its UI.
// Inserting and reserving fill the input slots first-fit, in order.
using Il2CppFishNet.Object;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using Il2CppScheduleOne.ItemFramework;
using Il2CppScheduleOne.Management;
using Il2CppScheduleOne.NPCs;
using UnityEngine;
using UnityEngine.Events;

namespace Il2CppScheduleOne.Management
{
    /// <summary>In the game an interface; Il2CppInterop makes it a class (here, the base of buildables and docks).</summary>
    public class ITransitEntity : IItemSlotOwner
    {
        public Il2CppSystem.Collections.Generic.List<ItemSlot> InputSlots { get; set; } = new Il2CppSystem.Collections.Generic.List<ItemSlot>();
        public Il2CppSystem.Collections.Generic.List<ItemSlot> OutputSlots { get; set; } = new Il2CppSystem.Collections.Generic.List<ItemSlot>();

        /// <summary>Puts the item into the input slots, first-fit: each unlocked slot takes what it has room for.</summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public void InsertItemIntoInput(ItemInstance item, NPC inserter = null)
        {
            int left = item.Quantity;
            foreach (var slot in InputSlots)
            {
                if (left <= 0) break;
                if (slot == null || slot.IsLocked || slot.IsAddLocked) continue;
                int take = System.Math.Min(left, slot.GetCapacityForItem(item, true));
                if (take <= 0) continue;
                slot.InsertItem(item.GetCopy(take));
                left -= take;
            }
        }

        /// <summary>Locks input slots, first-fit, until they have room for the whole item; returns them.</summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public Il2CppSystem.Collections.Generic.List<ItemSlot> ReserveInputSlotsForItem(ItemInstance item, NetworkObject locker)
        {
            var reserved = new Il2CppSystem.Collections.Generic.List<ItemSlot>();
            int left = item.Quantity;
            foreach (var slot in InputSlots)
            {
                if (left <= 0) break;
                if (slot == null || slot.IsLocked || slot.IsAddLocked) continue;
                int room = slot.GetCapacityForItem(item, true);
                if (room <= 0) continue;
                slot.ApplyLock(locker, "Employee is about to place an item here");
                reserved.Add(slot);
                left -= room;
            }
            return reserved;
        }
    }

    public class ObjectListField : Il2CppSystem.Object
    {
        public int MaxItems = 1;
        public Il2CppSystem.Collections.Generic.List<EntityFramework.BuildableItem> SelectedObjects = new Il2CppSystem.Collections.Generic.List<EntityFramework.BuildableItem>();
    }

    public class TransitRoute : Il2CppSystem.Object
    {
    }

    public class RouteListField : Il2CppSystem.Object
    {
        public int MaxRoutes = 1;
        public Il2CppSystem.Collections.Generic.List<TransitRoute> Routes = new Il2CppSystem.Collections.Generic.List<TransitRoute>();
    }

    public class NumberField : Il2CppSystem.Object
    {
        public float Value;
        public float MinValue;
        public float MaxValue = 100f;
        public bool WholeNumbers;

        public void Configure(float minValue, float maxValue, bool wholeNumbers)
        {
            MinValue = minValue;
            MaxValue = maxValue;
            WholeNumbers = wholeNumbers;
        }

        public void SetValue(float value, bool network) => Value = value;
    }

    public class BotanistConfiguration : Il2CppSystem.Object
    {
        public ObjectListField Assigns = new ObjectListField();
    }

    public class ChemistConfiguration : Il2CppSystem.Object
    {
        public ObjectListField Stations = new ObjectListField();
    }

    public class PackagerConfiguration : Il2CppSystem.Object
    {
        public ObjectListField Stations = new ObjectListField();
        public RouteListField Routes = new RouteListField();
    }

    public class CleanerConfiguration : Il2CppSystem.Object
    {
        public ObjectListField Bins = new ObjectListField();
    }

    public class MixingStationConfiguration : Il2CppSystem.Object
    {
        public NumberField StartThrehold = new NumberField();
    }

    /// <summary>The clipboard: opening a configurable builds its panel into PanelContainer.</summary>
    public class ManagementInterface : MonoBehaviour
    {
        public RectTransform PanelContainer;
        public UI.ConfigPanel PanelPrefab;
        public UI.ConfigPanel loadedPanel;

        /// <summary>Builds the config panel: a copy of the prefab under PanelContainer.</summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public void InitializeConfigPanel()
        {
            if (loadedPanel != null) DestroyConfigPanel();
            if (PanelPrefab != null) loadedPanel = Object.Instantiate(PanelPrefab, PanelContainer, false);
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public void DestroyConfigPanel()
        {
            if (loadedPanel != null) Object.Destroy(loadedPanel.gameObject);
            loadedPanel = null;
        }
    }
}

namespace Il2CppScheduleOne.Management.UI
{
    public class ConfigPanel : MonoBehaviour
    {
    }
}

namespace Il2CppScheduleOne.UI.Management
{
    public class RouteEntryUI : MonoBehaviour
    {
        public TransitRoute AssignedRoute;
        public UnityEvent onDeleteClicked = new UnityEvent();

        public void AssignRoute(TransitRoute route) => AssignedRoute = route;
        public void ClearRoute() => AssignedRoute = null;
    }

    /// <summary>The clipboard's route list: one row per route of the fields it edits, as many rows as it was built with.</summary>
    public class RouteListFieldUI : MonoBehaviour
    {
        public Il2CppSystem.Collections.Generic.List<RouteListField> Fields = new Il2CppSystem.Collections.Generic.List<RouteListField>();
        public Il2CppReferenceArray<RouteEntryUI> RouteEntries = new Il2CppReferenceArray<RouteEntryUI>(0);

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public void Start()
        {
            for (int i = 0; i < RouteEntries.Length; i++)
            {
                var entry = RouteEntries[i];
                entry.onDeleteClicked.AddListener((UnityAction)(() => EntryDeleteClicked(entry)));
            }
            if (Fields.Count > 0) Refresh(Fields[0].Routes);
        }

        /// <summary>Shows one row per route (as far as there are rows) and hides the rest.</summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public void Refresh(Il2CppSystem.Collections.Generic.List<TransitRoute> newVal)
        {
            for (int i = 0; i < RouteEntries.Length; i++)
            {
                var entry = RouteEntries[i];
                bool shown = newVal != null && i < newVal.Count;
                if (shown) entry.AssignRoute(newVal[i]); else entry.ClearRoute();
                entry.gameObject.SetActive(shown);
            }
        }

        /// <summary>Adds a new route to every field that has room for one, and shows them.</summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public void AddClicked()
        {
            foreach (var field in Fields)
                if (field.Routes.Count < field.MaxRoutes) field.Routes.Add(new TransitRoute());
            if (Fields.Count > 0) Refresh(Fields[0].Routes);
        }

        public void EntryDeleteClicked(RouteEntryUI entry)
        {
            foreach (var field in Fields) field.Routes.Remove(entry.AssignedRoute);
            if (Fields.Count > 0) Refresh(Fields[0].Routes);
        }
    }

    /// <summary>The clipboard's object list: one row per selected object, as many rows as it was built with.</summary>
    public class ObjectListFieldUI : MonoBehaviour
    {
        public Il2CppSystem.Collections.Generic.List<ObjectListField> Fields = new Il2CppSystem.Collections.Generic.List<ObjectListField>();
        public Il2CppReferenceArray<RectTransform> Entries = new Il2CppReferenceArray<RectTransform>(0);

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public void Refresh(Il2CppSystem.Collections.Generic.List<EntityFramework.BuildableItem> newVal)
        {
            for (int i = 0; i < Entries.Length; i++)
                Entries[i].gameObject.SetActive(newVal != null && i < newVal.Count);
        }

        public void RemoveEntryClicked(int index)
        {
            foreach (var field in Fields)
                if (index < field.SelectedObjects.Count) field.SelectedObjects.RemoveAt(index);
            if (Fields.Count > 0) Refresh(Fields[0].SelectedObjects);
        }
    }
}
