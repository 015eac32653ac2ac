// Stand-in for uGUI's EventTrigger (per-event callbacks set up on an object; pointer clicks and submits reach them
// through the EventSystem like any handler) and LayoutElement.ignoreLayout.
using System.Collections.Generic;
using System.Linq;
using UnityEngine.Events;

namespace UnityEngine.EventSystems
{
    public enum EventTriggerType
    {
        PointerEnter = 0, PointerExit = 1, PointerDown = 2, PointerUp = 3, PointerClick = 4, Drag = 5, Drop = 6, Scroll = 7,
        UpdateSelected = 8, Select = 9, Deselect = 10, Move = 11, InitializePotentialDrag = 12, BeginDrag = 13, EndDrag = 14,
        Submit = 15, Cancel = 16
    }

    public partial class EventTrigger : MonoBehaviour, IPointerClickHandler, ISubmitHandler
    {
        public class TriggerEvent : UnityEvent<BaseEventData> { }

        public class Entry
        {
            public EventTriggerType eventID = EventTriggerType.PointerClick;
            public TriggerEvent callback = new TriggerEvent();
        }

        public List<Entry> triggers { get; set; } = new List<Entry>();

        private void Execute(EventTriggerType id, BaseEventData data)
        {
            foreach (Entry e in triggers.Where(t => t.eventID == id).ToList()) e.callback.Invoke(data);
        }

        /// <summary>
        /// Only clicks and submits are dispatched here, so entries for any other event type are
        /// kept but never invoked, unlike uGUI, whose EventTrigger calls entries for every
        /// EventTriggerType.
        /// </summary>
        public virtual void OnPointerClick(PointerEventData eventData) => Execute(EventTriggerType.PointerClick, eventData);
        public virtual void OnSubmit(BaseEventData eventData) => Execute(EventTriggerType.Submit, eventData);
    }
}

namespace UnityEngine.UI
{
    public partial class LayoutElement
    {
        public bool ignoreLayout { get; set; }
    }
}
