// Stand-in for the game's Taco Ticklers restaurant (a property the player does not own, with a floor grid and a wall
// surface; the World tab's Direct Place builds on its grid and wall) and for the buildable equippable: holding a
// furniture item in the hotbar shows its build ghost, as the game's BuildManager does while one is equipped.
// The game saves the grid and surface items of the properties (Buildables.txt) and loads them back through
// GridItemLoader and SurfaceItemLoader.
// Game commands: `furniture` lists the placed items, `pickups` the cash lying in the world, `deposit N` pays N
// cash into the ATM, `lobby ...` plays the online session (roles, other players, lobby data), `give ID N` puts items
// into the inventory (the game's console) and `sprinklers` turns on every placed sprinkler (a sprinkler item is added
// to the registry).
using System;
using System.Globalization;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using Il2CppScheduleOne.Building;
using Il2CppScheduleOne.EntityFramework;
using Il2CppScheduleOne.ItemFramework;
using Il2CppScheduleOne.Money;
using Il2CppScheduleOne.ObjectScripts;
using Il2CppScheduleOne.Persistence;
using Il2CppScheduleOne.Persistence.Datas;
using Il2CppScheduleOne.Persistence.Loaders;
using Il2CppScheduleOne.PlayerScripts;
using Il2CppScheduleOne.Tiles;
using StandIn;
using UnityEngine;
using PropertyT = Il2CppScheduleOne.Property.Property;

namespace Il2CppScheduleOne.StandIn
{
    public static partial class World
    {
        /// <summary>The restaurant at the edge of town: not owned, a 12 × 12 tile floor grid and a wall.</summary>
        private static void BuildTacoTicklers()
        {
            PropertyT taco = MakeProperty<PropertyT>("Taco Ticklers", "tacoticklers", new Vector3(-70.2f, 0f, 70.1f), new Vector3(10f, 4f, 8f), false, 0f);
            AddGrid(taco, new Vector3(-3f, 0f, -3f), 12, 12);
            var wall = new GameObject("Wall");
            wall.transform.SetParent(taco.transform, false);
            wall.transform.localPosition = new Vector3(0f, 1.5f, 4f);
            wall.AddComponent<BoxCollider>().size = new Vector3(10f, 3f, 0.2f);
            Surface surface = wall.AddComponent<Surface>();
            surface.ParentProperty = taco; surface.Container = wall.transform; surface.SurfaceType = ESurfaceType.Wall;
            HostRunner.Commands["furniture"] = _ => Console.WriteLine(FurnitureText());
            HostRunner.Commands["pickups"] = _ => Console.WriteLine(PickupsText());
            HostRunner.Commands["lobby"] = LobbyCommand;
            HostRunner.Commands["give"] = GiveCommand;
            HostRunner.Commands["sprinklers"] = _ =>
            {
                foreach (Sprinkler sprinkler in UnityEngine.Object.FindObjectsOfType<Sprinkler>())
                    if (sprinkler.gameObject.scene.IsValid() && sprinkler.GetComponentInParent<BuildUpdate_Base>() == null) sprinkler.Water();
            };
            if (Registry.GetItem("sprinkler") == null) Furniture<Sprinkler>(Registry.Instance, Registry.Instance.transform, "sprinkler", "Sprinkler", 1f, 1f);
            HostRunner.Commands["deposit"] = amount => Console.WriteLine(DepositText(float.Parse(amount, CultureInfo.InvariantCulture)));
            LoadBuildables();
            if (!buildablesSaverRegistered) SaveManager.Saving += WriteBuildables;
            buildablesSaverRegistered = true;
        }

        private static bool buildablesSaverRegistered;

        /// <summary>
        /// The `lobby` command, the online session as seen from this game: `lobby host` / `lobby client` joins a
        /// lobby in that role; `lobby player NAME X Z` brings another player into the world; `lobby set KEY VALUE`
        /// writes lobby data as another player's game would; `lobby get KEY` prints a lobby data value.
        /// </summary>
        private static void LobbyCommand(string args)
        {
            Il2CppScheduleOne.Networking.Lobby lobby = Il2CppScheduleOne.Networking.Lobby.Instance;
            string[] a = args.Split(' ', 3, StringSplitOptions.RemoveEmptyEntries);
            if (lobby == null || a.Length == 0) return;
            switch (a[0])
            {
                case "host": lobby.IsInLobby = true; lobby.IsHost = true; break;
                case "client": lobby.IsInLobby = true; lobby.IsHost = false; break;
                case "player":
                    var go = new GameObject(a[1]);
                    string[] xz = a[2].Split(' ');
                    go.transform.position = new Vector3(float.Parse(xz[0], CultureInfo.InvariantCulture), 0f, float.Parse(xz[1], CultureInfo.InvariantCulture));
                    go.AddComponent<Il2CppScheduleOne.PlayerScripts.Player>().PlayerName = a[1];
                    break;
                case "set": lobby.SetLobbyData(a[1], a.Length > 2 ? a[2] : string.Empty); break;
                case "get": Console.WriteLine("[lobby] " + a[1] + "=" + lobby.GetLobbyData(a[1])); break;
            }
        }

