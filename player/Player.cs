// The DAWCito player: it stands in for Unity's player and for the scene files that the repository lacks. It loads a
// scene by name (the scene's component on a GameObject, its public fields set before Start, as a scene file holds
// them), runs the frame loop, and takes typed commands from standard input, one a line and one a frame, for what a
// user does in Unity. The README lists the commands.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace DAWCito.Player
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            string scene = "boot";
            List<string> fields = new List<string>();
            // Each argument holding '=' is kept as a NAME=VALUE setting for the scene component,
            // and any other argument names the scene. Given 'timeline bpm=90', the timeline scene
            // loads with bpm set to 90. When several scene names are given the last one wins, and
            // with none the boot scene loads.
            foreach (string arg in args)
            {
                if (arg.Contains('=')) fields.Add(arg);
                else scene = arg;
            }

            // Standard input is read on its own thread into this queue, so the frame loop can poll
            // for commands without blocking a frame.
            BlockingCollection<string> lines = new BlockingCollection<string>();
            // Console.In is captured before Run replaces it with CommandLineReader, so this thread
            // keeps reading the real input and is not fed from its own queue.
            TextReader stdin = Console.In;
            Thread reader = new Thread(() =>
            {
                string line;
                while ((line = stdin.ReadLine()) != null) lines.Add(line);
                // Marking the queue complete at end of input lets Run stop once every queued line
                // has been taken.
                lines.CompleteAdding();
            });
            // A background thread does not hold the process open, so Main can return while
            // ReadLine is still blocked.
            reader.IsBackground = true;
            reader.Start();
            // The exit code is 0 when the scene loaded and the loop ran to its end, and 1 when the
            // first scene could not be loaded.
            return new Player(lines, fields).Run(scene) ? 0 : 1;
        }
    }

    public sealed class Player
    {
        /// <summary>The scenes: name and the component that a scene file would put on its GameObject.</summary>
        public static readonly Dictionary<string, string> Scenes = new Dictionary<string, string>
        {
            { "boot", "DAWCito.Boot.BootSceneController" },
            { "motorstable", "DAWCito.Diagnostics.MotorStableV1Test1Controller" },
            { "datalayer", "DAWCito.Diagnostics.DataLayerFase2TestController" },
            { "timeline", "DAWCito.Diagnostics.TimelineEditingFase3TestController" },
            { "pianorollfase4", "DAWCito.Diagnostics.PianoRollFase4TestController" },
            { "nativesampler", "DAWCito.NativeSampler.Core.DawcitoSamplerTestController" },
            { "basicpianoroll", "DAWCito.Diagnostics.BasicPianoRollController" },
        };

        /// <summary>
        /// The loop sleeps this long after each frame, so it runs at most about a hundred frames a
        /// second.
        /// </summary>
        private const int FrameMilliseconds = 10;
        private readonly BlockingCollection<string> lines;
        private readonly List<string> fields;
        /// <summary>
        /// This holds the screen rectangle captured at a press or at a drag start, one per object.
        /// Later events of the same gesture measure their offsets from where the object was when
        /// pressed, even if it has moved since.
        /// </summary>
        private readonly Dictionary<GameObject, Rect> pressRects = new Dictionary<GameObject, Rect>();
        /// <summary>
        /// This is the real-time deadline set by 'wait'. Until it passes no command is taken, but
        /// frames keep running.
        /// </summary>
        private float waitUntil;
        private bool quit;

        /// <summary>lines: the commands, and the answers to file dialogs, which read the same input.</summary>
        public Player(BlockingCollection<string> lines, IEnumerable<string> fields)
        {
            this.lines = lines;
            this.fields = fields.ToList();
        }

        /// <summary>Loads the scene and runs frames until quit or the end of the input. False if the scene is not there.</summary>
        public bool Run(string scene)
        {
            // The program's own console reads, such as file dialogs, now take the next command
            // line. A dialog's answer is therefore written as the script line right after the
            // command that opens the dialog.
            Console.SetIn(new CommandLineReader(lines));
            // Scene changes that the running code asks for go through Load, so they use the same
            // table and the same field settings as the first load.
            EngineLoop.SceneLoader = name => Load(name);
            if (!Load(scene)) return false;
            while (!quit)
            {
                string command = null;
                // A command is taken only once any wait has passed, and because of the
                // short-circuit the queue is not touched while a wait is pending. The loop ends
                // only when the wait is over, the queue is empty and the input is complete;
                // otherwise the frame runs with no command.
                if (Time.realtimeSinceStartup >= waitUntil && !lines.TryTake(out command) && lines.IsCompleted) break;
                // The command runs inside the frame as a callback given to RunFrame, and not
                // between frames.
                EngineLoop.RunFrame(command == null ? null : () => Execute(command));
                Thread.Sleep(FrameMilliseconds);
            }
            EngineLoop.DestroyAll();
            return true;
        }

        private bool Load(string scene)
        {
            // An unknown name lists the scene table and fails without disturbing the scene that is
            // already running.
            if (!Scenes.TryGetValue(scene, out string typeName))
            {
                Console.WriteLine("Scene '" + scene + "' is not in the player's scene table: " + string.Join(", ", Scenes.Keys) + ".");
                return false;
            }
            // Scene types are looked up in the assembly that holds DawcitoAudioManager, so a
            // scene's component must be compiled into that same assembly.
            Type type = typeof(DAWCito.Audio.DawcitoAudioManager).Assembly.GetType(typeName);
            if (type == null)
            {
                Console.WriteLine("Scene '" + scene + "' (" + typeName + ") is not in the build yet.");
                return false;
            }

            // Loading replaces the whole scene: every live object is destroyed before the new
            // GameObject is made.
            EngineLoop.DestroyAll();
            GameObject go = new GameObject(type.Name);
            // The object stays inactive while the fields are written, so the values are already in
            // place when it is activated after the loop and the component starts.
            go.SetActive(false);
            Component component = go.AddComponent(type);
            foreach (string field in fields)
            {
                // A setting splits at its first '=', so 'name=a=b' gives field 'name' the value
                // 'a=b'. Names that are not public instance fields of this component are skipped
                // silently, and the same settings are applied again on every Load.
                string name = field.Substring(0, field.IndexOf('='));
                FieldInfo info = type.GetField(name, BindingFlags.Public | BindingFlags.Instance);
                try
                {
                    if (info != null) info.SetValue(component, Parse(field.Substring(name.Length + 1), info.FieldType));
                }
                catch (PlayerException e)
                {
                    // A value that cannot be parsed is reported, and the remaining fields are
                    // still set.
                    Console.WriteLine("! " + name + ": " + e.Message);
                }
            }
            Console.WriteLine("Scene '" + scene + "' loaded: " + typeName);
            go.SetActive(true);
            return true;
        }

        /// <summary>Runs one command line; what it shows goes to the console.</summary>
        public void Execute(string line)
        {
            line = line.Trim();
            // Blank lines and lines starting with '#' act as comments in a command script and are
            // not echoed.
            if (line.Length == 0 || line.StartsWith("#")) return;
            Console.WriteLine("> " + line);
            try
            {
                List<string> words = Split(line);
                // Only the verb is matched without regard to case; the arguments keep their case.
                Dispatch(words[0].ToLowerInvariant(), words);
            }
            catch (PlayerException e)
            {
                Console.WriteLine("! " + e.Message);
            }
            catch (Exception e)
            {
                // Reflected calls wrap what they throw in TargetInvocationException, so the inner
                // exception is logged to show the called code's own error.
                EngineLoop.LogException(e is TargetInvocationException && e.InnerException != null ? e.InnerException : e);
            }
        }

        private void Dispatch(string verb, List<string> words)
        {
            switch (verb)
            {
                case "click":
                    GameObject clicked = Find(Word(words, 1));
                    // Click sends down, then up, then click to the same object with the same
                    // options. The down event captures the rectangle that the other two reuse.
                    foreach (EventTriggerType type in new[] { EventTriggerType.PointerDown, EventTriggerType.PointerUp, EventTriggerType.PointerClick })
                    {
                        Pointer(clicked, type, words.Skip(2).ToList());
                    }
                    break;
                case "pointer":
                    Pointer(Find(Word(words, 2)), PointerType(Word(words, 1)), words.Skip(3).ToList());
                    break;
                case "toggle":
                    Require<Toggle>(Find(Word(words, 1))).isOn = (bool)Parse(Word(words, 2), typeof(bool));
                    break;
                case "slide":
                    GameObject slid = Find(Word(words, 1));
                    float value = (float)Parse(Word(words, 2), typeof(float));
                    // Slide sets a Slider when the object has one and otherwise a Scrollbar, so
                    // only a missing Scrollbar is reported.
                    if (slid.GetComponent<Slider>() != null) slid.GetComponent<Slider>().value = value;
                    else Require<Scrollbar>(slid).value = value;
                    break;
                case "type":
                    // The words after the object name are rejoined with single spaces, so unquoted
                    // runs of spaces collapse to one.
                    Require<InputField>(Find(Word(words, 1))).Type(string.Join(" ", words.Skip(2)));
                    break;
                case "key":
                    // 'ctrl+shift+z' gives LeftControl, LeftShift and Z: the last key is pressed
                    // while the others are held with it.
                    List<KeyCode> keys = Word(words, 1).Split('+').Select(KeyFromName).ToList();
                    Input.Press(keys.Last(), keys.Take(keys.Count - 1));
                    break;
                case "wait":
                    // With 'wait 0.5', the following commands stay queued for half a second of
                    // real time while frames keep running.
                    waitUntil = Time.realtimeSinceStartup + (float)Parse(Word(words, 1), typeof(float));
                    break;
                case "show":
                    // With no object given, show walks the whole hierarchy from every root.
                    Show(words.Count > 1 ? Find(words[1]) : null);
                    break;
                case "add":
                    Add(Word(words, 1), Word(words, 2));
                    break;
                case "set":
                case "get":
                    SetMember(words, verb == "set");
                    break;
                case "call":
                    Call(words);
                    break;
                case "quit":
                    quit = true;
                    break;
                default:
                    throw new PlayerException("unknown command '" + verb + "': click, pointer, toggle, slide, type, key, wait, show, add, set, get, call, quit");
            }
        }

        /// <summary>A pointer event at a point given from the rectangle's top left corner, in UI units (the centre by
        /// default), with "right" for the right button and held modifiers. Drags keep the rectangle of the press.</summary>
        private void Pointer(GameObject target, EventTriggerType type, List<string> options)
        {
            RectTransform rect = target.transform as RectTransform;
            // The cast to object makes this a plain reference test instead of UnityEngine.Object's
            // overloaded equality.
            if ((object)rect == null) throw new PlayerException(target.name + " has no rectangle");
            // A new rectangle is taken at PointerDown or BeginDrag, or the first time an object is
            // pointed at. Every other event reuses the stored rectangle, so a drag keeps measuring
            // from where the press happened.
            if (type == EventTriggerType.PointerDown || type == EventTriggerType.BeginDrag || !pressRects.ContainsKey(target))
            {
                pressRects[target] = rect.ScreenRect();
            }

            Rect area = pressRects[target];
            List<float> numbers = new List<float>();
            PointerEventData data = new PointerEventData(null);
            List<KeyCode> held = new List<KeyCode>();
            foreach (string option in options)
            {
                // Numbers are the x and then the y offset, and any further numbers are ignored.
                // The word 'right' selects the right button, and every other word is read as a key
                // to hold.
                if (float.TryParse(option, NumberStyles.Float, CultureInfo.InvariantCulture, out float number)) numbers.Add(number);
                else if (option.ToLowerInvariant() == "right") data.button = PointerEventData.InputButton.Right;
                else held.Add(KeyFromName(option));
            }

            float scale = rect.CanvasScale();
            // Offsets are in UI units and are scaled to pixels. The top edge is taken as area.y +
            // area.height and y counts down from it. For an area at (100, 200) of size 300x50 with
            // scale 2 and options '10 5', x = 100 + 20 = 120 and y = 250 - 10 = 240; with no
            // numbers the point is the centre, (250, 225).
            float x = numbers.Count > 0 ? area.x + numbers[0] * scale : area.x + area.width / 2f;
            float y = numbers.Count > 1 ? area.y + area.height - numbers[1] * scale : area.y + area.height / 2f;
            data.position = new Vector2(x, y);
            // The held keys are set before the event is sent, so handlers that read the modifier
            // state see them.
            Input.Hold(held);
            // A null result is reported rather than thrown, so the script goes on.
            if (PointerDispatch.Send(target, type, data) == null) Console.WriteLine("(nothing under " + target.name + " takes " + type + ")");
        }

        private void Show(GameObject under)
        {
            foreach (GameObject go in HierarchyOrder(under))
            {
                // Inactive objects are skipped, and children of an inactive object are not active
                // in the hierarchy either.
                if (!go.activeInHierarchy) continue;
                string shown = null;
                // Only the first matching kind is shown, checked in this order: Text, Toggle,
                // Slider, Scrollbar.
                if (go.GetComponent<Text>() != null) shown = go.GetComponent<Text>().text;
                else if (go.GetComponent<Toggle>() != null) shown = go.GetComponent<Toggle>().isOn ? "[x]" : "[ ]";
                else if (go.GetComponent<Slider>() != null) shown = "slider " + Format(go.GetComponent<Slider>().value);
                else if (go.GetComponent<Scrollbar>() != null) shown = "scrollbar " + Format(go.GetComponent<Scrollbar>().value);
                // Text that spans several lines is indented under its path, so each object's entry
                // stays visually grouped.
                if (shown != null) Console.WriteLine(PathOf(go) + ": " + shown.TrimEnd().Replace("\n", "\n    "));
            }
        }

        private void Add(string path, string typeName)
        {
            // Only Component types are considered when looking up the type to add.
            Type type = FindType(typeName, t => typeof(Component).IsAssignableFrom(t));
            // When nothing matches the path, a new object is created and named after the last
            // segment of the path.
            GameObject go = TryFind(path) ?? new GameObject(path.Split('/').Last());
            go.AddComponent(type);
            Console.WriteLine("added " + type.Name + " to " + PathOf(go));
        }

        /// <summary>set OBJECT COMPONENT FIELD VALUE sets a public field (or property); get OBJECT COMPONENT FIELD shows it.</summary>
        private void SetMember(List<string> words, bool assign)
        {
            Component component = FindComponent(Find(Word(words, 1)), Word(words, 2));
            string name = Word(words, 3);
            FieldInfo field = component.GetType().GetField(name, BindingFlags.Public | BindingFlags.Instance);
            // A field takes precedence over a property with the same name.
            PropertyInfo property = field == null ? component.GetType().GetProperty(name, BindingFlags.Public | BindingFlags.Instance) : null;
            // Get accepts a read-only property, while set needs one that can be written.
            if (field == null && (property == null || (assign && !property.CanWrite))) throw new PlayerException(component.GetType().Name + " has no public field '" + name + "'");
            if (assign)
            {
                // The value is the rest of the line rejoined with single spaces, so JSON
                // containing spaces can be given.
                object value = Parse(string.Join(" ", words.Skip(4)), field != null ? field.FieldType : property.PropertyType);
                if (field != null) field.SetValue(component, value);
                else property.SetValue(component, value);
            }
            // After a set, the value is read back from the component and printed, so the output
            // shows what the component now holds.
            Console.WriteLine(component.GetType().Name + "." + name + " = " + Format(field != null ? field.GetValue(component) : property.GetValue(component)));
        }

        /// <summary>call PATH COMPONENT METHOD ARGS, or call static TYPE METHOD ARGS for a static class.</summary>
        private void Call(List<string> words)
        {
            // 'static' in the object position makes the next word a type name, and the call then
            // looks for a static method on any loaded type.
            bool isStatic = Word(words, 1) == "static";
            Component component = isStatic ? null : FindComponent(Find(Word(words, 1)), Word(words, 2));
            Type type = isStatic ? FindType(Word(words, 2), t => true) : component.GetType();
            string name = Word(words, 3);
            List<string> args = words.Skip(4).ToList();
            BindingFlags flags = BindingFlags.Public | (isStatic ? BindingFlags.Static : BindingFlags.Instance);
            foreach (MethodInfo method in type.GetMethods(flags).Where(m => m.Name == name))
            {
                ParameterInfo[] parameters = method.GetParameters();
                // An overload fits when every given argument has a parameter and every remaining
                // parameter has a default. For Foo(int a, int b = 2), 'call X C Foo 5' passes 5
                // and 2.
                if (args.Count > parameters.Length || parameters.Skip(args.Count).Any(p => !p.HasDefaultValue)) continue;
                // Overloads are tried in the order reflection returns them. An argument that fails
                // to parse throws at once, and the next overload is not tried.
                object[] values = parameters.Select((p, i) => i < args.Count ? Parse(args[i], p.ParameterType) : p.DefaultValue).ToArray();
                // For a static method, component is null, which is what Invoke expects.
                object result = method.Invoke(component, values);
                // A void method prints nothing, while a method returning null prints 'null'.
                if (method.ReturnType != typeof(void)) Console.WriteLine("=> " + Format(result));
                return;
            }
            throw new PlayerException(type.Name + " has no public method " + name + " taking " + args.Count + " argument(s)");
        }

        private static Type FindType(string typeName, Func<Type, bool> wanted)
        {
            // Every loaded assembly is searched, and the first type that passes the filter and
            // matches by short or full name is taken. When two types share a short name, the one
            // found first is used.
            return AppDomain.CurrentDomain.GetAssemblies().SelectMany(a => a.GetTypes())
                .FirstOrDefault(t => wanted(t) && (t.Name == typeName || t.FullName == typeName))
                ?? throw new PlayerException("no type '" + typeName + "'");
        }

        private object Parse(string text, Type type)
        {
            CultureInfo invariant = CultureInfo.InvariantCulture;
            try
            {
                // 'null' gives null only for reference types; for a value type the text falls
                // through to the usual parsing.
                if (text == "null" && !type.IsValueType) return null;
                if (type == typeof(string)) return text;
                // Besides true and false in any case, 'on' and '1' give true and 'off' and '0'
                // give false. Any other text reaches bool.Parse, which throws.
                if (type == typeof(bool)) return text == "on" || text == "1" || (text != "off" && text != "0" && bool.Parse(text));
                if (type.IsEnum) return Enum.Parse(type, text, true);
                // Primitives are converted with the invariant culture, so decimals are always
                // written with a dot.
                if (type.IsPrimitive) return Convert.ChangeType(text, type, invariant);
                // '@PATH' names an object. A GameObject target gets the object itself, and any
                // other Unity Object type gets the object's first component of that type.
                if (typeof(UnityEngine.Object).IsAssignableFrom(type) && text.StartsWith("@"))
                {
                    GameObject go = Find(text.Substring(1));
                    return type == typeof(GameObject) ? go : (object)go.components.FirstOrDefault(type.IsInstanceOfType) ?? throw new PlayerException(go.name + " has no " + type.Name);
                }
                // Types marked [Serializable] are read as JSON through JsonUtility.FromJson<T>,
                // which is built by reflection because the type is known only at run time.
                if (type.IsDefined(typeof(SerializableAttribute), false))
                {
                    return typeof(JsonUtility).GetMethod("FromJson").MakeGenericMethod(type).Invoke(null, new object[] { text });
                }
            }
            catch (Exception e) when (!(e is PlayerException))
            {
                // A PlayerException passes the filter unchanged. Any other exception becomes a
                // message naming the text and the type, preferring the inner message that a
                // reflected call wraps.
                throw new PlayerException("'" + text + "' is not a " + type.Name + ": " + (e.InnerException ?? e).Message);
            }
            // Structs that are not [Serializable], and non-Unity classes, cannot be given as text.
            throw new PlayerException("cannot give a " + type.Name + " as text");
        }

        private static string Format(object value)
        {
            if (value == null) return "null";
            // IFormattable is checked first, so numbers print in the invariant culture, the same
            // form Parse reads.
            if (value is IFormattable formattable) return formattable.ToString(null, CultureInfo.InvariantCulture);
            if (value is UnityEngine.Object obj) return obj.name;
            // Strings are kept out of the JSON branch and print as themselves.
            if (value.GetType().IsDefined(typeof(SerializableAttribute), false) && !(value is string)) return JsonUtility.ToJson(value, false);
            return value.ToString();
        }

        private static KeyCode KeyFromName(string name)
        {
            switch (name.ToLowerInvariant())
            {
                // Short modifier names map to the left-hand keys.
                case "ctrl": case "control": return KeyCode.LeftControl;
                case "shift": return KeyCode.LeftShift;
                case "alt": return KeyCode.LeftAlt;
                case "cmd": case "command": return KeyCode.LeftCommand;
                case "1": return KeyCode.Alpha1;
                case "2": return KeyCode.Alpha2;
            }
            // Other bare numbers are refused, because Enum.TryParse would accept them as numeric
            // KeyCode values. Only '1' and '2' are mapped, to the Alpha keys.
            if (Enum.TryParse(name, true, out KeyCode key) && !int.TryParse(name, out _)) return key;
            throw new PlayerException("no key '" + name + "': " + string.Join(", ", Enum.GetNames(typeof(KeyCode)).Skip(1)));
        }

        private static EventTriggerType PointerType(string name)
        {
            switch (name.ToLowerInvariant())
            {
                case "down": return EventTriggerType.PointerDown;
                case "up": return EventTriggerType.PointerUp;
                case "click": return EventTriggerType.PointerClick;
                case "begindrag": return EventTriggerType.BeginDrag;
                case "drag": return EventTriggerType.Drag;
                case "enddrag": return EventTriggerType.EndDrag;
                case "enter": return EventTriggerType.PointerEnter;
                case "exit": return EventTriggerType.PointerExit;
            }
            throw new PlayerException("no pointer event '" + name + "': down, up, click, begindrag, drag, enddrag, enter, exit");
        }

        /// <summary>An object by its name or the end of its path; an active one first, the first in the hierarchy.
        /// '*' in a name stands for any characters (LayerRow_*/Name); PATH#N takes the Nth active match.</summary>
        private GameObject Find(string path)
        {
            return TryFind(path) ?? throw new PlayerException("no object '" + path + "'");
        }

        private GameObject TryFind(string path)
        {
            int hash = path.LastIndexOf('#'), nth = 0;
            // '#N' is split off only when the '#' is not the first character and a number follows
            // it. Otherwise the whole text, '#' included, is the name.
            if (hash > 0 && int.TryParse(path.Substring(hash + 1), out nth)) path = path.Substring(0, hash);
            // The path becomes a regular expression anchored at a '/' and at the end. 'Row/Name'
            // matches 'Canvas/Row/Name' but not 'Canvas/MyRow/Name', and '*' matches within a
            // single segment only.
            Regex suffix = new Regex("/" + Regex.Escape(path.Trim('/')).Replace("\\*", "[^/]*") + "$");
            List<GameObject> matches = HierarchyOrder(null).Where(go => suffix.IsMatch("/" + PathOf(go))).ToList();
            List<GameObject> active = matches.Where(go => go.activeInHierarchy).ToList();
            // With #N only active matches count, and N starts at 1. An N past the last match gives
            // null, which Find reports as no object; '#0' counts as no index.
            if (nth > 0) return active.ElementAtOrDefault(nth - 1);
            if (active.Count > 1) Console.WriteLine("(" + active.Count + " objects match '" + path + "'; using " + PathOf(active[0]) + ")");
            // An inactive match is returned only when no active one exists.
            return active.FirstOrDefault() ?? matches.FirstOrDefault();
        }

        private static Component FindComponent(GameObject go, string typeName)
        {
            // Matching is on short or full type name, and the first component in the object's list
            // that matches is returned.
            return go.components.FirstOrDefault(c => c.GetType().Name == typeName || c.GetType().FullName == typeName)
                ?? throw new PlayerException(go.name + " has no component " + typeName);
        }

        private static T Require<T>(GameObject go) where T : Component
        {
            return go.GetComponent<T>() ?? throw new PlayerException(go.name + " has no " + typeof(T).Name);
        }

        private static List<GameObject> HierarchyOrder(GameObject under)
        {
            List<GameObject> ordered = new List<GameObject>();
            // Objects that are not in the live list are skipped together with their subtrees.
            List<GameObject> all = EngineLoop.LiveGameObjects();
            HashSet<GameObject> live = new HashSet<GameObject>(all);
            Action<GameObject> visit = null;
            visit = go =>
            {
                // Order is depth-first with parents before children, and roots come in the order
                // LiveGameObjects gives them.
                ordered.Add(go);
                foreach (Transform child in go.transform.children) if (live.Contains(child.gameObject)) visit(child.gameObject);
            };
            if (under != null) visit(under);
            else foreach (GameObject root in all.Where(go => (object)go.transform.parent == null)) visit(root);
            return ordered;
        }

        private static string PathOf(GameObject go)
        {
            // The path joins names with '/' from the root down.
            return (object)go.transform.parent == null ? go.name : PathOf(go.transform.parent.gameObject) + "/" + go.name;
        }

        private static string Word(List<string> words, int index)
        {
            // The error names the verb, so the user knows which command was short of words.
            if (index >= words.Count) throw new PlayerException("'" + words[0] + "' needs more words; see the README");
            return words[index];
        }

        /// <summary>Words split at spaces; 'single quotes' keep spaces (double quotes stay, for JSON).</summary>
        private static List<string> Split(string line)
        {
            List<string> words = new List<string>();
            StringBuilder word = new StringBuilder();
            bool quoted = false;
            // The extra space flushes the last word.
            foreach (char c in line + " ")
            {
                // A single quote toggles quoting and is dropped. 'a 'b c'' gives the two words a
                // and 'b c', an unclosed quote runs to the end of the line, and '' alone adds no
                // word.
                if (c == '\'') quoted = !quoted;
                else if (c == ' ' && !quoted)
                {
                    if (word.Length > 0) words.Add(word.ToString());
                    word.Clear();
                }
                else word.Append(c);
            }
            return words;
        }

        /// <summary>
        /// This marks errors meant for the user: Execute prints only their message, while other
        /// exceptions go to the engine's exception log.
        /// </summary>
        private sealed class PlayerException : Exception
        {
            public PlayerException(string message) : base(message)
            {
            }
        }

        /// <summary>Console input for the program's own reads (the file dialogs): the next line of the commands.</summary>
        private sealed class CommandLineReader : TextReader
        {
            private readonly BlockingCollection<string> lines;

            public CommandLineReader(BlockingCollection<string> lines)
            {
                this.lines = lines;
            }

            public override string ReadLine()
            {
                // This blocks until a line arrives, and returns null once the input is complete
                // and empty, as a reader at end of stream does.
                if (!lines.TryTake(out string line, Timeout.Infinite)) return null;
                // The answer is echoed with '> ' like a command, so a transcript shows what each
                // dialog was given.
                Console.WriteLine("> " + line);
                return line;
            }
        }
    }
}
