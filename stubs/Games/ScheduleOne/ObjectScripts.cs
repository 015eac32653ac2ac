// Stand-in for Il2CppScheduleOne.ObjectScripts (pots, sprinklers, soil pourers, stations, racks, storage furniture,
// vending machines, recyclers, bins), .StationFramework, .Growing, .Storage (storage entities with item slots that
// can be opened), .Trash and the world's pickups.
using System.Collections.Generic;
using Il2CppFishNet.Object;
using Il2CppScheduleOne.EntityFramework;
using Il2CppScheduleOne.ItemFramework;
using UnityEngine;

namespace Il2CppScheduleOne.ObjectScripts
{
    /// <summary>A pot a plant grows in; it cannot be removed while something grows.</summary>
    public partial class Pot : GridItem
    {
        public bool HasPlant;
        public float WaterLevel;
        public override bool CanBeDestroyed(out string reason)
        {
            reason = HasPlant ? "Contains a plant" : string.Empty;
            return !HasPlant;
        }
    }

    /// <summary>Waters the pots on the grid tiles within its radius.</summary>
    public partial class Sprinkler : GridItem
    {
        public float Radius = 2f;
        public Il2CppSystem.Collections.Generic.List<Pot> GetPots() => PotsNear(this, Radius);

        /// <summary>The pots on the item's grid whose origin tile lies within the radius of the item's origin tile.</summary>
        internal static Il2CppSystem.Collections.Generic.List<Pot> PotsNear(GridItem item, float radius)
        {
            var pots = new Il2CppSystem.Collections.Generic.List<Pot>();
            float tiles = radius / Il2CppScheduleOne.Tiles.Grid.TileSize;
            foreach (Pot pot in FindObjectsOfType<Pot>())
                if (pot.OwnerGrid != null && pot.OwnerGrid == item.OwnerGrid && Vector2.Distance(pot.OriginCoordinate, item.OriginCoordinate) <= tiles) pots.Add(pot);
            return pots;
        }
    }

    /// <summary>Pours soil into the pots within its radius.</summary>
    public partial class SoilPourer : GridItem
    {
        public float Radius = 1f;
        public Il2CppSystem.Collections.Generic.List<Pot> GetPots() => Sprinkler.PotsNear(this, Radius);
    }

    /// <summary>A station that cannot be removed while it works.</summary>
    public abstract partial class WorkStation : GridItem
    {
        public bool IsInUse;

        /// <summary>Each station's CanBeDestroyed: refused while the station works.</summary>
        protected bool NotInUse(out string reason)
        {
            reason = IsInUse ? "Currently in use" : string.Empty;
            return !IsInUse;
        }
    }

    public partial class BrickPress : WorkStation
    {
        public override bool CanBeDestroyed(out string reason) => NotInUse(out reason);
    }
    public partial class Cauldron : WorkStation
    {
        public override bool CanBeDestroyed(out string reason) => NotInUse(out reason);
    }
    public partial class ChemistryStation : WorkStation
    {
        public override bool CanBeDestroyed(out string reason) => NotInUse(out reason);
    }
    public partial class DryingRack : WorkStation
    {
        public override bool CanBeDestroyed(out string reason) => NotInUse(out reason);
    }
    public partial class LabOven : WorkStation
    {
        public override bool CanBeDestroyed(out string reason) => NotInUse(out reason);
    }
    public partial class LaunderingStation : WorkStation
    {
        public override bool CanBeDestroyed(out string reason) => NotInUse(out reason);
    }
    public partial class MixingStation : WorkStation
    {
        public override bool CanBeDestroyed(out string reason) => NotInUse(out reason);
    }
    public partial class PackagingStation : WorkStation
    {
        public override bool CanBeDestroyed(out string reason) => NotInUse(out reason);
    }
    public partial class MushroomBed : WorkStation
    {
        public override bool CanBeDestroyed(out string reason) => NotInUse(out reason);
    }

    /// <summary>Storage furniture: cannot be removed while it holds items.</summary>
    public partial class PlaceableStorageEntity : GridItem
    {
        public override bool CanBeDestroyed(out string reason) => IsEmpty(out reason);

        protected bool IsEmpty(out string reason)
        {
            var storage = GetComponent<Il2CppScheduleOne.Storage.StorageEntity>();
            bool empty = storage == null || storage.ItemCount == 0;
            reason = empty ? string.Empty : "Contains items";
            return empty;
        }
    }

    public partial class FloorRack : PlaceableStorageEntity
    {
        public override bool CanBeDestroyed(out string reason) => IsEmpty(out reason);
    }

    public partial class SurfaceStorageEntity : SurfaceItem
    {
        public override bool CanBeDestroyed(out string reason)
        {
            var storage = GetComponent<Il2CppScheduleOne.Storage.StorageEntity>();
            bool empty = storage == null || storage.ItemCount == 0;
            reason = empty ? string.Empty : "Contains items";
            return empty;
        }
    }

