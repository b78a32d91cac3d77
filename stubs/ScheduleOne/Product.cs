// Stand-in for the game's Il2CppScheduleOne.Product: product definitions, product items, the product
// manager and mixing. Plain rules: a product's value is its base price times (1 + the sum of its
// effects' ValueMultiplier); mixing adds the mixer's effect to the list unless it is already there;
// addictiveness is the base plus the effects' addictiveness, clamped to 0..1. A packed item holds
// its packaging's quantity of units (Amount), a loose one 1.
using System;
using Il2CppScheduleOne.DevUtilities;
using Il2CppScheduleOne.Effects;
using Il2CppScheduleOne.ItemFramework;
using Il2CppScheduleOne.Storage;
using Il2CppScheduleOne.Product.Packaging;
using Il2CppSystem.Collections.Generic;

namespace Il2CppScheduleOne.Product
{
    public enum EDrugType
    {
        Marijuana,
        Methamphetamine,
        Cocaine,
    }

    public enum EQuality
    {
        Trash,
        Poor,
        Standard,
        Premium,
        Heavenly,
    }

    public class DrugTypeContainer : Il2CppSystem.Object
    {
        public EDrugType DrugType;
    }

    /// <summary>A recipe: the items mixed together (a product and a mixer) to make a product.</summary>
    public class StationRecipe : Il2CppSystem.Object
    {
        public List<IngredientQuantity> Ingredients = new List<IngredientQuantity>();

        public class IngredientQuantity : Il2CppSystem.Object
        {
            public ItemDefinition Item;
        }
    }

    /// <summary>An item definition that carries effects (mixers and products).</summary>
    public class PropertyItemDefinition : StorableItemDefinition
    {
        public List<Effect> Properties = new List<Effect>();
    }

    public class ProductDefinition : PropertyItemDefinition
    {
        public List<DrugTypeContainer> DrugTypes = new List<DrugTypeContainer>();
        public List<StationRecipe> Recipes = new List<StationRecipe>();
        public float BasePrice;
        public float BaseAddictiveness;

        public EDrugType DrugType => DrugTypes.Count > 0 ? DrugTypes[0].DrugType : default;

        public override ItemInstance GetDefaultInstance(int quantity = 1) => new ProductItemInstance { Definition = this, Quantity = quantity };
        public float MarketValue => ProductManager.CalculateProductValue(BasePrice, Properties);

        public float GetAddictiveness()
        {
            float sum = BaseAddictiveness;
            foreach (var e in Properties) if (e != null) sum += e.Addictiveness;
            return Math.Clamp(sum, 0f, 1f);
        }
    }

    public class ProductItemInstance : StorableItemInstance
    {
        public string PackagingID;
        public PackagingDefinition AppliedPackaging;
        public EQuality Quality = EQuality.Standard;

        /// <summary>Units in one item: the packaging's quantity, 1 when loose.</summary>
        public int Amount => AppliedPackaging != null ? AppliedPackaging.Quantity : 1;

        public void SetPackaging(PackagingDefinition def)
        {
            AppliedPackaging = def;
            PackagingID = def?.ID;
        }
    }

    /// <summary>What a deal asks for: units of each product at a quality.</summary>
    public class ProductList : Il2CppSystem.Object
    {
        public List<Entry> entries = new List<Entry>();

        public class Entry : Il2CppSystem.Object
        {
            public string ProductID;
            public int Quantity;
            public EQuality Quality;
        }
    }

    public class ProductManager : NetworkSingleton<ProductManager>
    {
        public static List<ProductDefinition> DiscoveredProducts = new List<ProductDefinition>();

        public List<ProductDefinition> AllProducts = new List<ProductDefinition>();
        public List<ProductDefinition> DefaultKnownProducts = new List<ProductDefinition>();
        public List<PropertyItemDefinition> ValidMixIngredients = new List<PropertyItemDefinition>();

        public static float CalculateProductValue(float basePrice, List<Effect> properties)
        {
            float mult = 1f;
            if (properties != null)
                foreach (var e in properties) if (e != null) mult += e.ValueMultiplier;
            return basePrice * mult;
        }
    }

    public static class EffectMixCalculator
    {
        public static List<Effect> MixProperties(List<Effect> existingProperties, Effect newProperty, EDrugType drugType)
        {
            var mixed = new List<Effect>();
            bool present = false;
            foreach (var e in existingProperties)
            {
                mixed.Add(e);
                if (e != null && newProperty != null && e.ID == newProperty.ID) present = true;
            }
            if (newProperty != null && !present) mixed.Add(newProperty);
            return mixed;
        }
    }
}
