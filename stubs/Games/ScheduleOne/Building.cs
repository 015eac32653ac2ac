// Stand-in for the game's building system: Il2CppScheduleOne.Building (the build manager that creates grid and
// surface items from item instances, the grid/surface build ghosts, surfaces), .EntityFramework (buildable, grid
// and surface items) and .Tiles (grids of tiles on a property).
using System;
using System.Collections.Generic;
using Il2CppFishNet.Object;
using Il2CppScheduleOne.DevUtilities;
using Il2CppScheduleOne.EntityFramework;
using Il2CppScheduleOne.ItemFramework;
using Il2CppScheduleOne.Persistence.Datas;
using Il2CppScheduleOne.PlayerScripts;
using Il2CppScheduleOne.Tiles;
using UnityEngine;

namespace Il2CppScheduleOne.Building
{
    public enum EBuildSoundType { Wood, Metal, Plastic, Cardboard }

    /// <summary>Starts and stops building with a held item, and creates the placed items.</summary>
    public partial class BuildManager : Singleton<BuildManager>
    {
        public GameObject currentBuildHandler;
        public Material ghostMaterial_White;
        public Material ghostMaterial_Red;
        public bool isBuilding => currentBuildHandler != null;
        public readonly List<(EBuildSoundType sound, Vector3 point)> PlayedSounds = new List<(EBuildSoundType, Vector3)>();

        protected override void Awake()
        {
            base.Awake();
            ghostMaterial_White = new Material { name = "Ghost_White", color = Color.white };
            ghostMaterial_Red = new Material { name = "Ghost_Red", color = Color.red };
        }

        /// <summary>Shows the ghost of the item's buildable: a grid ghost for grid items, a surface ghost for surface items.</summary>
        public void StartBuilding(ItemInstance item)
        {
            StopBuilding();
            if (item?.Definition is not BuildableItemDefinition def || def.BuiltItem == null) return;
            currentBuildHandler = new GameObject("BuildHandler");
            GameObject ghost = Instantiate(def.BuiltItem.gameObject);
            ghost.name = def.BuiltItem.name + "_Ghost";
            ghost.SetActive(true);
            ghost.transform.SetParent(currentBuildHandler.transform, true);
            if (def.BuiltItem is GridItem gridPrefab)
            {
                var update = currentBuildHandler.AddComponent<BuildUpdate_Grid>();
                update.ItemInstance = item;
                update.GhostModel = ghost;
                update.BuildableItemClass = ghost.GetComponent<GridItem>();
            }
            else
            {
                var update = currentBuildHandler.AddComponent<BuildUpdate_Surface>();
                update.ItemInstance = item;
                update.GhostModel = ghost;
            }
            ApplyMaterial(ghost, ghostMaterial_White, true);
        }

        public void StopBuilding()
        {
            if (currentBuildHandler != null) Destroy(currentBuildHandler);
            currentBuildHandler = null;
        }

        public void ApplyMaterial(GameObject obj, Material mat, bool allMaterials = true)
        {
            if (obj == null) return;
            foreach (Renderer r in obj.GetComponentsInChildren<Renderer>(true))
            {
                if (!allMaterials) { r.sharedMaterial = mat; continue; }
                Material[] mats = r.sharedMaterials;
                if (mats.Length == 0) mats = new Material[1];
                for (int i = 0; i < mats.Length; i++) mats[i] = mat;
                r.sharedMaterials = mats;
            }
        }

        public void PlayBuildSound(EBuildSoundType type, Vector3 point) => PlayedSounds.Add((type, point));

        /// <summary>Instantiates the item's buildable on the grid at the origin tile, owned by the grid's property.</summary>
        public GridItem CreateGridItem(ItemInstance item, Grid grid, Vector2 originCoordinate, int rotation, string guid, Il2CppScheduleOne.Property.Property parentOverride)
        {
            if (item?.Definition is not BuildableItemDefinition def || def.BuiltItem is not GridItem prefab || grid == null) return null;
            GridItem created = Instantiate(prefab);
            created.name = prefab.name;
            created.gameObject.SetActive(true);
            created.ItemInstance = item.GetCopy(1);
            created.InitializeGridItem(grid, originCoordinate, rotation, string.IsNullOrEmpty(guid) ? Guid.NewGuid() : Guid.Parse(guid));
            Il2CppScheduleOne.Property.Property property = parentOverride != null ? parentOverride : grid.ParentProperty;
            if (property != null) property.AddBuildableItem(created);
            created.SetLocallyBuilt();
            return created;
        }

