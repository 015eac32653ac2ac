// Stand-in for the game's product items (Il2CppScheduleOne.Product product instances with a quality and packaging)
// and the rest of the small world's goods: a jar to package product in, a pistol, fertilizer and trimmers.
// Game command `inventory`: each hotbar slot with its quality, packaging or colour (a created product: also its
// base, effects and addictiveness).
using System;
using System.Text;
using Il2CppScheduleOne.Clothing;
using Il2CppScheduleOne.ItemFramework;
using Il2CppScheduleOne.PlayerScripts;
using Il2CppScheduleOne.Product;
using StandIn;
using UnityEngine;

namespace Il2CppScheduleOne.ItemFramework
{
    public enum EQuality { Trash, Poor, Standard, Premium, Heavenly }
}

namespace Il2CppScheduleOne.Product
{
    public partial class ProductDefinition
    {
        public override ItemInstance GetDefaultInstance(int quantity = 1) => new ProductItemInstance(this, quantity);
    }

    /// <summary>A stack of product: its quality and the packaging it is in (none: loose).</summary>
    public partial class ProductItemInstance : ItemInstance
    {
        public EQuality Quality = EQuality.Standard;
        public string PackagingID = "";

        public ProductItemInstance(ItemDefinition definition, int quantity) : base(definition, quantity) { }

        public void SetQuality(EQuality quality) => Quality = quality;
        public void SetPackaging(ItemDefinition packaging) => PackagingID = packaging != null ? packaging.ID : "";
    }
}

namespace Il2CppScheduleOne.StandIn
{
    public static partial class World
    {
        /// <summary>The jar, a pistol, fertilizer and trimmers (once), and the `inventory` command.</summary>
        private static void BuildSpawnerExtras()
        {
            Registry registry = Registry.Instance;
            if (registry != null && Registry.GetItem("jar") == null)
            {
                Def<StorableItemDefinition>(registry, "jar", "Jar", EItemCategory.Packaging, 20);
                Def<StorableItemDefinition>(registry, "m1911", "M1911", EItemCategory.Equipment, 1);
                Def<StorableItemDefinition>(registry, "fertilizer", "Fertilizer", EItemCategory.Growing, 10);
                Def<StorableItemDefinition>(registry, "trimmers", "Trimmers", EItemCategory.Tools, 1);
            }
            HostRunner.Commands["inventory"] = _ => Console.WriteLine(InventoryText());
        }

        public static string InventoryText()
        {
            var sb = new StringBuilder();
            PlayerInventory inventory = PlayerInventory.Instance;
            if (inventory == null) return "[inventory] none";
            for (int i = 0; i < inventory.hotbarSlots.Count; i++)
            {
                ItemInstance item = inventory.hotbarSlots[i].ItemInstance;
                if (item == null) continue;
                sb.Append("[inventory] ").Append(i + 1).Append(':').Append(item.ID).Append('x').Append(item.Quantity);
                if (item is ProductItemInstance product)
                    sb.Append(" quality=").Append(product.Quality).Append(" packaging=").Append(product.PackagingID.Length > 0 ? product.PackagingID : "-");
                if (item.Definition is ProductDefinition made && made.BaseName.Length > 0)
                    sb.Append(" base=").Append(made.BaseName).Append(" effects=").Append(string.Join("/", made.EffectIds))
                      .Append(" addictiveness=").Append(made.Addictiveness.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture));
                if (item is ClothingInstance garment) sb.Append(" colour=").Append(garment.Color);
                sb.AppendLine();
            }
            return sb.Length == 0 ? "[inventory] empty" : sb.ToString().TrimEnd();
        }
    }
}
