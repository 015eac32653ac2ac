// Stand-in for Il2CppScheduleOne.UI: the storage menu, the phone's map app, and quest entries' UI.
using Il2CppScheduleOne.DevUtilities;
using UnityEngine;

namespace Il2CppScheduleOne.UI
{
    public partial class StorageMenu : Singleton<StorageMenu> { }
}

namespace Il2CppScheduleOne.UI.Phone.Map
{
    public partial class MapApp : MonoBehaviour { }
}
