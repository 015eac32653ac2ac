// Stand-in for the game's vehicle paint (Il2CppScheduleOne.Vehicles: the vehicle colours a land vehicle can be
// painted in) and its police cruiser (a service vehicle the player does not own). Game commands: `vehicles` lists every vehicle in the world with its colour, position and whether it is
// owned; `entervehicle` gets the player into the nearest vehicle, as the game's interact key does beside one.
using System;
using System.Linq;
using System.Text;
using StandIn;
using UnityEngine;

namespace Il2CppScheduleOne.Vehicles
{
    public enum EVehicleColor { White, Black, Grey, Red, Blue, Green, Yellow, Orange }

    public partial class LandVehicle
    {
        /// <summary>The paint colour chosen last (the factory white until painted).</summary>
        public EVehicleColor PaintColor { get; private set; } = EVehicleColor.White;

        public void ApplyColor(EVehicleColor color)
        {
            PaintColor = color;
            Color = PaintSwatch(color);
        }

        private static Color PaintSwatch(EVehicleColor color) => color switch
        {
            EVehicleColor.Black => Color.black,
            EVehicleColor.Grey => Color.gray,
            EVehicleColor.Red => Color.red,
            EVehicleColor.Blue => Color.blue,
            EVehicleColor.Green => Color.green,
            EVehicleColor.Yellow => Color.yellow,
            EVehicleColor.Orange => new Color(1f, 0.5f, 0f, 1f),
            _ => Color.white,
        };
    }
}

namespace Il2CppScheduleOne.StandIn
{
    public static partial class World
    {
        private static void RegisterVehicleCommand()
        {
            var manager = Il2CppScheduleOne.Vehicles.VehicleManager.Instance;
            if (manager != null)
            {
                var prefabs = new GameObject("ServiceVehiclePrefabs");
                prefabs.SetActive(false);
                var go = new GameObject("Police Cruiser");
                go.transform.SetParent(prefabs.transform, false);
                var police = go.AddComponent<Il2CppScheduleOne.Vehicles.LandVehicle>();
                police.VehicleCode = "policecruiser"; police.VehicleName = "Police Cruiser";
                go.AddComponent<Il2CppFishNet.Object.NetworkObject>();
                manager.VehiclePrefabs.Add(police);
            }
            HostRunner.Commands["vehicles"] = _ => Console.WriteLine(VehicleText());
            HostRunner.Commands["entervehicle"] = _ =>
            {
                Il2CppScheduleOne.PlayerScripts.Player player = Il2CppScheduleOne.PlayerScripts.Player.Local;
                var manager = Il2CppScheduleOne.Vehicles.VehicleManager.Instance;
                if (player == null || manager == null) return;
                var nearest = manager.AllVehicles.Where(v => v != null)
                    .OrderBy(v => (v.transform.position - player.transform.position).sqrMagnitude).FirstOrDefault();
                if (nearest != null) player.EnterVehicle(nearest);
                Engine.RunFrame();
            };
        }

        /// <summary>The `vehicles` command.</summary>
        public static string VehicleText()
        {
            var sb = new StringBuilder();
            Il2CppScheduleOne.Vehicles.VehicleManager manager = Il2CppScheduleOne.Vehicles.VehicleManager.Instance;
            if (manager == null) return "[vehicle] none";
            foreach (var v in manager.AllVehicles.Where(v => v != null))
            {
                Vector3 p = v.transform.position;
                sb.Append(FormattableString.Invariant($"[vehicle] {v.VehicleCode} at ({p.x:F1},{p.y:F1},{p.z:F1}) colour={v.PaintColor} owned={manager.PlayerOwnedVehicles.Contains(v)}"));
                if (v.Occupant != null) sb.Append(" occupied");
                sb.AppendLine();
            }
            return sb.Length == 0 ? "[vehicle] none" : sb.ToString().TrimEnd();
        }
    }
}
