/*
 * Shared enums for the phone app base class. Tab lists every page an app can put in its tab table.
 * Header is not a page: the tab lists use it more than once, each time with a group name.
 */
namespace ScheduleTweaks
{
    public abstract partial class TweaksApp : PhoneApp
    {
        private enum Kind
        {
            QoL,
            Convenience,
            Balance,
        }

        protected enum Tab
        {
            Deals,
            Dealers,
            Stock,
            Staff,
            Deliveries,
            Laundering,
            Orders,
            NewOrder,
            Settings,
            Stations,
            Transfers,
            Recipes,
            Today,
            Header,
            SetGeneral,
            SetAuto,
            SetProd,
            SetStaff,
            SetEco,
            SetPhone,
        }
    }
}
