// Stand-in for Il2CppScheduleOne.Interaction: interactable objects (within reach and angle) and the player's
// interaction manager (the look ray, the hovered buildable, whether it can be picked up/destroyed).
using Il2CppScheduleOne.DevUtilities;
using Il2CppScheduleOne.EntityFramework;
using Il2CppScheduleOne.PlayerScripts;
using UnityEngine;

namespace Il2CppScheduleOne.Interaction
{
    public partial class InteractableObject : MonoBehaviour
    {
        public string Message = "Interact";
        public float MaxInteractionRange = 2.5f;
        public float MaxAngle = 90f;
        public int InteractCount { get; private set; }

        /// <summary>The looker faces the object within the allowed angle.</summary>
        public bool CheckAngleLimit(Vector3 interactionSource)
        {
            Vector3 toSource = interactionSource - transform.position;
            return toSource.sqrMagnitude < 1e-6f || Vector3.Angle(transform.forward, toSource) <= MaxAngle;
        }

        public UnityEngine.Events.UnityEvent onInteractStart = new UnityEngine.Events.UnityEvent();

        public void StartInteract()
        {
            InteractCount++;
            onInteractStart.Invoke();
        }
    }

    public partial class InteractionManager : Singleton<InteractionManager>
    {
        public Ray _ray;
        public bool CanDestroy { get; private set; }
        public float InteractionRange = 2.5f;

        public InteractableObject HoveredObject { get; private set; }

        public void SetCanDestroy(bool canDestroy) => CanDestroy = canDestroy;

        /// <summary>Casts the pointer ray: the interactable under it (within reach and angle) is hovered; E interacts.</summary>
        public void CheckInteraction()
        {
            PlayerCamera camera = PlayerCamera.Instance;
            if (camera == null) return;
            _ray = camera.GetPointerRay();
            HoveredObject = Physics.Raycast(_ray, out RaycastHit hit, InteractionRange) ? hit.collider.GetComponentInParent<InteractableObject>() : null;
            if (HoveredObject != null && !HoveredObject.CheckAngleLimit(_ray.origin)) HoveredObject = null;
            BuildableItem hovered = GetHoveredBuildableItem();
            SetCanDestroy(hovered != null && hovered.CanBeDestroyed(out _));
            if (HoveredObject != null && Input.GetKeyDown(KeyCode.E)) HoveredObject.StartInteract();
        }

        /// <summary>The buildable item the look ray meets within reach.</summary>
        public BuildableItem GetHoveredBuildableItem() =>
            Physics.Raycast(_ray, out RaycastHit hit, InteractionRange) ? hit.collider.GetComponentInParent<BuildableItem>() : null;

        private void Update() => CheckInteraction();
    }
}