        /// <summary>The `give ID N` command (the game's console): puts N of the item into the inventory.</summary>
        private static void GiveCommand(string args)
        {
            string[] a = args.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            ItemDefinition def = a.Length > 0 ? Registry.GetItem(a[0]) : null;
            if (def != null) PlayerInventory.Instance?.AddItemToInventory(def.GetDefaultInstance(a.Length > 1 ? int.Parse(a[1], CultureInfo.InvariantCulture) : 1));
        }

        /// <summary>The `pickups` command: how many cash pickups lie in the world and what they are worth.</summary>
        public static string PickupsText()
        {
            float total = 0f;
            int count = 0;
            foreach (CashPickup cash in UnityEngine.Object.FindObjectsOfType<CashPickup>())
            {
                if (!cash.gameObject.activeInHierarchy) continue;
                count++;
                total += cash.Value;
            }
            return FormattableString.Invariant($"[pickups] cash={count} value={total:F0}");
        }

        /// <summary>The `deposit N` command: the player puts N cash into the first ATM.</summary>
        public static string DepositText(float amount)
        {
            ATM atm = UnityEngine.Object.FindObjectOfType<ATM>();
            bool done = atm != null && atm.Deposit(amount);
            return FormattableString.Invariant($"[atm] deposit {amount:F0} {(done ? "accepted" : "refused")} weekly={ATM.WeeklyDepositSum:F0}");
        }

        /// <summary>
        /// The grid and surface items of every property but the sweatshop (whose furniture Game.txt keeps), from the
        /// properties' save datas, one per line in Buildables.txt: "GUID|item|grid GUID|x|y|rotation" for a grid item,
        /// "S|GUID|item|surface GUID|x|y|z|qx|qy|qz|qw" (position and rotation relative to the surface) for a surface item.
        /// </summary>
        private static void WriteBuildables(string folder)
        {
            var sb = new StringBuilder();
            foreach (PropertyT property in PropertyT.Properties)
            {
                if (property == null || property.PropertyCode == "sweatshop") continue;
                foreach (BuildableItemData data in property.GetObjectSaveDatas())
                {
                    if (data is GridItemData g)
                        sb.AppendLine(FormattableString.Invariant($"{g.GUID}|{g.ItemString}|{g.GridGUID}|{g.OriginCoordinate.x}|{g.OriginCoordinate.y}|{g.Rotation}"));
                    else if (data is SurfaceItemData s)
                        sb.AppendLine(FormattableString.Invariant($"S|{s.GUID}|{s.ItemString}|{s.ParentSurfaceGUID}|{s.RelativePosition.x}|{s.RelativePosition.y}|{s.RelativePosition.z}|{s.RelativeRotation.x}|{s.RelativeRotation.y}|{s.RelativeRotation.z}|{s.RelativeRotation.w}"));
                }
            }
            File.WriteAllText(Path.Combine(folder, "Buildables.txt"), sb.ToString());
        }

        private static float F(string text) => float.Parse(text, CultureInfo.InvariantCulture);

        /// <summary>Gives each grid and surface a GUID that stays the same from load to load, then loads the saved items.</summary>
        private static void LoadBuildables()
        {
            foreach (PropertyT property in PropertyT.Properties)
            {
                if (property == null) continue;
                for (int i = 0; i < property.Grids.Count; i++)
                    property.Grids[i].GUID = new Guid(MD5.HashData(Encoding.UTF8.GetBytes(property.PropertyCode + "/grid" + i)));
                Surface[] surfaces = property.GetComponentsInChildren<Surface>(true);
                for (int i = 0; i < surfaces.Length; i++)
                    surfaces[i].GUID = new Guid(MD5.HashData(Encoding.UTF8.GetBytes(property.PropertyCode + "/surface" + i)));
            }
            string file = Path.Combine(SaveFolder, "Buildables.txt");
            if (!File.Exists(file)) return;
            var gridLoader = new GridItemLoader();
            var surfaceLoader = new SurfaceItemLoader();
            foreach (string line in File.ReadAllLines(file))
            {
                string[] f = line.Split('|');
                if (f.Length == 6)
                    gridLoader.Load(new GridItemData
                    {
                        GUID = f[0], ItemString = f[1], GridGUID = f[2], Rotation = int.Parse(f[5], CultureInfo.InvariantCulture),
                        OriginCoordinate = new Vector2(F(f[3]), F(f[4])),
                    });
                else if (f.Length == 11 && f[0] == "S")
                    surfaceLoader.Load(new SurfaceItemData
                    {
                        GUID = f[1], ItemString = f[2], ParentSurfaceGUID = f[3],
                        RelativePosition = new Vector3(F(f[4]), F(f[5]), F(f[6])), RelativeRotation = new Quaternion(F(f[7]), F(f[8]), F(f[9]), F(f[10])),
                    });
            }
        }

