// Stand-in of the Unity engine (not Unity): the object model. GameObjects and their components, MonoBehaviour
// messages (Awake, OnEnable, Start, Update, OnDisable, OnDestroy), coroutines and Invoke, run by EngineLoop.
// Only the members that DAWCito's scripts name, working as those scripts expect.
using System;
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine
{
    public class Object
    {
        internal bool destroyed;
        private string objectName = string.Empty;

        public virtual string name
        {
            get { return objectName; }
            set { objectName = value ?? string.Empty; }
        }

        /// <summary>
        /// Destroy accepts only a GameObject here and takes no delay, unlike Unity, which also
        /// destroys single components and assets and accepts a delay in seconds.
        /// </summary>
        public static void Destroy(GameObject obj)
        {
            if (!IsNull(obj)) EngineLoop.MarkForDestroy(obj);
        }

        public static T FindObjectOfType<T>() where T : Object
        {
            return FindFirstObjectByType<T>();
        }

        public static T FindFirstObjectByType<T>() where T : Object
        {
            foreach (GameObject go in EngineLoop.LiveGameObjects())
            {
                if (!go.activeInHierarchy) continue;
                foreach (Component component in go.components)
                {
                    if (component is T match) return match;
                }
            }
            return null;
        }

        internal static bool IsNull(Object obj)
        {
            return (object)obj == null || obj.destroyed;
        }

        public static bool operator ==(Object a, Object b)
        {
            bool aNull = IsNull(a);
            bool bNull = IsNull(b);
            return aNull || bNull ? aNull && bNull : ReferenceEquals(a, b);
        }

        public static bool operator !=(Object a, Object b)
        {
            return !(a == b);
        }

        public static implicit operator bool(Object obj)
        {
            return !IsNull(obj);
        }

        public override bool Equals(object other)
        {
            return other is Object obj ? this == obj : other == null && destroyed;
        }

        public override int GetHashCode()
        {
            return System.Runtime.CompilerServices.RuntimeHelpers.GetHashCode(this);
        }

        public override string ToString()
        {
            return name + " (" + GetType().FullName + ")";
        }
    }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> components = new List<Component>();
        internal bool activeSelfFlag = true;
        internal bool activeState;
        internal bool pendingDestroy;

        /// <summary>
        /// Any string is accepted as a tag in this stub, unlike Unity, which throws when the tag is
        /// not defined in the Tag Manager.
        /// </summary>
        public string tag { get; set; } = "Untagged";
        public Transform transform { get; }

        public GameObject(string name, params Type[] components)
        {
            this.name = name;
            transform = Array.IndexOf(components, typeof(RectTransform)) >= 0 ? new RectTransform() : new Transform();
            transform.gameObject = this;
            this.components.Add(transform);
            activeState = true;
            EngineLoop.Register(this);
            foreach (Type type in components)
            {
                if (type != typeof(Transform) && type != typeof(RectTransform)) AddComponent(type);
            }
        }

        public bool activeInHierarchy
        {
            get
            {
                if (destroyed || !activeSelfFlag) return false;
                Transform parent = transform.parent;
                return (object)parent == null || parent.gameObject.activeInHierarchy;
            }
        }

        public void SetActive(bool value)
        {
            if (activeSelfFlag == value) return;
            activeSelfFlag = value;
            EngineLoop.RefreshActive(this);
        }

        public T AddComponent<T>() where T : Component
        {
            return (T)AddComponent(typeof(T));
        }

        public Component AddComponent(Type type)
        {
            Component component = (Component)Activator.CreateInstance(type, true);
            component.gameObject = this;
            components.Add(component);
            if (component is MonoBehaviour behaviour) EngineLoop.Register(behaviour);
            if (activeInHierarchy) EngineLoop.Activate(component);
            return component;
        }

        public T GetComponent<T>()
        {
            foreach (Component component in components)
            {
                if (component is T match) return match;
            }
            return default(T);
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;

        public override string name
        {
            get { return gameObject.name; }
            set { gameObject.name = value; }
        }

        public T GetComponent<T>()
        {
            return gameObject.GetComponent<T>();
        }
    }

    public class Behaviour : Component
    {
        private bool enabledFlag = true;
        internal bool enabledState;

        public bool enabled
        {
            get { return enabledFlag; }
            set
            {
                if (enabledFlag == value) return;
                enabledFlag = value;
                if (gameObject != null && gameObject.activeInHierarchy) EngineLoop.Activate(this);
            }
        }

        public bool isActiveAndEnabled => enabledState;
    }

    public class MonoBehaviour : Behaviour
    {
        internal bool awoken;
        internal bool started;

        public Coroutine StartCoroutine(IEnumerator routine)
        {
            return EngineLoop.StartCoroutine(this, routine, null);
        }

        public Coroutine StartCoroutine(string methodName)
        {
            return EngineLoop.StartCoroutine(this, (IEnumerator)EngineLoop.CallMessage(this, methodName), methodName);
        }

        public void StopCoroutine(Coroutine routine)
        {
            if (routine != null) routine.done = true;
        }

        public void StopCoroutine(string methodName)
        {
            EngineLoop.StopCoroutines(this, methodName);
        }

        public void Invoke(string methodName, float time)
        {
            EngineLoop.AddInvoke(this, methodName, time);
        }

        public void CancelInvoke(string methodName)
        {
            EngineLoop.CancelInvokes(this, methodName);
        }
    }

    public class Transform : Component
    {
        internal Transform parentTransform;
        internal readonly List<Transform> children = new List<Transform>();

        public Transform parent => parentTransform;
        public int childCount => children.Count;

        public Transform GetChild(int index)
        {
            return children[index];
        }

        /// <summary>
        /// worldPositionStays is ignored in this stub, which keeps no positions, unlike Unity,
        /// which adjusts the local position, rotation and scale when it is true.
        /// </summary>
        public void SetParent(Transform newParent, bool worldPositionStays)
        {
            if ((object)parentTransform != null) parentTransform.children.Remove(this);
            parentTransform = IsNull(newParent) ? null : newParent;
            if ((object)parentTransform != null) parentTransform.children.Add(this);
            EngineLoop.RefreshActive(gameObject);
        }

        public void SetAsFirstSibling()
        {
            if ((object)parentTransform == null) return;
            parentTransform.children.Remove(this);
            parentTransform.children.Insert(0, this);
        }

        public void SetAsLastSibling()
        {
            if ((object)parentTransform == null) return;
            parentTransform.children.Remove(this);
            parentTransform.children.Add(this);
        }
    }

    /// <summary>A rectangle laid out in its parent by anchors, pivot, position and size, as Unity's UI does.</summary>
    public sealed class RectTransform : Transform
    {
        public Vector2 anchorMin { get; set; } = new Vector2(0.5f, 0.5f);
        public Vector2 anchorMax { get; set; } = new Vector2(0.5f, 0.5f);
        public Vector2 pivot { get; set; } = new Vector2(0.5f, 0.5f);
        public Vector2 anchoredPosition { get; set; }
        public Vector2 sizeDelta { get; set; } = new Vector2(100f, 100f);

        public Vector2 offsetMin
        {
            get { return anchoredPosition - Vector2.Scale(sizeDelta, pivot); }
            set
            {
                Vector2 offset = value - offsetMin;
                sizeDelta -= offset;
                anchoredPosition += Vector2.Scale(offset, Vector2.one - pivot);
            }
        }

        public Vector2 offsetMax
        {
            get { return anchoredPosition + Vector2.Scale(sizeDelta, Vector2.one - pivot); }
            set
            {
                Vector2 offset = value - offsetMax;
                sizeDelta += offset;
                anchoredPosition += Vector2.Scale(offset, pivot);
            }
        }

        /// <summary>The rectangle in local units, relative to the pivot.</summary>
        public Rect rect
        {
            get
            {
                float scale = CanvasScale();
                Rect screen = ScreenRect();
                float width = screen.width / scale;
                float height = screen.height / scale;
                return new Rect(-pivot.x * width, -pivot.y * height, width, height);
            }
        }

        /// <summary>The rectangle in screen pixels (origin bottom left), through the parents up to the root canvas.</summary>
        internal Rect ScreenRect()
        {
            RectTransform parentRect = parent as RectTransform;
            if (GetComponent<Canvas>() != null && ((object)parentRect == null || !parentRect.UnderCanvas()))
            {
                return new Rect(0f, 0f, Screen.width, Screen.height);
            }

            Rect outer = (object)parentRect != null ? parentRect.ScreenRect() : new Rect(0f, 0f, Screen.width, Screen.height);
            float scale = CanvasScale();
            float left = outer.x + anchorMin.x * outer.width;
            float right = outer.x + anchorMax.x * outer.width;
            float bottom = outer.y + anchorMin.y * outer.height;
            float top = outer.y + anchorMax.y * outer.height;
            float width = right - left + sizeDelta.x * scale;
            float height = top - bottom + sizeDelta.y * scale;
            float pivotX = left + (right - left) * pivot.x + anchoredPosition.x * scale;
            float pivotY = bottom + (top - bottom) * pivot.y + anchoredPosition.y * scale;
            return new Rect(pivotX - pivot.x * width, pivotY - pivot.y * height, width, height);
        }

        internal Vector2 ScreenPivot()
        {
            Rect screen = ScreenRect();
            return new Vector2(screen.x + pivot.x * screen.width, screen.y + pivot.y * screen.height);
        }

        private bool UnderCanvas()
        {
            for (Transform t = this; (object)t != null; t = t.parent)
            {
                if (t.GetComponent<Canvas>() != null) return true;
            }
            return false;
        }

        /// <summary>Screen pixels per UI unit: the root canvas's CanvasScaler, matching the screen width.</summary>
        internal float CanvasScale()
        {
            Canvas root = null;
            for (Transform t = this; (object)t != null; t = t.parent)
            {
                Canvas canvas = t.GetComponent<Canvas>();
                if (canvas != null) root = canvas;
            }
            UI.CanvasScaler scaler = root != null ? root.GetComponent<UI.CanvasScaler>() : null;
            // Only the screen width is used here, unlike Unity's CanvasScaler, which blends width
            // and height by matchWidthOrHeight and also honours scaleFactor in Constant Pixel Size
            // mode.
            if (scaler == null || scaler.uiScaleMode != UI.CanvasScaler.ScaleMode.ScaleWithScreenSize || scaler.referenceResolution.x <= 0f) return 1f;
            return Screen.width / scaler.referenceResolution.x;
        }
    }

    /// <summary>Waits, as a nested routine of the coroutine that yields it, until the time has passed.</summary>
    public sealed class WaitForSecondsRealtime : IEnumerator
    {
        private readonly float until;

        public WaitForSecondsRealtime(float time)
        {
            until = Time.realtimeSinceStartup + time;
        }

        public object Current => null;
        public bool MoveNext() { return Time.realtimeSinceStartup < until; }
        public void Reset() { }
    }

    public sealed class Coroutine
    {
        internal MonoBehaviour owner;
        internal string methodName;
        internal readonly Stack<IEnumerator> stack = new Stack<IEnumerator>();
        internal int steppedFrame = -1;
        internal bool done;
    }
}
