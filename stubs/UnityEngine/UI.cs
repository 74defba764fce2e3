// Stand-in of the Unity engine (not Unity): UnityEvents, the event system's pointer events and the UI components.
// They keep their state and raise their events; nothing is drawn. PointerDispatch.Send hands a pointer event up the
// hierarchy to the first object that handles it, as Unity's ExecuteEvents.ExecuteHierarchy does.
using System;
using System.Collections.Generic;
using UnityEngine.Events;
using UnityEngine.EventSystems;

namespace UnityEngine.Events
{
    /// <summary>
    /// Selectable answers pointer events in two steps: Receives says whether it takes an event,
    /// which also stops the event rising to parents, and Receive passes only left-button events on
    /// interactable controls to the subclass's OnPointer.
    /// </summary>
    public delegate void UnityAction();

    public delegate void UnityAction<T0>(T0 arg0);

    public class UnityEvent
    {
        private readonly List<UnityAction> calls = new List<UnityAction>();

        public void AddListener(UnityAction call) { calls.Add(call); }

        public void Invoke()
        {
            foreach (UnityAction call in calls.ToArray()) call();
        }
    }

    public class UnityEvent<T0>
    {
        private readonly List<UnityAction<T0>> calls = new List<UnityAction<T0>>();

        public void AddListener(UnityAction<T0> call) { calls.Add(call); }

        public void Invoke(T0 arg0)
        {
            foreach (UnityAction<T0> call in calls.ToArray()) call(arg0);
        }
    }
}

namespace UnityEngine.EventSystems
{
    public enum EventTriggerType
    {
        PointerEnter, PointerExit, PointerDown, PointerUp, PointerClick, Drag, BeginDrag, EndDrag
    }

    public class UIBehaviour : MonoBehaviour
    {
    }

    public class BaseEventData
    {
        public BaseEventData(EventSystem eventSystem)
        {
        }
    }

    public class PointerEventData : BaseEventData
    {
        public enum InputButton
        {
            Left,
            Right
        }

        public PointerEventData(EventSystem eventSystem) : base(eventSystem)
        {
        }

        public Vector2 position { get; set; }
        public InputButton button { get; set; }
        /// <summary>
        /// Always null in this stub, whereas Unity gives the event camera of the module that took
        /// the press raycast.
        /// </summary>
        public Camera pressEventCamera => null;
    }

    public class EventSystem : UIBehaviour
    {
    }

    public class StandaloneInputModule : UIBehaviour
    {
    }

    /// <summary>A component that takes pointer events of some kinds.</summary>
    internal interface IPointerEventReceiver
    {
        bool Receives(EventTriggerType type);
        void Receive(EventTriggerType type, PointerEventData data);
    }

    public class EventTrigger : MonoBehaviour, IPointerEventReceiver
    {
        public class Entry
        {
            public EventTriggerType eventID = EventTriggerType.PointerClick;
            public UnityEvent<BaseEventData> callback = new UnityEvent<BaseEventData>();
        }

        public List<Entry> triggers { get; set; } = new List<Entry>();

        bool IPointerEventReceiver.Receives(EventTriggerType type)
        {
            return true;
        }

        void IPointerEventReceiver.Receive(EventTriggerType type, PointerEventData data)
        {
            foreach (Entry entry in triggers.ToArray())
            {
                if (entry.eventID == type) entry.callback.Invoke(data);
            }
        }
    }

    internal static class PointerDispatch
    {
        /// <summary>Player: sends a pointer event to every active component that handles it on the first object, from
        /// target up through its parents, that has one. Returns that object, or null when none does.</summary>
        public static GameObject Send(GameObject target, EventTriggerType type, PointerEventData data)
        {
            for (Transform t = target.transform; (object)t != null; t = t.parent)
            {
                bool handled = false;
                foreach (Component component in t.gameObject.components.ToArray())
                {
                    if (component is IPointerEventReceiver receiver && ((Behaviour)component).isActiveAndEnabled && receiver.Receives(type))
                    {
                        receiver.Receive(type, data);
                        handled = true;
                    }
                }
                if (handled) return t.gameObject;
            }
            return null;
        }
    }
}

namespace UnityEngine.UI
{
    public class Graphic : UIBehaviour
    {
        public Color color { get; set; } = Color.white;
        public bool raycastTarget { get; set; } = true;
    }

    public class Image : Graphic
    {
    }

    public class RawImage : Graphic
    {
        public Texture texture { get; set; }
    }

    public class Text : Graphic
    {
        public string text { get; set; } = string.Empty;
        public Font font { get; set; }
        public int fontSize { get; set; } = 14;
        public FontStyle fontStyle { get; set; }
        public TextAnchor alignment { get; set; }
        public HorizontalWrapMode horizontalOverflow { get; set; }
        public VerticalWrapMode verticalOverflow { get; set; }
    }

    public class RectMask2D : UIBehaviour
    {
    }

    public class GraphicRaycaster : UIBehaviour
    {
    }

    public class CanvasScaler : UIBehaviour
    {
        public enum ScaleMode
        {
            ConstantPixelSize,
            ScaleWithScreenSize
        }

        public ScaleMode uiScaleMode { get; set; }
        public Vector2 referenceResolution { get; set; } = new Vector2(800f, 600f);
    }

    public class AspectRatioFitter : UIBehaviour
    {
        public enum AspectMode
        {
            None,
            FitInParent
        }

        public AspectMode aspectMode { get; set; }
        public float aspectRatio { get; set; } = 1f;
    }

    public class Selectable : UIBehaviour, IPointerEventReceiver
    {
        public bool interactable { get; set; } = true;
        public Graphic targetGraphic { get; set; }

