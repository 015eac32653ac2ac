// Stand-in for the game's building system: Il2CppScheduleOne.Building (build manager, grid and surface build
// ghosts, surfaces), .EntityFramework (buildable, grid and surface items), .Tiles (grids and tiles).
using Il2CppFishNet.Object;
using Il2CppScheduleOne.DevUtilities;
using UnityEngine;

namespace Il2CppScheduleOne.Building
{
    public partial class BuildManager : Singleton<BuildManager> { }
    public partial class BuildUpdate_Base : MonoBehaviour { }
    public partial class BuildUpdate_Grid : BuildUpdate_Base { }
    public partial class BuildUpdate_Surface : BuildUpdate_Base { }
    public partial class Surface : MonoBehaviour { }
}

namespace Il2CppScheduleOne.EntityFramework
{
    public partial class BuildableItem : NetworkBehaviour { }
    public partial class GridItem : BuildableItem { }
    public partial class SurfaceItem : BuildableItem { }
}

namespace Il2CppScheduleOne.Tiles
{
    public partial class Grid : MonoBehaviour { }
    public partial class Tile : MonoBehaviour { }
}