        /// <summary>Instantiates the item's buildable on the surface at the position and rotation relative to it.</summary>
        public SurfaceItem CreateSurfaceItem(ItemInstance item, Surface parentSurface, Vector3 relativePosition, Quaternion relativeRotation, string guid)
        {
            if (item?.Definition is not BuildableItemDefinition def || def.BuiltItem is not SurfaceItem prefab || parentSurface == null) return null;
            SurfaceItem created = Instantiate(prefab);
            created.name = prefab.name;
            created.gameObject.SetActive(true);
            created.ItemInstance = item.GetCopy(1);
            created.GUID = string.IsNullOrEmpty(guid) ? Guid.NewGuid() : Guid.Parse(guid);
            created.ParentSurface = parentSurface;
            created.RelativePosition = relativePosition;
            created.RelativeRotation = relativeRotation;
            created.RefreshTransform();
            if (parentSurface.ParentProperty != null) parentSurface.ParentProperty.AddBuildableItem(created);
            created.SetLocallyBuilt();
            return created;
        }
    }

    /// <summary>A build ghost: follows the player's view each frame (LateUpdate) and places the item on click (Update).</summary>
    public partial class BuildUpdate_Base : MonoBehaviour
    {
        public ItemInstance ItemInstance;
        public GameObject GhostModel;
        public Material _currentGhostMaterial;
    }

    public partial class BuildUpdate_Grid : BuildUpdate_Base
    {
        public GridItem BuildableItemClass;
        public bool _validPosition;
        public Grid HoveredGrid { get; private set; }
        public Vector2 OriginCoordinate { get; private set; }
        /// <summary>The ghost's quarter-turn rotation in degrees (0, 90, 180, 270).</summary>
        public int _rotation;

        /// <summary>Holds the ghost in front of the player, on the floor the player stands on.</summary>
        public void PositionObjectInFrontOfPlayer(float distance, bool sanitizeForward, bool useInitialRotation)
        {
            Player player = Player.Local;
            if (GhostModel == null || player == null) return;
            Camera cam = Camera.main;
            Vector3 forward = cam != null ? cam.transform.forward : player.transform.forward;
            if (sanitizeForward) { forward.y = 0f; forward = forward.normalized; }
            Vector3 point = player.EyePosition + forward * distance;
            GhostModel.transform.position = new Vector3(point.x, player.transform.position.y, point.z);
        }

        /// <summary>The owned grid under the ghost (nearest within two metres), if any.</summary>
        public Grid GetHoveredGrid()
        {
            Grid best = null;
            float bestDistance = 2f;
            foreach (Grid grid in FindObjectsOfType<Grid>())
            {
                if (grid.ParentProperty == null || !grid.ParentProperty.IsOwned) continue;
                Vector3 local = grid.Container.InverseTransformPoint(GhostModel.transform.position);
                float dx = Mathf.Max(0f, Mathf.Max(-local.x, local.x - grid.Width * Grid.TileSize));
                float dz = Mathf.Max(0f, Mathf.Max(-local.z, local.z - grid.Height * Grid.TileSize));
                float d = Mathf.Sqrt(dx * dx + dz * dz + local.y * local.y);
                if (d < bestDistance) { bestDistance = d; best = grid; }
            }
            return best;
        }

        /// <summary>The tile of the hovered grid under the ghost.</summary>
        public Vector2 GetOriginCoordinate()
        {
            if (HoveredGrid == null) return Vector2.zero;
            Vector3 local = HoveredGrid.Container.InverseTransformPoint(GhostModel.transform.position);
            return new Vector2(Mathf.Round(local.x / Grid.TileSize), Mathf.Round(local.z / Grid.TileSize));
        }

        /// <summary>True when a placed item already stands on the origin tile and cannot share it.</summary>
        public bool CheckIntersections()
        {
            if (HoveredGrid == null) return true;
            Tile tile = HoveredGrid.GetTile(OriginCoordinate);
            if (tile == null) return true;
            foreach (GridItem other in tile.Occupants)
                if (other != null && !BuildableItemClass.CanShareTileWith(other)) return true;
            return false;
        }

        public void UpdateMaterials()
        {
            Material mat = _validPosition ? BuildManager.Instance.ghostMaterial_White : BuildManager.Instance.ghostMaterial_Red;
            if (mat == _currentGhostMaterial) return;
            _currentGhostMaterial = mat;
            BuildManager.Instance.ApplyMaterial(GhostModel, mat, true);
        }

