// Stand-in for Il2CppScheduleOne.Persistence: the load manager (a loaded game and its folder), the save manager
// (saving writes the save folder; IsSaving is true while it writes, until the next frame) and the save datas.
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
            UnityEngine.SceneManagement.SceneManager.LoadScene("Menu");
        }
    }

    /// <summary>Writes the world's state into the loaded game's folder.</summary>
    public partial class SaveManager : PersistentSingleton<SaveManager>
    {
        public bool IsSaving { get; private set; }
        public int SaveCount { get; private set; }
        private int _savedFrame;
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
            if (IsSaving && Time.frameCount > _savedFrame) IsSaving = false;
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

    public partial class RouteListData : SaveData
    {
        public Il2CppSystem.Collections.Generic.List<Il2CppScheduleOne.Management.AdvancedTransitRouteData> Routes;
        public RouteListData(Il2CppSystem.Collections.Generic.List<Il2CppScheduleOne.Management.AdvancedTransitRouteData> routes) { Routes = routes; }
    }
}
