// Stand-in for UnityEngine.InputSystem: Keyboard.current and Mouse.current with the controls the mod reads.
// Every control's state is set by the host (isPressed while held; wasPressedThisFrame for the one frame the
// host presses it, then cleared by the host; a Vector2Control's value).
using UnityEngine.InputSystem.Controls;

namespace UnityEngine.InputSystem
{
    public class Keyboard : Il2CppSystem.Object
    {
        public static Keyboard current { get; set; } = new Keyboard();

        public KeyControl equalsKey { get; } = new KeyControl();
        public KeyControl minusKey { get; } = new KeyControl();
        public KeyControl numpadPlusKey { get; } = new KeyControl();
        public KeyControl numpadMinusKey { get; } = new KeyControl();
    }

    public class Mouse : Il2CppSystem.Object
    {
        public static Mouse current { get; set; } = new Mouse();

        public Vector2Control position { get; } = new Vector2Control();
        public Vector2Control scroll { get; } = new Vector2Control();
        public ButtonControl leftButton { get; } = new ButtonControl();
    }
}

namespace UnityEngine.InputSystem.Controls
{
    public class ButtonControl : Il2CppSystem.Object
    {
        public bool isPressed { get; set; }
        public bool wasPressedThisFrame { get; set; }
    }

    public class KeyControl : ButtonControl
    {
    }

    public class Vector2Control : Il2CppSystem.Object
    {
        public Vector2 value { get; set; }
        public Vector2 ReadValue() => value;
    }
}