        protected void LateUpdate()
        {
            if (GhostModel == null) return;
            PositionObjectInFrontOfPlayer(BuildableItemClass != null ? BuildableItemClass.HoldDistance : 2f, true, true);
            if (Input.GetKeyDown(KeyCode.R)) _rotation = (_rotation + 90) % 360;
            HoveredGrid = GetHoveredGrid();
            OriginCoordinate = GetOriginCoordinate();
            // Turned by its rotation (R) whether or not it is over a grid, and aligned with the grid when it is.
            if (HoveredGrid != null) GhostModel.transform.position = HoveredGrid.GetTileWorldPosition(OriginCoordinate);
            GhostModel.transform.rotation = (HoveredGrid != null ? HoveredGrid.Container.rotation : Quaternion.identity) * Quaternion.Euler(0f, _rotation, 0f);
            _validPosition = HoveredGrid != null && HoveredGrid.IsTileValidAtCoordinate(OriginCoordinate, BuildableItemClass) && !CheckIntersections();
            UpdateMaterials();
        }

        /// <summary>A click places the ghost where it was last shown.</summary>
        protected void Update()
        {
            if (GhostModel != null && _validPosition && Input.GetMouseButtonDown(0)) Place();
        }

        /// <summary>Creates the item on the hovered grid and takes one from the player's equipped stack.</summary>
        public GridItem Place()
        {
            if (HoveredGrid == null) return null;
            GridItem created = BuildManager.Instance.CreateGridItem(ItemInstance, HoveredGrid, OriginCoordinate, _rotation, Guid.NewGuid().ToString(), null);
            if (created == null) return null;
            PlayerInventory inventory = PlayerInventory.Instance;
            inventory?.equippedSlot?.ChangeQuantity(-1, false);
            if (inventory?.equippedSlot == null || inventory.equippedSlot.ItemInstance == null) BuildManager.Instance.StopBuilding();
            return created;
        }
    }

    public partial class BuildUpdate_Surface : BuildUpdate_Base
    {
        public Surface HoveredSurface { get; private set; }
        public bool ValidPosition { get; private set; }

        /// <summary>A surface accepts items of its property when that property is owned.</summary>
        public bool IsSurfaceValidForItem(Surface surface, Collider hitCollider, Vector3 hitPoint) =>
            surface != null && surface.ParentProperty != null && surface.ParentProperty.IsOwned;

        public void UpdateMaterials() =>
            BuildManager.Instance.ApplyMaterial(GhostModel, ValidPosition ? BuildManager.Instance.ghostMaterial_White : BuildManager.Instance.ghostMaterial_Red, true);

        protected void LateUpdate()
        {
            Camera cam = Camera.main;
            if (GhostModel == null || cam == null) return;
            HoveredSurface = null;
            if (Physics.Raycast(new Ray(cam.transform.position, cam.transform.forward), out RaycastHit hit, 5f))
            {
                HoveredSurface = hit.collider.GetComponentInParent<Surface>();
                GhostModel.transform.position = hit.point;
                ValidPosition = IsSurfaceValidForItem(HoveredSurface, hit.collider, hit.point);
            }
            else
            {
                GhostModel.transform.position = cam.transform.position + cam.transform.forward * 2f;
                ValidPosition = false;
            }
            UpdateMaterials();
        }

        /// <summary>A click places the ghost where it was last shown.</summary>
        protected void Update()
        {
            if (GhostModel != null && ValidPosition && Input.GetMouseButtonDown(0)) Place();
        }

        public void Place()
        {
            if (HoveredSurface == null) return;
            Transform parent = HoveredSurface.Container != null ? HoveredSurface.Container : HoveredSurface.transform;
            BuildManager.Instance.CreateSurfaceItem(ItemInstance, HoveredSurface, parent.InverseTransformPoint(GhostModel.transform.position),
                Quaternion.Inverse(parent.rotation) * GhostModel.transform.rotation, Guid.NewGuid().ToString());
            PlayerInventory.Instance?.equippedSlot?.ChangeQuantity(-1, false);
        }
    }

    public enum ESurfaceType { Wall, Roof }

    /// <summary>A wall or roof of a property that surface items attach to.</summary>
    public partial class Surface : MonoBehaviour
    {
        public Guid GUID = Guid.NewGuid();
        public Transform Container;
        public ESurfaceType SurfaceType;
        public Il2CppScheduleOne.Property.Property ParentProperty;
    }
}

namespace Il2CppScheduleOne.EntityFramework
{
    /// <summary>A placed piece of furniture or equipment, owned by a property.</summary>
    public partial class BuildableItem : NetworkBehaviour
    {
        public Guid GUID = Guid.NewGuid();
        public ItemInstance ItemInstance;
        public Transform BuildPoint;
        public Il2CppScheduleOne.Property.Property ParentProperty;
        public bool HasChanged;
        public bool IsCulled { get; private set; }
        public bool LocallyBuilt { get; private set; }

        public void SetCulled(bool culled) => IsCulled = culled;
        public void SetLocallyBuilt() => LocallyBuilt = true;

        public virtual bool CanBePickedUp(out string reason)
        {
            reason = string.Empty;
            return true;
        }

