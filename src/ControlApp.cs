/*
 * Defines the phone app that holds the mod's settings, with its own internal name, a "Control"
 * title, icon label and icon image. Its tab list names only the settings pages, each paired with
 * the caption shown for it.
 */
using Il2CppScheduleOne.DevUtilities;
using Il2CppScheduleOne.UI;
using Il2CppScheduleOne.UI.Phone;
using Il2CppUI = Il2CppScheduleOne.UI;
using MelonLoader;
using UnityEngine;

namespace ScheduleTweaks
{
    // How the tweaks of the game behave. On the app grid as "Control".
    public class ControlApp : TweaksApp
    {
        protected override string AppName => "ScheduleTweaksControl";
        protected override string AppTitle => "Control";
        protected override string IconLabel => "Control";
        protected override string IconFileName => "ControlIcon.png";
        protected override (Tab, string)[] Tabs { get; } = new[] {
            (Tab.SetGeneral, "General"), (Tab.SetAuto, "Automation"), (Tab.SetProd, "Production"), (Tab.SetStaff, "Staff"), (Tab.SetEco, "Economy"), (Tab.SetPhone, "Phone shortcuts"),
        };
    }
}
