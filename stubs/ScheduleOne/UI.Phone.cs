// Stand-in for the game's Il2CppScheduleOne.UI.Phone: the phone (its open app, the close-apps event),
// the home screen with its app icons, and the canvas the apps live on. Opening or closing the home
// screen or the apps canvas shows or hides its object. RequestCloseApp raises closeApps, then clears
// the active app.
using System.Runtime.CompilerServices;
using Il2CppScheduleOne.DevUtilities;
using Il2CppSystem.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

namespace Il2CppScheduleOne.UI.Phone
{
    public class Phone : PlayerSingleton<Phone>
    {
        public static GameObject ActiveApp;

        public Il2CppSystem.Action closeApps;

        public bool IsOpen { get; set; }
        public bool IsHorizontal { get; set; }
        public float LookOffsetMultiplier { get; set; } = 1f;

        public void RequestCloseApp()
        {
            closeApps?.Invoke();
            ActiveApp = null;
        }

        public void SetIsHorizontal(bool h) => IsHorizontal = h;

        public void SetLookOffsetMultiplier(float multiplier) => LookOffsetMultiplier = multiplier;
    }

    public class HomeScreen : PlayerSingleton<HomeScreen>
    {
        public GameObject appIconPrefab;
        public List<Button> appIcons = new List<Button>();
        public UIPanel uiPanel;
        public Text timeText;
        public bool isOpen = true;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Start()
        {
        }

        public void SetIsOpen(bool o)
        {
            isOpen = o;
            gameObject.SetActive(o);
        }
    }

    public class AppsCanvas : PlayerSingleton<AppsCanvas>
    {
        public bool isOpen;

        public void SetIsOpen(bool o)
        {
            isOpen = o;
            gameObject.SetActive(o);
        }
    }
}
