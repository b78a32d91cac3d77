// Placeholders for types other helpers own, so that game part 1 builds before the merge. Drop this file
// once their stand-ins are in.
using Il2CppScheduleOne.Product.Packaging;
using Il2CppScheduleOne.Storage;

namespace Il2CppScheduleOne.Product
{
    public class ProductItemInstance : StorableItemInstance
    {
        public PackagingDefinition AppliedPackaging;
        public string PackagingID => AppliedPackaging?.ID;
        public int Amount => AppliedPackaging?.Quantity ?? 1;
        public void SetPackaging(PackagingDefinition packaging) => AppliedPackaging = packaging;
    }
}

namespace Il2CppScheduleOne.Money
{
    public class MoneyManager : DevUtilities.NetworkSingleton<MoneyManager>
    {
        public float onlineBalance;
        public void CreateOnlineTransaction(string name, float unitAmount, float quantity, string note) => onlineBalance += unitAmount * quantity;
    }
}

namespace Il2CppScheduleOne.Map
{
    public enum EMapRegion { }
}

namespace Il2CppScheduleOne.Messaging
{
    public class MSGConversation : Il2CppSystem.Object { }
}

namespace Il2CppScheduleOne.NPCs.Relation
{
    public class NPCRelationData : Il2CppSystem.Object { }
}

namespace UnityEngine.UI
{
    public class InputField : MonoBehaviour
    {
        public string text = "";
        public Events.UnityEvent<string> onValueChanged = new Events.UnityEvent<string>();
        public Events.UnityEvent<string> onEndEdit = new Events.UnityEvent<string>();
        public void SetTextWithoutNotify(string input) => text = input;
    }
}

namespace UnityEngine.UI
{
    public class Button : MonoBehaviour
    {
        public bool interactable = true;
    }
}

namespace Il2CppTMPro
{
    public class TMP_Text : UnityEngine.MonoBehaviour
    {
        public string text;
    }

    public class TextMeshProUGUI : TMP_Text { }
}

namespace Il2CppScheduleOne.UI
{
    public class ItemSlotUI : UnityEngine.MonoBehaviour
    {
        public void AssignSlot(ItemFramework.ItemSlot s) { }
        public void ClearSlot() { }
    }
}
