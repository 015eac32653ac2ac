// Stand-in for UnityEngine's Animator and humanoid Avatar: a humanoid avatar maps body bones to the names of
// transforms under the animator, and GetBoneTransform finds them there.
using System.Collections.Generic;

namespace UnityEngine
{
    public enum HumanBodyBones
    {
        Hips = 0, LeftLowerArm = 15, RightLowerArm = 16, LeftHand = 17, RightHand = 18,
        LeftIndexIntermediate = 28, LeftIndexDistal = 29, LeftMiddleDistal = 32, LeftRingDistal = 35, LeftLittleDistal = 38,
        RightIndexIntermediate = 43, RightIndexDistal = 44, RightMiddleDistal = 47, RightRingDistal = 50, RightLittleDistal = 53,
    }

    public partial class Avatar : Object
    {
        /// <summary>Bone → transform name, as the avatar's human description maps them.</summary>
        public readonly Dictionary<HumanBodyBones, string> HumanBones = new();
        public bool isHuman => HumanBones.Count > 0;
    }

    public partial class Animator : Behaviour
    {
        public Avatar avatar { get; set; }
        public bool isHuman => avatar != null && avatar.isHuman;
        public Transform GetBoneTransform(HumanBodyBones humanBoneId)
        {
            if (!isHuman || !avatar.HumanBones.TryGetValue(humanBoneId, out string name)) return null;
            foreach (Transform t in GetComponentsInChildren<Transform>(true))
                if (t.name == name) return t;
            return null;
        }
    }
}