        /// <summary>The `furniture` command: each placed item with its position, grid tile or surface, and property.</summary>
        public static string FurnitureText()
        {
            var sb = new StringBuilder();
            foreach (BuildableItem item in UnityEngine.Object.FindObjectsOfType<BuildableItem>())
            {
                if (!item.gameObject.scene.IsValid() || item.GetComponentInParent<BuildUpdate_Base>() != null) continue;
                Vector3 p = item.transform.position;
                sb.Append(FormattableString.Invariant($"[furniture] {item.ItemInstance?.ID} at ({p.x:F2},{p.y:F2},{p.z:F2}) yaw={item.transform.eulerAngles.y:F0}"));
                if (item is GridItem g) sb.Append(FormattableString.Invariant($" tile=({g.OriginCoordinate.x:F0},{g.OriginCoordinate.y:F0}) rot={g._rotation}"));
                if (item is SurfaceItem s) sb.Append(" surface=").Append(s.ParentSurface != null ? s.ParentSurface.name : "-");
                if (item is Pot pot) sb.Append(FormattableString.Invariant($" water={pot.WaterLevel:F1}"));
                sb.Append(" property=").Append(item.ParentProperty != null ? item.ParentProperty.PropertyCode : "-").AppendLine();
            }
            return sb.ToString().TrimEnd();
        }
    }
}

namespace Il2CppScheduleOne.Building
{
    public partial class BuildManager
    {
        /// <summary>While a buildable item is held (its equippable in hand), its build ghost stays shown.</summary>
        private void Update()
        {
            PlayerInventory inventory = PlayerInventory.Instance;
            HotbarSlot slot = inventory != null && inventory.CurrentEquippable != null ? inventory.equippedSlot : null;
            if (!isBuilding && slot?.ItemInstance?.Definition is BuildableItemDefinition) StartBuilding(slot.ItemInstance);
        }
    }
}

namespace Il2CppScheduleOne.PlayerScripts
{
    public partial class PlayerInventory
    {
        partial void OnEquippedItemChanged(HotbarSlot slot);

        /// <summary>A buildable item in hand shows its build ghost; anything else (or nothing) ends building.</summary>
        partial void OnEquippedItemChanged(HotbarSlot slot)
        {
            BuildManager build = BuildManager.Instance;
            if (build == null) return;
            if (slot?.ItemInstance?.Definition is BuildableItemDefinition) build.StartBuilding(slot.ItemInstance);
            else build.StopBuilding();
        }
    }
}

namespace Il2CppScheduleOne.Persistence.Datas
{
    /// <summary>What a save keeps of a surface item: its surface and its pose relative to it.</summary>
    public partial class SurfaceItemData : BuildableItemData
    {
        public string ParentSurfaceGUID = "";
        public Vector3 RelativePosition;
        public Quaternion RelativeRotation = Quaternion.identity;
    }
}

namespace Il2CppScheduleOne.EntityFramework
{
    public partial class SurfaceItem
    {
        public override BuildableItemData GetBaseData() =>
            new SurfaceItemData
            {
                GUID = GUID.ToString(), ItemString = ItemInstance?.ID ?? string.Empty,
                ParentSurfaceGUID = ParentSurface != null ? ParentSurface.GUID.ToString() : string.Empty,
                RelativePosition = RelativePosition, RelativeRotation = RelativeRotation,
            };
    }
}

namespace Il2CppScheduleOne.Persistence.Loaders
{
    /// <summary>Loads a saved surface item: creates it on its surface (found by GUID) at its relative pose.</summary>
    public partial class SurfaceItemLoader : Il2CppSystem.Object
    {
        public void Load(SurfaceItemData data)
        {
            Surface surface = null;
            foreach (Surface s in UnityEngine.Object.FindObjectsOfType<Surface>())
                if (s.GUID.ToString() == data.ParentSurfaceGUID) surface = s;
            ItemDefinition def = Registry.GetItem(data.ItemString);
            if (surface == null || def == null || BuildManager.Instance == null) return;
            BuildManager.Instance.CreateSurfaceItem(def.GetDefaultInstance(1), surface, data.RelativePosition, data.RelativeRotation, data.GUID);
        }
    }

    /// <summary>Loads a saved grid item: creates it on its grid (found by GUID) at its origin tile and rotation.</summary>
    public partial class GridItemLoader : Il2CppSystem.Object
    {
        public void Load(GridItemData data)
        {
            Grid grid = null;
            foreach (Grid g in UnityEngine.Object.FindObjectsOfType<Grid>())
                if (g.GUID.ToString() == data.GridGUID) grid = g;
            ItemDefinition def = Registry.GetItem(data.ItemString);
            if (grid == null || def == null || BuildManager.Instance == null) return;
            BuildManager.Instance.CreateGridItem(def.GetDefaultInstance(1), grid, data.OriginCoordinate, data.Rotation, data.GUID, null);
        }
    }
}

namespace Il2CppScheduleOne.ObjectScripts
{
    public partial class Sprinkler
    {
        /// <summary>The player turns the sprinkler on: it fills the pots it reaches with water.</summary>
        public void Water()
        {
            var pots = GetPots();
            foreach (Pot pot in pots) pot.WaterLevel = 1f;
            Console.WriteLine("[sprinkler] watered " + pots.Count + " pot(s)");
        }
    }
}
