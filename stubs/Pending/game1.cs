// Placeholders for types other helpers own, so that game part 1 builds before the merge. Drop this file
// once their stand-ins are in.
using Il2CppScheduleOne.Product.Packaging;
using Il2CppScheduleOne.Storage;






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

