// Stand-in for Il2CppScheduleOne.Persistence: the load manager (a loaded game and its folder), the save manager
// (saving writes the save folder; IsSaving stays true for 15 frames, a quarter second, as the game's save spans
// several frames) and the save datas.
using System.IO;
using Il2CppScheduleOne.DevUtilities;
using StandIn;
using UnityEngine;

namespace Il2CppScheduleOne.Persistence
{
    public partial class LoadManager : PersistentSingleton<LoadManager>
    {
        public bool IsGameLoaded { get; private set; }
        public string LoadedGameFolderPath { get; private set; } = string.Empty;

        public void SetLoaded(string folder)
        {
            LoadedGameFolderPath = folder;
            IsGameLoaded = true;
        }

        public void ExitToMenu()
        {
            IsGameLoaded = false;
            LoadedGameFolderPath = string.Empty;
            UnityEngine.SceneManagement.SceneManager.LoadScene("Menu");
        }
    }

    /// <summary>Writes the world's state into the loaded game's folder.</summary>
    public partial class SaveManager : PersistentSingleton<SaveManager>
    {
        public bool IsSaving { get; private set; }
        public int SaveCount { get; private set; }
        private int _savedFrame;
        private const int SavingFrames = 15;
        /// <summary>Writers of the save, called in turn with the save folder.</summary>
        public static event System.Action<string> Saving;

        public void Save()
        {
            LoadManager load = LoadManager.Instance;
            if (load == null || !load.IsGameLoaded) return;
            IsSaving = true;
            Directory.CreateDirectory(load.LoadedGameFolderPath);
            Saving?.Invoke(load.LoadedGameFolderPath);
            SaveCount++;
            _savedFrame = Time.frameCount;
            HostRunner.Log("[Game] Saved to " + load.LoadedGameFolderPath);
        }

        private void Update()
        {
            if (IsSaving && Time.frameCount > _savedFrame + SavingFrames) IsSaving = false;
        }
    }
}

namespace Il2CppScheduleOne.Persistence.Datas
{
    public partial class SaveData : Il2CppSystem.Object { }

    public partial class BuildableItemData : SaveData
    {
        public string GUID = "";
        public string ItemString = "";
    }

    public partial class GridItemData : BuildableItemData
    {
        public string GridGUID = "";
        public Vector2 OriginCoordinate;
        public int Rotation;
    }

    /// <summary>The contents of item slots as text: one "id,quantity" per slot ("" for an empty slot), joined by ';'.</summary>
    public partial class ItemSet : SaveData
    {
        private readonly System.Collections.Generic.List<string> _entries = new System.Collections.Generic.List<string>();

        public ItemSet(System.Collections.Generic.List<Il2CppScheduleOne.ItemFramework.ItemSlot> slots)
        {
            foreach (var slot in slots)
                _entries.Add(slot.ItemInstance == null ? "" : slot.ItemInstance.ID + "," + slot.ItemInstance.Quantity.ToString(System.Globalization.CultureInfo.InvariantCulture));
        }

        public string GetJSON() => string.Join(";", _entries);

        public static bool TryDeserialize(string json, out DeserializedItemSet itemSet)
        {
            itemSet = null;
            if (json == null) return false;
            var items = new System.Collections.Generic.List<Il2CppScheduleOne.ItemFramework.ItemInstance>();
            foreach (string entry in json.Split(';'))
            {
                if (entry.Length == 0) { items.Add(null); continue; }
                string[] parts = entry.Split(',');
                if (parts.Length != 2 || !int.TryParse(parts[1], System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out int quantity)) return false;
                var def = Il2CppScheduleOne.Registry.GetItem(parts[0]);
                items.Add(def != null ? def.GetDefaultInstance(quantity) : new Il2CppScheduleOne.ItemFramework.ItemInstance { ID = parts[0], Quantity = quantity });
            }
            itemSet = new DeserializedItemSet(items);
            return true;
        }
    }

    /// <summary>Item instances read back from an item set, to load into slots in order.</summary>
    public partial class DeserializedItemSet : Il2CppSystem.Object
    {
        private readonly System.Collections.Generic.List<Il2CppScheduleOne.ItemFramework.ItemInstance> _items;
        public DeserializedItemSet(System.Collections.Generic.List<Il2CppScheduleOne.ItemFramework.ItemInstance> items) { _items = items; }

        public void LoadTo(System.Collections.Generic.List<Il2CppScheduleOne.ItemFramework.ItemSlot> slots)
        {
            for (int i = 0; i < slots.Count; i++)
            {
                var item = i < _items.Count ? _items[i] : null;
                if (item == null) slots[i].ClearStoredInstance(); else slots[i].SetStoredItem(item);
            }
        }
    }

    public partial class RouteListData : SaveData
    {
        public Il2CppSystem.Collections.Generic.List<Il2CppScheduleOne.Management.AdvancedTransitRouteData> Routes;
        public RouteListData(Il2CppSystem.Collections.Generic.List<Il2CppScheduleOne.Management.AdvancedTransitRouteData> routes) { Routes = routes; }
    }
}
