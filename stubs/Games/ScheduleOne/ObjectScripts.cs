// Stand-in for Il2CppScheduleOne.ObjectScripts, .Storage and .StationFramework: the placeable furniture and
// stations, storage entities.
using Il2CppFishNet.Object;
using Il2CppScheduleOne.EntityFramework;

namespace Il2CppScheduleOne.ObjectScripts
{
    public partial class Pot : GridItem { }
    public partial class Sprinkler : GridItem { }
    public partial class SoilPourer : GridItem { }
}

namespace Il2CppScheduleOne.Storage
{
    public partial class StorageEntity : NetworkBehaviour { }
}
