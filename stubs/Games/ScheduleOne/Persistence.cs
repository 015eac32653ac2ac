// Stand-in for Il2CppScheduleOne.Persistence: the save and load managers and the save data classes.
using Il2CppScheduleOne.DevUtilities;

namespace Il2CppScheduleOne.Persistence
{
    public partial class SaveManager : PersistentSingleton<SaveManager> { }
    public partial class LoadManager : PersistentSingleton<LoadManager> { }
}

namespace Il2CppScheduleOne.Persistence.Datas
{
    public partial class SaveData : Il2CppSystem.Object { }
    public partial class BuildableItemData : SaveData { }
    public partial class GridItemData : BuildableItemData { }
    public partial class RouteListData : SaveData { }
}