    public partial class TrashContainerItem : GridItem
    {
        public int TrashCount;
        public override bool CanBeDestroyed(out string reason)
        {
            reason = TrashCount > 0 ? "Contains trash" : string.Empty;
            return TrashCount == 0;
        }
    }

    /// <summary>Turns items into cash.</summary>
    public partial class Recycler : GridItem { }

    /// <summary>Sells a cuke for cash at its access point; a hard hit makes it drop cash.</summary>
    public partial class VendingMachine : NetworkBehaviour
    {
        public const float CashDropThreshold = 25f;
        public System.Guid GUID = System.Guid.NewGuid();
        public void RegenerateGUID() => GUID = System.Guid.NewGuid();
        public float Price = 2f;
        public NetworkedItemPickup CukePrefab;
        public CashPickup CashPrefab;
        public Transform ItemSpawnPoint;
        public Transform CashSpawnPoint;
        public Transform AccessPoint;

        /// <summary>The player pays the price and a cuke drops out.</summary>
        public bool Purchase()
        {
            var money = Il2CppScheduleOne.Money.MoneyManager.Instance;
            if (money == null || money.cashBalance < Price || CukePrefab == null) return false;
            money.ChangeCashBalance(-Price);
            Transform at = ItemSpawnPoint != null ? ItemSpawnPoint : transform;
            NetworkedItemPickup cuke = Instantiate(CukePrefab, at.position, at.rotation);
            cuke.gameObject.SetActive(true);
            return true;
        }

        /// <summary>A hit hard enough drops a cash pickup.</summary>
        public void Impacted(Il2CppScheduleOne.Combat.Impact impact)
        {
            if (impact == null || impact.ImpactForce < CashDropThreshold || CashPrefab == null) return;
            Transform at = CashSpawnPoint != null ? CashSpawnPoint : transform;
            CashPickup cash = Instantiate(CashPrefab, at.position, at.rotation);
            cash.gameObject.SetActive(true);
        }
    }
}

namespace Il2CppScheduleOne.StationFramework
{
    public partial class MushroomSpawnStation : Il2CppScheduleOne.ObjectScripts.WorkStation
    {
        public override bool CanBeDestroyed(out string reason) => NotInUse(out reason);
    }
}

namespace Il2CppScheduleOne.Growing
{
    public partial class ShroomColony : MonoBehaviour { }
}

namespace Il2CppScheduleOne.Storage
{
    /// <summary>A container of item slots that the storage menu opens.</summary>
    public partial class StorageEntity : NetworkBehaviour
    {
        public string StorageEntityName = "Storage";
        public int SlotCount = 8;
        public List<ItemSlot> ItemSlots = new List<ItemSlot>();
        public bool IsOpened { get; private set; }

        /// <summary>Each storage gets slots of its own (a copy made by Instantiate must not share its original's).</summary>
        protected virtual void Awake()
        {
            ItemSlots = new List<ItemSlot>(ItemSlots);
            while (ItemSlots.Count < SlotCount) ItemSlots.Add(new ItemSlot());
        }

        public int ItemCount
        {
            get { int n = 0; foreach (ItemSlot s in ItemSlots) n += s.Quantity; return n; }
        }

        /// <summary>A storage can be opened when nobody else has it open.</summary>
        public bool CanBeOpened() => !IsOpened;

        public void Open() => IsOpened = true;
        public void Close() => IsOpened = false;
    }
}

namespace Il2CppScheduleOne.Trash
{
    public partial class TrashManager : MonoBehaviour { }
}

namespace Il2CppScheduleOne.ItemFramework
{
    /// <summary>An item lying in the world: the player picks it up by walking over it.</summary>
    public partial class NetworkedItemPickup : MonoBehaviour
    {
        public const float PickupRange = 1.2f;
        public ItemInstance ItemInstance;

        private void Update()
        {
            var player = Il2CppScheduleOne.PlayerScripts.Player.Local;
            var inventory = Il2CppScheduleOne.PlayerScripts.PlayerInventory.Instance;
            if (player == null || inventory == null || ItemInstance == null) return;
            if (Vector3.Distance(player.transform.position, transform.position) > PickupRange) return;
            if (inventory.AddItemToInventory(ItemInstance.GetCopy())) Destroy(gameObject);
        }
    }

    /// <summary>Cash lying in the world: the player picks it up by walking over it.</summary>
    public partial class CashPickup : MonoBehaviour
    {
        public float Value = 100f;

        private void Update()
        {
            var player = Il2CppScheduleOne.PlayerScripts.Player.Local;
            var money = Il2CppScheduleOne.Money.MoneyManager.Instance;
            if (player == null || money == null) return;
            if (Vector3.Distance(player.transform.position, transform.position) > NetworkedItemPickup.PickupRange) return;
            money.ChangeCashBalance(Value);
            Destroy(gameObject);
        }
    }
}
