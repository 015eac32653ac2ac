// Stand-in for what a player of the game sees of its staff, view, mushroom colonies and litter: the `staff` command
// lists each employee with where it stands; `view` prints where the main camera is and which way it looks (pitch
// and yaw), where the interaction ray starts and what it hovers; `garden` counts the mushroom colonies (and how many
// are fully grown) and the trash lying in the world; `punches` how many punches the player's fists have thrown. The loaded save holds two growing colonies in the barn and
// three pieces of trash on the street; the game's trash manager can clear all trash.
using System;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text;
using Il2CppScheduleOne.Employees;
using Il2CppScheduleOne.Growing;
using Il2CppScheduleOne.Interaction;
using Il2CppScheduleOne.Trash;
using StandIn;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace Il2CppScheduleOne.StandIn
{
    public static partial class World
    {
        [ModuleInitializer]
        internal static void RegisterShellAndPlayerCommands()
        {
            HostRunner.Commands["staff"] = _ => Console.WriteLine(StaffText());
            HostRunner.Commands["view"] = _ => Console.WriteLine(ViewText());
            HostRunner.Commands["garden"] = _ => Console.WriteLine(GardenText());
            HostRunner.Commands["punches"] = _ =>
            {
                var fists = Il2CppScheduleOne.PlayerScripts.Player.Local != null ? Il2CppScheduleOne.PlayerScripts.Player.Local.GetComponent<Il2CppScheduleOne.Combat.PunchController>() : null;
                Console.WriteLine("[punches] " + (fists != null ? fists.PunchCount : 0));
            };
            // `hud off` hides the crosshair as the game's own cut-scenes and menus do; `hud` shows whether it is visible.
            HostRunner.Commands["hud"] = arg =>
            {
                Il2CppScheduleOne.UI.HUD hud = Il2CppScheduleOne.UI.HUD.Instance;
                if (hud == null) { Console.WriteLine("[hud] none"); return; }
                if (arg.Trim() == "off") hud.SetCrosshairVisible(false);
                Console.WriteLine("[hud] crosshair=" + hud.CrosshairVisible);
            };
            SceneManager.sceneLoaded += (scene, mode) => { if (scene.name == "Main") BuildColoniesAndTrash(); };
        }

        private static void BuildColoniesAndTrash()
        {
            var managers = new GameObject("TrashManager");
            managers.AddComponent<TrashManager>();
            for (int i = 0; i < 2; i++)
            {
                var colony = new GameObject("ShroomColony_" + (i + 1));
                colony.transform.position = new Vector3(-40f + 2f * i, 0f, -30f);
                colony.AddComponent<ShroomColony>().GrowthProgress = 0.25f + 0.25f * i;
            }
            for (int i = 0; i < 3; i++)
            {
                var trash = new GameObject("Trash_" + (i + 1));
                trash.transform.position = new Vector3(6f + i, 0f, 12f);
                trash.AddComponent<TrashItem>();
            }
        }

        /// <summary>The `staff` command: one line, each employee's first name and position.</summary>
        public static string StaffText()
        {
            var sb = new StringBuilder("[staff]");
            foreach (Employee e in UnityEngine.Object.FindObjectsOfType<Employee>().OrderBy(e => e.FirstName, StringComparer.Ordinal))
            {
                Vector3 p = e.transform.position;
                sb.Append(FormattableString.Invariant($" {e.FirstName}=({p.x:F1},{p.y:F1},{p.z:F1})"));
            }
            return sb.ToString();
        }

        /// <summary>The `view` command: the main camera's position and its pitch/yaw in degrees (pitch &gt; 0 looks down).</summary>
        public static string ViewText()
        {
            Camera cam = Camera.main;
            if (cam == null) return "[view] none";
            Vector3 p = cam.transform.position, e = cam.transform.eulerAngles;
            float pitch = e.x > 180f ? e.x - 360f : e.x, yaw = e.y > 180f ? e.y - 360f : e.y;
            string text = FormattableString.Invariant($"[view] camera=({p.x:F2},{p.y:F2},{p.z:F2}) pitch={pitch:F0} yaw={yaw:F0}");
            InteractionManager interaction = InteractionManager.Instance;
            if (interaction == null) return text;
            Vector3 o = interaction._ray.origin;
            return text + FormattableString.Invariant($" ray=({o.x:F2},{o.y:F2},{o.z:F2}) hovered=")
                + (interaction.HoveredObject != null ? interaction.HoveredObject.name : "none");
        }

        /// <summary>The `garden` command: colonies, how many are fully grown, and trash left in the world.</summary>
        public static string GardenText()
        {
            ShroomColony[] colonies = UnityEngine.Object.FindObjectsOfType<ShroomColony>();
            return "[garden] colonies=" + colonies.Length + " grown=" + colonies.Count(c => c.IsFullyGrown)
                + " trash=" + UnityEngine.Object.FindObjectsOfType<TrashItem>().Length;
        }
    }
}

namespace Il2CppScheduleOne.Growing
{
    public partial class ShroomColony
    {
        /// <summary>Growth from 0 (just spawned) to 1 (ready to harvest).</summary>
        public float GrowthProgress;
        public bool IsFullyGrown => GrowthProgress >= 1f;
        public void SetFullyGrown() => GrowthProgress = 1f;
    }
}

namespace Il2CppScheduleOne.Trash
{
    /// <summary>A piece of litter lying in the world.</summary>
    public partial class TrashItem : MonoBehaviour { }

    public partial class TrashManager
    {
        /// <summary>Removes every piece of trash in the world.</summary>
        public void DestroyAllTrash()
        {
            foreach (TrashItem item in FindObjectsOfType<TrashItem>()) Destroy(item.gameObject);
        }
    }
}
