// Stand-in for the game's executable: builds the sandbox level (floor, a table with a cardboard box and a pistol
// whose magazine is nearly empty, the player's VR rig), fills the asset warehouse (a stock pallet and a modded one
// with guns, melee weapons, props, a hidden projectile and avatars), boots MelonLoader on the mods named on the
// command line and runs the host runner. Physics steps after the mods' OnFixedUpdate, once a frame.
// A VR rig has no keyboard, so the runner gets the headset and controllers as commands (see Input.cs).
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using Il2CppSLZ.Marrow;
using Il2CppSLZ.Marrow.Data;
using Il2CppSLZ.Marrow.Pool;
using Il2CppSLZ.Marrow.Warehouse;
using MelonLoader;
using StandIn;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace Bonelab
{
    public static partial class Program
    {
        internal static RigManager Rig;
        private static AssetWarehouse _warehouse;
        internal static readonly List<GameObject> Props = new List<GameObject>();

        /// <summary>
        /// The real game is a native Unity IL2CPP player with no managed Main: the engine runs the
        /// frame loop and loads the mod loader itself. Here Main registers the sandbox builder and
        /// the input and warehouse commands, then hands control to HostRunner.Run, which boots
        /// MelonLoader and drives the frames.
        /// </summary>
        public static int Main(string[] args)
        {
            Time.fixedDeltaTime = Engine.FrameSeconds;
            SceneManager.BuildOrder.Add("Sandbox");
            SceneManager.Builders["Sandbox"] = BuildSandbox;
            RegisterInputCommands();
            // The warehouse is not ready while the game (re)loads its pallets: `warehouse unload`, then `warehouse load`.
            HostRunner.Commands["warehouse"] = rest =>
            {
                AssetWarehouse.Instance = rest.Trim() == "unload" ? null : _warehouse;
                Engine.RunFrame();
            };
            return HostRunner.Run(args, dlls =>
            {
                MelonHost.Boot(dlls);
                Engine.FixedUpdated += () => Physics.Simulate(Time.fixedDeltaTime);
            }, State);
        }

        // ---- The level ----
        private static GameObject Static(string name, Vector3 position, Vector3 size)
        {
            var go = new GameObject(name);
            go.transform.position = position;
            go.AddComponent<BoxCollider>().size = size;
            return go;
        }

        /// <summary>A physical object: a box-shaped mesh and collider (offset by center) on a body.</summary>
        private static GameObject Body(string name, Vector3 size, Vector3 center, float mass)
        {
            var go = new GameObject(name);
            go.AddComponent<MeshFilter>().sharedMesh = new Mesh { name = name, bounds = new Bounds(center, size) };
            go.AddComponent<MeshRenderer>();
            var box = go.AddComponent<BoxCollider>();
            box.size = size; box.center = center;
            go.AddComponent<Rigidbody>().mass = mass;
            return go;
        }

        private static GameObject Gun(string name, int rounds, int capacity)
        {
            GameObject go = Body(name, new Vector3(0.04f, 0.14f, 0.22f), Vector3.zero, 1.2f);
            var mag = new GameObject("Magazine");
            mag.transform.SetParent(go.transform, false);
            mag.transform.localPosition = new Vector3(0f, -0.05f, -0.05f);
            mag.AddComponent<Magazine>().magazineState = new MagazineState { AmmoCount = rounds, MaxRounds = capacity };
            return go;
        }

        private static void AddCrate(Pallet pallet, Crate crate, string id, string title, GameObject prefab, params string[] tags)
        {
            crate.Barcode = new Barcode(pallet.Barcode.ID + "." + id);
            crate.Title = title;
            crate.Tags.AddRange(tags);
            if (prefab != null) { prefab.SetActive(false); crate.Prefab = prefab; }
            pallet.Crates.Add(crate);
        }

        private static GameObject AvatarPrefab(string name, float height)
        {
            var go = new GameObject(name);
            go.AddComponent<Il2CppSLZ.VRMK.Avatar>().height = height;
            return go;
        }

        private static void FillWarehouse()
        {
            var warehouse = new AssetWarehouse();
            AssetWarehouse.Instance = _warehouse = warehouse;
            var stock = new Pallet { Barcode = new Barcode("SLZ.BONELAB.Content") };
            AddCrate(stock, new SpawnableCrate(), "Spawnable.M1911", "M1911", Gun("M1911", 8, 8), "Gun", "Pistol");
            AddCrate(stock, new SpawnableCrate(), "Spawnable.MP5", "MP5", Gun("MP5", 30, 30), "Gun", "SMG");
            AddCrate(stock, new SpawnableCrate(), "Spawnable.Katana", "Katana", Body("Katana", new Vector3(0.04f, 1f, 0.03f), new Vector3(0f, 0.4f, 0f), 1.4f), "Melee", "Blade");
            AddCrate(stock, new SpawnableCrate(), "Spawnable.BaseballBat", "Baseball Bat", Body("Baseball Bat", new Vector3(0.07f, 0.85f, 0.07f), new Vector3(0f, 0.3f, 0f), 1f), "Melee", "Blunt");
            AddCrate(stock, new SpawnableCrate(), "Spawnable.CardboardBox", "Cardboard Box", Body("Cardboard Box", Vector3.one * 0.3f, Vector3.zero, 2f), "Prop");
            var ball = new SpawnableCrate { Redacted = true };
            AddCrate(stock, ball, "Spawnable.VoidEnergyBall", "Void Energy Ball", Body("Void Energy Ball", Vector3.one * 0.2f, Vector3.zero, 0.5f), "Projectile");
            AddCrate(stock, new AvatarCrate(), "Avatar.Strong", "Strong", AvatarPrefab("Strong", 1.76f));
            AddCrate(stock, new AvatarCrate(), "Avatar.Light", "Light", AvatarPrefab("Light", 1.6f));
            warehouse.AddPallet(stock);

            var modded = new Pallet { Barcode = new Barcode("Modder.Arsenal") };
            AddCrate(modded, new SpawnableCrate(), "Spawnable.LaserSword", "Laser Sword", Body("Laser Sword", new Vector3(0.05f, 1.1f, 0.05f), new Vector3(0f, 0.45f, 0f), 1f), "Melee", "Blade");
            AddCrate(modded, new SpawnableCrate(), "Spawnable.EnergyPistol", "Energy Pistol", Gun("Energy Pistol", 12, 12), "Gun");
            AddCrate(modded, new SpawnableCrate(), "Spawnable.ThrowingKnife", "Throwing Knife", Body("Throwing Knife", new Vector3(0.03f, 0.25f, 0.01f), new Vector3(0f, 0.08f, 0f), 0.3f), "Melee");
            AddCrate(modded, new SpawnableCrate(), "Spawnable.Watermelon", "Watermelon", Body("Watermelon", Vector3.one * 0.3f, Vector3.zero, 4f), "Prop");
            AddCrate(modded, new SpawnableCrate(), "Spawnable.TrafficCone", "Traffic Cone", Body("Traffic Cone", new Vector3(0.3f, 0.5f, 0.3f), Vector3.zero, 1f), "Prop");
            AddCrate(modded, new SpawnableCrate(), "Spawnable.RubberDuck", "Rubber Duck", Body("Rubber Duck", Vector3.one * 0.1f, Vector3.zero, 0.1f), "Prop");
            AddCrate(modded, new AvatarCrate(), "Avatar.Robot", "Robot", AvatarPrefab("Robot", 2.1f));
            AddCrate(modded, new AvatarCrate(), "Avatar.Knight", "Knight", AvatarPrefab("Knight", 1.9f));
            warehouse.AddPallet(modded);
        }

        private static Transform Child(string name, Transform parent, Vector3 local)
        {
            var go = new GameObject(name);
            go.transform.SetParent(parent, false);
            go.transform.localPosition = local;
            return go.transform;
        }

        private static Hand MakeHand(string name, Transform pelvis, Vector3 local)
        {
            Transform t = Child(name, pelvis, local);
            t.gameObject.AddComponent<Rigidbody>().isKinematic = true;
            t.gameObject.AddComponent<SphereCollider>().radius = 0.05f;
            return t.gameObject.AddComponent<Hand>();
        }

        private static BaseController MakeController(string name, Transform parent, bool left)
        {
            var c = Child(name, parent, Vector3.zero).gameObject.AddComponent<BaseController>();
            c.upperButtonKey = left ? KeyCode.JoystickButton3 : KeyCode.JoystickButton1;
            return c;
        }

        private static void BuildRig()
        {
            var root = new GameObject("[RigManager (Blank)]");
            Rig = root.AddComponent<RigManager>();
            Rig.remapHeptaRig = root.AddComponent<RemapRig>();
            Rig.health = root.AddComponent<Health>();

            Transform physics = Child("PhysicsRig", root.transform, Vector3.zero);
            var rig = physics.gameObject.AddComponent<PhysicsRig>();
            Transform pelvis = Child("Pelvis", physics, new Vector3(0f, 1f, 0f));
            pelvis.gameObject.AddComponent<Rigidbody>().mass = 60f;
            var legs = pelvis.gameObject.AddComponent<BoxCollider>();
            legs.center = new Vector3(0f, -0.5f, 0f); legs.size = new Vector3(0.4f, 1f, 0.3f);
            rig.m_pelvis = pelvis;
            rig.m_head = Child("Head", pelvis, new Vector3(0f, 0.65f, 0f));
            rig.leftHand = MakeHand("Hand (left)", pelvis, RestLeft);
            rig.rightHand = MakeHand("Hand (right)", pelvis, RestRight);
            Rig.physicsRig = rig;

            Transform controllers = Child("ControllerRig", root.transform, Vector3.zero);
            var crig = controllers.gameObject.AddComponent<ControllerRig>();
            crig.leftController = MakeController("Controller (left)", controllers, true);
            crig.rightController = MakeController("Controller (right)", controllers, false);
            Rig.ControllerRig = crig;
            Rig.SwapAvatarCrate(new Barcode("SLZ.BONELAB.Content.Avatar.Strong"));
        }

        internal static readonly Vector3 RestLeft = new Vector3(-0.25f, -0.1f, 0.15f);
        internal static readonly Vector3 RestRight = new Vector3(0.25f, -0.1f, 0.15f);

        private static void BuildSandbox()
        {
            Props.Clear();
            FillWarehouse();
            Static("Floor", new Vector3(0f, -0.5f, 0f), new Vector3(60f, 1f, 60f));
            Static("Table", new Vector3(0f, 0.45f, 0.7f), new Vector3(1.2f, 0.9f, 0.5f));
            GameObject box = Body("Cardboard Box", Vector3.one * 0.3f, Vector3.zero, 2f);
            box.transform.position = new Vector3(0.35f, 1.05f, 0.7f);
            Props.Add(box);
            GameObject pistol = Gun("M1911", 2, 8);
            pistol.transform.position = new Vector3(-0.35f, 0.97f, 0.7f);
            Props.Add(pistol);
            BuildRig();
        }

        // ---- state ----
        private static string V(Vector3 v) => string.Format(CultureInfo.InvariantCulture, "({0:0.00}, {1:0.00}, {2:0.00})", v.x, v.y, v.z);

        private static string State()
        {
            var sb = new StringBuilder();
            PhysicsRig rig = Rig != null ? Rig.physicsRig : null;
            if (rig == null) return "[state] no player rig";
            Rigidbody pelvis = rig.m_pelvis.GetComponent<Rigidbody>();
            sb.AppendLine("[state] pelvis " + V(rig.m_pelvis.position) + " velocity " + V(pelvis.velocity));
            sb.AppendLine("[state] head " + V(rig.m_head.position) + " forward " + V(rig.m_head.forward));
            sb.AppendLine("[state] hands left " + V(rig.leftHand.transform.position) + " right " + V(rig.rightHand.transform.position));
            Health h = Rig.health;
            sb.AppendLine(string.Format(CultureInfo.InvariantCulture, "[state] health {0:0}/{1:0} {2}, deaths {3}", h.curr_Health, h.max_Health, h.healthMode, h.deaths));
            sb.AppendLine(string.Format(CultureInfo.InvariantCulture, "[state] jump power {0:0.00}", Rig.remapHeptaRig.JumpPower));
            var avatar = Rig.avatar;
            if (avatar != null)
                sb.AppendLine(string.Format(CultureInfo.InvariantCulture, "[state] avatar {0} height {1:0.00} m, shown at {2:0.00} m",
                    avatar.name, avatar.height, avatar.height * avatar.transform.localScale.y));
            foreach (GameObject p in Props.Where(p => p != null))
            {
                string line = "[state] prop " + p.name + " at " + V(p.transform.position) + " velocity " + V(p.GetComponent<Rigidbody>().velocity);
                var mag = p.GetComponentInChildren<Magazine>();
                if (mag != null) line += ", magazine " + mag.magazineState.AmmoCount + "/" + mag.magazineState.MaxRounds;
                sb.AppendLine(line);
            }
            var spawned = Object.FindObjectsOfType<Poolee>().ToList();
            sb.AppendLine("[state] spawned " + spawned.Count + (spawned.Count == 0 ? "" : ": " + string.Join(", ",
                spawned.GroupBy(s => s.gameObject.name).Select(g => g.Key + " x" + g.Count()))));
            foreach (Poolee s in spawned.Take(3))
                sb.AppendLine("[state]   " + s.gameObject.name + " at " + V(s.transform.position) + " velocity " + V(s.GetComponent<Rigidbody>()?.velocity ?? Vector3.zero));
            var primitives = Object.FindObjectsOfType<MeshFilter>().Where(m => m.GetComponent<Rigidbody>() == null && m.sharedMesh != null)
                .GroupBy(m => m.sharedMesh.name).Select(g => g.Key + " x" + g.Count()).ToList();
            if (primitives.Count > 0) sb.AppendLine("[state] primitives " + string.Join(", ", primitives));
            var others = Object.FindObjectsOfType<RigManager>().Where(r => r != Rig).ToList();
            foreach (RigManager other in others)
                sb.AppendLine("[state] other player " + other.name + " pelvis " + V(other.physicsRig.m_pelvis.position));
            return sb.ToString().TrimEnd();
        }
    }
}
