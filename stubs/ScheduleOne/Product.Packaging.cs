// Stand-in for the game's Il2CppScheduleOne.Product.Packaging: a packaging definition (baggie, jar,
// brick...) holding Quantity units of product.
using Il2CppScheduleOne.ItemFramework;

namespace Il2CppScheduleOne.Product.Packaging
{
    public class PackagingDefinition : StorableItemDefinition
    {
        public int Quantity = 1;
    }
}
