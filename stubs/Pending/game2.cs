// Placeholders, until the merge, for types that other parts of the stand-ins own and that the game
// stand-ins of part 2 refer to. Bare: only the members those stand-ins use. Delete this file at the merge.
using Il2CppScheduleOne.DevUtilities;
using Il2CppScheduleOne.Messaging;

namespace UnityEngine
{
    public class Sprite : Object { }
    public class Camera : Behaviour { }
    public class CharacterController : Component { }
}

namespace UnityEngine.UI
{
    public class Text : MonoBehaviour { }
    public class Button : MonoBehaviour { }
    public class Image : MonoBehaviour { }
    public class Slider : MonoBehaviour { public float value; }
}

namespace Il2CppTMPro
{
    public class TextMeshProUGUI : UnityEngine.MonoBehaviour { public string text; }
}

namespace Il2CppScheduleOne.NPCs
{
    public class NPC : UnityEngine.MonoBehaviour
    {
        public string ID;
        public string FullName;
        public MSGConversation MSGConversation;
    }
}

namespace Il2CppScheduleOne.ItemFramework
{
    public class ItemDefinition : UnityEngine.Object { public string ID; }
    public class StorableItemDefinition : ItemDefinition { }

    public class ItemInstance : Il2CppSystem.Object
    {
        public string ID;
        public int Quantity;
        public ItemInstance GetCopy(int overrideQuantity = -1) => null;
    }

    public class StorableItemInstance : ItemInstance { }

    public class ItemSlot : Il2CppSystem.Object
    {
        public int GetCapacityForItem(ItemInstance item, bool checkPlayerFilters = false) => 0;
        public void InsertItem(ItemInstance item) { }
    }
}

namespace Il2CppScheduleOne.Product.Packaging
{
    public class PackagingDefinition : ItemFramework.StorableItemDefinition { public int Quantity; }
}

namespace Il2CppScheduleOne.GameTime
{
    public class TimeManager : NetworkSingleton<TimeManager>
    {
        public int CurrentTime;
        public int ElapsedDays;
    }
}
