// Stand-in for the game's ProductManager (Il2CppScheduleOne.Product): registering a new product is a server
// round trip, so a created product reaches the Registry on the manager's next Update.
using System.Collections.Generic;
using Il2CppScheduleOne.DevUtilities;
using Il2CppScheduleOne.ItemFramework;
using UnityEngine;

namespace Il2CppScheduleOne.StandIn
{
    public static partial class World
    {
        private static void BuildProductManager(GameObject managers) => managers.AddComponent<Il2CppScheduleOne.Product.ProductManager>();
    }
}

namespace Il2CppScheduleOne.Product
{
    public partial class ProductManager : NetworkSingleton<ProductManager>
    {
        /// <summary>Products created by the player, in creation order.</summary>
        public readonly List<ProductDefinition> CreatedProducts = new List<ProductDefinition>();
        private readonly List<ProductDefinition> pendingRegistration = new List<ProductDefinition>();

        /// <summary>
        /// Creates a product from a base and its effects; false for a blank name/id or an id already in use.
        /// </summary>
        public bool CreateProduct(string name, string id, string baseName, string[] effectIds, float addictiveness)
        {
            if (string.IsNullOrWhiteSpace(name) || string.IsNullOrWhiteSpace(id) || Registry.GetItem(id) != null) return false;
            foreach (ProductDefinition pending in pendingRegistration)
                if (pending.ID == id) return false;
            var product = ScriptableObject.CreateInstance<ProductDefinition>();
            product.ID = id;
            product.Name = name;
            product.Category = EItemCategory.Product;
            product.BaseName = baseName;
            product.EffectIds.AddRange(effectIds ?? new string[0]);
            product.Addictiveness = addictiveness;
            pendingRegistration.Add(product);
            return true;
        }

        private void Update()
        {
            if (pendingRegistration.Count == 0 || Registry.Instance == null) return;
            foreach (ProductDefinition product in pendingRegistration)
            {
                Registry.Instance.AddToRegistry(product);
                CreatedProducts.Add(product);
            }
            pendingRegistration.Clear();
        }
    }

    /// <summary>A product item: its base drug, effects and addictiveness.</summary>
    public partial class ProductDefinition : StorableItemDefinition
    {
        public string BaseName = "";
        public readonly List<string> EffectIds = new List<string>();
        public float Addictiveness;
    }
}
