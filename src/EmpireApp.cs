/*
 * Defines the phone app for running the business, with its own internal name, "Empire" title, icon
 * label and icon image. Its tab list mixes page tabs with Header entries. Each Header carries a
 * group name and sits before that group's tabs, so the list reads as Overview, Sell, Supply and
 * Production & money sections, in that order.
 */
using Il2CppScheduleOne.Economy;
using Il2CppScheduleOne.Map;
using Il2CppScheduleOne.NPCs;
using Il2CppScheduleOne.NPCs.Behaviour;
using Il2CppScheduleOne.Persistence;
using Il2CppScheduleOne.Product;

namespace ScheduleTweaks
{
    // Every page you run the business from: overview, what the dealers are
    // doing and how the money's moving. On the app grid as "Empire".
    public class EmpireApp : TweaksApp
    {
        protected override string AppName => "ScheduleTweaks";
        protected override string AppTitle => "Empire";
        protected override string IconLabel => "Empire";
        protected override string IconFileName => "EmpireIcon.png";
        protected override (Tab, string)[] Tabs { get; } = new[] {
            (Tab.Header, "Overview"), (Tab.Today, "Today"),
            (Tab.Header, "Sell"), (Tab.Deals, "Deals"), (Tab.Dealers, "Dealers"),
            (Tab.Header, "Supply"), (Tab.Stock, "Stock"), (Tab.Deliveries, "Deliveries"), (Tab.Orders, "Auto orders"), (Tab.Transfers, "Transfers"),
            (Tab.Header, "Production & money"), (Tab.Stations, "Stations"), (Tab.Recipes, "Recipes"), (Tab.Staff, "Staff"),
            (Tab.Laundering, "Laundering"),
        };
    }
}
