// Stand-in for uGUI's layout and canvas helpers (UnityEngine.UI): CanvasScaler, GraphicRaycaster, RectMask2D, LayoutElement,
// Vertical/HorizontalLayoutGroup (stack their active children each LateUpdate, as the layout rebuild before
// rendering does), ContentSizeFitter (sizes to the group's preferred height), ScrollRect (the wheel moves its
// content), and the persistent calls of a UnityEvent as Il2CppInterop exposes them (m_PersistentCalls.m_Calls).
using System.Collections.Generic;
using System.Linq;
using UnityEngine.EventSystems;

namespace UnityEngine.UI
{
    public partial class CanvasScaler : UIBehaviour
    {
        public enum ScaleMode { ConstantPixelSize, ScaleWithScreenSize, ConstantPhysicalSize }
        public ScaleMode uiScaleMode { get; set; }
        public Vector2 referenceResolution { get; set; } = new Vector2(800, 600);
        public float matchWidthOrHeight { get; set; }
    }

    public partial class GraphicRaycaster : UIBehaviour { }

    /// <summary>Clips its children to its rect when drawn (nothing is drawn here; hit tests don't clip).</summary>
    public partial class RectMask2D : UIBehaviour { }

    public partial class LayoutElement : UIBehaviour
    {
        public float preferredHeight { get; set; } = -1;
        public float preferredWidth { get; set; } = -1;
        public float flexibleWidth { get; set; } = -1;
    }

    public abstract partial class LayoutGroup : UIBehaviour
    {
        public RectTransform rectTransform => transform as RectTransform;

        /// <summary>The height (vertical) or width (horizontal) a child asks for: its LayoutElement, else its text's
        /// preferred size (wrapped to the group's width), else its current size.</summary>
        internal float Preferred(RectTransform child, bool vertical)
        {
            LayoutElement e = child.GetComponent<LayoutElement>();
            float p = e == null ? -1 : vertical ? e.preferredHeight : e.preferredWidth;
            if (p >= 0) return p;
            if (child.GetComponent<TMPro.TMP_Text>() is TMPro.TMP_Text text)
            {
                if (!vertical) return text.preferredWidth;
                float width = rectTransform.ScreenRectBottomUp().width;
                float lines = text.enableWordWrapping && width > 0 ? Mathf.Max(1f, Mathf.Ceil(text.preferredWidth / width)) : 1f;
                return text.preferredHeight * lines;
            }
            Rect r = child.ScreenRectBottomUp();
            return vertical ? r.height : r.width;
        }

        internal IEnumerable<RectTransform> Children() =>
            transform.Cast<Transform>().OfType<RectTransform>().Where(c => c.gameObject.activeSelf);

        public abstract float PreferredSize { get; }
    }

    public partial class HorizontalOrVerticalLayoutGroup : LayoutGroup
    {
        public float spacing { get; set; }
        public bool childControlWidth { get; set; } = true;
        public bool childControlHeight { get; set; } = true;
        public bool childForceExpandWidth { get; set; } = true;
        public bool childForceExpandHeight { get; set; } = true;
        protected virtual bool Vertical => true;

        public override float PreferredSize
        {
            get
            {
                var sizes = Children().Select(c => Preferred(c, Vertical)).ToList();
                return sizes.Sum() + spacing * System.Math.Max(0, sizes.Count - 1);
            }
        }

        /// <summary>Stacks the active children from the top (or the left) with their preferred sizes, stretched across.</summary>
        private void LateUpdate()
        {
            float at = 0;
            foreach (RectTransform c in Children().ToList())
            {
                float size = Preferred(c, Vertical);
                if (Vertical)
                {
                    c.anchorMin = new Vector2(0, 1); c.anchorMax = new Vector2(1, 1);
                    c.offsetMin = new Vector2(0, -(at + size)); c.offsetMax = new Vector2(0, -at);
                }
                else
                {
                    c.anchorMin = new Vector2(0, 0); c.anchorMax = new Vector2(0, 1);
                    c.offsetMin = new Vector2(at, 0); c.offsetMax = new Vector2(at + size, 0);
                }
                at += size + spacing;
            }
        }
    }

    public partial class VerticalLayoutGroup : HorizontalOrVerticalLayoutGroup { }

    public partial class HorizontalLayoutGroup : HorizontalOrVerticalLayoutGroup
    {
        protected override bool Vertical => false;
    }

    public partial class ContentSizeFitter : UIBehaviour
    {
        public enum FitMode { Unconstrained, MinSize, PreferredSize }
        public FitMode verticalFit { get; set; }
        public FitMode horizontalFit { get; set; }

        /// <summary>Runs after the group on the same object (added before it), so the stacked size is current.</summary>
        private void LateUpdate()
        {
            LayoutGroup group = GetComponent<LayoutGroup>();
            if (group == null || transform is not RectTransform rt) return;
            if (verticalFit == FitMode.PreferredSize) rt.SetSizeWithCurrentAnchors(RectTransform.Axis.Vertical, group.PreferredSize);
            if (horizontalFit == FitMode.PreferredSize) rt.SetSizeWithCurrentAnchors(RectTransform.Axis.Horizontal, group.PreferredSize);
        }
    }

    public partial class ScrollRect : UIBehaviour
    {
        public RectTransform content { get; set; }
        public RectTransform viewport { get; set; }
        public bool horizontal { get; set; } = true;
        public bool vertical { get; set; } = true;
        public float scrollSensitivity { get; set; } = 1f;

        /// <summary>The wheel over the viewport moves the content up or down, within its overflow.</summary>
        private void Update()
        {
            float wheel = Input.mouseScrollDelta.y;
            RectTransform view = viewport != null ? viewport : transform as RectTransform;
            if (!vertical || wheel == 0 || content == null || view == null || !view.ScreenRect().Contains(Input._mouseGui)) return;
            float overflow = System.Math.Max(0, content.rect.height - view.rect.height);
            Vector2 p = content.anchoredPosition;
            p.y = Mathf.Clamp(p.y - wheel * scrollSensitivity * 20f, 0, overflow);
            content.anchoredPosition = p;
        }
    }
}

namespace UnityEngine.Events
{
    public partial class PersistentCall
    {
        public Object target;
        public string methodName;
    }

    public partial class PersistentCallGroup
    {
        public List<PersistentCall> m_Calls = new();
    }

    public abstract partial class UnityEventBase
    {
        /// <summary>The serialized calls, read from the event's persistent listeners.</summary>
        public PersistentCallGroup m_PersistentCalls
        {
            get
            {
                var group = new PersistentCallGroup();
                foreach (var (target, method, _) in Persistent) group.m_Calls.Add(new PersistentCall { target = target, methodName = method });
                return group;
            }
        }
    }
}
