// The start: a new game with a little in it and the mod loaded; then each app is opened from its icon,
// printed, and closed with the exit key.
using System;
using Example;
using Il2CppScheduleOne.Property;
using Il2CppScheduleOne.Storage;
using UnityEngine;

var host = Host.Start("UserData", h =>
{
    h.Money.cashBalance = 1500f;
    h.Money.onlineBalance = 8000f;
    var barn = new GameObject("Barn").AddComponent<Property>();
    barn.PropertyName = "Barn";
    barn.PropertyCode = "barn";
    Property.OwnedProperties.Add(barn);
});

Console.WriteLine("Home screen icons: " + string.Join(", ", System.Linq.Enumerable.Select(host.Buttons(host.Home.transform), Host.LabelOf)));
foreach (var app in new[] { "Empire", "Control" })
{
    host.OpenApp(app);
    host.Wait(1f);
    Console.WriteLine();
    Console.WriteLine($"==== {app} ====");
    Console.Write(host.Render());
    host.PressExit();
    Console.WriteLine(Il2CppScheduleOne.UI.Phone.Phone.ActiveApp == null ? "(exit key: closed)" : "(exit key: still open)");
}
