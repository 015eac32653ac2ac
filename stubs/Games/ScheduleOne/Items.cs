// Stand-in for the game's items: Il2CppScheduleOne.Core.Items.Framework (base item instance), .ItemFramework (item
// definitions, instances, slots), buildable item definitions, and the Registry that finds a definition by id.
using System.Collections.Generic;
using Il2CppScheduleOne.DevUtilities;
using Il2CppScheduleOne.EntityFramework;
using Il2CppScheduleOne.ItemFramework;
using UnityEngine;

namespace Il2CppScheduleOne.Core.Items.Framework
{
    public partial class BaseItemInstance : Il2CppSystem.Object
    {
        public string ID = "";
        public int Quantity = 1;
    }
}

namespace Il2CppScheduleOne.ItemFramework
{
    public enum EItemCategory { Product, Packaging, Growing, Tools, Furniture, Lighting, Cash, Consumable, Equipment, Ingredient, Decoration, Clothing }

    public partial class ItemDefinition : ScriptableObject
    {
        public string ID = "";
        public string Name = "";
        public string Description = "";
        public EItemCategory Category;
        public int StackLimit = 10;

        /// <summary>A new instance of this item with the quantity.</summary>
        public virtual ItemInstance GetDefaultInstance(int quantity = 1) => new ItemInstance(this, quantity);
    }

    public partial class StorableItemDefinition : ItemDefinition { }

    /// <summary>An item that is built into the world: the buildable it creates and the sound of building it.</summary>
    public partial class BuildableItemDefinition : StorableItemDefinition
    {
        public BuildableItem BuiltItem;
        public Il2CppScheduleOne.Building.EBuildSoundType BuildSoundType;
    }

    public partial class ItemInstance : Il2CppScheduleOne.Core.Items.Framework.BaseItemInstance
    {
        public ItemDefinition Definition;
        public ItemInstance() { }
        public ItemInstance(ItemDefinition definition, int quantity)
        {
            Definition = definition;
            ID = definition?.ID ?? "";
            Quantity = quantity;
        }
        public string Name => Definition != null ? Definition.Name : ID;
        public bool CanStackWith(ItemInstance other) =>
            other != null && other.ID == ID && (Definition == null || Quantity + other.Quantity <= Definition.StackLimit);
        public void ChangeQuantity(int change) => Quantity = System.Math.Max(0, Quantity + change);
        public ItemInstance GetCopy(int overrideQuantity = -1) => new ItemInstance(Definition, overrideQuantity >= 0 ? overrideQuantity : Quantity) { ID = ID };
    }

    /// <summary>A slot holding one stack of an item instance.</summary>
    public partial class ItemSlot : Il2CppSystem.Object
    {
        public ItemInstance ItemInstance { get; private set; }
        public int Quantity => ItemInstance?.Quantity ?? 0;

        public void SetStoredItem(ItemInstance instance, bool internalOnly = false) => ItemInstance = instance;

        public void ClearStoredInstance(bool internalOnly = false) => ItemInstance = null;

        /// <summary>Adds to (or takes from) the stack; an emptied slot holds nothing.</summary>
        public void ChangeQuantity(int change, bool internalOnly = false)
        {
            if (ItemInstance == null) return;
            ItemInstance.ChangeQuantity(change);
            if (ItemInstance.Quantity <= 0) ItemInstance = null;
        }
    }
}

namespace Il2CppScheduleOne
{
    /// <summary>Every item definition of the game, found by id.</summary>
    public partial class Registry : Singleton<Registry>
    {
        public readonly List<Il2CppScheduleOne.ItemFramework.ItemDefinition> ItemRegistry = new List<Il2CppScheduleOne.ItemFramework.ItemDefinition>();

        public static Il2CppScheduleOne.ItemFramework.ItemDefinition GetItem(string id)
        {
            if (Instance == null || string.IsNullOrEmpty(id)) return null;
            foreach (var def in Instance.ItemRegistry)
                if (string.Equals(def.ID, id, System.StringComparison.OrdinalIgnoreCase)) return def;
            return null;
        }

        public List<Il2CppScheduleOne.ItemFramework.ItemDefinition> GetAllItems() => new List<Il2CppScheduleOne.ItemFramework.ItemDefinition>(ItemRegistry);

        public void AddToRegistry(Il2CppScheduleOne.ItemFramework.ItemDefinition item)
        {
            if (item != null && !ItemRegistry.Contains(item)) ItemRegistry.Add(item);
        }
    }
}

namespace Il2CppScheduleOne.Clothing
{
    public enum EClothingColor { White, Black, Red, Orange, Yellow, Green, Blue, Purple }

    public static partial class ClothingColorExtensions
    {
        /// <summary>The colour a clothing colour is drawn with.</summary>
        public static Color GetActualColor(this EClothingColor color) => color switch
        {
            EClothingColor.White => new Color(0.95f, 0.95f, 0.95f, 1f),
            EClothingColor.Black => new Color(0.1f, 0.1f, 0.1f, 1f),
            EClothingColor.Red => new Color(0.8f, 0.15f, 0.15f, 1f),
            EClothingColor.Orange => new Color(0.9f, 0.5f, 0.1f, 1f),
            EClothingColor.Yellow => new Color(0.9f, 0.85f, 0.2f, 1f),
            EClothingColor.Green => new Color(0.2f, 0.65f, 0.25f, 1f),
            EClothingColor.Blue => new Color(0.2f, 0.35f, 0.85f, 1f),
            _ => new Color(0.55f, 0.25f, 0.75f, 1f),
        };
    }

    /// <summary>A garment; a colourable one can be made in any clothing colour.</summary>
    public partial class ClothingDefinition : StorableItemDefinition
    {
        public bool Colorable = true;
        public EClothingColor DefaultColor = EClothingColor.White;
        public override ItemInstance GetDefaultInstance(int quantity = 1) => new ClothingInstance(this, quantity) { Color = DefaultColor };
    }

    public partial class ClothingInstance : ItemInstance
    {
        public EClothingColor Color;
        public ClothingInstance(ItemDefinition definition, int quantity) : base(definition, quantity) { }
    }
}
