/*
 * Sends fling events from this client to every other client in a Fusion session and replays the
 * ones it receives. Register must run first: it registers the module, which registers the
 * FlingMessage handler, and it assigns SendFling to Main.FlingBroadcast. SendFling packs the
 * target, velocity and kind into a FlingData for reliable relay, and FlingMessage reads the same
 * seven floats back and passes them, with the sender as a string, to Main.OnRemoteFling.
 */
using System;
using LabFusion.SDK.Modules;
using LabFusion.Network;
using LabFusion.Network.Serialization;

namespace ModMenu;

// ── Module: registers the fling message channel ───────────
public class ModMenuModule : LabFusion.SDK.Modules.Module
{
    public override string Name      => "ModMenu";
    public override string Author    => "You";
    public override Version Version  => new(1, 1, 0);
    public override ConsoleColor Color => ConsoleColor.Cyan;

    protected override void OnModuleRegistered()
    {
        // Handles incoming fling packets from the host/sender
        ModuleMessageManager.RegisterHandler<FlingMessage>();
    }
    protected override void OnModuleUnregistered() { }
}

// ── Registers module with Fusion SDK ─────────────────────
public static class FusionSync
{
    public static void Register()
    {
        ModuleManager.RegisterModule<ModMenuModule>();
        Main.FlingBroadcast = SendFling;
    }

    static void SendFling(UnityEngine.Vector3 targetPos, UnityEngine.Vector3 velocity, int kind)
    {
        // Kind is sent as a float so the payload stays seven floats, and the receiver casts it
        // back. For example, kind 2 is sent as 2.0f and read as 2.
        var data = new FlingData
        {
            Tx = targetPos.x, Ty = targetPos.y, Tz = targetPos.z,
            Vx = velocity.x,  Vy = velocity.y,  Vz = velocity.z,
            Kind = (float)kind
        };

        // ToOtherClients leaves out the sender, so the local client does not get its own fling
        // back.
        var route = new MessageRoute(RelayType.ToOtherClients, NetworkChannel.Reliable);
        MessageRelay.RelayModule<FlingMessage, FlingData>(data, route);
    }
}

// ── Payload: serializable fling data ──────────────────────
public class FlingData : INetSerializable
{
    public float Tx, Ty, Tz;
    public float Vx, Vy, Vz;
    public float Kind;

    // 7 floats × 4 bytes = 28 bytes.
    public int? GetSize() => 7 * sizeof(float);

    /// <summary>
    /// The same method both writes and reads, so this field order is the wire order. Peers that use
    /// a different order would swap values.
    /// </summary>
    public void Serialize(INetSerializer serializer)
    {
        serializer.SerializeValue(ref Tx);
        serializer.SerializeValue(ref Ty);
        serializer.SerializeValue(ref Tz);
        serializer.SerializeValue(ref Vx);
        serializer.SerializeValue(ref Vy);
        serializer.SerializeValue(ref Vz);
        serializer.SerializeValue(ref Kind);
    }
}

// ── Message handler: receives fling from remote ──────────
public class FlingMessage : ModuleMessageHandler
{
    protected override void OnHandleMessage(ReceivedMessage received)
    {
        // Fills the fields in the order that Serialize declares.
        var data = received.ReadData<FlingData>();

        Main.OnRemoteFling(
            received.Sender.ToString(),
            new UnityEngine.Vector3(data.Tx, data.Ty, data.Tz),
            new UnityEngine.Vector3(data.Vx, data.Vy, data.Vz),
            (int)data.Kind
        );
    }
}
