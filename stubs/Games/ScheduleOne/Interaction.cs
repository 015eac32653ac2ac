// Stand-in for Il2CppScheduleOne.Interaction: interactable objects and the player's interaction manager.
using Il2CppScheduleOne.DevUtilities;
using UnityEngine;

namespace Il2CppScheduleOne.Interaction
{
    public partial class InteractableObject : MonoBehaviour { }
    public partial class InteractionManager : Singleton<InteractionManager> { }
}
