// Stand-in for Il2CppScheduleOne.UI: the storage menu (open a storage entity, close it), the HUD (crosshair), the
// quest HUD entries, and the phone's map app (Il2CppScheduleOne.UI.Phone.Map).
using Il2CppScheduleOne.DevUtilities;
using Il2CppScheduleOne.Storage;
using UnityEngine;

namespace Il2CppScheduleOne.UI
{
    public partial class StorageMenu : Singleton<StorageMenu>
    {
        public StorageEntity OpenedStorageEntity { get; private set; }
        public bool IsOpen => OpenedStorageEntity != null;
        private Il2CppSystem.Action _onClosed;

        public void Open(StorageEntity entity, Il2CppSystem.Action onClosed)
        {
            if (entity == null) return;
            if (IsOpen) Close();
            entity.Open();
            OpenedStorageEntity = entity;
            _onClosed = onClosed;
        }

        public void Close()
        {
            if (OpenedStorageEntity == null) return;
            OpenedStorageEntity.Close();
            OpenedStorageEntity = null;
            Il2CppSystem.Action done = _onClosed;
            _onClosed = null;
            done?.Invoke();
        }
    }

    public partial class HUD : Singleton<HUD>
    {
        public bool CrosshairVisible = true;
        public void SetCrosshairVisible(bool visible) => CrosshairVisible = visible;
    }

    /// <summary>A quest entry shown on the HUD.</summary>
    public partial class QuestEntryHUDUI : MonoBehaviour
    {
        public Il2CppScheduleOne.Quests.QuestEntry QuestEntry;
    }
}

namespace Il2CppScheduleOne.UI.Phone.Map
{
    /// <summary>The phone's map app: the map image.</summary>
    public partial class MapApp : MonoBehaviour
    {
        public Sprite MainMapSprite;
    }
}
