// Stand-in for the game's Taco Ticklers restaurant (a property the player does not own, with a floor grid and a wall
// surface; the World tab's Direct Place builds on its grid and wall) and for the buildable equippable: holding a
// furniture item in the hotbar shows its build ghost, as the game's BuildManager does while one is equipped.
// The game saves the grid items of the properties (Buildables.txt) and loads them back through GridItemLoader.
// Game commands: `furniture` lists the placed items, `pickups` the cash lying in the world, `deposit N` pays N
// cash into the ATM, `lobby ...` plays the online session (roles, other players, lobby data).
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
            PropertyT taco = MakeProperty<PropertyT>("Taco Ticklers", "tacoticklers", new Vector3(-70f, 0f, 70f), new Vector3(10f, 4f, 8f), false, 0f);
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
        /// The grid items of every property but the sweatshop (whose furniture Game.txt keeps), from the properties'
        /// save datas: "GUID|item|grid GUID|x|y|rotation" per line in Buildables.txt.
        /// </summary>
        private static void WriteBuildables(string folder)
        {
            var sb = new StringBuilder();
            foreach (PropertyT property in PropertyT.Properties)
            {
                if (property == null || property.PropertyCode == "sweatshop") continue;
                foreach (BuildableItemData data in property.GetObjectSaveDatas())
                    if (data is GridItemData g)
                        sb.AppendLine(FormattableString.Invariant($"{g.GUID}|{g.ItemString}|{g.GridGUID}|{g.OriginCoordinate.x}|{g.OriginCoordinate.y}|{g.Rotation}"));
            }
            File.WriteAllText(Path.Combine(folder, "Buildables.txt"), sb.ToString());
        }

        /// <summary>Gives each grid a GUID that stays the same from load to load, then loads the saved grid items.</summary>
        private static void LoadBuildables()
        {
            foreach (PropertyT property in PropertyT.Properties)
                for (int i = 0; property != null && i < property.Grids.Count; i++)
                    property.Grids[i].GUID = new Guid(MD5.HashData(Encoding.UTF8.GetBytes(property.PropertyCode + "/grid" + i)));
            string file = Path.Combine(SaveFolder, "Buildables.txt");
            if (!File.Exists(file)) return;
            var loader = new GridItemLoader();
            foreach (string line in File.ReadAllLines(file))
            {
                string[] f = line.Split('|');
                if (f.Length != 6) continue;
                loader.Load(new GridItemData
                {
                    GUID = f[0], ItemString = f[1], GridGUID = f[2], Rotation = int.Parse(f[5], CultureInfo.InvariantCulture),
                    OriginCoordinate = new Vector2(float.Parse(f[3], CultureInfo.InvariantCulture), float.Parse(f[4], CultureInfo.InvariantCulture)),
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
                sb.Append(" property=").Append(item.ParentProperty != null ? item.ParentProperty.PropertyCode : "-").AppendLine();
            }
            return sb.ToString().TrimEnd();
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

namespace Il2CppScheduleOne.Persistence.Loaders
{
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
