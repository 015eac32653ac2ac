using MelonLoader;
using UnityEngine;
using System;
using System.Linq;
using System.Reflection;

namespace ModMenu
{
    /// <summary>
    /// Everything Main asks of LabFusion, found by name at run time, so the menu also works when LabFusion is
    /// not installed: then nothing here touches a LabFusion type.
    /// </summary>
    public static class FusionBridge
    {
        private const BindingFlags Any = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static | BindingFlags.Instance;

        /// <summary>True when the LabFusion melon is loaded.</summary>
        public static bool IsLoaded
        {
            get { return MelonBase.RegisteredMelons.Any(m => m.Info != null && m.Info.Name == "LabFusion"); }
        }

        private static Type FusionType(string fullName)
        {
            var asm = AppDomain.CurrentDomain.GetAssemblies().FirstOrDefault(a => a.GetName().Name == "LabFusion");
            return asm != null ? asm.GetType(fullName) : null;
        }

        private static object StaticValue(string typeName, string member)
        {
            var t = FusionType(typeName);
            var p = t != null ? t.GetProperty(member, Any) : null;
            return p != null ? p.GetValue(null) : null;
        }

        private static bool HasServer()
        {
            return IsLoaded && StaticValue("LabFusion.Network.NetworkInfo", "HasServer") is bool b && b;
        }

        /// <summary>"no" outside a lobby, otherwise who this player is in it and how many are there.</summary>
        public static string InLobby()
        {
            if (!HasServer()) return "no";
            bool host = StaticValue("LabFusion.Network.NetworkInfo", "IsHost") is bool h && h;
            object count = StaticValue("LabFusion.Network.NetworkInfo", "PlayerCount");
            return (host ? "yes, host" : "yes, client") + (count != null ? ", " + count + " players" : "");
        }

        /// <summary>
        /// Spawns the crate through Fusion so every player gets it. False with why "offline" when no sync is
        /// expected (no LabFusion or no lobby); otherwise why says what went wrong.
        /// </summary>
        public static bool TrySpawnNetworked(string barcode, Vector3 position, Quaternion rotation, out string why)
        {
            if (!HasServer()) { why = "offline"; return false; }
            var spawner = FusionType("LabFusion.Network.NetworkAssetSpawner");
            var spawn = spawner != null ? spawner.GetMethod("Spawn", Any, null,
                new[] { typeof(string), typeof(Vector3), typeof(Quaternion) }, null) : null;
            if (spawn == null) { why = "no Fusion spawner"; return false; }
            try
            {
                spawn.Invoke(null, new object[] { barcode, position, rotation });
                why = null;
                return true;
            }
            catch (Exception e)
            {
                why = (e.InnerException ?? e).Message;
                return false;
            }
        }

        /// <summary>Makes the lobby private; returns the line to show.</summary>
        public static string TrySetPrivate()
        {
            if (!IsLoaded) return "LabFusion not found";
            if (!HasServer()) return "Not in a lobby";
            if (!(StaticValue("LabFusion.Network.NetworkInfo", "IsHost") is bool host && host)) return "Only the host can make it private";
            var settings = FusionType("LabFusion.Network.LobbySettings");
            var privacy = settings != null ? settings.GetProperty("Privacy", Any) : null;
            if (privacy == null || !privacy.PropertyType.IsEnum || !privacy.CanWrite) return "Fusion privacy setting not found";
            privacy.SetValue(null, Enum.Parse(privacy.PropertyType, "Private"));
            return "Lobby privacy: " + privacy.GetValue(null);
        }

        /// <summary>
        /// Sets Fusion's avatar height override to scale × the base height. The base height is read once (the
        /// avatar's own height, else fallbackHeight) and kept by the caller. Returns what was set, or null when
        /// Fusion has no such setting.
        /// </summary>
        public static string TrySetHeightOverride(float scale, ref float heightBase, float fallbackHeight)
        {
            if (!IsLoaded) return null;
            var avatar = FusionType("LabFusion.Player.LocalAvatar");
            var over = avatar != null ? avatar.GetProperty("HeightOverride", Any) : null;
            if (over == null || !over.CanWrite)
            {
                LogShape(avatar);
                return null;
            }
            if (heightBase <= 0f)
            {
                var height = avatar.GetProperty("Height", Any);
                float h = height != null ? Convert.ToSingle(height.GetValue(null)) : -1f;
                heightBase = h > 0f ? h : fallbackHeight;
            }
            float target = heightBase * scale;
            over.SetValue(null, (float?)target);
            return "LocalAvatar.HeightOverride " + target.ToString("0.00") + " m";
        }

        /// <summary>Sets the nickname other players see; false when Fusion or its setting is missing.</summary>
        public static bool SetNickname(string name)
        {
            if (!IsLoaded) return false;
            var metadata = StaticValue("LabFusion.Player.LocalPlayer", "Metadata");
            var nickname = metadata != null ? metadata.GetType().GetProperty("Nickname", Any)?.GetValue(metadata) : null;
            var set = nickname != null ? nickname.GetType().GetMethod("SetValue", new[] { typeof(string) }) : null;
            if (set == null) return false;
            set.Invoke(nickname, new object[] { name });
            return true;
        }

        /// <summary>Logs a type's members, to find the right one after a game or Fusion update.</summary>
        public static void LogShape(Type type)
        {
            if (type == null)
            {
                MelonLogger.Warning("Shape: type not found");
                return;
            }
            MelonLogger.Warning(type.FullName + " members: " + string.Join(", ",
                type.GetProperties(Any).Select(p => p.Name + ":" + p.PropertyType.Name)
                    .Concat(type.GetFields(Any).Select(f => f.Name + ":" + f.FieldType.Name))));
        }
    }
}
