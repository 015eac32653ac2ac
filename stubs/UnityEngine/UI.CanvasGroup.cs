// Stand-in for UnityEngine.CanvasGroup: the alpha, interactivity and raycast blocking of a UI subtree.
namespace UnityEngine
{
    public partial class CanvasGroup : Behaviour
    {
        public float alpha { get; set; } = 1f;
        public bool interactable { get; set; } = true;
        public bool blocksRaycasts { get; set; } = true;
    }
}