        public virtual bool CanBeDestroyed(out string reason)
        {
            reason = string.Empty;
            return true;
        }

        /// <summary>The data a save writes for this item.</summary>
        public virtual BuildableItemData GetBaseData() =>
            new BuildableItemData { GUID = GUID.ToString(), ItemString = ItemInstance?.ID ?? string.Empty };
    }

    /// <summary>An item standing on a grid at an origin tile with a quarter-turn rotation.</summary>
    public partial class GridItem : BuildableItem
    {
        public float HoldDistance = 2.5f;
        public Grid OwnerGrid;
        public Vector2 OriginCoordinate;
        public int _rotation;

        public void InitializeGridItem(Grid grid, Vector2 originCoordinate, int rotation, Guid guid)
        {
            GUID = guid;
            OwnerGrid = grid;
            OriginCoordinate = originCoordinate;
            _rotation = rotation;
            grid.GetTile(originCoordinate)?.Occupants.Add(this);
            RefreshTransform();
        }

        /// <summary>Places the item on its grid tile, turned by its rotation.</summary>
        public void RefreshTransform()
        {
            if (OwnerGrid == null) return;
            transform.position = OwnerGrid.GetTileWorldPosition(OriginCoordinate);
            transform.rotation = OwnerGrid.Container.rotation * Quaternion.Euler(0f, _rotation, 0f);
        }

        /// <summary>Only items of the same kind stack on one tile.</summary>
        public bool CanShareTileWith(GridItem other) => other != null && other.GetType() == GetType() && other.ItemInstance?.ID == ItemInstance?.ID;

        public override BuildableItemData GetBaseData() =>
            new GridItemData
            {
                GUID = GUID.ToString(), ItemString = ItemInstance?.ID ?? string.Empty, Rotation = _rotation,
                GridGUID = OwnerGrid != null ? OwnerGrid.GUID.ToString() : string.Empty, OriginCoordinate = OriginCoordinate,
            };
    }

    /// <summary>An item hung on a surface at a position and rotation relative to it.</summary>
    public partial class SurfaceItem : BuildableItem
    {
        public Il2CppScheduleOne.Building.Surface ParentSurface;
        public Vector3 RelativePosition;
        public Quaternion RelativeRotation = Quaternion.identity;

        public void RefreshTransform()
        {
            if (ParentSurface == null) return;
            Transform parent = ParentSurface.Container != null ? ParentSurface.Container : ParentSurface.transform;
            transform.position = parent.TransformPoint(RelativePosition);
            transform.rotation = parent.rotation * RelativeRotation;
        }
    }
}

namespace Il2CppScheduleOne.Tiles
{
    /// <summary>A property's building grid: Width × Height tiles of TileSize metres from the container's origin.</summary>
    public partial class Grid : MonoBehaviour
    {
        public const float TileSize = 0.5f;
        public Guid GUID = Guid.NewGuid();
        public Transform Container;
        public int Width;
        public int Height;
        public Il2CppScheduleOne.Property.Property ParentProperty;
        public Il2CppSystem.Collections.Generic.List<Tile> Tiles = new Il2CppSystem.Collections.Generic.List<Tile>();

        /// <summary>Creates the tiles under the container.</summary>
        public void BuildTiles(int width, int height)
        {
            Width = width; Height = height;
            if (Container == null) Container = transform;
            for (int x = 0; x < width; x++)
                for (int y = 0; y < height; y++)
                {
                    var go = new GameObject("Tile_" + x + "_" + y);
                    go.transform.SetParent(Container, false);
                    go.transform.localPosition = new Vector3(x * TileSize, 0f, y * TileSize);
                    Tile tile = go.AddComponent<Tile>();
                    tile.x = x; tile.y = y; tile.OwnerGrid = this;
                    Tiles.Add(tile);
                }
        }

        public Tile GetTile(Vector2 coordinate)
        {
            foreach (Tile t in Tiles)
                if (t.x == (int)coordinate.x && t.y == (int)coordinate.y) return t;
            return null;
        }

        public Vector3 GetTileWorldPosition(Vector2 coordinate) => Container.TransformPoint(new Vector3(coordinate.x * TileSize, 0f, coordinate.y * TileSize));

        /// <summary>The coordinate is on the grid and its tile can be built on.</summary>
        public bool IsTileValidAtCoordinate(Vector2 gridCoord, GridItem item)
        {
            Tile tile = GetTile(gridCoord);
            return tile != null && tile.CanBeBuiltOn();
        }
    }

    public partial class Tile : MonoBehaviour
    {
        public int x, y;
        public Grid OwnerGrid;
        public bool Blocked;
        public readonly List<GridItem> Occupants = new List<GridItem>();
        public bool CanBeBuiltOn() => !Blocked;
    }
}
