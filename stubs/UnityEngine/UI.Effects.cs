// Stand-in for uGUI's Outline/Shadow mesh effects and Selectable's transition and navigation settings.
using UnityEngine.EventSystems;

namespace UnityEngine.UI
{
    public partial class Shadow : UIBehaviour
    {
        public Color effectColor { get; set; } = new Color(0f, 0f, 0f, 0.5f);
        public Vector2 effectDistance { get; set; } = new Vector2(1f, -1f);
        public bool useGraphicAlpha { get; set; } = true;
    }

    public partial class Outline : Shadow { }

    public partial struct Navigation
    {
        public enum Mode { None = 0, Horizontal = 1, Vertical = 2, Automatic = 3, Explicit = 4 }
        public Mode mode { get; set; }
    }

    public partial class Selectable
    {
        public enum Transition { None, ColorTint, SpriteSwap, Animation }
        public Transition transition { get; set; } = Transition.ColorTint;
        public Navigation navigation { get; set; } = new Navigation { mode = Navigation.Mode.Automatic };
    }
}
