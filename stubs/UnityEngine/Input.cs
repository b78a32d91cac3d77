// Stand-in for UnityEngine.Input and Cursor: state the host sets each frame (the mouse position, the mouse
// buttons held down, the cursor lock).
using System.Collections.Generic;

namespace UnityEngine
{
    public static class Input
    {
        public static Vector3 mousePosition { get; set; }

        /// <summary>The mouse buttons the host holds down (0 left, 1 right, 2 middle).</summary>
        public static HashSet<int> MouseButtonsHeld { get; } = new HashSet<int>();

        public static bool GetMouseButton(int button) => MouseButtonsHeld.Contains(button);
    }

    public enum CursorLockMode { None = 0, Locked = 1 }

    public static class Cursor
    {
        public static CursorLockMode lockState { get; set; }
    }
}
