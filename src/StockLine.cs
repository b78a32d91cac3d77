/*
 * Plain data record for one stock entry: ids, name, quantity, category.
 */
using Il2CppScheduleOne.Core.Items.Framework;

namespace ScheduleTweaks;

internal class StockLine
{
    public string Id;
    public string Key;
    public string Name;
    public int Quantity;
    public EItemCategory Category;
}
