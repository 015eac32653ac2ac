// Stand-in for the game's map hierarchy that World Edit works on: the scene root "Map" holding individual street
// models (meshes, renderers, colliders; a model may have several parts), as the loaded save's scene has them. The
// `state` line lists each map model with its active flag and the World Edit copies placed in the scene.
// The street's ATM and vending machine sit under "Map" too; the vending machine knows its button and damageable and
// sells a cuke when its button is pressed (Interacted).
// Also the loaded save's info (LoadManager.ActiveSaveInfo): name, slot and creation date, kept in the save folder's
// Metadata.txt, which a new save gets when it is first loaded, as the game writes it when a save is created.
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using Il2CppScheduleOne.Combat;
using Il2CppScheduleOne.Interaction;
using Il2CppScheduleOne.ObjectScripts;
using UnityEngine;

namespace Il2CppScheduleOne.StandIn
{
    public static partial class World
    {
        /// <summary>Street models under "Map": a billboard straight ahead of the spawn point, a bench, a lamp post, a trash can, the ATM and the vending machine.</summary>
        private static void BuildWorldEditMap()
        {
            var map = new GameObject("Map");
            MapModel(map.transform, "Billboard", new Vector3(0f, 0f, 8f), new Vector3(4f, 4f, 0.5f), "Board", "Post");
            MapModel(map.transform, "Park Bench", new Vector3(4f, 0f, 3f), new Vector3(2f, 0.8f, 0.6f), "Seat", "Legs");
            MapModel(map.transform, "Lamp Post", new Vector3(-4f, 0f, 4f), new Vector3(0.3f, 4f, 0.3f), "Pole");
            MapModel(map.transform, "Trash Can", new Vector3(-3f, 0f, -4f), new Vector3(0.6f, 1f, 0.6f), "Can");
            // The street's ATM and vending machine are map models too, each with its body mesh.
            foreach (string name in new[] { "ATM", "VendingMachine" })
            {
                GameObject machine = GameObject.Find(name);
                if (machine == null) continue;
                machine.transform.SetParent(map.transform, true);
                var body = new GameObject("Body");
                body.transform.SetParent(machine.transform, false);
                body.AddComponent<MeshFilter>().sharedMesh = new Mesh { name = name + "_Body", bounds = new Bounds(new Vector3(0f, 1f, 0f), new Vector3(1f, 2f, 1f)) };
                body.AddComponent<MeshRenderer>().sharedMaterial = new Material { name = name };
            }
            VendingMachine vending = map.GetComponentInChildren<VendingMachine>();
            if (vending != null)
            {
                vending.IntObj = vending.GetComponent<InteractableObject>();
                vending.Damageable = vending.GetComponent<PhysicsDamageable>();
            }
        }

        private static void MapModel(Transform map, string name, Vector3 at, Vector3 size, params string[] parts)
        {
            var root = new GameObject(name);
            root.transform.SetParent(map, false);
            root.transform.position = at;
            var box = root.AddComponent<BoxCollider>();
            box.size = size;
            box.center = new Vector3(0f, size.y * 0.5f, 0f);
            foreach (string part in parts)
            {
                var go = new GameObject(part);
                go.transform.SetParent(root.transform, false);
                go.AddComponent<MeshFilter>().sharedMesh = new Mesh { name = name + "_" + part, bounds = new Bounds(new Vector3(0f, size.y * 0.5f, 0f), size) };
                go.AddComponent<MeshRenderer>().sharedMaterial = new Material { name = name };
            }
        }

        /// <summary>"[state] map=Billboard(on),... copies=n Name@(x,y,z)/yaw": the map models and the active World Edit copies
        /// ("… (UglyMenu Placed)") in the scene.</summary>
        private static string WorldEditStateText()
        {
            GameObject map = GameObject.Find("Map");
            if (map == null) return string.Empty;
            var sb = new StringBuilder();
            sb.AppendLine().Append("[state] map=");
            sb.Append(string.Join(",", Enumerable.Range(0, map.transform.childCount).Select(i => map.transform.GetChild(i).gameObject)
                .Select(g => g.name + (g.activeSelf ? "(on)" : "(off)"))));
            Transform[] copies = UnityEngine.Object.FindObjectsOfType<Transform>().Where(t => t.name.EndsWith(" (UglyMenu Placed)", System.StringComparison.Ordinal)).ToArray();
            sb.Append(" copies=").Append(copies.Length);
            foreach (Transform t in copies)
                sb.Append(' ').Append(t.name.Replace(" (UglyMenu Placed)", "")).Append(System.FormattableString.Invariant($"@({t.position.x:F1},{t.position.y:F1},{t.position.z:F1})/{t.eulerAngles.y:F0}"));
            return sb.ToString();
        }
    }
}

namespace Il2CppScheduleOne.Persistence
{
    public partial class LoadManager
    {
        private SaveInfo _activeSaveInfo;

        /// <summary>The loaded save's info; null while no save is loaded.</summary>
        public SaveInfo ActiveSaveInfo
        {
            get
            {
                if (!IsGameLoaded || string.IsNullOrEmpty(LoadedGameFolderPath)) return null;
                if (_activeSaveInfo == null || _activeSaveInfo.SavePath != LoadedGameFolderPath)
                    _activeSaveInfo = SaveInfo.ForFolder(LoadedGameFolderPath);
                return _activeSaveInfo;
            }
        }
    }

    /// <summary>A save's folder, name, slot and creation date.</summary>
    public partial class SaveInfo : Il2CppSystem.Object
    {
        public string SavePath;
        public string SaveName;
        public int SaveSlotNumber;
        public DateTime CreationDate;

        /// <summary>Reads the folder's Metadata.txt ("created=&lt;round-trip date&gt;"); writes it first for a new save.</summary>
        public static SaveInfo ForFolder(string folder)
        {
            string name = Path.GetFileName(folder.TrimEnd('/', '\\'));
            var info = new SaveInfo { SavePath = folder, SaveName = name, SaveSlotNumber = int.TryParse(name.Substring(name.LastIndexOf('_') + 1), out int slot) ? slot : 0 };
            string file = Path.Combine(folder, "Metadata.txt");
            if (File.Exists(file))
                foreach (string line in File.ReadAllLines(file))
                    if (line.StartsWith("created=", StringComparison.Ordinal))
                        info.CreationDate = DateTime.Parse(line.Substring(8), CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind);
            if (info.CreationDate == default)
            {
                info.CreationDate = DateTime.UtcNow;
                Directory.CreateDirectory(folder);
                File.WriteAllText(file, "created=" + info.CreationDate.ToString("O", CultureInfo.InvariantCulture) + "\n");
            }
            return info;
        }
    }
}

namespace Il2CppScheduleOne.ObjectScripts
{
    public partial class VendingMachine
    {
        public InteractableObject IntObj;
        public PhysicsDamageable Damageable;

        /// <summary>The machine's button was pressed: sells a cuke.</summary>
        public void Interacted() => Purchase();
    }
}
