/*
 * Builds the piano roll's uGUI controls in code and holds the math that maps the grid view to
 * beats and pitches. Each control factory places its root by its top-left corner inside the
 * parent. The composite controls (toggle, input field, slider, scrollbar) are stacked from
 * CreateLayer panels, and raycastTarget is switched back on only for the parts that must take the
 * pointer. Tooltips send pointer enter and exit events through EventTrigger entries into the
 * shared tooltipText label. The view helpers share viewStartBeat: PianoRollMaxViewStartBeat bounds
 * the scroll, ClampPianoRollViewStart keeps viewStartBeat inside that bound, and
 * SyncGridHorizontalScrollbar then mirrors the result onto the scrollbar.
 */
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace DAWCito.Diagnostics
{
    /// <summary>
    /// basicpianoroll2 UI helpers: runtime-built uGUI objects anchored at the top left of their parent, event
    /// triggers and tooltips, and the piano-roll view (snap, pitch rows, horizontal scroll range).
    /// </summary>
    public sealed partial class BasicPianoRollController : MonoBehaviour
    {
        /// <summary>
        /// Adds a camera only when Camera.main finds none, so calling this again does not stack
        /// cameras.
        /// </summary>
        private void EnsureCamera()
        {
            if (Camera.main != null)
            {
                return;
            }

            GameObject cameraObject = new GameObject("Main Camera");
            Camera cam = cameraObject.AddComponent<Camera>();
            cam.clearFlags = CameraClearFlags.SolidColor;
            cam.backgroundColor = new Color(0.018f, 0.026f, 0.031f, 1f);
            // Camera.main looks cameras up by this tag, so the tag is what makes the next
            // EnsureCamera call return early instead of creating another camera.
            cameraObject.tag = "MainCamera";
        }

        /// <summary>
        /// uGUI buttons, toggles, fields and scrollbars receive pointer input only through an
        /// EventSystem, so one is created when the scene has none.
        /// </summary>
        private void EnsureEventSystem()
        {
            if (FindObjectOfType<EventSystem>() != null)
            {
                return;
            }

            GameObject eventSystemObject = new GameObject("EventSystem");
            eventSystemObject.AddComponent<EventSystem>();
            // The input module turns mouse and keyboard input into the pointer and submit events
            // that the EventSystem sends to the controls.
            eventSystemObject.AddComponent<StandaloneInputModule>();
        }

        /// <summary>A panel with an Image that takes no pointer events until a caller turns raycastTarget on.</summary>
        private RectTransform CreateLayer(Transform parent, string name, Vector2 position, Vector2 size, Color color)
        {
            // Anchors and pivot all sit at the parent's top left, so anchoredPosition is the
            // offset of this panel's top-left corner and sizeDelta is its full size. For example,
            // (3, -3) in CreateToggle puts the checkmark 3 units right of and below the box's
            // corner, so y grows more negative going down.
            GameObject go = new GameObject(name, typeof(RectTransform), typeof(Image));
            go.transform.SetParent(parent, false);
            RectTransform rect = go.GetComponent<RectTransform>();
            rect.anchorMin = new Vector2(0f, 1f);
            rect.anchorMax = new Vector2(0f, 1f);
            rect.pivot = new Vector2(0f, 1f);
            rect.anchoredPosition = position;
            rect.sizeDelta = size;
            Image image = go.GetComponent<Image>();
            image.color = color;
            // With raycastTarget on, a decorative panel would catch clicks meant for controls
            // under it.
            image.raycastTarget = false;
            return rect;
        }

        private Text CreateText(Transform parent, string name, string text, int size, FontStyle style, Vector2 position, Vector2 dimensions, Color color)
        {
            // The font is loaded on the first call and kept in cachedUiFont, so every later label
            // reuses the same Font object.
            if (cachedUiFont == null)
            {
                cachedUiFont = Resources.GetBuiltinResource<Font>("LegacyRuntime.ttf");
            }

            GameObject go = new GameObject(name, typeof(RectTransform), typeof(Text));
            go.transform.SetParent(parent, false);
            RectTransform rect = go.GetComponent<RectTransform>();
            rect.anchorMin = new Vector2(0f, 1f);
            rect.anchorMax = new Vector2(0f, 1f);
            rect.pivot = new Vector2(0f, 1f);
            rect.anchoredPosition = position;
            rect.sizeDelta = dimensions;
            Text label = go.GetComponent<Text>();
            label.text = text;
            label.font = cachedUiFont;
            label.fontSize = size;
            label.fontStyle = style;
            label.color = color;
            // Labels let the pointer pass through, so the text on a button does not take clicks
            // away from the button itself.
            label.raycastTarget = false;
            return label;
        }

        private Button CreateButton(Transform parent, string name, string label, Vector2 position, Vector2 dimensions, UnityAction action, string tooltip = null)
        {
            GameObject go = new GameObject(name, typeof(RectTransform), typeof(Image), typeof(Button));
            go.transform.SetParent(parent, false);
            RectTransform rect = go.GetComponent<RectTransform>();
            rect.anchorMin = new Vector2(0f, 1f);
            rect.anchorMax = new Vector2(0f, 1f);
            rect.pivot = new Vector2(0f, 1f);
            rect.anchoredPosition = position;
            rect.sizeDelta = dimensions;
            go.GetComponent<Image>().color = new Color(0.17f, 0.23f, 0.26f, 1f);
            Button button = go.GetComponent<Button>();
            button.onClick.AddListener(action);
            // The label is made at the button's size here and then re-anchored below.
            Text text = CreateText(go.transform, "Text", label, 10, FontStyle.Bold, Vector2.zero, dimensions, new Color(0.94f, 0.98f, 1f, 1f));
            RectTransform textRect = text.GetComponent<RectTransform>();
            // Stretch anchors from (0,0) to (1,1) with a zero sizeDelta make the label fill the
            // button exactly and follow it if the button is resized.
            textRect.anchorMin = Vector2.zero;
            textRect.anchorMax = Vector2.one;
            textRect.pivot = new Vector2(0.5f, 0.5f);
            textRect.anchoredPosition = Vector2.zero;
            textRect.sizeDelta = Vector2.zero;
            text.alignment = TextAnchor.MiddleCenter;
            // A null or blank tooltip adds no EventTrigger at all.
            if (!string.IsNullOrWhiteSpace(tooltip))
            {
                AddTooltip(go, tooltip);
            }
            return button;
        }

        private Toggle CreateToggle(Transform parent, string name, bool isOn, Vector2 position, UnityAction<bool> onValueChanged)
        {
            // The 16×16 box is the click target, and the 10×10 checkmark inset by 3 units leaves
            // an even border (3 + 10 + 3 = 16). The Toggle shows or hides the checkmark as isOn
            // changes.
            RectTransform box = CreateLayer(parent, name, position, new Vector2(16f, 16f), new Color(0.17f, 0.23f, 0.26f, 1f));
            box.GetComponent<Image>().raycastTarget = true;
            RectTransform checkmark = CreateLayer(box, "Checkmark", new Vector2(3f, -3f), new Vector2(10f, 10f), new Color(1f, 0.62f, 0.19f, 1f));
            Toggle toggle = box.gameObject.AddComponent<Toggle>();
            toggle.targetGraphic = box.GetComponent<Image>();
            toggle.graphic = checkmark.GetComponent<Image>();
            // isOn is set before the listener is attached, so the starting value does not run
            // onValueChanged.
            toggle.isOn = isOn;
            toggle.onValueChanged.AddListener(onValueChanged);
            return toggle;
        }

        private InputField CreateInputField(Transform parent, string name, string text, Vector2 position, Vector2 size, UnityAction<string> onEndEdit)
        {
            RectTransform field = CreateLayer(parent, name, position, size, new Color(0.11f, 0.14f, 0.16f, 1f));
            field.GetComponent<Image>().raycastTarget = true;
            // The text starts 4 units in from the left and is size.x − 8 wide, which leaves a
            // 4-unit margin on both sides. Mathf.Max keeps the width at least 1, so a field 6
            // units wide gets a 1-unit label instead of a −2 one.
            Text textComponent = CreateText(field, "Text", text, 11, FontStyle.Normal, new Vector2(4f, 0f), new Vector2(Mathf.Max(1f, size.x - 8f), size.y), new Color(0.94f, 0.98f, 1f, 1f));
            textComponent.alignment = TextAnchor.MiddleLeft;
            InputField input = field.gameObject.AddComponent<InputField>();
            input.targetGraphic = field.GetComponent<Image>();
            input.textComponent = textComponent;
            input.text = text;
            input.onEndEdit.AddListener(onEndEdit);
            return input;
        }

        private Slider CreateSlider(Transform parent, string name, Vector2 position, Vector2 size, UnityAction<float> onValueChanged)
        {
            // The fill starts zero-wide and the handle 8 units wide. The Slider places both from
            // its value in 0..1, so onValueChanged always reports a fraction of the track.
            RectTransform track = CreateLayer(parent, name, position, size, new Color(0.11f, 0.14f, 0.16f, 1f));
            track.GetComponent<Image>().raycastTarget = true;
            RectTransform fill = CreateLayer(track, "Fill", Vector2.zero, new Vector2(0f, size.y), new Color(1f, 0.55f, 0.15f, 0.8f));
            RectTransform handle = CreateLayer(track, "Handle", Vector2.zero, new Vector2(8f, size.y), new Color(0.94f, 0.98f, 1f, 1f));
            Slider slider = track.gameObject.AddComponent<Slider>();
            slider.targetGraphic = handle.GetComponent<Image>();
            slider.fillRect = fill;
            slider.handleRect = handle;
            slider.minValue = 0f;
            slider.maxValue = 1f;
            slider.onValueChanged.AddListener(onValueChanged);
            return slider;
        }

        private Scrollbar CreateScrollbar(Transform parent, string name, Vector2 position, Vector2 size, bool vertical)
        {
            RectTransform scrollbarRect = CreateLayer(parent, name, position, size, new Color(0.12f, 0.15f, 0.17f, 1f));
            scrollbarRect.GetComponent<Image>().raycastTarget = true;

            // Anchors stretched from (0,0) to (1,1) with zero offsets make the sliding area cover
            // the whole bar, whatever size it was created with. The handle moves inside this area.
            RectTransform slidingArea = CreateLayer(scrollbarRect, "Sliding Area", Vector2.zero, size, new Color(0f, 0f, 0f, 0f));
            slidingArea.anchorMin = Vector2.zero;
            slidingArea.anchorMax = Vector2.one;
            slidingArea.offsetMin = Vector2.zero;
            slidingArea.offsetMax = Vector2.zero;

            // The handle starts 84 units long along the scroll direction and takes the bar's full
            // thickness across it.
            RectTransform handle = CreateLayer(slidingArea, "Handle", Vector2.zero, vertical ? new Vector2(size.x, 84f) : new Vector2(84f, size.y), new Color(0.45f, 0.84f, 0.98f, 1f));
            handle.GetComponent<Image>().raycastTarget = true;

            Scrollbar scrollbar = scrollbarRect.gameObject.AddComponent<Scrollbar>();
            scrollbar.direction = vertical ? Scrollbar.Direction.TopToBottom : Scrollbar.Direction.LeftToRight;
            scrollbar.targetGraphic = handle.GetComponent<Image>();
            scrollbar.handleRect = handle;
            // These are starting values. For the grid's horizontal bar,
            // SyncGridHorizontalScrollbar later overwrites both from the view range.
            scrollbar.size = 0.35f;
            scrollbar.value = 0f;
            return scrollbar;
        }

        private void AddTrigger(EventTrigger trigger, EventTriggerType type, UnityAction<BaseEventData> callback)
        {
            // Each call appends a new entry, so calling this twice for the same event type runs
            // both callbacks rather than replacing the first.
            EventTrigger.Entry entry = new EventTrigger.Entry { eventID = type };
            entry.callback.AddListener(callback);
            trigger.triggers.Add(entry);
        }

        /// <summary>Shows the text in the toolbar's Tooltip line while the pointer is over the object.</summary>
        private void AddTooltip(GameObject target, string text)
        {
            // An existing EventTrigger is reused, so adding a tooltip keeps any triggers already
            // on the object.
            EventTrigger trigger = target.GetComponent<EventTrigger>();
            if (trigger == null)
            {
                trigger = target.AddComponent<EventTrigger>();
            }

            AddTrigger(trigger, EventTriggerType.PointerEnter, _ =>
            {
                if (tooltipText != null) tooltipText.text = text;
            });
            AddTrigger(trigger, EventTriggerType.PointerExit, _ =>
            {
                // The line is cleared only if it still shows this object's text, so a tooltip
                // written since by another object is left in place.
                if (tooltipText != null && tooltipText.text == text) tooltipText.text = string.Empty;
            });
        }

        private void ClearChildren(Transform parent)
        {
            // The loop runs from the last index down because each removal shifts the indices after
            // it.
            for (int i = parent.childCount - 1; i >= 0; i--)
            {
                Transform child = parent.GetChild(i);
                // Destroy takes effect only at the end of the frame. Detaching first means
                // childCount and anything rebuilt under the parent right away no longer see the
                // old children.
                child.SetParent(null, false);
                Destroy(child.gameObject);
            }
        }

        private float Snap(float beat)
        {
            // With snapping off or a non-positive grid, the beat is only kept from going below 0.
            if (!snapEnabled || snapBeats <= 0f)
            {
                return Mathf.Max(0f, beat);
            }
            // This rounds to the nearest grid step. For example, with snapBeats 0.25 and beat
            // 1.13: 1.13 / 0.25 = 4.52, which rounds to 5, giving 1.25. A negative result is
            // clamped to 0.
            return Mathf.Max(0f, Mathf.Round(beat / snapBeats) * snapBeats);
        }

        /// <summary>The pitch of the grid row at a y below the grid's top edge (negative, in the grid's local units).</summary>
        private int PitchFromLocalY(float localY)
        {
            // At least 12 rows count as visible, even when the grid height fits fewer.
            int visibleRows = Mathf.Max(12, Mathf.FloorToInt((GridHeight - RulerHeight) / RowHeight));
            // topPitch is the pitch shown on the first row under the ruler. Scrolling by
            // pitchScrollSemitones moves it down from highestMidiNote, but never below
            // lowestMidiNote.
            int topPitch = Mathf.Clamp(highestMidiNote - pitchScrollSemitones, lowestMidiNote, highestMidiNote);
            int bottomPitch = Mathf.Max(lowestMidiNote, topPitch - visibleRows + 1);
            // localY is negative below the top edge, so −localY is the distance down. For example,
            // with a 20-unit ruler and 14-unit rows, localY −50 gives (50 − 20) / 14 = 2.14, so
            // row 2 and pitch topPitch − 2. A y inside the ruler gives a negative row, which the
            // clamp turns into topPitch; a y past the last row gives bottomPitch.
            int row = Mathf.FloorToInt((-localY - RulerHeight) / RowHeight);
            return Mathf.Clamp(topPitch - row, bottomPitch, topPitch);
        }

        /// <summary>How far the piano roll scrolls: to one bar past the song, at least 32 beats of timeline.</summary>
        private float PianoRollMaxViewStartBeat()
        {
            // For example, a 40-beat song with the playhead at 10 gives max(32, 44) = 44 timeline
            // beats, and with 16 visible beats the view can start at up to 28. A 10-beat song
            // still gets 32 beats.
            float timelineBeats = Mathf.Max(32f, Mathf.Max(SongLengthBeats(), playheadBeat) + 4f);
            return Mathf.Max(0f, timelineBeats - PianoRollVisibleBeats);
        }

        private void ClampPianoRollViewStart()
        {
            // viewStartBeat should be clamped here before SyncGridHorizontalScrollbar reads it, so
            // the scrollbar value stays within 0..1.
            viewStartBeat = Mathf.Clamp(viewStartBeat, 0f, PianoRollMaxViewStartBeat());
        }

        private void SyncGridHorizontalScrollbar()
        {
            if (gridHorizontalScrollbar == null)
            {
                return;
            }

            float maxStart = PianoRollMaxViewStartBeat();
            // The handle size is the visible share of the whole range. For example, 16 / (16 + 28)
            // ≈ 0.36. When maxStart is 0, the size is 1 and the value is 0, which also avoids
            // dividing by zero.
            gridHorizontalScrollbar.size = Mathf.Clamp01(PianoRollVisibleBeats / (PianoRollVisibleBeats + maxStart));
            // SetValueWithoutNotify moves the handle without firing onValueChanged, so mirroring
            // the view does not feed back into the scroll callback.
            gridHorizontalScrollbar.SetValueWithoutNotify(maxStart > 0f ? viewStartBeat / maxStart : 0f);
        }

        private static string Shorten(string value, int maxLength)
        {
            if (string.IsNullOrEmpty(value))
            {
                return "{}";
            }
            // A long value is cut so that the result, "..." included, is exactly maxLength
            // characters long. For example, 15 characters with maxLength 10 keep 7 characters and
            // add "...".
            return value.Length <= maxLength ? value : value.Substring(0, maxLength - 3) + "...";
        }

        private static bool IsBlackKey(int pitch)
        {
            // Adding 12 before the second modulo keeps the pitch class in 0..11 for negative
            // pitches: −1 % 12 is −1, −1 + 12 = 11, and 11 % 12 = 11. The classes 1, 3, 6, 8 and
            // 10 are C#, D#, F#, G# and A#.
            int pc = ((pitch % 12) + 12) % 12;
            return pc == 1 || pc == 3 || pc == 6 || pc == 8 || pc == 10;
        }

        private static string PitchName(int pitch)
        {
            string[] names = { "C", "C#", "D", "D#", "E", "F", "F#", "G", "G#", "A", "A#", "B" };
            int pc = ((pitch % 12) + 12) % 12;
            // Octaves are numbered so that MIDI 60 gives 60 / 12 − 1 = 4, which is "C4", and 61
            // gives "C#4".
            int octave = (pitch / 12) - 1;
            return names[pc] + octave;
        }
    }
}
