// Stand-in of the Unity engine (not Unity): the frame loop that Unity's player runs. The DAWCito player calls
// RunFrame; each frame runs the pending Start messages, the player's input, Update, coroutines and Invoke calls,
// then the end-of-frame destruction and scene load, as Unity orders them. Visible to the player only.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    internal static class EngineLoop
    {
        private static readonly List<GameObject> gameObjects = new List<GameObject>();
        private static readonly List<MonoBehaviour> behaviours = new List<MonoBehaviour>();
        private static readonly List<Coroutine> coroutines = new List<Coroutine>();
        private static readonly List<Tuple<MonoBehaviour, string, float>> invokes = new List<Tuple<MonoBehaviour, string, float>>();
        private static readonly Queue<GameObject> pendingDestroy = new Queue<GameObject>();
        private static readonly Dictionary<(Type, string), MethodInfo> messages = new Dictionary<(Type, string), MethodInfo>();
        private static string pendingScene;

        /// <summary>Loads a scene by name: the player's scene table.</summary>
        public static Action<string> SceneLoader;

        public static int FrameCount { get; private set; }

        /// <summary>The GameObjects that exist and are not waiting for their destruction, in creation order.</summary>
        public static List<GameObject> LiveGameObjects()
        {
            return gameObjects.FindAll(go => !go.destroyed && !go.pendingDestroy);
        }

        /// <summary>Runs one frame; input is what the player does this frame, after Start and before Update.</summary>
        public static void RunFrame(Action input = null)
        {
            FrameCount++;
            Time.BeginFrame();
            foreach (MonoBehaviour behaviour in behaviours.ToArray())
            {
                if (behaviour.started || !behaviour.enabledState || behaviour.destroyed) continue;
                behaviour.started = true;
                if (CallMessage(behaviour, "Start") is IEnumerator routine) StartCoroutine(behaviour, routine, null);
            }

            input?.Invoke();

            foreach (MonoBehaviour behaviour in behaviours.ToArray())
            {
                if (behaviour.started && behaviour.enabledState && !behaviour.destroyed) CallMessage(behaviour, "Update");
            }

            foreach (Coroutine coroutine in coroutines.ToArray())
            {
                if (coroutine.steppedFrame == FrameCount) continue;
                Step(coroutine);
            }
            coroutines.RemoveAll(c => c.done);

            foreach (Tuple<MonoBehaviour, string, float> call in invokes.ToArray())
            {
                if (call.Item3 > Time.unscaledTime || !invokes.Remove(call) || call.Item1.destroyed) continue;
                CallMessage(call.Item1, call.Item2);
            }

            DestroyPending();
            Input.EndFrame();

            if (pendingScene != null)
            {
                string scene = pendingScene;
                pendingScene = null;
                if (SceneLoader != null) SceneLoader(scene);
                else Debug.LogError("Scene '" + scene + "' couldn't be loaded because it has not been added to the build settings.");
            }
        }

        /// <summary>Destroys every object at once, as loading a new scene does.</summary>
        public static void DestroyAll()
        {
            foreach (GameObject go in gameObjects.ToArray())
            {
                if ((object)go.transform.parent == null) MarkForDestroy(go);
            }
            DestroyPending();
        }

        internal static void RequestScene(string sceneName)
        {
            pendingScene = sceneName;
        }

        internal static void Register(GameObject go)
        {
            gameObjects.Add(go);
        }

        /// <summary>A behaviour gets a frame's Start and Update only when it has one of them.</summary>
        internal static void Register(MonoBehaviour behaviour)
        {
            Type type = behaviour.GetType();
            if (FindMessage(type, "Start") != null || FindMessage(type, "Update") != null) behaviours.Add(behaviour);
        }

        /// <summary>Sends Awake and OnEnable (or OnDisable) to a component after its object or itself changed state.</summary>
        internal static void Activate(Component component)
        {
            if (!(component is Behaviour behaviour) || component.destroyed) return;
            bool active = behaviour.gameObject.activeInHierarchy;
            MonoBehaviour mono = behaviour as MonoBehaviour;
            if (active && mono != null && !mono.awoken)
            {
                mono.awoken = true;
                CallMessage(mono, "Awake");
            }

            bool enable = active && behaviour.enabled && !behaviour.destroyed;
            if (enable == behaviour.enabledState) return;
            behaviour.enabledState = enable;
            if (mono != null) CallMessage(mono, enable ? "OnEnable" : "OnDisable");
        }

        internal static void RefreshActive(GameObject go)
        {
            bool active = go.activeInHierarchy;
            if (active != go.activeState)
            {
                go.activeState = active;
                foreach (Component component in go.components.ToArray()) Activate(component);
                if (!active) coroutines.ForEach(c => { if (c.owner.gameObject == go) c.done = true; });
            }
            foreach (Transform child in go.transform.children.ToArray()) RefreshActive(child.gameObject);
        }

        internal static void MarkForDestroy(GameObject go)
        {
            go.pendingDestroy = true;
            pendingDestroy.Enqueue(go);
        }

        private static void DestroyPending()
        {
            if (pendingDestroy.Count == 0) return;
            while (pendingDestroy.Count > 0)
            {
                GameObject go = pendingDestroy.Dequeue();
                if (!go.destroyed) DestroyGameObject(go);
            }
            gameObjects.RemoveAll(go => go.destroyed);
            behaviours.RemoveAll(behaviour => behaviour.destroyed);
        }

        private static void DestroyGameObject(GameObject go)
        {
            go.activeSelfFlag = false;
            RefreshActive(go);
            foreach (Transform child in go.transform.children.ToArray()) DestroyGameObject(child.gameObject);
            foreach (Component component in go.components.ToArray()) DestroyComponent(component);
            go.destroyed = true;
            Transform parent = go.transform.parent;
            if ((object)parent != null) parent.children.Remove(go.transform);
        }

        private static void DestroyComponent(Component component)
        {
            if (component is Behaviour behaviour && behaviour.enabledState)
            {
                behaviour.enabledState = false;
                if (behaviour is MonoBehaviour disabled) CallMessage(disabled, "OnDisable");
            }
            if (component is MonoBehaviour mono)
            {
                if (mono.awoken) CallMessage(mono, "OnDestroy");
                coroutines.ForEach(c => { if (c.owner == mono) c.done = true; });
                invokes.RemoveAll(call => call.Item1 == (object)mono);
            }
            component.destroyed = true;
            component.gameObject.components.Remove(component);
        }

        /// <summary>Calls a parameterless method by name, whatever its access, as Unity sends its messages.</summary>
        internal static object CallMessage(MonoBehaviour target, string methodName)
        {
            MethodInfo method = FindMessage(target.GetType(), methodName);
            if (method == null) return null;
            try
            {
                return method.Invoke(target, null);
            }
            catch (TargetInvocationException e)
            {
                LogException(e.InnerException ?? e);
                return null;
            }
        }

        private static MethodInfo FindMessage(Type targetType, string methodName)
        {
            (Type, string) key = (targetType, methodName);
            if (!messages.TryGetValue(key, out MethodInfo method))
            {
                for (Type type = targetType; type != null && method == null; type = type.BaseType)
                {
                    method = type.GetMethod(methodName, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                }
                messages[key] = method;
            }
            return method;
        }

        internal static Coroutine StartCoroutine(MonoBehaviour owner, IEnumerator routine, string methodName)
        {
            Coroutine coroutine = new Coroutine { owner = owner, methodName = methodName };
            if (routine == null) return coroutine;
            coroutine.stack.Push(routine);
            coroutines.Add(coroutine);
            Step(coroutine);
            return coroutine;
        }

        internal static void StopCoroutines(MonoBehaviour owner, string methodName)
        {
            coroutines.ForEach(c => { if (c.owner == owner && c.methodName == methodName) c.done = true; });
        }

        private static void Step(Coroutine coroutine)
        {
            coroutine.steppedFrame = FrameCount;
            while (!coroutine.done && coroutine.stack.Count > 0)
            {
                IEnumerator top = coroutine.stack.Peek();
                bool moved;
                try
                {
                    moved = top.MoveNext();
                }
                catch (Exception e)
                {
                    LogException(e);
                    coroutine.done = true;
                    return;
                }

                if (!moved)
                {
                    coroutine.stack.Pop();
                    continue;
                }

                object yielded = top.Current;
                if (yielded is IEnumerator nested && !ReferenceEquals(nested, top))
                {
                    coroutine.stack.Push(nested);
                    continue;
                }
                // Any yielded value other than an IEnumerator resumes the coroutine next frame,
                // unlike Unity, where a YieldInstruction such as WaitForSeconds or
                // WaitForEndOfFrame sets its own wait.
                return;
            }
            coroutine.done = true;
        }

        internal static void AddInvoke(MonoBehaviour owner, string methodName, float delay)
        {
            // The due time is counted in unscaled time in this stub, unlike Unity, whose Invoke
            // follows Time.timeScale and doesn't fire while it is zero.
            invokes.Add(Tuple.Create(owner, methodName, Time.unscaledTime + delay));
        }

        internal static void CancelInvokes(MonoBehaviour owner, string methodName)
        {
            invokes.RemoveAll(call => call.Item1 == (object)owner && call.Item2 == methodName);
        }

        public static void LogException(Exception e)
        {
            Debug.LogError(e.ToString());
        }
    }
}
