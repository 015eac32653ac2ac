/*
 * Holds what entering the World Edit Studio overrides, the no-clip, third-person and free-cam
 * flags and the player's pose, so leaving can put them back, plus a free-cam position and
 * network-sync time.
 */
using MelonLoader;
using UnityEngine;

namespace EvraNo
{
    public sealed partial class Schedule1MenuMod : MelonMod
    {
        // What entering the World Edit Studio changed, put back by ExitWorldEditStudio.
        private bool worldEditStudioPreviousNoClip;
        private bool worldEditStudioPreviousThirdPerson;
        private bool worldEditStudioPreviousFreeCam;
        private Vector3 worldEditStudioOriginalPlayerPosition;
        private Quaternion worldEditStudioOriginalPlayerRotation = Quaternion.identity;
        private Vector3 worldEditStudioFreeCamPosition;
        private float worldEditStudioNextNetworkSync;
    }
}
