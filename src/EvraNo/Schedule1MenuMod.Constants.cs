using System.IO;
using MelonLoader;
using MelonLoader.Utils;

namespace EvraNo
{
    public sealed partial class Schedule1MenuMod : MelonMod
    {
        // Furniture placement test flags. Bits 1, 2, 4, 8 and 64 are tested as raw numbers;
        // test 1 (Direct Place) is 14679815 and test 2 adds FT_ORIGIN_CENTER (31457031).
        private const int FT_ORIGIN_APPROX = 32;
        private const int FT_FREE_PREVIEW = 128;
        private const int FT_TILE_VALID = 1 << 8;
        private const int FT_SHARE_TILE = 1 << 9;
        private const int FT_PREVIEW_RAYCAST = 1 << 10;
        private const int FT_FORCE_WHITE = 1 << 11;
        private const int FT_DIRECT_CREATE = 1 << 12;
        // Moves the created piece to the ghost's pose; kept in grid snap mode too.
        private const int FT_REPOSITION = 1 << 13;
        private const int FT_DESTROY = 1 << 14;
        private const int FT_PICKUP = 1 << 15;
        private const int FT_CAN_DESTROY = 1 << 16;
        private const int FT_STORAGE_OPEN = 1 << 17;
        private const int FT_ANGLE = 1 << 18;
        private const int FT_GRID_SNAP_GROUND = 1 << 19;
        private const int FT_NO_CULL = 1 << 20;
        private const int FT_FORCE_PARENT = 1 << 22;
        // Cleared in grid snap mode (8388608): there the placed pose is kept by the motel-grid records.
        private const int FT_FREEZE_TRANSFORM = 1 << 23;
        private const int FT_ORIGIN_CENTER = 1 << 24;

        // Menu and player.
        private const float ThirdPersonHeight = 0.3f;
        private const float MinMenuScale = 0.6f;

        // Properties and employees.
        private const int InfiniteEmployeeCapacity = 999;
        private const float PropertyGroupIdleCenterSpacing = 0.8f;

        // Files. Per-save files start with "UglyMenu_" so the save identity hash skips them.
        private const string PropertyEmployeePositionSaveFile = "UglyMenu_EmployeePositions.txt";
        private const string GridSnapAnchorSaveFile = "UglyMenu_GridSnapAnchor.txt";
        private const string OutsideFurnitureSaveFile = "UglyMenu_OutsideFurniture.txt";
        private const string NativeWorldPlacementSaveFile = "UglyMenu_WorldEditPlacedModels.txt";
        private const string NativeRvRepairPersistentFolder = "UglyMenu_RvRepair";
        private string WorldEditFavouritesFilePath => Path.Combine(MelonEnvironment.UserDataDirectory, "UglyMenu_WorldEditFavourites.txt");

        // Phone map: visible = utility * scale + offset until a calibration is saved.
        private const float StandaloneMapBakedScaleX = 1f;
        private const float StandaloneMapBakedScaleY = 1f;
        private const float StandaloneMapBakedOffsetX = 0f;
        private const float StandaloneMapBakedOffsetY = 0f;

        // Online shared world (lobby data keys) and the host-command wire.
        private const string SharedWorldBuildKey = "UGLYMENU_SW_BUILD";
        private const string SharedWorldBuild = "1";
        private const string SharedWorldFurniturePrefix = "UGLYMENU_SW_FURN";
        private const string SharedWorldRvKey = "UGLYMENU_SW_RV";
        // Readers accept at most 64 chunks and 192000 chars.
        private const int SharedWorldChunkSize = 3000;
        private const string HostCommandWirePrefix = "UGLYMENU_HC";

        // Outside furniture is saved at this fake grid offset (decoded in 49000..51000).
        private const float OutsideFurnitureFakeGridOffset = 50000f;
    }
}
