// Stand-in for LabFusion's networking (LabFusion.Network, LabFusion.Player): the lobby state, message routes and
// relay, received messages, networked spawning, lobby privacy, the local player's nickname metadata and avatar
// height override. The network is a loopback: a message sent to the other clients comes back, one frame later,
// to this game's own handler as if the loopback player had sent it.
using System;
using System.Collections.Generic;
using System.Linq;
using Il2CppSLZ.Marrow.Pool;
using LabFusion.Network.Serialization;
using LabFusion.SDK.Modules;
using StandIn;
using UnityEngine;

namespace LabFusion.Network
{
    public enum RelayType { None, ToServer, ToClients, ToOtherClients, ToTarget }
    public enum NetworkChannel { Reliable, Unreliable }
    public enum ServerPrivacy { Public, Private, Friends, Locked }

    public readonly struct MessageRoute
    {
        public MessageRoute(RelayType type, NetworkChannel channel) { Type = type; Channel = channel; }
        public RelayType Type { get; }
        public NetworkChannel Channel { get; }
    }

    public sealed class PlayerID
    {
        public PlayerID(byte smallId, string username) { SmallID = smallId; Username = username; }
        public byte SmallID { get; }
        public string Username { get; }
        public override string ToString() => "Player " + SmallID + " (" + Username + ")";
    }

    public sealed class ReceivedMessage
    {
        private readonly byte[] _bytes;
        internal ReceivedMessage(PlayerID sender, byte[] bytes) { Sender = sender; _bytes = bytes; }
        public PlayerID Sender { get; }
        public T ReadData<T>() where T : INetSerializable, new()
        {
            var data = new T();
            data.Serialize(new NetReader(_bytes));
            return data;
        }
    }

    public static class NetworkInfo
    {
        public static bool HasServer { get; internal set; }
        public static bool IsHost { get; internal set; }
        public static int PlayerCount => HasServer ? Loopback.Players.Count : 0;
    }

    public static class LobbySettings
    {
        public static ServerPrivacy Privacy { get; set; } = ServerPrivacy.Public;
    }

    public static class MessageRelay
    {
        public static int Sent { get; private set; }

        public static void RelayModule<TMessage, TData>(TData data, MessageRoute route)
            where TMessage : ModuleMessageHandler where TData : INetSerializable
        {
            if (!NetworkInfo.HasServer) return;
            var writer = new NetWriter();
            data.Serialize(writer);
            byte[] bytes = writer.ToArray();
            int? size = data.GetSize();
            if (size.HasValue && size.Value != bytes.Length)
                throw new InvalidOperationException($"{typeof(TData).Name} wrote {bytes.Length} bytes but declares {size.Value}");
            Sent++;
            // Every other client gets it; on the loopback the other client is this game again.
            if (route.Type == RelayType.ToOtherClients || route.Type == RelayType.ToClients || route.Type == RelayType.ToServer)
                Loopback.Queue(typeof(TMessage), bytes);
        }
    }

    public static class NetworkAssetSpawner
    {
        public static int Synced { get; private set; }

        /// <summary>Spawns the crate for everyone in the lobby (here: places it and counts it as synced).</summary>
        public static GameObject Spawn(string barcode, Vector3 position, Quaternion rotation)
        {
            if (!NetworkInfo.HasServer) throw new InvalidOperationException("not in a server");
            GameObject go = AssetSpawner.Spawn(barcode, position, rotation, Vector3.one);
            if (go == null) throw new ArgumentException("unknown barcode " + barcode);
            Synced++;
            return go;
        }
    }

    /// <summary>The loopback network: the lobby's players and the messages on their way back.</summary>
    public static class Loopback
    {
        public static readonly PlayerID LocalId = new PlayerID(0, "LocalUser");
        public static readonly PlayerID PeerId = new PlayerID(1, "Loopback");
        public static readonly List<PlayerID> Players = new List<PlayerID>();
        private static readonly List<(Type handler, byte[] bytes)> _queue = new List<(Type, byte[])>();
        public static int Delivered { get; private set; }

        internal static void Queue(Type handler, byte[] bytes) => _queue.Add((handler, bytes));

        /// <summary>Hands the messages sent last frame to this game's handlers, from the loopback player.</summary>
        internal static void Deliver()
        {
            var due = _queue.ToList();
            _queue.Clear();
            foreach (var (handlerType, bytes) in due)
            {
                if (!NetworkInfo.HasServer) break;
                if (!ModuleMessageManager.Handlers.TryGetValue(handlerType, out var handler)) continue;
                Delivered++;
                try { handler.Handle(new ReceivedMessage(PeerId, bytes)); }
                catch (Exception ex) { MelonLoader.MelonLogger.Error("Handling " + handlerType.Name + " failed", ex); }
            }
        }
    }
}

namespace LabFusion.Player
{
    public sealed class MetadataVariable
    {
        private string _value;
        public MetadataVariable(string key, string value) { Key = key; _value = value; }
        public string Key { get; }
        public string GetValue() => _value;
        public void SetValue(string value) => _value = value;
    }

    public sealed class PlayerMetadata
    {
        public MetadataVariable Nickname { get; } = new MetadataVariable("Nickname", "");
    }

    public static class LocalPlayer
    {
        public static string Username => Network.Loopback.LocalId.Username;
        public static PlayerMetadata Metadata { get; } = new PlayerMetadata();
    }

    /// <summary>The local avatar as others see it: its natural height and an optional height override.</summary>
    public static class LocalAvatar
    {
        private static float? _override;
        private static Il2CppSLZ.VRMK.Avatar Current => BoneLib.Player.RigManager != null ? BoneLib.Player.RigManager.avatar : null;

        public static float Height => Current != null ? Current.height : -1f;

        /// <summary>Null means the avatar's own height; a value scales the avatar to that height.</summary>
        public static float? HeightOverride
        {
            get => _override;
            set
            {
                _override = value;
                var avatar = Current;
                if (avatar == null || avatar.height <= 0f) return;
                float scale = value.HasValue ? value.Value / avatar.height : 1f;
                avatar.transform.localScale = Vector3.one * scale;
            }
        }
    }
}
