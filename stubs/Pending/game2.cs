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