        bool IPointerEventReceiver.Receives(EventTriggerType type)
        {
            return type == EventTriggerType.PointerDown || type == EventTriggerType.PointerUp || Handles(type);
        }

        void IPointerEventReceiver.Receive(EventTriggerType type, PointerEventData data)
        {
            if (interactable && data.button == PointerEventData.InputButton.Left) OnPointer(type, data);
        }

        internal virtual bool Handles(EventTriggerType type) { return false; }
        internal virtual void OnPointer(EventTriggerType type, PointerEventData data) { }

        /// <summary>Where a pointer sits along the rectangle, 0 at the start and 1 at the end of a direction.</summary>
        internal float Along(PointerEventData data, bool vertical, bool reverse)
        {
            Rect r = ((RectTransform)transform).ScreenRect();
            float t = vertical ? Mathf.InverseLerp(r.y, r.y + r.height, data.position.y) : Mathf.InverseLerp(r.x, r.x + r.width, data.position.x);
            return reverse ? 1f - t : t;
        }
    }

    public class Button : Selectable
    {
        public UnityEvent onClick { get; set; } = new UnityEvent();

        internal override bool Handles(EventTriggerType type) { return type == EventTriggerType.PointerClick; }

        internal override void OnPointer(EventTriggerType type, PointerEventData data)
        {
            if (type == EventTriggerType.PointerClick) onClick.Invoke();
        }
    }

    public class Toggle : Selectable
    {
        private bool on = true;

        public Graphic graphic { get; set; }
        public UnityEvent<bool> onValueChanged { get; set; } = new UnityEvent<bool>();

        public bool isOn
        {
            get { return on; }
            set
            {
                if (on == value) return;
                on = value;
                // Turns the graphic on or off; Unity instead fades the graphic's alpha and leaves
                // the component enabled.
                if (graphic != null) graphic.enabled = on;
                onValueChanged.Invoke(on);
            }
        }

        internal override bool Handles(EventTriggerType type) { return type == EventTriggerType.PointerClick; }

        internal override void OnPointer(EventTriggerType type, PointerEventData data)
        {
            if (type == EventTriggerType.PointerClick) isOn = !isOn;
        }
    }

    public class Slider : Selectable
    {
        private float current;

        public float minValue { get; set; }
        public float maxValue { get; set; } = 1f;
        public RectTransform fillRect { get; set; }
        public RectTransform handleRect { get; set; }
        public UnityEvent<float> onValueChanged { get; set; } = new UnityEvent<float>();

        public float value
        {
            get { return current; }
            set
            {
                float previous = current;
                SetValueWithoutNotify(value);
                if (current != previous) onValueChanged.Invoke(current);
            }
        }

        public void SetValueWithoutNotify(float input)
        {
            // Only clamps; Unity also resizes fillRect and moves handleRect to match the value,
            // which this stub never does.
            current = Mathf.Clamp(input, minValue, maxValue);
        }

        internal override bool Handles(EventTriggerType type) { return type == EventTriggerType.Drag || type == EventTriggerType.BeginDrag; }

        internal override void OnPointer(EventTriggerType type, PointerEventData data)
        {
            if (type != EventTriggerType.PointerUp) value = Mathf.Lerp(minValue, maxValue, Along(data, false, false));
        }
    }

    public class Scrollbar : Selectable
    {
        public enum Direction
        {
            LeftToRight,
            RightToLeft,
            BottomToTop,
            TopToBottom
        }

        private float current;

        public Direction direction { get; set; }
        public RectTransform handleRect { get; set; }
        public float size { get; set; } = 0.2f;
        public UnityEvent<float> onValueChanged { get; set; } = new UnityEvent<float>();

        public float value
        {
            get { return current; }
            set
            {
                float previous = current;
                SetValueWithoutNotify(value);
                if (current != previous) onValueChanged.Invoke(current);
            }
        }

        public void SetValueWithoutNotify(float input)
        {
            current = Mathf.Clamp01(input);
        }

        internal override bool Handles(EventTriggerType type) { return type == EventTriggerType.Drag || type == EventTriggerType.BeginDrag; }

        internal override void OnPointer(EventTriggerType type, PointerEventData data)
        {
            bool vertical = direction == Direction.BottomToTop || direction == Direction.TopToBottom;
            // Maps the pointer over the whole rectangle and ignores size; Unity takes the handle's
            // size and the grab offset into account while dragging.
            if (type != EventTriggerType.PointerUp) value = Along(data, vertical, direction == Direction.RightToLeft || direction == Direction.TopToBottom);
        }
    }

    public class InputField : Selectable
    {
        private string current = string.Empty;

        public Text textComponent { get; set; }
        public UnityEvent<string> onEndEdit { get; set; } = new UnityEvent<string>();
        public bool isFocused { get; private set; }

        public string text
        {
            get { return current; }
            set
            {
                current = value ?? string.Empty;
                if (textComponent != null) textComponent.text = current;
            }
        }

        /// <summary>Player: types a text into the field and ends the edit, as a user does.</summary>
        internal void Type(string typed)
        {
            isFocused = true;
            text = typed;
            isFocused = false;
            onEndEdit.Invoke(current);
        }

        /// <summary>
        /// Takes clicks and drags, so they stop here, but does nothing with them because OnPointer
        /// is not overridden; in Unity a left press focuses the field for editing.
        /// </summary>
        internal override bool Handles(EventTriggerType type) { return type == EventTriggerType.PointerClick || type == EventTriggerType.Drag || type == EventTriggerType.BeginDrag || type == EventTriggerType.EndDrag; }
    }
}
