// Stand-in for LabFusion's melon: loaded by MelonLoader like the real mod. Its lobby is driven by the runner
// command `fusion host|leave|status` (standing for Fusion's own menu). Hosting opens a loopback lobby: a second
// player (the loopback) joins, and a body for it (a copy of the local rig) stands 1.2 m in front of the player.
using System.Globalization;
using System.Linq;
using LabFusion.Network;
using LabFusion.Player;
using LabFusion.SDK.Modules;
using MelonLoader;
using StandIn;
using UnityEngine;

[assembly: MelonInfo(typeof(LabFusion.FusionMod), "LabFusion", "1.0.0", "Stand-in")]
[assembly: MelonGame("Stress Level Zero", "BONELAB")]

namespace LabFusion
{
    /// <summary>
    /// On load it hooks Loopback.Deliver to each frame start and registers the fusion command, and
    /// every command, with unknown words acting as status, ends by running one engine frame. Host
    /// refuses a second lobby and places the rig copy facing back toward the player, and leave
    /// clears the lobby flags and player list and destroys that copy.
    /// </summary>
    public class FusionMod : MelonMod
    {
        private GameObject _peerBody;

        public override void OnInitializeMelon()
        {
            Engine.FrameStarting += Loopback.Deliver;
            HostRunner.Commands["fusion"] = Command;
        }

        private void Command(string rest)
        {
            switch (rest.Trim().ToLowerInvariant())
            {
                case "host": Host(); break;
                case "leave": Leave(); break;
                default: Status(); break;
            }
            Engine.RunFrame();
        }

        private void Host()
        {
            if (NetworkInfo.HasServer) { LoggerInstance.Msg("Already in a lobby"); return; }
            NetworkInfo.HasServer = true;
            NetworkInfo.IsHost = true;
            Loopback.Players.Clear();
            Loopback.Players.Add(Loopback.LocalId);
            Loopback.Players.Add(Loopback.PeerId);
            var local = BoneLib.Player.RigManager;
            if (local != null)
            {
                Transform root = local.transform;
                Vector3 fwd = BoneLib.Player.Head != null ? BoneLib.Player.Head.forward : Vector3.forward;
                fwd.y = 0f;
                if (fwd.sqrMagnitude < 0.01f) fwd = Vector3.forward;
                fwd.Normalize();
                _peerBody = Object.Instantiate(local.gameObject, root.position + fwd * 1.2f, Quaternion.LookRotation(-fwd));
                _peerBody.name = "PlayerRep (Loopback)";
            }
            LoggerInstance.Msg("Hosting a lobby; Loopback joined");
        }

        private void Leave()
        {
            NetworkInfo.HasServer = false;
            NetworkInfo.IsHost = false;
            Loopback.Players.Clear();
            if (_peerBody != null) Object.Destroy(_peerBody);
            _peerBody = null;
            LoggerInstance.Msg("Left the lobby");
        }

        private void Status()
        {
            string height = LocalAvatar.HeightOverride.HasValue
                ? LocalAvatar.HeightOverride.Value.ToString("0.00", CultureInfo.InvariantCulture) + " m" : "none";
            LoggerInstance.Msg("lobby " + (NetworkInfo.HasServer ? (NetworkInfo.IsHost ? "host" : "client") + ", players " +
                               string.Join(", ", Loopback.Players.Select(p => p.Username)) : "none") +
                               "; privacy " + LobbySettings.Privacy +
                               "; nickname \"" + LocalPlayer.Metadata.Nickname.GetValue() + "\"" +
                               "; height override " + height +
                               "; modules " + string.Join(", ", ModuleManager.Modules.Select(m => m.Name)) +
                               "; relayed " + MessageRelay.Sent + ", delivered " + Loopback.Delivered +
                               "; synced spawns " + NetworkAssetSpawner.Synced);
        }
    }
}
