// Stand-in for the game's Il2CppScheduleOne.GameInput: exit listeners called from the highest priority
// down with one shared ExitAction (the host fires an exit with Exit()), and buttons that the host marks
// as pressed this frame in ButtonsDown.
using System.Collections.Generic;
using System.Linq;
using Il2CppScheduleOne.UI;

namespace Il2CppScheduleOne
{
    public static class GameInput
    {
        public delegate void ExitDelegate(ExitAction action);

        public enum ButtonCode
        {
            PrimaryClick,
        }

        /// <summary>The buttons pressed this frame; the host sets and clears them.</summary>
        public static readonly HashSet<ButtonCode> ButtonsDown = new HashSet<ButtonCode>();

        private static readonly List<(ExitDelegate Listener, int Priority)> ExitListeners = new List<(ExitDelegate, int)>();

        public static void RegisterExitListener(ExitDelegate listener, int priority = 0) => ExitListeners.Add((listener, priority));

        public static void DeregisterExitListener(ExitDelegate listener) => ExitListeners.RemoveAll(l => Equals(l.Listener, listener));

        public static bool GetButtonDown(ButtonCode buttonCode) => ButtonsDown.Contains(buttonCode);

        /// <summary>The exit key: one ExitAction goes to every listener, highest priority first.</summary>
        public static ExitAction Exit()
        {
            var action = new ExitAction();
            foreach (var l in ExitListeners.OrderByDescending(l => l.Priority).ToList()) l.Listener(action);
            return action;
        }
    }
}
