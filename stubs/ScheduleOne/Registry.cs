// Stand-in for the game's Il2CppScheduleOne.Registry: the item registry, a list of item definitions the
// host fills; items are looked up by ID.
using Il2CppScheduleOne.DevUtilities;
using Il2CppScheduleOne.ItemFramework;

namespace Il2CppScheduleOne
{
    public class Registry : Singleton<Registry>
    {
        public Il2CppSystem.Collections.Generic.List<ItemDefinition> Items = new Il2CppSystem.Collections.Generic.List<ItemDefinition>();

        public Il2CppSystem.Collections.Generic.List<ItemDefinition> GetAllItems() => Items;

        public static ItemDefinition GetItem(string ID)
        {
            if (Instance == null || ID == null) return null;
            foreach (var item in Instance.Items)
                if (item != null && item.ID == ID) return item;
            return null;
        }
    }
}
