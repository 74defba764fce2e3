/*
 * Builds the piano-roll diagnostic screen at runtime and seeds its default data. BuildUi creates a
 * screen-space overlay canvas scaled from a 1600x900 reference, with a full-screen root that holds
 * a transparent content layer, a log panel and two screen scrollbars. The content layer is the
 * parent for the toolbar, piano roll, legend and DAW blocks (channel rack, track area, mixer). The
 * build and draw steps store the roots and text components they create in fields that later draw
 * calls and handlers rely on. The remaining helpers seed fallback notes, default channel-rack
 * channels and a first track-area layer from shared id and number counters.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using DAWCito.PianoRoll;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace DAWCito.Diagnostics
{
    public sealed partial class BasicPianoRollController : MonoBehaviour
    {
        /// <summary>
        /// Replaces every note of the given layer, or of the selected layer when null is passed,
        /// with a fixed eight-note phrase, and makes that layer the selected one.
        /// </summary>
        private void BuildFallbackNotes(MidiLayerData targetLayer)
        {
            targetLayer = targetLayer ?? midiLayerManager.GetSelectedLayer();
            List<LayerMidiNoteData> notes = targetLayer.notes;
            // Selecting the target layer first means a layer passed in explicitly also becomes the
            // one other code gets from GetSelectedLayer.
            midiLayerManager.SelectLayer(targetLayer.layerId);
            // Existing notes are discarded rather than merged, so calling this twice leaves eight
            // notes, not sixteen.
            notes.Clear();
            int[] pitches = { 60, 64, 67, 72, 71, 69, 67, 64 };
            // Notes are spaced half a beat apart and last 0.45 beats, leaving a 0.05-beat gap. For
            // example, i = 3 gives startBeat 1.5 and pitch 72, ending at 1.95 before the next note
            // starts at 2.0.
            for (int i = 0; i < pitches.Length; i++)
            {
                // Each note takes the next value of the shared nextNoteId counter, so ids continue
                // from any earlier notes and are not reset to start at zero.
                notes.Add(
                    new LayerMidiNoteData
                    {
                        noteId = nextNoteId++,
                        startBeat = i * 0.5f,
                        durationBeats = 0.45f,
                        pitch = pitches[i],
                        velocity = 96,
                        channel = 0,
                    }
                );
            }

            // Recorded as the imported count, so after this call it is 8.
            importedNoteCount = notes.Count;
            AppendLog("Fallback MIDI creado en " + targetLayer.layerName + ".");
        }

        /// <summary>
        /// Creates the whole canvas hierarchy and stores its roots, text components and scrollbars
        /// in fields. It has to run before any draw or refresh code that reads those fields.
        /// </summary>
        private void BuildUi()
        {
            // The canvas object is created with all four components at once, so the GetComponent
            // calls below always find them.
            GameObject canvasObj = new GameObject(
                "basicpianoroll Canvas",
                typeof(RectTransform),
                typeof(Canvas),
                typeof(CanvasScaler),
                typeof(GraphicRaycaster)
            );
            Canvas canvas = canvasObj.GetComponent<Canvas>();
            // Overlay mode draws the UI on top of the scene without needing a camera.
            canvas.renderMode = RenderMode.ScreenSpaceOverlay;
            CanvasScaler scaler = canvasObj.GetComponent<CanvasScaler>();
            // With ScaleWithScreenSize, every position and size in this file is in 1600x900
            // reference units, and the canvas scales them to the real screen.
            scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
            scaler.referenceResolution = new Vector2(1600f, 900f);

            // Created at the reference size, then re-anchored below to fill the canvas.
            RectTransform screenRoot = CreateLayer(
                canvasObj.transform,
                "FixedRoot",
                Vector2.zero,
                new Vector2(1600f, 900f),
                new Color(0.018f, 0.026f, 0.031f)
            );
            // Min anchor (0,0), max anchor (1,1) and a zero sizeDelta stretch the root to exactly
            // the canvas bounds, whatever the screen's aspect ratio.
            screenRoot.anchorMin = Vector2.zero;
            screenRoot.anchorMax = Vector2.one;
            screenRoot.sizeDelta = Vector2.zero;

            // Transparent container sized ContentWidth x ContentHeight. The scrollable blocks are
            // parented here, while the log panel and screen scrollbars are siblings on screenRoot,
            // so changes to this layer's transform do not carry them along.
            contentRoot = CreateLayer(
                screenRoot,
                "ScrollableContent",
                Vector2.zero,
                new Vector2(ContentWidth, ContentHeight),
                new Color(0f, 0f, 0f, 0f)
            );

            // In Unity UI, later siblings draw on top of earlier ones, so this call order also
            // sets the stacking order of the four blocks inside the content layer.
            BuildToolbar(contentRoot);
            BuildPianoRoll(contentRoot);
            BuildLegend(contentRoot);
            BuildDawBlocks(contentRoot);

            // Created after contentRoot, so it draws over the scrollable content.
            logPanelRoot = CreateLayer(
                screenRoot,
                "VisibleLogPanel",
                new Vector2(14f, -720f),
                new Vector2(1572f, 158f),
                new Color(0.015f, 0.022f, 0.027f, 0.92f)
            );
            // The panel's initial visibility comes from visibleLogPanelEnabled. The panel object
            // is created either way, so logText exists even while the panel is hidden.
            logPanelRoot.gameObject.SetActive(visibleLogPanelEnabled);
            logText = CreateText(
                logPanelRoot,
                "LogText",
                string.Empty,
                12,
                FontStyle.Normal,
                new Vector2(4f, -4f),
                new Vector2(1564f, 150f),
                new Color(0.86f, 0.93f, 0.95f, 1f)
            );
            // Lines wrap at the 1564-unit width and anything beyond the 150-unit height is cut off
            // rather than overflowing the panel.
            logText.alignment = TextAnchor.UpperLeft;
            logText.horizontalOverflow = HorizontalWrapMode.Wrap;
            logText.verticalOverflow = VerticalWrapMode.Truncate;

            // The last argument is false for this wide, 14-unit-high bar and true for the tall,
            // narrow bar below.
            screenHorizontalScrollbar = CreateScrollbar(
                screenRoot,
                "ScreenHorizontalScroll",
                new Vector2(18f, -884f),
                new Vector2(1518f, 14f),
                false
            );
            screenHorizontalScrollbar.onValueChanged.AddListener(OnScreenHorizontalScroll);

            screenVerticalScrollbar = CreateScrollbar(
                screenRoot,
                "ScreenVerticalScroll",
                new Vector2(1564f, -90f),
                new Vector2(14f, 780f),
                true
            );
            screenVerticalScrollbar.onValueChanged.AddListener(OnScreenVerticalScroll);
        }

        /// <summary>
        /// Lays out the top bar as rows of buttons plus a title, an instrument counter, a BPM field
        /// and three text lines on the right. Button rows sit at topBarY minus 8, 78, 108, 138 and
        /// 168, and the gap after the first row leaves room for the title line at minus 42.
        /// </summary>
        private void BuildToolbar(Transform parent)
        {
            float topBarY = PianoRollMenuTopY;
            CreateLayer(
                parent,
                "TopBar",
                new Vector2(18f, topBarY),
                new Vector2(2050f, PianoRollMenuHeight),
                new Color(0.095f, 0.126f, 0.142f, 1f)
            );

            // x is passed by reference, and each AddToolbarButton call moves it right by the
            // button width plus 6. In this row: New Project at 34, Open Project at 138, Save
            // Project at 248, Export WAV at 358.
            float x = 34f;
            float y = topBarY - 8f;
            AddToolbarButton(
                parent,
                ref x,
                y,
                "NewProjectTop",
                "New Project",
                98f,
                NewProject,
                "Create a new empty .dawcito project."
            );
            AddToolbarButton(
                parent,
                ref x,
                y,
                "OpenProjectTop",
                "Open Project",
                104f,
                OpenProject,
                "Open a .dawcito project file."
            );
            AddToolbarButton(
                parent,
                ref x,
                y,
                "SaveProjectTop",
                "Save Project",
                104f,
                SaveProject,
                "Save the current session as a .dawcito project."
            );
            AddToolbarButton(
                parent,
                ref x,
                y,
                "ExportWavTop",
                "Export WAV",
                92f,
                ExportAudio,
                "Export a WAV render."
            );
            // The title's alignment is set directly on the returned Text because no field keeps
            // that component.
            CreateText(
                    parent,
                    "Title",
                    "DAWCITO basicpianoroll2",
                    16,
                    FontStyle.Bold,
                    new Vector2(34f, topBarY - 42f),
                    new Vector2(470f, 28f),
                    new Color(0.92f, 0.96f, 0.98f, 1f)
                )
                .alignment = TextAnchor.MiddleLeft;
            // Kept in a field so the count can be changed after the build. It starts at zero.
            installedInstrumentsText = CreateText(
                parent,
                "InstalledInstruments",
                "Installed instruments: 0",
                12,
                FontStyle.Bold,
                new Vector2(540f, topBarY - 42f),
                new Vector2(300f, 28f),
                new Color(1f, 0.78f, 0.45f, 1f)
            );
            installedInstrumentsText.alignment = TextAnchor.MiddleLeft;

            // The label ends at 846 + 62 = 908, just left of the input field at 916. Both sit
            // clear of the first button row, which ends at 450.
            CreateText(
                    parent,
                    "GlobalBpmLabel",
                    "BPM",
                    22,
                    FontStyle.Bold,
                    new Vector2(846f, topBarY - 8f),
                    new Vector2(62f, 38f),
                    new Color(0.94f, 0.98f, 1f, 1f)
                )
                .alignment = TextAnchor.MiddleRight;
            // The field's initial text comes from BpmText(), and SetBpmFromInput is passed to
            // CreateInputField as its callback.
            bpmInputField = CreateInputField(
                parent,
                "GlobalBpmInput",
                BpmText(),
                new Vector2(916f, topBarY - 8f),
                new Vector2(128f, 38f),
                SetBpmFromInput
            );
            // Font settings are changed after creation to enlarge and centre the BPM value inside
            // the 38-unit-high field.
            bpmInputField.textComponent.fontSize = 24;
            bpmInputField.textComponent.fontStyle = FontStyle.Bold;
            bpmInputField.textComponent.alignment = TextAnchor.MiddleCenter;
            AddTooltip(bpmInputField.gameObject, "Edit global project BPM.");

            // x and y are reset for each row. This transport and file row ends with Export MIDI at
            // 956, reaching x = 1048.
            x = 34f;
            y = topBarY - 78f;
            AddToolbarButton(
                parent,
                ref x,
                y,
                "Init",
                "INIT",
                58f,
                InitEngine,
                "Initialize the native DAWCito engine."
            );
            AddToolbarButton(
                parent,
                ref x,
                y,
                "Audio",
                "AUDIO",
                68f,
                StartAudio,
                "Start the selected Windows audio backend."
            );
            AddToolbarButton(
                parent,
                ref x,
                y,
                "PlaySong",
                "PLAY SONG",
                92f,
                PlaySong,
                "Play Channel Rack, Piano Roll, and Track Area from the current position."
            );
            AddToolbarButton(
                parent,
                ref x,
                y,
                "PlayPianoRoll",
                "PLAY PR",
                74f,
                PlayPianoRollBlock,
                "Play only the Piano Roll block from the current position."
            );
            AddToolbarButton(
                parent,
                ref x,
                y,
                "Stop",
                "STOP",
                62f,
                Stop,
                "Stop transport and silence active notes."
            );
            AddToolbarButton(
                parent,
                ref x,
                y,
                "Seek",
                "SEEK 0",
                70f,
                SeekStart,
                "Return the playhead to timeline sample zero."
            );
            AddToolbarButton(
                parent,
                ref x,
                y,
                "OpenVST3Browser",
                "Open VST3 Browser",
                148f,
                OpenVst3Browser,
                "Open the clean VST3 browser and scan Windows VST3 folders."
            );
            AddToolbarButton(
                parent,
                ref x,
                y,
                "LoadInst",
                "Load Instrument",
                116f,
                OpenInstrument,
                "Load WAV, SF2, SFZ, or PAT as the active instrument."
            );
            AddToolbarButton(
                parent,
                ref x,
                y,
                "NewMidi",
                "New MIDI",
                82f,
                NewMidi,
                "Create an empty MIDI clip."
            );
            AddToolbarButton(
                parent,
                ref x,
                y,
                "LoadMidi",
                "Import MIDI",
                92f,
                OpenMidi,
                "Import a .mid file into the current layer."
            );
            AddToolbarButton(
                parent,
                ref x,
                y,
                "ExportMidi",
                "Export MIDI",
                92f,
                ExportMidi,
                "Export the current MIDI layers to .mid."
            );

            // The editing-tool row holds twenty buttons whose widths and gaps add up to an end at
            // x = 1408, the widest row, still left of the text column at 1450.
            x = 34f;
            y = topBarY - 108f;
            AddToolbarButton(
                parent,
                ref x,
                y,
                "ToolSelect",
                "Select",
                64f,
                ToolSelect,
                "Select MIDI notes."
            );
            AddToolbarButton(
                parent,
                ref x,
                y,
                "ToolPencil",
                "Pencil",
                64f,
                ToolPencil,
                "Create MIDI notes with a click."
            );
            AddToolbarButton(
                parent,
                ref x,
                y,
                "ToolErase",
                "Erase",
                58f,
                ToolErase,
                "Erase notes by clicking them."
            );
            AddToolbarButton(parent, ref x, y, "ToolMove", "Move", 56f, ToolMove, "Move notes by dragging.");
            AddToolbarButton(
                parent,
                ref x,
                y,
                "ToolResize",
                "Resize",
                64f,
                ToolResize,
                "Resize notes from either edge."
            );
            AddToolbarButton(parent, ref x, y, "ToolSlice", "Slice", 56f, ToolCut, "Split a note in two.");
            AddToolbarButton(parent, ref x, y, "ToolMute", "Mute", 56f, ToolMute, "Mute or unmute selected notes.");
            AddToolbarButton(parent, ref x, y, "ToolPaint", "Paint", 58f, ToolPaint, "Paint repeated notes on the grid.");
            AddToolbarButton(
                parent,
                ref x,
                y,
                "ToolZoom",
                "Zoom",
                58f,
                ToolZoom,
                "Use grid clicks for zoom navigation."
            );
            AddToolbarButton(
                parent,
                ref x,
                y,
                "ToolVelocity",
                "Velocity",
                72f,
                ToolVelocity,
                "Show or focus per-note velocity editing."
            );
            AddToolbarButton(
                parent,
                ref x,
                y,
                "ToggleLog",
                "Log",
                46f,
                ToggleLogPanel,
                "Show or hide the visible log GameObject."
            );
            AddToolbarButton(parent, ref x, y, "Undo", "Undo", 56f, Undo, "Undo the last MIDI edit.");
            AddToolbarButton(parent, ref x, y, "Redo", "Redo", 56f, Redo, "Redo the last undone MIDI edit.");
            AddToolbarButton(
                parent,
                ref x,
                y,
                "CutSelection",
                "Cut",
                46f,
                CutSelection,
                "Cut selected notes to the clipboard."
            );
            AddToolbarButton(
                parent,
                ref x,
                y,
                "CopySelection",
                "Copy",
                54f,
                CopySelection,
                "Copy selected notes."
            );
            AddToolbarButton(
                parent,
                ref x,
                y,
                "PasteClipboard",
                "Paste",
                58f,
                PasteClipboard,
                "Paste notes at the playhead."
            );
            AddToolbarButton(
                parent,
                ref x,
                y,
                "Duplicate",
                "Duplicate",
                82f,
                DuplicateSelected,
                "Duplicate selected notes."
            );
            AddToolbarButton(
                parent,
                ref x,
                y,
                "Delete",
                "Delete",
                62f,
                DeleteSelected,
                "Delete selected notes."
            );
            AddToolbarButton(
                parent,
                ref x,
                y,
                "SelectAll",
                "Select All",
                82f,
                SelectAll,
                "Select all notes in the active layer."
            );
            AddToolbarButton(
                parent,
                ref x,
                y,
                "InvertSelection",
                "Invert Selection",
                112f,
                InvertSelection,
                "Invert the current note selection."
            );

            // The note-processing row holds twelve buttons and ends at x = 1076.
            x = 34f;
            y = topBarY - 138f;
            AddToolbarButton(
                parent,
                ref x,
                y,
                "Quant",
                "Quantize",
                76f,
                Quantize,
                "Snap selected notes to the current grid."
            );
            AddToolbarButton(
                parent,
                ref x,
                y,
                "Humanize",
                "Humanize",
                82f,
                Humanize,
                "Add small timing and velocity variation."
            );
            AddToolbarButton(
                parent,
                ref x,
                y,
                "Randomize",
                "Randomize",
                88f,
                Randomize,
                "Randomize selected note values."
            );
            AddToolbarButton(
                parent,
                ref x,
                y,
                "TransposeUp",
                "Transpose Up",
                102f,
                TransposeUp,
                "Move selected notes up one semitone."
            );
            AddToolbarButton(
                parent,
                ref x,
                y,
                "TransposeDown",
                "Transpose Down",
                118f,
                TransposeDown,
                "Move selected notes down one semitone."
            );
            AddToolbarButton(
                parent,
                ref x,
                y,
                "OctaveUp",
                "Octave Up",
                86f,
                OctaveUp,
                "Move selected notes up one octave."
            );
            AddToolbarButton(
                parent,
                ref x,
                y,
                "OctaveDown",
                "Octave Down",
                104f,
                OctaveDown,
                "Move selected notes down one octave."
            );
            AddToolbarButton(
                parent,
                ref x,
                y,
                "Legato",
                "Legato",
                62f,
                Legato,
                "Extend notes until the next selected note."
            );
            AddToolbarButton(parent, ref x, y, "Glue", "Glue", 52f, Glue, "Merge selected notes into one note.");
            AddToolbarButton(parent, ref x, y, "Split", "Split", 54f, Split, "Split selected notes in half.");
            AddToolbarButton(
                parent,
                ref x,
                y,
                "Chord",
                "Chord",
                58f,
                Chord,
                "Generate major triads from selected notes."
            );
            AddToolbarButton(
                parent,
                ref x,
                y,
                "Arpeggiator",
                "Arpeggiator",
                94f,
                Arpeggiator,
                "Stagger selected notes into an arpeggio."
            );

            // The last row holds sixteen buttons and ends at x = 1200.
            x = 34f;
            y = topBarY - 168f;
            AddToolbarButton(
                parent,
                ref x,
                y,
                "ScaleSnap",
                "Scale Snap",
                88f,
                ToggleScaleSnap,
                "Restrict selected notes to the current scale."
            );
            AddToolbarButton(
                parent,
                ref x,
                y,
                "Strum",
                "Strum",
                58f,
                Strum,
                "Offset selected chord notes like a strum."
            );
            AddToolbarButton(parent, ref x, y, "Flam", "Flam", 52f, Flam, "Generate a quick flam repeat.");
            AddToolbarButton(parent, ref x, y, "Repeat", "Repeat", 64f, Repeat, "Generate repeated MIDI notes.");
            AddToolbarButton(parent, ref x, y, "Echo", "Echo", 52f, Echo, "Generate fading echo notes.");
            AddToolbarButton(
                parent,
                ref x,
                y,
                "Probability",
                "Probability",
                88f,
                Probability,
                "Toggle selected notes between full and partial playback probability."
            );
            AddToolbarButton(
                parent,
                ref x,
                y,
                "Ratchet",
                "Ratchet",
                68f,
                Ratchet,
                "Generate tight ratchet repeats."
            );
            AddToolbarButton(parent, ref x, y, "Swing", "Swing", 58f, Swing, "Apply swing timing.");
            AddToolbarButton(parent, ref x, y, "Groove", "Groove", 62f, Groove, "Apply a simple velocity groove.");
            AddToolbarButton(
                parent,
                ref x,
                y,
                "Microtiming",
                "Microtiming",
                94f,
                ToggleMicrotiming,
                "Allow fine timing movement without grid snap."
            );
            AddToolbarButton(
                parent,
                ref x,
                y,
                "GhostNotes",
                "Ghost Notes",
                92f,
                ToggleGhostNotes,
                "Show or hide notes from ghost layers."
            );
            AddToolbarButton(
                parent,
                ref x,
                y,
                "OpenLayersMidi",
                "Layers",
                64f,
                OpenMidiLayersWindow,
                "Open MIDI layer controls."
            );
            AddToolbarButton(parent, ref x, y, "Snap", "Snap", 54f, ToggleSnap, "Enable or disable grid snap.");
            AddToolbarButton(parent, ref x, y, "Grid", "Grid", 50f, CycleGrid, "Cycle through grid divisions.");
            AddToolbarButton(
                parent,
                ref x,
                y,
                "ZoomIn",
                "Zoom +",
                66f,
                ZoomIn,
                "Zoom in horizontally."
            );
            AddToolbarButton(
                parent,
                ref x,
                y,
                "ZoomOut",
                "Zoom -",
                66f,
                ZoomOut,
                "Zoom out horizontally."
            );

            // The three text elements share x = 1450 so they sit to the right of every button row.
            // The status block spans topBarY-44 down to topBarY-122, followed by the native GUI
            // message and then the tooltip line.
            statusText = CreateText(
                parent,
                "StatusText",
                string.Empty,
                12,
                FontStyle.Bold,
                new Vector2(1450f, topBarY - 44f),
                new Vector2(600f, 78f),
                new Color(0.84f, 0.96f, 1f, 1f)
            );
            statusText.alignment = TextAnchor.UpperLeft;
            // Status text wraps within its 600-unit width instead of running off the bar.
            statusText.horizontalOverflow = HorizontalWrapMode.Wrap;
            nativeGuiMessageText = CreateText(
                parent,
                "NativeGuiMessage",
                string.Empty,
                12,
                FontStyle.Bold,
                new Vector2(1450f, topBarY - 126f),
                new Vector2(600f, 28f),
                new Color(1f, 0.78f, 0.45f, 1f)
            );
            nativeGuiMessageText.alignment = TextAnchor.MiddleLeft;
            tooltipText = CreateText(
                parent,
                "Tooltip",
                string.Empty,
                11,
                FontStyle.Normal,
                new Vector2(1450f, topBarY - 154f),
                new Vector2(600f, 20f),
                new Color(0.78f, 0.88f, 0.92f, 1f)
            );
            tooltipText.alignment = TextAnchor.MiddleLeft;
        }

        /// <summary>
        /// Creates one 24-unit-high button at (x, y) and moves x past it plus a 6-unit gap, so
        /// consecutive calls with the same x variable produce an evenly spaced row. Returns the
        /// created button.
        /// </summary>
        private Button AddToolbarButton(
            Transform parent,
            ref float x,
            float y,
            string name,
            string label,
            float width,
            UnityEngine.Events.UnityAction action,
            string tooltip
        )
        {
            Button button = CreateButton(parent, name, label, new Vector2(x, y), new Vector2(width, 24f), action, tooltip);
            x += width + 6f;
            return button;
        }

        /// <summary>
        /// Builds the piano-roll shell: a keyboard column, a 1388-unit grid to its right, a
        /// velocity lane, and grid scrollbars. It stores each root in a field.
        /// </summary>
        private void BuildPianoRoll(Transform parent)
        {
            RectTransform shell = CreateLayer(
                parent,
                "PianoRollShell",
                new Vector2(TrackAreaLeftX, PianoRollTopY),
                new Vector2(GridWidth, 658f),
                new Color(0.043f, 0.057f, 0.064f, 1f)
            );

            keyboardRoot = CreateLayer(
                shell,
                "Keyboard",
                new Vector2(0f, 0f),
                new Vector2(KeyboardWidth, GridHeight),
                new Color(0.080f, 0.088f, 0.091f, 1f)
            );
            // The grid starts at KeyboardWidth inside the shell, so it lies directly right of the
            // keyboard column.
            gridRoot = CreateLayer(
                shell,
                "Grid",
                new Vector2(KeyboardWidth, 0f),
                new Vector2(1388f, GridHeight),
                new Color(0.061f, 0.078f, 0.086f, 1f)
            );
            // The grid's Image is made a raycast target so the GraphicRaycaster reports pointer
            // events on it, which the EventTrigger added below needs in order to receive clicks.
            gridRoot.GetComponent<Image>().raycastTarget = true;
            // The three transparent layers inside the grid are created in the order back grid,
            // notes, playhead, so the playhead draws above notes and notes above grid lines.
            gridBackRoot = CreateLayer(
                gridRoot,
                "GridBack",
                Vector2.zero,
                new Vector2(1388f, GridHeight),
                new Color(0f, 0f, 0f, 0f)
            );
            noteLayer = CreateLayer(
                gridRoot,
                "NoteLayer",
                Vector2.zero,
                new Vector2(1388f, GridHeight),
                new Color(0f, 0f, 0f, 0f)
            );
            playheadRoot = CreateLayer(
                gridRoot,
                "PlayheadLayer",
                Vector2.zero,
                new Vector2(1388f, GridHeight),
                new Color(0f, 0f, 0f, 0f)
            );
            // The velocity lane is a child of the shell rather than the grid, aligned with the
            // grid's left edge at KeyboardWidth.
            velocityRoot = CreateLayer(
                shell,
                "Velocity",
                new Vector2(KeyboardWidth, -530f),
                new Vector2(1388f, VelocityHeight),
                new Color(0.047f, 0.058f, 0.064f, 1f)
            );
            // Only PointerClick is registered, so OnGridClick is the single entry point for mouse
            // input on the grid surface in this file.
            EventTrigger gridTrigger = gridRoot.gameObject.AddComponent<EventTrigger>();
            AddTrigger(gridTrigger, EventTriggerType.PointerClick, OnGridClick);

            // Both grid scrollbars are parented to the content layer, not the shell, so their
            // positions are given in content coordinates.
            gridHorizontalScrollbar = CreateScrollbar(
                parent,
                "GridHorizontalScroll",
                new Vector2(120f, -1446f),
                new Vector2(1060f, 14f),
                false
            );
            gridHorizontalScrollbar.onValueChanged.AddListener(OnGridHorizontalScroll);
            gridVerticalScrollbar = CreateScrollbar(
                parent,
                "GridVerticalScroll",
                new Vector2(1518f, -794f),
                new Vector2(14f, 492f),
                true
            );
            gridVerticalScrollbar.onValueChanged.AddListener(OnGridVerticalScroll);
        }

        /// <summary>
        /// Creates the channel rack, track area and mixer containers, then draws each one. The
        /// roots must be assigned before the draw calls, because DrawChannelRack returns without
        /// drawing when its root is null.
        /// </summary>
        private void BuildDawBlocks(Transform parent)
        {
            channelRackRoot = CreateLayer(
                parent,
                "ChannelRackBlock",
                new Vector2(TrackAreaLeftX, ChannelRackTopY),
                new Vector2(ChannelRackWidth, ChannelRackHeight),
                new Color(0.047f, 0.058f, 0.064f, 1f)
            );
            trackAreaRoot = CreateLayer(
                parent,
                "TrackAreaBlock",
                new Vector2(TrackAreaLeftX, TrackAreaTopY),
                new Vector2(TrackAreaWidth, TrackAreaHeight),
                new Color(0.043f, 0.055f, 0.062f, 1f)
            );
            mixerRoot = CreateLayer(
                parent,
                "MixerBlock",
                new Vector2(TrackAreaLeftX, MixerTopY),
                new Vector2(2034f, MixerHeight),
                new Color(0.040f, 0.048f, 0.054f, 1f)
            );
            DrawChannelRack();
            DrawTrackArea();
            DrawMixer();
        }

        /// <summary>
        /// Adds defaults only to collections that are empty, so existing channels or layers are
        /// kept. Once both lists contain something, repeated calls change nothing.
        /// </summary>
        private void EnsureDawBlockDefaults()
        {
            if (channelRackChannels.Count == 0)
            {
                AddDefaultChannelRackChannels();
            }
            if (trackAreaLayers.Count == 0)
            {
                // Passing false adds the layer without logging or refreshing the UI.
                AddTrackAreaLayer(false);
            }
        }

        /// <summary>
        /// Seeds five named channels with fixed MIDI notes and step patterns. Each add selects its
        /// new channel, so the last line moves the selection back to the first channel in the list.
        /// </summary>
        private void AddDefaultChannelRackChannels()
        {
            AddDefaultChannelRackChannel("Kick", 36, new[] { 0, 4, 8, 12 });
            AddDefaultChannelRackChannel("Snare", 38, new[] { 4, 12 });
            AddDefaultChannelRackChannel("Hi-Hat", 42, new[] { 2, 6, 10, 14 });
            AddDefaultChannelRackChannel("Bass", 48, new[] { 0, 3, 8, 11 });
            AddDefaultChannelRackChannel("Lead", 60, new[] { 5, 7, 13, 15 });
            selectedChannelRackChannelId = channelRackChannels.Count > 0
                ? channelRackChannels[0].channelId
                : 1;
        }

        /// <summary>
        /// Adds a channel without redrawing, then overrides its name, MIDI note and active steps.
        /// </summary>
        private void AddDefaultChannelRackChannel(string name, int midiNote, int[] activeSteps)
        {
            ChannelRackChannelData channel = AddChannelRackChannel(false);
            channel.name = name;
            // The note is kept in the MIDI range, so 200 would be stored as 127 and -5 as 0.
            channel.midiNote = Mathf.Clamp(midiNote, 0, 127);
            // The new channel starts with every fourth step active, so all steps are switched off
            // first and only the listed pattern is applied.
            for (int i = 0; i < channel.steps.Count; i++)
            {
                channel.steps[i].active = false;
            }

            // A null pattern leaves all steps off. Indices outside the step list are skipped
            // without error, so a pattern longer than ChannelRackStepCount is simply truncated.
            if (activeSteps != null)
            {
                foreach (int stepIndex in activeSteps)
                {
                    if (stepIndex >= 0 && stepIndex < channel.steps.Count)
                    {
                        channel.steps[stepIndex].active = true;
                    }
                }
            }
        }

        /// <summary>
        /// Creates a channel with default settings and a full step list, appends it, selects it and
        /// returns it. Redrawing is optional, so batch callers can skip a refresh per channel.
        /// </summary>
        private ChannelRackChannelData AddChannelRackChannel(bool redraw)
        {
            // Ids come from a post-incremented counter, so each channel gets the current counter
            // value and ids are not reused.
            int id = nextChannelRackChannelId++;
            // Hue is (id + 3) * 0.13 wrapped to 0-1. For example, id 1 gives 0.52 and id 2 gives
            // 0.65, so neighbouring channels get clearly different colours.
            ChannelRackChannelData channel = new ChannelRackChannelData
            {
                channelId = id,
                name = "Channel " + id.ToString(CultureInfo.InvariantCulture),
                enabled = true,
                color = Color.HSVToRGB((id + 3) * 0.13f % 1f, 0.62f, 0.96f),
                volume = 1.0f,
                pan = 0.0f,
                rootNote = defaultInstrumentRootNote,
                midiNote = 60,
                instrumentPath = defaultInstrumentPath,
                instrumentName = Path.GetFileName(defaultInstrumentPath),
            };
            channel.steps = new List<ChannelRackStepData>();
            // Builds ChannelRackStepCount steps. A step is active when its index is a multiple of
            // four (0, 4, 8, ...), and every step has velocity 96.
            for (int i = 0; i < ChannelRackStepCount; i++)
            {
                channel.steps.Add(
                    new ChannelRackStepData
                    {
                        stepIndex = i,
                        active = i % 4 == 0,
                        velocity = 96,
                    }
                );
            }

            channelRackChannels.Add(channel);
            selectedChannelRackChannelId = channel.channelId;
            // Only a redraw request writes to the log and refreshes the UI. The default-channel
            // seeding passes false, while the "+" button passes true.
            if (redraw)
            {
                AppendLog("[Channel Rack] Channel added: " + channel.name);
                RefreshAll();
            }

            return channel;
        }

        /// <summary>
        /// Creates an enabled track-area layer with a new id, the next layer number and default
        /// instrument settings, appends it, selects it and returns it.
        /// </summary>
        private TrackAreaLayerData AddTrackAreaLayer(bool redraw)
        {
            int layerNumber = nextTrackAreaLayerNumber++;
            // The id is a new GUID in "N" format (32 hex digits, no hyphens). Hue is (layerNumber
            // + 8) * 0.11 wrapped to 0-1, so layer 1 gets 0.99 and layer 2 wraps to 0.10.
            TrackAreaLayerData layer = new TrackAreaLayerData
            {
                layerId = Guid.NewGuid().ToString("N"),
                layerNumber = layerNumber,
                name = "Audio Layer " + layerNumber.ToString(CultureInfo.InvariantCulture),
                enabled = true,
                ghostEnabled = true,
                color = Color.HSVToRGB((layerNumber + 8) * 0.11f % 1f, 0.58f, 0.95f),
                volume = 1.0f,
                pan = 0.0f,
                rootNote = defaultInstrumentRootNote,
                instrumentPath = defaultInstrumentPath,
                instrumentName = Path.GetFileName(defaultInstrumentPath),
            };
            // EnsureAudioTrack is given the layer before the layer is added to the list or
            // selected.
            EnsureAudioTrack(layer);
            trackAreaLayers.Add(layer);
            selectedTrackAreaLayerId = layer.layerId;
            // When the layers window exists, its scroll value is reset to 0.
            if (trackAreaLayersWindowRoot != null)
            {
                trackAreaLayersScrollValue = 0f;
            }

            // With redraw, the layers window is redrawn after RefreshAll, so the new layer also
            // appears there.
            if (redraw)
            {
                AppendLog("[Track Area] Layer added: " + layer.name);
                RefreshAll();
                DrawTrackAreaLayersWindow();
            }

            return layer;
        }

        /// <summary>
        /// Rebuilds the whole channel rack from channelRackChannels. It removes all existing
        /// children, then recreates the header buttons, header column, step area, ruler, one row
        /// per channel and the playhead layer. It does nothing before BuildDawBlocks has created
        /// the root.
        /// </summary>
        private void DrawChannelRack()
        {
            if (channelRackRoot == null)
            {
                return;
            }

            // Clearing first makes each call a full redraw, so repeated calls do not stack
            // duplicate controls.
            ClearChildren(channelRackRoot);
            CreateText(
                    channelRackRoot,
                    "Title",
                    "CHANNEL RACK",
                    14,
                    FontStyle.Bold,
                    new Vector2(12f, -8f),
                    new Vector2(160f, 24f),
                    new Color(0.94f, 0.98f, 1f, 1f)
                )
                .alignment = TextAnchor.MiddleLeft;
            CreateButton(
                channelRackRoot,
                "PlayChannelRack",
                "Play",
                new Vector2(190f, -8f),
                new Vector2(58f, 24f),
                PlayChannelRackBlock,
                "Play only Channel Rack."
            );
            CreateButton(
                channelRackRoot,
                "StopChannelRack",
                "Stop",
                new Vector2(256f, -8f),
                new Vector2(58f, 24f),
                Stop,
                "Stop Channel Rack playback."
            );
            CreateButton(
                channelRackRoot,
                "PlaySong",
                "Play Song",
                new Vector2(322f, -8f),
                new Vector2(86f, 24f),
                PlaySong,
                "Play all DAW blocks together."
            );
            // The lambda passes true, so a channel added from this button is logged and the UI
            // refreshed.
            CreateButton(
                channelRackRoot,
                "AddChannel",
                "+",
                new Vector2(416f, -8f),
                new Vector2(30f, 24f),
                () => AddChannelRackChannel(true),
                "Add Channel Rack channel."
            );
            CreateButton(
                channelRackRoot,
                "OpenVST3",
                "VST3",
                new Vector2(454f, -8f),
                new Vector2(54f, 24f),
                OpenVst3Browser,
                "Open VST3 browser."
            );

            // The step area is 1388 units wide, the same width as the piano-roll grid, and starts
            // right of the 92-unit channel header column.
            float timelineWidth = 1388f;
            float bodyHeight = 298f;
            CreateLayer(
                channelRackRoot,
                "ChannelHeaderBack",
                new Vector2(0f, -42f),
                new Vector2(92f, bodyHeight),
                new Color(0.055f, 0.068f, 0.076f, 1f)
            );
            channelRackStepRoot = CreateLayer(
                channelRackRoot,
                "Steps",
                new Vector2(92f, -42f),
                new Vector2(timelineWidth, bodyHeight),
                new Color(0.052f, 0.066f, 0.074f, 1f)
            );
            DrawChannelRackRuler(timelineWidth, bodyHeight);
            // Rows are 50 units high and placed by list index, so the five default channels use
            // 250 of the 298-unit body.
            float rowHeight = 50f;
            for (int i = 0; i < channelRackChannels.Count; i++)
            {
                DrawChannelRackRow(channelRackChannels[i], i, rowHeight, timelineWidth);
            }

            // The playhead layer is created after the ruler and rows. Keeping it as the last
            // sibling makes it render above them.
            channelRackPlayheadRoot = CreateLayer(
                channelRackRoot,
                "Playhead",
                new Vector2(92f, -42f),
                new Vector2(timelineWidth, bodyHeight),
                new Color(0f, 0f, 0f, 0f)
            );
            channelRackPlayheadRoot.SetAsLastSibling();
            DrawChannelRackPlayhead();
        }
    }
}
