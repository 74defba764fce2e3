/*
 * Runs a Unity test scene for a piano roll editor. The scene builds itself in code, keeps
 * MIDI-like notes in a managed list and sends them to a native audio engine through
 * DawcitoAudioManager. Start creates the camera, event system and whole canvas, then adds demo
 * notes. Most edit actions snapshot the list with PushUndo, change it, and end with
 * RefreshAllPanels, which rebuilds the keyboard, grid and velocity lane from scratch and rewrites
 * the text panels. Scheduling and playback convert beats to absolute sample positions using bpm
 * and sampleRate, while Update polls the engine every 0.15 s to move the playhead. Other features
 * scan VST3 folders into a JSON cache shown in a scrollable window, read WAV, SF2, SFZ and PAT
 * headers for display, and write and re-read a single-track standard MIDI file.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using DAWCito.Audio;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace DAWCito.Diagnostics
{
    /// <summary>
    /// A MonoBehaviour whose Start builds the camera, event system and UI when they are absent. The
    /// audio manager is created on demand by the first engine action.
    /// </summary>
    public sealed class PianoRollFase4TestController : MonoBehaviour
    {
        /// <summary>
        /// Upper bound on queued log lines; AppendLog drops the oldest entries beyond it, so the
        /// log panel shows at most 34 timestamped lines under its header.
        /// </summary>
        private const int MaxLogLines = 34;
        /// <summary>
        /// Piano roll geometry in canvas pixels at the 1600x900 reference resolution. The note grid
        /// is PianoRollWidth minus KeyboardWidth wide (1026 px), and the pitch rows share
        /// PianoRollHeight minus RulerHeight (382 px).
        /// </summary>
        private const float PianoRollWidth = 1120f;
        private const float PianoRollHeight = 410f;
        private const float VelocityLaneHeight = 88f;
        private const float KeyboardWidth = 94f;
        private const float RulerHeight = 28f;
        /// <summary>
        /// Layout of the VST3 scanner list: the top edge inside the window and the viewport size.
        /// CalculateVst3ScannerContentHeight and the scrollbar compare the content height against
        /// this viewport to get the scroll range.
        /// </summary>
        private const float Vst3ListTopY = -128f;
        private const float Vst3ListViewportWidth = 786f;
        private const float Vst3ListViewportHeight = 486f;
        /// <summary>
        /// Native track id used by every instrument load, mixer call, scheduled note and live note
        /// in this controller. Every note goes to this one track, whatever its channel field.
        /// </summary>
        private const int TrackId = 2;

        /// <summary>
        /// Inspector settings. InitEngine copies driver, sample rate, buffer size and bpm into the
        /// audio manager. bpm and sampleRate also drive BeatToSample and SampleToBeat, so changing
        /// them at runtime moves the beat-to-sample mapping even before the engine is initialised
        /// again.
        /// </summary>
        [Header("Fase 4 Piano Roll")]
        public string preferredDriver = "WASAPI Shared";
        /// <summary>
        /// VST3 folders scanned by StartVst3Scan; GetVst3ScanRoots skips blank entries and merges
        /// duplicates after full-path normalisation. vst3ScanPath is also the folder
        /// ResolveVst3Path searches when defaultVst3Path does not exist.
        /// </summary>
        public string vst3ScanPath = "C:\\Program Files\\Common Files\\VST3";
        public string vst3SecondaryScanPath = "C:\\Program Files (x86)\\Common Files\\VST3";
        /// <summary>
        /// First bundle tried by ResolveVst3Path; it is used only when a file or folder exists at
        /// exactly this path.
        /// </summary>
        public string defaultVst3Path = "C:\\Program Files\\Common Files\\VST3\\Podolski(x64).vst3";
        /// <summary>
        /// Plugin id passed to LoadVST3 and SetVST3Parameter by both VST3 load paths, so a newly
        /// loaded plugin reuses the same id.
        /// </summary>
        public int vstPluginId = 4404;
        [Header("Sample Instrument Formats")]
        public string sf2Path = string.Empty;
        public string sfzPath = string.Empty;
        public string patPath = string.Empty;
        public string sampleInstrumentSearchPath = string.Empty;
        public int sampleRate = 48000;
        public int bufferSize = 480;
        public double bpm = 120.0;
        /// <summary>
        /// Editable pitch range, inclusive. With 24 and 108 the roll spans 85 pitches. New, raised
        /// and generated notes are clamped into it, and VisiblePitchCount and CurrentTopPitch
        /// derive the row count and scroll limit from it.
        /// </summary>
        public int lowestMidiNote = 24;
        public int highestMidiNote = 108;
        /// <summary>
        /// MIDI channel for new notes; AddNoteDirect clamps note channels to 0-15. Notes on other
        /// channels are drawn as ghosts and are left out of the fallback edit target.
        /// </summary>
        public int currentChannel = 0;
        /// <summary>
        /// View state. horizontalZoom divides a 16-beat window, verticalZoom divides a 52-pitch
        /// window, and viewStartBeat is the beat at the grid's left edge. Zoom values below 0.5 are
        /// read as 0.5 everywhere they are used.
        /// </summary>
        public float horizontalZoom = 1f;
        public float verticalZoom = 1f;
        public float viewStartBeat = 0f;
        /// <summary>
        /// Grid step in beats. It is used by SnapBeat, as half the new-note length, as the quantize
        /// minimum duration and as the paint spacing. snapEnabled switches rounding off without
        /// touching the step; CycleSnap resets the step to 0.25 when it turns snap off.
        /// </summary>
        public float snapDivisionBeats = 0.25f;
        public bool snapEnabled = true;
        /// <summary>
        /// Display toggles. Ghost notes show other channels faintly. showAllLayers makes notes of
        /// every layer drawable, editable and playable, not only the active layer. scaleHighlight
        /// tints rows whose pitch class is in the current C-rooted scale.
        /// </summary>
        public bool showGhostNotes = true;
        public bool showAllLayers = true;
        public bool scaleHighlight = true;
        /// <summary>
        /// Steps per octave shown in the status panel. CycleMicrotonalMode steps through 12, 19,
        /// 24, 31 and 53, but scheduling still sends integer MIDI pitches.
        /// </summary>
        public int tuningStepsPerOctave = 12;

        /// <summary>
        /// Timestamped log lines, oldest first, capped at MaxLogLines.
        /// </summary>
        private readonly Queue<string> logLines = new Queue<string>();
        /// <summary>
        /// The live note list. Notes are drawn in list order, so later notes sit on top, and
        /// FindNoteAt searches backwards to hit the top-most one.
        /// </summary>
        private readonly List<PianoNoteModel> notes = new List<PianoNoteModel>();
        /// <summary>
        /// Copies taken by CopySelected. PasteClipboard clones them again, so editing pasted notes
        /// never changes the clipboard.
        /// </summary>
        private readonly List<PianoNoteModel> clipboard = new List<PianoNoteModel>();
        /// <summary>
        /// Undo and redo hold full cloned snapshots of the note list, not diffs. PushUndo caps undo
        /// at 32 entries and clears redo, so any new edit discards the redo branch.
        /// </summary>
        private readonly Stack<List<PianoNoteModel>> undoStack = new Stack<List<PianoNoteModel>>();
        private readonly Stack<List<PianoNoteModel>> redoStack = new Stack<List<PianoNoteModel>>();
        /// <summary>
        /// Layer names indexed by activeLayerIndex. A note's layer string must equal one of these
        /// exactly for IsLayerVisible and ghost fading to treat it as the active layer.
        /// </summary>
        private readonly string[] layers = { "Piano", "Bass", "Pads", "Leads" };
        /// <summary>
        /// Scale names and their pitch classes above C, in matching order. scaleIndex picks the
        /// same row in both arrays, and IsPitchInScale compares pitch % 12 against that row.
        /// </summary>
        private readonly string[] scaleNames = { "Major", "Minor", "Pentatonic", "Blues", "Dorian", "Phrygian", "Lydian", "Mixolydian" };
        private readonly int[][] scaleIntervals =
        {
            new[] { 0, 2, 4, 5, 7, 9, 11 },
            new[] { 0, 2, 3, 5, 7, 8, 10 },
            new[] { 0, 2, 4, 7, 9 },
            new[] { 0, 3, 5, 6, 7, 10 },
            new[] { 0, 2, 3, 5, 7, 9, 10 },
            new[] { 0, 1, 3, 5, 7, 8, 10 },
            new[] { 0, 2, 4, 6, 7, 9, 11 },
            new[] { 0, 2, 4, 5, 7, 9, 10 }
        };

        /// <summary>
        /// UI references created by EnsureUI. Draw and refresh methods return early or skip work
        /// while these are null, as they are before Start has built the canvas.
        /// </summary>
        private RectTransform pianoRollRoot;
        private RectTransform keyboardRoot;
        private RectTransform noteGridRoot;
        private RectTransform velocityRoot;
        private RectTransform uiRoot;
        private RectTransform vst3ProgressBarRoot;
        private RectTransform vst3ProgressFill;
        /// <summary>
        /// Scanner window objects exist only while the window is open. CloseVst3ScannerWindow
        /// destroys the window and nulls these three, so the next draw rebuilds them.
        /// </summary>
        private RectTransform vst3ScannerWindowRoot;
        private RectTransform vst3ScannerListContentRoot;
        private Scrollbar vst3ScannerScrollbar;
        private Text vst3ProgressText;
        private Text workflowText;
        private Text checklistText;
        private Text engineText;
        private Text selectedNoteText;
        private Text logText;
        /// <summary>
        /// Engine wrapper obtained lazily by EnsureAudioManager. Several paths fall back to
        /// DawcitoAudioManager.Instance while this field is still null.
        /// </summary>
        private DawcitoAudioManager audioManager;
        private PianoRollTool currentTool = PianoRollTool.Pencil;
        private int activeLayerIndex = 0;
        private int scaleIndex = 0;
        private int pitchScrollSemitones = 0;
        /// <summary>
        /// Note ids start at 4000 and only grow, also across undo and redo, so ids handed out later
        /// never repeat ids held in a restored snapshot. BuildDemoPianoRoll resets the counter
        /// together with the notes and history.
        /// </summary>
        private int nextNoteId = 4000;
        /// <summary>
        /// Pitch used for new notes, chord and arpeggio roots, and the LoadInstrumentToTrack call.
        /// It is set by clicking a key, selecting a note, creating a note or raising pitches.
        /// </summary>
        private int selectedPitch = 60;
        /// <summary>
        /// Pitch currently sounding from a keyboard click, highlighted on the keyboard; -1 while
        /// nothing is auditioning.
        /// </summary>
        private int auditionPitch = -1;
        /// <summary>
        /// Playhead in beats. SyncPlayheadFromEngine moves it while the engine runs. It is the
        /// reference point for button-created notes, chords, arpeggios and the fixed audio-to-MIDI
        /// phrase.
        /// </summary>
        private float playheadBeat = 0f;
        /// <summary>
        /// Next Time.unscaledTime at which Update polls the engine. Unscaled time keeps the polling
        /// rate fixed when Time.timeScale changes.
        /// </summary>
        private float nextStatusPoll = 0f;
        private int lastScheduledCount = 0;
        /// <summary>
        /// Last engine position seen by SyncPlayheadFromEngine; -1 makes the next poll treat any
        /// non-negative position as new.
        /// </summary>
        private long lastEnginePositionSamples = -1;
        private string loadedInstrumentPath = string.Empty;
        private string loadedInstrumentFormat = "VST3";
        /// <summary>
        /// Metadata shown for the selected sample instrument; the default values double as the
        /// empty-state text in the status panel.
        /// </summary>
        [Serializable]
        private sealed class InstrumentFormatInfo
        {
            public string format = string.Empty;
            public string displayName = "No sample instrument loaded";
            public string path = string.Empty;
            public string detail = "Press Load Instrument or MIDI+FMT to scan .wav/.sf2/.sfz/.pat metadata.";
            public int presetCount = 0;
            public int instrumentCount = 0;
            public int sampleCount = 0;
            public int regionCount = 0;
        }

        /// <summary>
        /// Starts as the empty-state entry. ScanInstrumentFormats and LoadInstrumentFromPath
        /// replace it with parsed metadata; ShowInstrumentFormatGuide replaces it with a fixed
        /// guide entry.
        /// </summary>
        private InstrumentFormatInfo selectedInstrumentFormat = new InstrumentFormatInfo();
        /// <summary>
        /// Scanner list scroll offset in pixels, clamped on every redraw to 0 through content
        /// height minus viewport height.
        /// </summary>
        private float vst3ScannerScrollPixels = 0f;
        private float vst3ScanProgress = 0f;
        private bool vst3ScanRunning = false;
        /// <summary>
        /// Selected is what the scanner list highlights; loaded is what
        /// LoadSelectedVst3ReplacingCurrent last put on the track. The two differ until Load VST
        /// succeeds.
        /// </summary>
        private string selectedScannedVst3Path = string.Empty;
        private string selectedScannedVst3Name = string.Empty;
        private string loadedScannerVst3Path = string.Empty;
        private string loadedScannerVst3Name = string.Empty;
        /// <summary>
        /// Handle of the running scan coroutine, set to null when the scan ends. StartVst3Scan
        /// stops a leftover one before starting another.
        /// </summary>
        private Coroutine vst3ScanCoroutine;
        /// <summary>
        /// JSON shape that SaveVst3CacheJson writes to VST3Cache.json through JsonUtility, which
        /// serialises public fields of [Serializable] classes, including the List of entries.
        /// </summary>
        [Serializable]
        private sealed class Vst3CacheFile
        {
            public string generatedAtUtc = string.Empty;
            public string roots = string.Empty;
            public List<Vst3CacheEntry> plugins = new List<Vst3CacheEntry>();
        }

        /// <summary>
        /// One scanned plugin: display name, normalised path, and the normalised scan root it was
        /// found under. The scanner window groups entries by that root string. isFolder records
        /// whether the bundle is a directory.
        /// </summary>
        [Serializable]
        private sealed class Vst3CacheEntry
        {
            public string name = string.Empty;
            public string path = string.Empty;
            public string root = string.Empty;
            public bool isFolder = false;
        }

        /// <summary>
        /// One editable note. Positions and lengths are in beats and pitch is a MIDI note number.
        /// Velocity is 1-127 once set through AddNoteDirect. Probability is the 0..1 chance that
        /// the scheduler sends the note when probability is applied.
        /// </summary>
        [Serializable]
        private sealed class PianoNoteModel
        {
            public int noteId;
            public float startBeat;
            public float durationBeats = 0.5f;
            public int pitch = 60;
            public int velocity = 100;
            public int channel;
            public string layer = "Piano";
            public bool selected;
            public bool muted;
            public float probability = 1f;
            public float pan;
            public float volume = 1f;
            public float expression = 1f;
            public float modulation;
            public float pitchBend;
            public float fineTuneCents;
            public float release = 0.5f;
            public float attack = 0.05f;
            public float decay = 0.2f;
            public float sustain = 0.8f;
            public float cutoff = 0.75f;
            public float resonance = 0.15f;
            public NoteColorMode colorMode;

            /// <summary>
            /// End position used by hit testing, slicing, playback filtering and MIDI export.
            /// </summary>
            public float EndBeat
            {
                get { return startBeat + durationBeats; }
            }

            /// <summary>
            /// MemberwiseClone copies every field. All fields are value types or strings, so the
            /// copy shares no mutable state with the original, which the undo, clipboard and
            /// duplicate code rely on.
            /// </summary>
            public PianoNoteModel Clone()
            {
                return (PianoNoteModel)MemberwiseClone();
            }
        }

        /// <summary>
        /// Selects how NoteColor colours a note. Each note carries its own mode, and ColorizeNotes
        /// advances every note one step.
        /// </summary>
        private enum NoteColorMode
        {
            Channel = 0,
            Instrument = 1,
            Scale = 2,
            Octave = 3
        }

        /// <summary>
        /// Chooses what a grid click does in OnGridPointerClick. Pencil is handled by the default
        /// branch.
        /// </summary>
        private enum PianoRollTool
        {
            Pencil = 0,
            Select = 1,
            Erase = 2,
            Mute = 3,
            Slice = 4,
            Paint = 5,
            Brush = 6
        }

        /// <summary>
        /// Plugins found by the last scan, sorted by name then path when the scan ends. The scanner
        /// window filters this list by root.
        /// </summary>
        private readonly List<Vst3CacheEntry> vst3CacheEntries = new List<Vst3CacheEntry>();
        /// <summary>
        /// Expanded or collapsed state per scan root, keyed case-insensitively; a root missing from
        /// the map counts as expanded.
        /// </summary>
        private readonly Dictionary<string, bool> vst3AccordionExpanded = new Dictionary<string, bool>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Checklist flags shown by RefreshWorkflowPanels. Most only ever turn on. engineOk,
        /// audioOk, instrumentOk, schedulerOk and midiIoOk can also be set back to false by a
        /// failed or stopping call.
        /// </summary>
        private bool engineOk;
        private bool audioOk;
        private bool instrumentOk;
        private bool pianoRollOk;
        private bool noteEditOk;
        private bool selectionOk;
        private bool quantizeOk;
        private bool schedulerOk;
        private bool velocityOk;
        private bool expressionOk;
        private bool ghostOk;
        private bool layersOk;
        private bool microtonalOk;
        private bool probabilityOk;
        private bool audioToMidiOk;
        private bool midiIoOk;
        private bool instrumentFormatsOk;

        /// <summary>
        /// The UI has to exist before BuildDemoPianoRoll, because its RefreshAllPanels draws into
        /// roots that EnsureUI creates. AppendLog queues lines regardless, but they only show once
        /// logText exists.
        /// </summary>
        private void Start()
        {
            EnsureCamera();
            EnsureEventSystem();
            EnsureUI();
            BuildDemoPianoRoll();
            AppendLog("testfase4 ready.");
            AppendLog("Phase 4 target: editable Piano Roll connected to the native Transport/TimelineClock/Scheduler.");
            RefreshAllPanels();
        }

        /// <summary>
        /// Hotkeys are read every frame, but engine polling is limited to once per 0.15 s of
        /// unscaled time. The grid is redrawn only when the playhead actually moved; the status
        /// text is refreshed on every poll.
        /// </summary>
        private void Update()
        {
            HandleHotkeys();
            if (Time.unscaledTime >= nextStatusPoll)
            {
                nextStatusPoll = Time.unscaledTime + 0.15f;
                if (SyncPlayheadFromEngine())
                {
                    DrawPianoRoll();
                }

                RefreshRealtimeStatus();
            }
        }

        /// <summary>
        /// F1-F10 mirror the toolbar buttons with the same labels. Keys pressed in the same frame
        /// all fire, in this order.
        /// </summary>
        private void HandleHotkeys()
        {
            if (Input.GetKeyDown(KeyCode.F1)) RunFullPianoRollTest();
            if (Input.GetKeyDown(KeyCode.F2)) InitEngine();
            if (Input.GetKeyDown(KeyCode.F3)) StartAudio();
            if (Input.GetKeyDown(KeyCode.F4)) SendSelectedToScheduler();
            if (Input.GetKeyDown(KeyCode.F5)) PlayFromPianoRoll();
            if (Input.GetKeyDown(KeyCode.F6)) CycleTool();
            if (Input.GetKeyDown(KeyCode.F7)) QuantizeSelected();
            if (Input.GetKeyDown(KeyCode.F8)) ToggleGhostNotes();
            if (Input.GetKeyDown(KeyCode.F9)) CycleMicrotonalMode();
            if (Input.GetKeyDown(KeyCode.F10)) SimulateAudioToMidi();
        }

        /// <summary>
        /// Resets the editor to a fixed eight-note demo. History, clipboard, view, snap and display
        /// options return to defaults, and ids restart at 4000. The first C4 note starts selected,
        /// so edit buttons act on it alone until the selection changes.
        /// </summary>
        public void BuildDemoPianoRoll()
        {
            notes.Clear();
            undoStack.Clear();
            redoStack.Clear();
            clipboard.Clear();
            nextNoteId = 4000;
            activeLayerIndex = 0;
            currentChannel = 0;
            playheadBeat = 0f;
            viewStartBeat = 0f;
            pitchScrollSemitones = 0;
            horizontalZoom = 1f;
            verticalZoom = 1f;
            snapDivisionBeats = 0.25f;
            snapEnabled = true;
            showGhostNotes = true;
            showAllLayers = true;

            AddNoteDirect(0f, 1f, 60, 105, 0, "Piano", true);
            AddNoteDirect(1f, 1f, 64, 96, 0, "Piano", false);
            AddNoteDirect(2f, 1f, 67, 110, 0, "Piano", false);
            AddNoteDirect(3f, 1f, 72, 92, 0, "Piano", false);
            // The bass, pad and lead notes sit on channels 1-3. With currentChannel 0 they draw as
            // ghost notes and stay out of the fallback edit target.
            AddNoteDirect(0f, 4f, 36, 92, 1, "Bass", false);
            AddNoteDirect(4f, 2f, 55, 74, 2, "Pads", false);
            AddNoteDirect(5f, 0.5f, 76, 118, 3, "Leads", false);
            AddNoteDirect(5.5f, 0.5f, 79, 104, 3, "Leads", false);
            pianoRollOk = true;
            noteEditOk = true;
            ghostOk = true;
            layersOk = true;
            AppendLog("Demo piano roll created: notes, ghost channels, layers and velocity lane.");
            RefreshAllPanels();
        }

        /// <summary>
        /// Pushes the inspector audio settings into the manager before InitializeEngine, then
        /// applies them again and sets bpm and the track's mixer channel. The instrument load runs
        /// even when initialisation failed; LoadPianoRollInstrument then returns false because it
        /// checks IsInitialized first.
        /// </summary>
        public void InitEngine()
        {
            audioManager = EnsureAudioManager();
            audioManager.settings.preferredDriver = preferredDriver;
            audioManager.settings.sampleRate = sampleRate;
            audioManager.settings.bufferSize = bufferSize;
            audioManager.settings.bpm = bpm;
            audioManager.statusPollSeconds = 0.1f;
            engineOk = audioManager.InitializeEngine();
            audioManager.ApplyAudioSettings(audioManager.settings);
            audioManager.SetBpm(bpm);
            audioManager.SetMixerChannel(TrackId, 1f, 0f, false, false);
            instrumentOk = LoadPianoRollInstrument();
            AppendLog(engineOk ? "InitEngine OK: DawcitoEngineCore is reachable." : "InitEngine failed: " + NativeBridge.GetLastError());
            RefreshAllPanels();
        }

        /// <summary>
        /// Initialises the engine first when needed, so F3 alone is enough to start output. audioOk
        /// reflects only the StartAudio result.
        /// </summary>
        public void StartAudio()
        {
            if (audioManager == null || !audioManager.IsInitialized)
            {
                InitEngine();
            }

            audioOk = audioManager != null && audioManager.StartAudio();
            AppendLog(audioOk ? "StartAudio OK: WASAPI/ASIO callback should be active." : "StartAudio failed: " + NativeBridge.GetLastError());
            RefreshAllPanels();
        }

        /// <summary>
        /// Stops only the note at selectedPitch on the current channel before stopping transport
        /// and audio. LoadSelectedVst3ReplacingCurrent, by contrast, stops all 2048 channel and
        /// pitch pairs.
        /// </summary>
        public void StopAudioAndTransport()
        {
            if (audioManager == null)
            {
                return;
            }

            audioManager.StopMidiNote(TrackId, currentChannel, selectedPitch);
            audioManager.StopTransport();
            audioManager.StopAudio();
            audioOk = false;
            AppendLog("Stopped transport and audio.");
            RefreshAllPanels();
        }

        /// <summary>
        /// Resets the local playhead and view to beat 0 and clears lastEnginePositionSamples, so
        /// the next poll accepts the engine position afresh. It falls back to the shared Instance,
        /// so seeking works even when this controller has not initialised the engine itself.
        /// </summary>
        public void SeekTimelineStart()
        {
            playheadBeat = 0f;
            viewStartBeat = 0f;
            lastEnginePositionSamples = -1;

            DawcitoAudioManager localManager = audioManager != null ? audioManager : DawcitoAudioManager.Instance;
            if (localManager != null && localManager.IsInitialized)
            {
                localManager.SeekSamples(0);
            }

            AppendLog("Seek 0: playhead returned to the start of the timeline.");
            RefreshAllPanels();
        }

        /// <summary>
        /// Steps through the seven tools in enum order and wraps from Brush back to Pencil.
        /// </summary>
        public void CycleTool()
        {
            currentTool = (PianoRollTool)(((int)currentTool + 1) % Enum.GetValues(typeof(PianoRollTool)).Length);
            AppendLog("Tool selected: " + currentTool + ".");
            RefreshAllPanels();
        }

        /// <summary>
        /// Places a note half a beat after the playhead, snapped; with 1/4 snap and the playhead at
        /// 1.1, beat 1.6 snaps to 1.5. The new note becomes the only selection.
        /// </summary>
        public void CreateNoteButton()
        {
            PushUndo();
            ClearSelection();
            float start = SnapBeat(playheadBeat + 0.5f);
            CreateNoteAt(start, selectedPitch, true);
            AppendLog("Created note from button at beat " + start.ToString("0.###", CultureInfo.InvariantCulture) + ".");
            RefreshAllPanels();
        }

        /// <summary>
        /// Removes only notes whose selected flag is set, with no fallback to the current channel.
        /// With nothing selected it removes nothing but still records an undo step.
        /// </summary>
        public void DeleteSelected()
        {
            PushUndo();
            int before = notes.Count;
            notes.RemoveAll(note => note.selected);
            noteEditOk = true;
            AppendLog("Delete selected notes: " + (before - notes.Count) + " removed.");
            RefreshAllPanels();
        }

        /// <summary>
        /// Moves the selection, or every visible current-channel note when nothing is selected, by
        /// half a beat and snaps the result. Mathf.Round sends halves to the even integer: with
        /// snap 1, a note at 0 goes to 0.5 and rounds back to 0, while a note at 1 lands on 2.
        /// </summary>
        public void MoveSelected()
        {
            PushUndo();
            foreach (PianoNoteModel note in SelectedOrAllCurrentChannel())
            {
                note.startBeat = SnapBeat(note.startBeat + 0.5f);
            }

            noteEditOk = true;
            AppendLog("Move selected notes by 1/2 beat.");
            RefreshAllPanels();
        }

        /// <summary>
        /// Duplicates are clones with fresh ids placed one beat later. They become the selection
        /// and the originals are deselected, so pressing again keeps copying the newest copies
        /// forward.
        /// </summary>
        public void DuplicateSelected()
        {
            PushUndo();
            List<PianoNoteModel> selection = CloneNotes(SelectedOrAllCurrentChannel());
            ClearSelection();
            foreach (PianoNoteModel note in selection)
            {
                note.noteId = nextNoteId++;
                note.startBeat = SnapBeat(note.startBeat + 1f);
                note.selected = true;
                notes.Add(note);
            }

            noteEditOk = true;
            AppendLog("Duplicate selected notes: " + selection.Count + " copied one beat later.");
            RefreshAllPanels();
        }

        /// <summary>
        /// Adds a quarter beat to each target duration, snaps it, and keeps it at least one snap
        /// step. With 1/4 snap a 1-beat note becomes 1.25; with snap 1 the 1.25 rounds back to 1,
        /// so the button has no effect at that grid.
        /// </summary>
        public void ResizeSelected()
        {
            PushUndo();
            foreach (PianoNoteModel note in SelectedOrAllCurrentChannel())
            {
                note.durationBeats = Mathf.Max(snapDivisionBeats, SnapBeat(note.durationBeats + 0.25f));
            }

            noteEditOk = true;
            AppendLog("Duration edit: selected note edges extended by 1/4 beat.");
            RefreshAllPanels();
        }

        /// <summary>
        /// Raises each target note a semitone, stopping at highestMidiNote. selectedPitch ends as
        /// the pitch of the last target note in list order.
        /// </summary>
        public void PitchSelectedUp()
        {
            PushUndo();
            foreach (PianoNoteModel note in SelectedOrAllCurrentChannel())
            {
                note.pitch = Mathf.Clamp(note.pitch + 1, lowestMidiNote, highestMidiNote);
                selectedPitch = note.pitch;
            }

            noteEditOk = true;
            AppendLog("Pitch edit: selected notes moved up one semitone.");
            RefreshAllPanels();
        }

        /// <summary>
        /// Replaces the selection with current-channel notes that start before beat 4. Layer
        /// visibility is not checked, so notes on hidden layers can be selected.
        /// </summary>
        public void SelectMultiple()
        {
            ClearSelection();
            int selected = 0;
            foreach (PianoNoteModel note in notes)
            {
                if (note.channel == currentChannel && note.startBeat < 4f)
                {
                    note.selected = true;
                    selected++;
                }
            }

            selectionOk = true;
            AppendLog("Multi-select: " + selected + " notes selected in first four beats.");
            RefreshAllPanels();
        }

        /// <summary>
        /// Stores clones, so later edits to the source notes do not change the clipboard. With
        /// nothing selected it copies every visible note of the current channel.
        /// </summary>
        public void CopySelected()
        {
            clipboard.Clear();
            clipboard.AddRange(CloneNotes(SelectedOrAllCurrentChannel()));
            AppendLog("Copy: " + clipboard.Count + " notes in clipboard.");
            RefreshAllPanels();
        }

        /// <summary>
        /// Marks the fallback target selected first, because DeleteSelected removes only selected
        /// notes. Without this step, a cut with no selection would copy the channel but delete
        /// nothing.
        /// </summary>
        public void CutSelected()
        {
            foreach (PianoNoteModel note in SelectedOrAllCurrentChannel())
            {
                note.selected = true;
            }

            CopySelected();
            DeleteSelected();
            AppendLog("Cut: clipboard filled and selected notes removed.");
        }

        /// <summary>
        /// Each paste inserts fresh clones one beat after the clipboard positions. The clipboard
        /// itself is not shifted, so repeated pastes land on the same beats.
        /// </summary>
        public void PasteClipboard()
        {
            if (clipboard.Count == 0)
            {
                AppendLog("Paste skipped: clipboard is empty.");
                return;
            }

            PushUndo();
            ClearSelection();
            foreach (PianoNoteModel copy in CloneNotes(clipboard))
            {
                copy.noteId = nextNoteId++;
                copy.startBeat = SnapBeat(copy.startBeat + 1f);
                copy.selected = true;
                notes.Add(copy);
            }

            noteEditOk = true;
            AppendLog("Paste: " + clipboard.Count + " notes inserted one beat later.");
            RefreshAllPanels();
        }

        /// <summary>
        /// Saves the current notes to redo before restoring the popped snapshot. ReplaceNotes
        /// clones it, so the live list never shares objects with the history stacks.
        /// </summary>
        public void Undo()
        {
            if (undoStack.Count == 0)
            {
                AppendLog("Undo skipped: history is empty.");
                return;
            }

            redoStack.Push(CloneNotes(notes));
            ReplaceNotes(undoStack.Pop());
            AppendLog("Undo applied.");
            RefreshAllPanels();
        }

        /// <summary>
        /// Mirror of Undo. Redo stays usable only until the next PushUndo, which clears it.
        /// </summary>
        public void Redo()
        {
            if (redoStack.Count == 0)
            {
                AppendLog("Redo skipped: history is empty.");
                return;
            }

            undoStack.Push(CloneNotes(notes));
            ReplaceNotes(redoStack.Pop());
            AppendLog("Redo applied.");
            RefreshAllPanels();
        }

        /// <summary>
        /// Snaps starts and durations of the target notes and keeps durations at least one snap
        /// step. With snap off, SnapBeat only clamps at 0, but durations below snapDivisionBeats
        /// (0.25 after CycleSnap turns snap off) are still raised to it.
        /// </summary>
        public void QuantizeSelected()
        {
            PushUndo();
            foreach (PianoNoteModel note in SelectedOrAllCurrentChannel())
            {
                note.startBeat = SnapBeat(note.startBeat);
                note.durationBeats = Mathf.Max(snapDivisionBeats, SnapBeat(note.durationBeats));
            }

            quantizeOk = true;
            AppendLog("Quantize applied at " + FormatSnap(snapDivisionBeats) + ".");
            RefreshAllPanels();
        }

        /// <summary>
        /// Shifts each start by a random amount within ±0.035 beat, clamped at 0. Velocity moves by
        /// an integer in -8..8, because the int overload of Random.Range excludes its upper bound,
        /// and stays within 1-127.
        /// </summary>
        public void HumanizeSelected()
        {
            PushUndo();
            foreach (PianoNoteModel note in SelectedOrAllCurrentChannel())
            {
                note.startBeat = Mathf.Max(0f, note.startBeat + UnityEngine.Random.Range(-0.035f, 0.035f));
                note.velocity = Mathf.Clamp(note.velocity + UnityEngine.Random.Range(-8, 9), 1, 127);
            }

            quantizeOk = true;
            AppendLog("Humanize applied: small timing and velocity variation.");
            RefreshAllPanels();
        }

        /// <summary>
        /// Uses a fixed sixteenth grid, whatever the snap setting. A note whose start rounds to an
        /// odd sixteenth index moves 0.055 beat later. A note at 0.25 has index 1 and moves to
        /// 0.305; that still rounds to index 1, so pressing again adds another 0.055.
        /// </summary>
        public void ApplySwing()
        {
            PushUndo();
            foreach (PianoNoteModel note in SelectedOrAllCurrentChannel())
            {
                int column = Mathf.RoundToInt(note.startBeat / 0.25f);
                if (column % 2 == 1)
                {
                    note.startBeat += 0.055f;
                }
            }

            quantizeOk = true;
            AppendLog("Swing applied to off-grid 1/16 positions.");
            RefreshAllPanels();
        }

        /// <summary>
        /// Cycles 1, 1/2, 1/4, 1/16 and off. The current position is found by comparing the list
        /// with the active step, or with 0 when snap is off. A step not in the list, such as 0.125
        /// set in the inspector, counts as index 0 and moves to 1/2. Turning snap off resets the
        /// step to 0.25, so tools that space notes by the step still get a nonzero spacing.
        /// </summary>
        public void CycleSnap()
        {
            float[] divisions = { 1f, 0.5f, 0.25f, 0.0625f, 0f };
            int currentIndex = 0;
            for (int i = 0; i < divisions.Length; i++)
            {
                if (Mathf.Approximately(divisions[i], snapEnabled ? snapDivisionBeats : 0f))
                {
                    currentIndex = i;
                    break;
                }
            }

            currentIndex = (currentIndex + 1) % divisions.Length;
            snapEnabled = divisions[currentIndex] > 0f;
            snapDivisionBeats = snapEnabled ? divisions[currentIndex] : 0.25f;
            AppendLog("Snap mode: " + (snapEnabled ? FormatSnap(snapDivisionBeats) : "Off") + ".");
            RefreshAllPanels();
        }

        /// <summary>
        /// Sets velocities on a linear ramp from 38 to 124 across the target notes in list order.
        /// Three notes get 38, 81 and 124; a single note gets 124.
        /// </summary>
        public void DrawVelocityCurve()
        {
            PushUndo();
            List<PianoNoteModel> target = SelectedOrAllCurrentChannel();
            for (int i = 0; i < target.Count; i++)
            {
                float t = target.Count <= 1 ? 1f : (float)i / (target.Count - 1);
                target[i].velocity = Mathf.RoundToInt(Mathf.Lerp(38f, 124f, t));
            }

            velocityOk = true;
            AppendLog("Velocity curve drawn across selected/current notes.");
            RefreshAllPanels();
        }

        /// <summary>
        /// Each press nudges pan and the 0..1 expression fields upward, clamped; cutoff goes 0.75,
        /// 0.87, 0.99, then stays at 1. These values are only stored and shown;
        /// ScheduleNotesToNative sends only channel, pitch, velocity, start and length.
        /// </summary>
        public void EditExpression()
        {
            PushUndo();
            foreach (PianoNoteModel note in SelectedOrAllCurrentChannel())
            {
                note.pan = Mathf.Clamp(note.pan + 0.2f, -1f, 1f);
                note.volume = Mathf.Clamp01(note.volume + 0.08f);
                note.expression = Mathf.Clamp01(note.expression + 0.1f);
                note.modulation = Mathf.Clamp01(note.modulation + 0.15f);
                note.release = Mathf.Clamp01(note.release + 0.08f);
                note.cutoff = Mathf.Clamp01(note.cutoff + 0.12f);
                note.resonance = Mathf.Clamp01(note.resonance + 0.06f);
            }

            expressionOk = true;
            AppendLog("Per-note expression edited: pan, volume, expression, modulation, release, cutoff/resonance.");
            RefreshAllPanels();
        }

        /// <summary>
        /// Affects drawing only: ShouldDrawNote hides other-channel notes when ghosts are off.
        /// FindNoteAt and playback ignore this flag.
        /// </summary>
        public void ToggleGhostNotes()
        {
            showGhostNotes = !showGhostNotes;
            ghostOk = true;
            AppendLog("Ghost notes " + (showGhostNotes ? "enabled" : "disabled") + ".");
            RefreshAllPanels();
        }

        /// <summary>
        /// Changes the layer given to new notes and which notes count as ghosts. Notes on other
        /// layers keep their beats, since only drawing and filtering depend on the active layer.
        /// </summary>
        public void CycleLayer()
        {
            activeLayerIndex = (activeLayerIndex + 1) % layers.Length;
            layersOk = true;
            AppendLog("Active layer: " + layers[activeLayerIndex] + ". Other layers remain aligned to global timeline.");
            RefreshAllPanels();
        }

        /// <summary>
        /// When off, IsLayerVisible removes other layers from drawing, from the fallback edit
        /// target, from grid hit testing and from playback, not just from view.
        /// </summary>
        public void ToggleAllLayers()
        {
            showAllLayers = !showAllLayers;
            layersOk = true;
            AppendLog("Layer view: " + (showAllLayers ? "all layers visible" : "active layer only") + ".");
            RefreshAllPanels();
        }

        /// <summary>
        /// Advances the scale row used for row tinting and for the Scale colour mode; the root
        /// stays C.
        /// </summary>
        public void CycleScale()
        {
            scaleIndex = (scaleIndex + 1) % scaleNames.Length;
            scaleHighlight = true;
            AppendLog("Scale highlight: C " + scaleNames[scaleIndex] + ".");
            RefreshAllPanels();
        }

        /// <summary>
        /// Builds root, major third, fifth and major seventh on selectedPitch, one beat after the
        /// playhead; root 60 gives 60, 64, 67 and 71. Each pitch is clamped separately, so near the
        /// top of the range several chord tones can land on highestMidiNote.
        /// </summary>
        public void InsertChord()
        {
            PushUndo();
            float start = SnapBeat(playheadBeat + 1f);
            int[] chordPitches = { selectedPitch, selectedPitch + 4, selectedPitch + 7, selectedPitch + 11 };
            ClearSelection();
            foreach (int pitch in chordPitches)
            {
                PianoNoteModel note = AddNoteDirect(start, 1f, Mathf.Clamp(pitch, lowestMidiNote, highestMidiNote), 100, currentChannel, layers[activeLayerIndex], true);
                note.probability = 1f;
            }

            noteEditOk = true;
            AppendLog("Insert Chord: major seventh chord generated at beat " + start.ToString("0.###", CultureInfo.InvariantCulture) + ".");
            RefreshAllPanels();
        }

        /// <summary>
        /// Adds six sixteenth notes rising and falling over root, third, fifth and octave, starting
        /// two beats after the playhead, snapped. Root 60 gives 60, 64, 67, 72, 67, 64, with
        /// velocity rising from 92 to 112 in steps of 4.
        /// </summary>
        public void CreateArpeggio()
        {
            PushUndo();
            float start = SnapBeat(playheadBeat + 2f);
            int[] pattern = { selectedPitch, selectedPitch + 4, selectedPitch + 7, selectedPitch + 12, selectedPitch + 7, selectedPitch + 4 };
            ClearSelection();
            for (int i = 0; i < pattern.Length; i++)
            {
                AddNoteDirect(start + i * 0.25f, 0.25f, Mathf.Clamp(pattern[i], lowestMidiNote, highestMidiNote), 92 + i * 4, currentChannel, layers[activeLayerIndex], true);
            }

            noteEditOk = true;
            AppendLog("Visual arpeggiator: UpDown pattern created inside the piano roll.");
            RefreshAllPanels();
        }

        /// <summary>
        /// Array.IndexOf returns -1 for a value outside the list, and the +1 plus length modulo
        /// turns that into index 0. So an unexpected inspector value resets to 12, and 53 also
        /// wraps back to 12.
        /// </summary>
        public void CycleMicrotonalMode()
        {
            int[] modes = { 12, 19, 24, 31, 53 };
            int currentModeIndex = Array.IndexOf(modes, tuningStepsPerOctave);
            tuningStepsPerOctave = modes[(currentModeIndex + 1 + modes.Length) % modes.Length];
            microtonalOk = true;
            AppendLog("Microtonality mode: " + tuningStepsPerOctave + " TET. Scheduler note data remains MIDI; per-note fine tune is tracked visually.");
            RefreshAllPanels();
        }

        /// <summary>
        /// Sets probability to 1 and 0.35 alternately over the target notes in list order. Only
        /// SendSelectedToScheduler applies probability; PlayFromPianoRoll schedules every note
        /// regardless.
        /// </summary>
        public void EditProbability()
        {
            PushUndo();
            int i = 0;
            foreach (PianoNoteModel note in SelectedOrAllCurrentChannel())
            {
                note.probability = (i % 2 == 0) ? 1f : 0.35f;
                i++;
            }

            probabilityOk = true;
            AppendLog("Probability edited: alternating notes set to 100% and 35%.");
            RefreshAllPanels();
        }

        /// <summary>
        /// Advances every note's own colour mode by one step; there is no global mode. Notes
        /// created after a press start back at Channel, so notes can end up in different modes.
        /// </summary>
        public void ColorizeNotes()
        {
            PushUndo();
            foreach (PianoNoteModel note in notes)
            {
                note.colorMode = (NoteColorMode)(((int)note.colorMode + 1) % Enum.GetValues(typeof(NoteColorMode)).Length);
            }

            AppendLog("Colorization cycled: channel/instrument/scale/octave modes.");
            RefreshAllPanels();
        }

        public void ColorizeAndZoom()
        {
            ColorizeNotes();
            ZoomAndScroll();
        }

        /// <summary>
        /// Adds a fixed six-pitch phrase four beats after the playhead: half-beat spacing,
        /// 0.45-beat notes, velocity from 82 to 107. The pitches ignore selectedPitch but are still
        /// clamped by AddNoteDirect.
        /// </summary>
        public void SimulateAudioToMidi()
        {
            PushUndo();
            ClearSelection();
            float start = SnapBeat(playheadBeat + 4f);
            int[] heardPitches = { 60, 62, 64, 67, 69, 72 };
            for (int i = 0; i < heardPitches.Length; i++)
            {
                AddNoteDirect(start + i * 0.5f, 0.45f, heardPitches[i], 82 + i * 5, currentChannel, layers[activeLayerIndex], true);
            }

            audioToMidiOk = true;
            AppendLog("Audio -> MIDI prototype: simulated waveform pitch markers converted to editable MIDI notes.");
            RefreshAllPanels();
        }

        /// <summary>
        /// Writes the notes to a fixed .mid file in persistentDataPath, overwriting it, and reads
        /// it back. The undo snapshot is taken only after a successful export, so Undo removes the
        /// imported notes. Imported notes are appended beside the originals, so each round trip
        /// adds a selected copy of every unmuted note on the active layer. Any exception from
        /// writing or parsing is caught and logged.
        /// </summary>
        public void MidiImportExportRoundTrip()
        {
            string path = Path.Combine(Application.persistentDataPath, "dawcito_testfase4.mid");
            try
            {
                ExportMidiFile(path);
                PushUndo();
                int imported = ImportMidiFile(path);
                midiIoOk = imported > 0;
                AppendLog("MIDI I/O: exported and re-imported " + imported + " note(s) from " + path);
            }
            catch (Exception ex)
            {
                AppendLog("MIDI I/O failed: " + ex.Message);
            }

            RefreshAllPanels();
        }

        /// <summary>
        /// Toolbar action that runs the MIDI round trip first, then the instrument header scan.
        /// </summary>
        public void MidiAndInstrumentFormatRoundTrip()
        {
            MidiImportExportRoundTrip();
            ScanInstrumentFormats();
        }

        /// <summary>
        /// Sets a fixed description entry and ticks the format checklist item without reading any
        /// file.
        /// </summary>
        public void ShowInstrumentFormatGuide()
        {
            instrumentFormatsOk = true;
            selectedInstrumentFormat = new InstrumentFormatInfo
            {
                format = "WAV/SF2/SFZ/PAT",
                displayName = "Formato de instrumentos reconocido",
                path = "(guide)",
                detail = "WAV = direct sample; SF2 = RIFF SoundFont bank; SFZ = text sample map; PAT = Gravis UltraSound GF1 patch. Load Instrument sends these formats to DawcitoAudioEngine.dll."
            };
            AppendLog("Instrument formats guide: WAV, SF2, SFZ and PAT are visible in the Piano Roll workflow.");
            AppendLog(selectedInstrumentFormat.detail);
            RefreshAllPanels();
        }

        /// <summary>
        /// Tries the three configured paths first, then files from FindInstrumentCandidates; the
        /// candidate loop stops once three results exist. The first result becomes the selected
        /// format, so a valid configured file wins over any discovered one. With no result it falls
        /// back to the guide entry and returns.
        /// </summary>
        public void ScanInstrumentFormats()
        {
            List<InstrumentFormatInfo> results = new List<InstrumentFormatInfo>();
            TryAddInstrumentInfo(results, sf2Path);
            TryAddInstrumentInfo(results, sfzPath);
            TryAddInstrumentInfo(results, patPath);

            foreach (string path in FindInstrumentCandidates())
            {
                TryAddInstrumentInfo(results, path);
                if (results.Count >= 3)
                {
                    break;
                }
            }

            if (results.Count == 0)
            {
                ShowInstrumentFormatGuide();
                AppendLog("No .wav/.sf2/.sfz/.pat file found. Put files in Application.persistentDataPath or set sampleInstrumentSearchPath/sf2Path/sfzPath/patPath in the inspector.");
                return;
            }

            selectedInstrumentFormat = results[0];
            instrumentFormatsOk = true;
            foreach (InstrumentFormatInfo info in results)
            {
                AppendLog("Format " + info.format + ": " + info.displayName + " | " + info.detail);
            }

            AppendLog("Selected sample instrument format: " + selectedInstrumentFormat.format + " -> " + selectedInstrumentFormat.path);
            RefreshAllPanels();
        }

        /// <summary>
        /// Loads the scan's first result. If the scan found nothing, selectedInstrumentFormat holds
        /// the guide entry, whose path "(guide)" is not whitespace. LoadInstrumentFromPath is then
        /// still called and reports that the file was not found.
        /// </summary>
        public void OpenAndLoadInstrument()
        {
            AppendLog("Load Instrument: runtime file dialog is editor-only; scanning configured paths.");
            ScanInstrumentFormats();
            string selectedPath = selectedInstrumentFormat == null ? string.Empty : selectedInstrumentFormat.path;
            if (string.IsNullOrWhiteSpace(selectedPath))
            {
                AppendLog("Load Instrument canceled.");
                RefreshAllPanels();
                return;
            }

            LoadInstrumentFromPath(selectedPath);
        }

        /// <summary>
        /// Opens or redraws the scanner window first, then refuses to start a second scan at the
        /// same time. The guard is vst3ScanRunning, not the coroutine handle.
        /// </summary>
        public void StartVst3Scan()
        {
            OpenVst3ScannerWindow();
            if (vst3ScanRunning)
            {
                AppendLog("VST3 scan is already running.");
                return;
            }

            if (vst3ScanCoroutine != null)
            {
                StopCoroutine(vst3ScanCoroutine);
            }

            vst3ScanCoroutine = StartCoroutine(ScanVst3PluginsAsync());
        }

        /// <summary>
        /// Walks each scan root depth-first with an explicit stack, yielding one frame every 48
        /// directory entries so the UI keeps updating. An entry ending in .vst3 is recorded and not
        /// descended into, since such an entry may be a bundle folder. Duplicates across roots are
        /// merged through uniquePaths. After the walk the list is sorted, the JSON cache written
        /// and the window redrawn.
        /// </summary>
        private IEnumerator ScanVst3PluginsAsync()
        {
            vst3ScanRunning = true;
            vst3ScanProgress = 0f;
            // A new scan clears the previous selection and results, so the window shows only what
            // this pass finds.
            selectedScannedVst3Path = string.Empty;
            selectedScannedVst3Name = string.Empty;
            vst3CacheEntries.Clear();
            SetVst3ScanProgress(0f, "Starting VST3 scan...");
            DrawVst3ScannerWindow();
            AppendLog("VST3 scan started.");

            HashSet<string> uniquePaths = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            string[] roots = GetVst3ScanRoots();
            int processedDirectories = 0;
            int skippedDirectories = 0;
            int stepCounter = 0;
            for (int rootIndex = 0; rootIndex < roots.Length; rootIndex++)
            {
                string root = roots[rootIndex];
                if (!Directory.Exists(root))
                {
                    AppendLog("VST3 scan skipped missing folder: " + root);
                    continue;
                }

                AppendLog("VST3 scan root: " + root);
                // The root is popped first and checked as a candidate, in case the root path
                // itself ends in .vst3.
                Stack<string> pending = new Stack<string>();
                pending.Push(root);
                while (pending.Count > 0)
                {
                    string current = pending.Pop();
                    processedDirectories++;
                    if (IsVst3Candidate(current))
                    {
                        TryAddVst3Candidate(current, root, uniquePaths);
                        continue;
                    }

                    IEnumerable<string> entries;
                    // Folders that cannot be listed are counted and skipped. Only the first six
                    // are logged, so they do not flood the 34-line log.
                    try
                    {
                        entries = Directory.EnumerateFileSystemEntries(current);
                    }
                    catch (Exception ex)
                    {
                        skippedDirectories++;
                        if (skippedDirectories <= 6)
                        {
                            AppendLog("VST3 scan skipped locked folder: " + current + " (" + ex.GetType().Name + ")");
                        }
                        continue;
                    }

                    foreach (string entry in entries)
                    {
                        if (IsVst3Candidate(entry))
                        {
                            TryAddVst3Candidate(entry, root, uniquePaths);
                        }
                        else if (Directory.Exists(entry))
                        {
                            pending.Push(entry);
                        }

                        stepCounter++;
                        // Progress only reports the midpoint of each root's share. With two roots
                        // the bar sits at 0.25 while the first is scanned and at 0.75 for the
                        // second, then reaches 1 on completion.
                        if ((stepCounter % 48) == 0)
                        {
                            float rootProgress = roots.Length == 0 ? 1f : (rootIndex + 0.5f) / roots.Length;
                            SetVst3ScanProgress(rootProgress, "Scanning... " + vst3CacheEntries.Count + " plugin(s), " + processedDirectories + " folder(s) checked");
                            DrawVst3ScannerWindow();
                            yield return null;
                        }
                    }
                }
            }

            // Names are compared ignoring case; equal names fall back to the path, so window and
            // cache order stays the same between runs.
            vst3CacheEntries.Sort(delegate (Vst3CacheEntry left, Vst3CacheEntry right)
            {
                int comparison = string.Compare(left.name, right.name, StringComparison.OrdinalIgnoreCase);
                if (comparison == 0)
                {
                    comparison = string.Compare(left.path, right.path, StringComparison.OrdinalIgnoreCase);
                }
                return comparison;
            });

            vst3ScanRunning = false;
            vst3ScanCoroutine = null;
            SaveVst3CacheJson();
            SetVst3ScanProgress(1f, "Scan complete: " + vst3CacheEntries.Count + " plugin(s)");
            DrawVst3ScannerWindow();
            AppendLog("VST3 scan complete: " + vst3CacheEntries.Count + " unique plugin(s). Cache saved to " + GetVst3CachePath());
            RefreshAllPanels();
        }

        /// <summary>
        /// Builds the ordered list of distinct normalised roots on every call, so edits to the
        /// inspector paths take effect on the next scan or redraw.
        /// </summary>
        private string[] GetVst3ScanRoots()
        {
            List<string> roots = new List<string>();
            AddUniqueRoot(roots, vst3ScanPath);
            AddUniqueRoot(roots, vst3SecondaryScanPath);
            return roots.ToArray();
        }

        /// <summary>
        /// Normalises with Path.GetFullPath, keeping the raw string if that throws, and drops
        /// case-insensitive duplicates. New roots default to expanded in the accordion map.
        /// </summary>
        private void AddUniqueRoot(List<string> roots, string path)
        {
            if (string.IsNullOrWhiteSpace(path))
            {
                return;
            }

            string normalized;
            try
            {
                normalized = Path.GetFullPath(path);
            }
            catch
            {
                normalized = path;
            }

            for (int i = 0; i < roots.Count; i++)
            {
                if (string.Equals(roots[i], normalized, StringComparison.OrdinalIgnoreCase))
                {
                    return;
                }
            }

            roots.Add(normalized);
            if (!vst3AccordionExpanded.ContainsKey(normalized))
            {
                vst3AccordionExpanded[normalized] = true;
            }
        }

        /// <summary>
        /// A candidate is any existing file or directory whose extension is .vst3, compared
        /// case-insensitively.
        /// </summary>
        private bool IsVst3Candidate(string path)
        {
            return !string.IsNullOrWhiteSpace(path)
                && Path.GetExtension(path).Equals(".vst3", StringComparison.OrdinalIgnoreCase)
                && (Directory.Exists(path) || File.Exists(path));
        }

        /// <summary>
        /// The normalised path is the uniqueness key, so a bundle reached twice is stored once,
        /// under the root where it was first found. If the name without extension comes out blank,
        /// the full file name is used instead.
        /// </summary>
        private void TryAddVst3Candidate(string path, string root, HashSet<string> uniquePaths)
        {
            string normalized;
            try
            {
                normalized = Path.GetFullPath(path);
            }
            catch
            {
                normalized = path;
            }

            if (!uniquePaths.Add(normalized))
            {
                return;
            }

            string name = Path.GetFileNameWithoutExtension(normalized);
            if (string.IsNullOrWhiteSpace(name))
            {
                name = Path.GetFileName(normalized);
            }

            vst3CacheEntries.Add(new Vst3CacheEntry
            {
                name = name,
                path = normalized,
                root = root,
                isFolder = Directory.Exists(normalized)
            });
            AppendLog("VST3 found: " + name);
        }

        /// <summary>
        /// Clamps progress to 0..1 before updating the toolbar bar.
        /// </summary>
        private void SetVst3ScanProgress(float progress, string status)
        {
            vst3ScanProgress = Mathf.Clamp01(progress);
            UpdateVst3ProgressVisual(status);
        }

        /// <summary>
        /// The toolbar fill width is the bar width times progress; the 270 px bar at progress 0.75
        /// has a 202.5 px fill.
        /// </summary>
        private void UpdateVst3ProgressVisual(string status)
        {
            if (vst3ProgressFill != null && vst3ProgressBarRoot != null)
            {
                Vector2 barSize = vst3ProgressBarRoot.sizeDelta;
                float width = barSize.x * Mathf.Clamp01(vst3ScanProgress);
                vst3ProgressFill.sizeDelta = new Vector2(width, barSize.y);
            }

            if (vst3ProgressText != null)
            {
                vst3ProgressText.text = status;
            }
        }

        /// <summary>
        /// Writes the cache as indented UTF-8 JSON, replacing any previous file. The timestamp uses
        /// the round-trip "O" format and the roots are joined with semicolons.
        /// </summary>
        private void SaveVst3CacheJson()
        {
            string cachePath = GetVst3CachePath();
            string directory = Path.GetDirectoryName(cachePath);
            if (!string.IsNullOrWhiteSpace(directory))
            {
                Directory.CreateDirectory(directory);
            }

            Vst3CacheFile cache = new Vst3CacheFile();
            cache.generatedAtUtc = DateTime.UtcNow.ToString("O", CultureInfo.InvariantCulture);
            cache.roots = string.Join(";", GetVst3ScanRoots());
            cache.plugins.AddRange(vst3CacheEntries);
            string json = JsonUtility.ToJson(cache, true);
            File.WriteAllText(cachePath, json, Encoding.UTF8);
        }

        /// <summary>
        /// Prefers the parent of Application.dataPath, which in the editor is the project folder,
        /// and uses persistentDataPath when that is unavailable.
        /// </summary>
        private string GetVst3CachePath()
        {
            string projectRoot = string.Empty;
            try
            {
                projectRoot = Directory.GetParent(Application.dataPath)?.FullName;
            }
            catch
            {
                projectRoot = string.Empty;
            }

            if (string.IsNullOrWhiteSpace(projectRoot))
            {
                projectRoot = Application.persistentDataPath;
            }

            return Path.Combine(projectRoot, "VST3Cache.json");
        }

        /// <summary>
        /// Keeps the scroll position while the window is already open and resets it only for a
        /// fresh window.
        /// </summary>
        private void OpenVst3ScannerWindow()
        {
            if (vst3ScannerWindowRoot == null)
            {
                vst3ScannerScrollPixels = 0f;
            }

            DrawVst3ScannerWindow();
        }

        private void CloseVst3ScannerWindow()
        {
            if (vst3ScannerWindowRoot != null)
            {
                Destroy(vst3ScannerWindowRoot.gameObject);
                vst3ScannerWindowRoot = null;
                vst3ScannerListContentRoot = null;
                vst3ScannerScrollbar = null;
            }
        }

        /// <summary>
        /// Rebuilds the whole window from state on each call: header, Load VST button, status line,
        /// progress bar and the grouped plugin list. Children are cleared first, so the scrollbar
        /// and its listener are created anew rather than piling up. Row heights here (32 per root
        /// header, 48 per plugin, 28 for an empty root) must match
        /// CalculateVst3ScannerContentHeight, or the scroll range will not fit the list.
        /// </summary>
        private void DrawVst3ScannerWindow()
        {
            if (uiRoot == null)
            {
                return;
            }

            if (vst3ScannerWindowRoot == null)
            {
                vst3ScannerWindowRoot = CreateLayer(uiRoot, "VST3ScannerWindow", new Vector2(730f, -210f), new Vector2(840f, 640f), new Color(0.055f, 0.064f, 0.073f, 0.98f));
            }

            ClearChildren(vst3ScannerWindowRoot);

            Text title = CreateText(vst3ScannerWindowRoot, "Title", "VST3 Scanner", 20, FontStyle.Bold, new Vector2(18f, -12f), new Vector2(300f, 28f), new Color(0.84f, 0.96f, 1f, 1f));
            title.alignment = TextAnchor.MiddleLeft;
            CreateButton(vst3ScannerWindowRoot, "Close", "Close", new Vector2(748f, -12f), new Vector2(72f, 28f), CloseVst3ScannerWindow);

            CreateButton(vst3ScannerWindowRoot, "LoadVST", "Load VST", new Vector2(650f, -54f), new Vector2(170f, 30f), LoadSelectedVst3ReplacingCurrent);
            string selectedLabel = string.IsNullOrWhiteSpace(selectedScannedVst3Name) ? "none" : selectedScannedVst3Name;
            string loadedLabel = string.IsNullOrWhiteSpace(loadedScannerVst3Name) ? "none" : loadedScannerVst3Name + " - " + Shorten(loadedScannerVst3Path, 52);
            Text subtitle = CreateText(vst3ScannerWindowRoot, "Status", "Selected: " + selectedLabel + " | Loaded: " + loadedLabel, 12, FontStyle.Bold, new Vector2(18f, -48f), new Vector2(610f, 22f), new Color(0.9f, 0.95f, 0.97f, 1f));
            subtitle.alignment = TextAnchor.MiddleLeft;

            RectTransform progressBack = CreateLayer(vst3ScannerWindowRoot, "WindowProgressBack", new Vector2(18f, -82f), new Vector2(802f, 12f), new Color(0.12f, 0.15f, 0.17f, 1f));
            // The window's own bar is redrawn from vst3ScanProgress on each draw, separately from
            // the toolbar bar.
            CreateLayer(progressBack, "WindowProgressFill", Vector2.zero, new Vector2(802f * Mathf.Clamp01(vst3ScanProgress), 12f), new Color(0.45f, 0.84f, 0.98f, 1f));
            string progressLabel = vst3ScanRunning ? "Scanning local Windows VST3 folders..." : ("Cache items: " + vst3CacheEntries.Count);
            Text progress = CreateText(vst3ScannerWindowRoot, "ProgressText", progressLabel, 11, FontStyle.Normal, new Vector2(18f, -98f), new Vector2(802f, 18f), new Color(0.82f, 0.9f, 0.92f, 1f));
            progress.alignment = TextAnchor.MiddleLeft;

            float contentHeight = CalculateVst3ScannerContentHeight();
            float maxScroll = Mathf.Max(0f, contentHeight - Vst3ListViewportHeight);
            // Clamping here keeps the offset valid after the list shrinks, for example when a root
            // is collapsed.
            vst3ScannerScrollPixels = Mathf.Clamp(vst3ScannerScrollPixels, 0f, maxScroll);

            RectTransform listViewport = CreateLayer(vst3ScannerWindowRoot, "PluginListViewport", new Vector2(18f, Vst3ListTopY), new Vector2(Vst3ListViewportWidth, Vst3ListViewportHeight), new Color(0.035f, 0.042f, 0.048f, 0.75f));
            // RectMask2D clips rows scrolled outside the viewport. The content rect is then
            // shifted up by the scroll offset, because positions are measured down from the
            // top-left corner.
            listViewport.gameObject.AddComponent<RectMask2D>();
            vst3ScannerListContentRoot = CreateLayer(listViewport, "PluginListContent", new Vector2(0f, vst3ScannerScrollPixels), new Vector2(Vst3ListViewportWidth, contentHeight), new Color(0f, 0f, 0f, 0f));

            vst3ScannerScrollbar = CreateVerticalScrollbar(vst3ScannerWindowRoot, "PluginListScrollbar", new Vector2(808f, Vst3ListTopY), new Vector2(14f, Vst3ListViewportHeight));
            // Handle size is the visible fraction of the content. With 580 px of content in the
            // 486 px viewport the handle covers about 0.84, and the value 0..1 maps onto 0..94 px
            // of scroll.
            vst3ScannerScrollbar.size = contentHeight <= 0f ? 1f : Mathf.Clamp01(Vst3ListViewportHeight / contentHeight);
            vst3ScannerScrollbar.SetValueWithoutNotify(maxScroll <= 0f ? 0f : vst3ScannerScrollPixels / maxScroll);
            // The position was set with SetValueWithoutNotify before this listener exists, so
            // redraws do not feed back into the scroll offset.
            vst3ScannerScrollbar.onValueChanged.AddListener(OnVst3ScannerScrollbarChanged);

            float y = 0f;
            string[] roots = GetVst3ScanRoots();
            for (int rootIndex = 0; rootIndex < roots.Length; rootIndex++)
            {
                string root = roots[rootIndex];
                int count = CountVst3EntriesForRoot(root);
                // A root missing from the map counts as expanded, matching ToggleVst3Accordion and
                // the height calculation.
                bool expanded = !vst3AccordionExpanded.ContainsKey(root) || vst3AccordionExpanded[root];
                // Each lambda captures a per-iteration local, so every button acts on its own root
                // or entry.
                string capturedRoot = root;
                CreateButton(vst3ScannerListContentRoot, "Root_" + rootIndex, (expanded ? "Collapse" : "Expand") + " - " + root + " (" + count + ")", new Vector2(0f, y), new Vector2(Vst3ListViewportWidth, 26f), () => ToggleVst3Accordion(capturedRoot));
                y -= 32f;

                if (!expanded)
                {
                    continue;
                }

                bool foundAny = false;
                for (int i = 0; i < vst3CacheEntries.Count; i++)
                {
                    Vst3CacheEntry entry = vst3CacheEntries[i];
                    if (!string.Equals(entry.root, root, StringComparison.OrdinalIgnoreCase))
                    {
                        continue;
                    }

                    foundAny = true;
                    Vst3CacheEntry captured = entry;
                    bool isSelected = string.Equals(entry.path, selectedScannedVst3Path, StringComparison.OrdinalIgnoreCase);
                    CreateButton(vst3ScannerListContentRoot, "Select_" + i, isSelected ? "Selected" : "Select", new Vector2(16f, y), new Vector2(78f, 24f), () => SelectScannedVst3(captured));
                    // The selected entry is matched by path, ignoring case, and its name is shown
                    // in a highlight colour.
                    Text nameText = CreateText(vst3ScannerListContentRoot, "PluginName_" + i, entry.name, 12, FontStyle.Bold, new Vector2(104f, y), new Vector2(660f, 18f), isSelected ? new Color(1f, 0.86f, 0.45f, 1f) : new Color(0.93f, 0.96f, 0.98f, 1f));
                    nameText.alignment = TextAnchor.MiddleLeft;
                    Text pathText = CreateText(vst3ScannerListContentRoot, "PluginPath_" + i, entry.path, 9, FontStyle.Normal, new Vector2(104f, y - 16f), new Vector2(660f, 18f), new Color(0.75f, 0.84f, 0.86f, 1f));
                    pathText.alignment = TextAnchor.MiddleLeft;
                    y -= 48f;
                }

                if (!foundAny)
                {
                    Text empty = CreateText(vst3ScannerListContentRoot, "NoPlugins_" + rootIndex, "No .vst3 files or folders found in this root yet.", 11, FontStyle.Normal, new Vector2(16f, y), new Vector2(740f, 20f), new Color(0.8f, 0.86f, 0.88f, 1f));
                    empty.alignment = TextAnchor.MiddleLeft;
                    y -= 28f;
                }
            }
        }

        /// <summary>
        /// Mirrors the row layout of DrawVst3ScannerWindow, adds 8 px padding, and never returns
        /// less than the viewport height. Two expanded roots with ten plugins under the first and
        /// none under the second give 32 + 480 + 32 + 28 + 8 = 580 px.
        /// </summary>
        private float CalculateVst3ScannerContentHeight()
        {
            float height = 0f;
            string[] roots = GetVst3ScanRoots();
            for (int i = 0; i < roots.Length; i++)
            {
                string root = roots[i];
                height += 32f;
                bool expanded = !vst3AccordionExpanded.ContainsKey(root) || vst3AccordionExpanded[root];
                if (expanded)
                {
                    int count = CountVst3EntriesForRoot(root);
                    height += count > 0 ? count * 48f : 28f;
                }
            }
            return Mathf.Max(Vst3ListViewportHeight, height + 8f);
        }

        /// <summary>
        /// Maps the 0..1 scrollbar value linearly onto the pixel scroll range and moves the content
        /// directly, without rebuilding the window.
        /// </summary>
        private void OnVst3ScannerScrollbarChanged(float value)
        {
            float contentHeight = CalculateVst3ScannerContentHeight();
            float maxScroll = Mathf.Max(0f, contentHeight - Vst3ListViewportHeight);
            vst3ScannerScrollPixels = Mathf.Clamp01(value) * maxScroll;
            if (vst3ScannerListContentRoot != null)
            {
                vst3ScannerListContentRoot.anchoredPosition = new Vector2(0f, vst3ScannerScrollPixels);
            }
        }

        /// <summary>
        /// Counts cache entries whose stored root equals this root, ignoring case. Entries store
        /// the normalised root, so this matches the strings from GetVst3ScanRoots.
        /// </summary>
        private int CountVst3EntriesForRoot(string root)
        {
            int count = 0;
            for (int i = 0; i < vst3CacheEntries.Count; i++)
            {
                if (string.Equals(vst3CacheEntries[i].root, root, StringComparison.OrdinalIgnoreCase))
                {
                    count++;
                }
            }
            return count;
        }

        /// <summary>
        /// Flips the state and redraws. A root with no map entry counts as expanded, so its first
        /// toggle collapses it.
        /// </summary>
        private void ToggleVst3Accordion(string root)
        {
            bool expanded = !vst3AccordionExpanded.ContainsKey(root) || vst3AccordionExpanded[root];
            vst3AccordionExpanded[root] = !expanded;
            DrawVst3ScannerWindow();
        }

        /// <summary>
        /// Selecting only records name and path; nothing is loaded until Load VST is pressed.
        /// </summary>
        private void SelectScannedVst3(Vst3CacheEntry entry)
        {
            selectedScannedVst3Name = entry.name;
            selectedScannedVst3Path = entry.path;
            AppendLog("VST3 selected: " + entry.name + " -> " + entry.path);
            DrawVst3ScannerWindow();
            RefreshAllPanels();
        }

        /// <summary>
        /// Replaces the track's instrument with the selected bundle. It checks that the path still
        /// exists and initialises the engine if needed. If the native load then fails, instrumentOk
        /// is cleared, and the cleanup calls have already run. On success it records the loaded
        /// name and path and sets the mixer channel and parameter 0.
        /// </summary>
        private void LoadSelectedVst3ReplacingCurrent()
        {
            if (string.IsNullOrWhiteSpace(selectedScannedVst3Path))
            {
                AppendLog("Load VST skipped: select a VST3 item first.");
                return;
            }

            if (!File.Exists(selectedScannedVst3Path) && !Directory.Exists(selectedScannedVst3Path))
            {
                AppendLog("Load VST failed: selected VST3 path no longer exists.");
                RefreshAllPanels();
                return;
            }

            if (audioManager == null || !audioManager.IsInitialized)
            {
                InitEngine();
            }

            if (audioManager == null || !audioManager.IsInitialized)
            {
                AppendLog("Load VST failed: DawcitoEngineCore is not initialized.");
                RefreshAllPanels();
                return;
            }

            // Stop playback and clear the current track instrument before replacing it.
            audioManager.StopTransport();
            // Sends a stop for all 16 channels times 128 pitches, 2048 calls, so every channel and
            // pitch on the track gets a stop before the swap.
            StopAllMidiNotesForTrack();
            bool clearResult = audioManager.ClearTrackInstrument(TrackId);
            bool unloadResult = audioManager.UnloadVST3ForTrack(TrackId);
            AppendLog("Load VST cleanup: ClearTrackInstrument=" + clearResult + ", UnloadVST3ForTrack=" + unloadResult + ".");

            bool loaded = audioManager.LoadVST3(vstPluginId, selectedScannedVst3Path, TrackId);
            if (!loaded)
            {
                instrumentOk = false;
                AppendLog("Load VST failed: " + NativeBridge.GetLastError());
                DrawVst3ScannerWindow();
                RefreshAllPanels();
                return;
            }

            loadedScannerVst3Name = selectedScannedVst3Name;
            loadedScannerVst3Path = selectedScannedVst3Path;
            // Setting loadedInstrumentPath as well makes LoadPianoRollInstrument return early on
            // later InitEngine calls, keeping this plugin instead of resolving the default one.
            loadedInstrumentPath = selectedScannedVst3Path;
            loadedInstrumentFormat = "VST3";
            instrumentOk = true;
            audioManager.SetMixerChannel(TrackId, 1f, 0f, false, false);
            // Parameter index 0 is set to 0.5 after every successful load, the same as in
            // LoadPianoRollInstrument.
            audioManager.SetVST3Parameter(vstPluginId, 0, 0.5f);

            AppendLog("Load VST replaced current VST3: " + loadedScannerVst3Name + " -> track " + TrackId + ". No GUI opened and no MIDI was sent.");
            DrawVst3ScannerWindow();
            RefreshAllPanels();
        }

        /// <summary>
        /// Does nothing unless the engine is initialised; otherwise it issues one StopMidiNote per
        /// channel and pitch, 16 × 128 calls.
        /// </summary>
        private void StopAllMidiNotesForTrack()
        {
            if (audioManager == null || !audioManager.IsInitialized)
            {
                return;
            }

            for (int channel = 0; channel < 16; channel++)
            {
                for (int note = 0; note < 128; note++)
                {
                    audioManager.StopMidiNote(TrackId, channel, note);
                }
            }
        }

        /// <summary>
        /// Accepts only an existing file with a .wav, .sf2, .sfz or .pat extension, checked
        /// case-insensitively, and initialises the engine on demand. Header metadata for display is
        /// read first; a parse failure there is logged and does not block the native load. On
        /// success the format label is the upper-case extension without its dot, for example SF2.
        /// </summary>
        private bool LoadInstrumentFromPath(string path)
        {
            if (string.IsNullOrWhiteSpace(path) || !File.Exists(path))
            {
                AppendLog("Load Instrument failed: file not found.");
                RefreshAllPanels();
                return false;
            }

            string extension = Path.GetExtension(path).ToLowerInvariant();
            if (extension != ".wav" && extension != ".sf2" && extension != ".sfz" && extension != ".pat")
            {
                AppendLog("Load Instrument failed: use WAV, SF2, SFZ or PAT.");
                RefreshAllPanels();
                return false;
            }

            if (audioManager == null || !audioManager.IsInitialized)
            {
                InitEngine();
            }

            if (audioManager == null || !audioManager.IsInitialized)
            {
                AppendLog("Load Instrument failed: DawcitoEngineCore is not initialized.");
                RefreshAllPanels();
                return false;
            }

            InstrumentFormatInfo metadata = ReadInstrumentInfoForPath(path);
            if (metadata != null)
            {
                selectedInstrumentFormat = metadata;
                instrumentFormatsOk = true;
                AppendLog("DSP format recognized by UI: " + metadata.format + " | " + metadata.detail);
            }

            bool loaded = audioManager.LoadInstrumentToTrack(TrackId, path, selectedPitch);
            if (loaded)
            {
                instrumentOk = true;
                // As in the VST3 path, recording the path keeps LoadPianoRollInstrument from
                // replacing this instrument on later engine calls.
                loadedInstrumentPath = path;
                loadedInstrumentFormat = extension.TrimStart('.').ToUpperInvariant();
                audioManager.SetMixerChannel(TrackId, 1f, 0f, false, false);
                AppendLog("Load Instrument OK: " + loadedInstrumentFormat + " -> track " + TrackId + ".");
                AppendLog("Flow: Unity UI -> DawcitoAudioManager -> NativeBridge -> DawcitoAudioEngine.dll -> Sampler DSP -> Mixer -> WASAPI/ASIO.");
            }
            else
            {
                instrumentOk = false;
                AppendLog("Load Instrument native load failed: " + NativeBridge.GetLastError());
            }

            RefreshAllPanels();
            return loaded;
        }


        /// <summary>
        /// Advances to the next layer and to the next of channels 0-3, resets the playhead and adds
        /// one note at beat 0 on that channel. The pitch rises five semitones per channel from 48,
        /// so channel 1 gets 53 and channel 3 gets 63; channels above 3 are never reached this way.
        /// </summary>
        public void NewModularPianoRoll()
        {
            PushUndo();
            activeLayerIndex = (activeLayerIndex + 1) % layers.Length;
            currentChannel = (currentChannel + 1) % 4;
            playheadBeat = 0f;
            AddNoteDirect(0f, 1f, 48 + currentChannel * 5, 90, currentChannel, layers[activeLayerIndex], true);
            layersOk = true;
            AppendLog("+ Nuevo Piano Roll: created aligned layer/channel from second 0.");
            RefreshAllPanels();
        }

        /// <summary>
        /// Uses the first selected note, or the first note in the list when none is selected. It
        /// only logs and changes no state; the null branch runs only when the list is empty.
        /// </summary>
        public void ChannelRackLink()
        {
            PianoNoteModel selected = FirstSelectedNote();
            if (selected == null)
            {
                AppendLog("Channel Rack link: select a note first.");
                return;
            }

            AppendLog("Channel Rack link: note " + PitchName(selected.pitch) + " -> Instrument " + selected.layer + ", Sample slot, ADSR and FX panel should open here.");
            RefreshAllPanels();
        }

        /// <summary>
        /// Each press raises horizontal zoom by 0.25 and vertical zoom by 0.15 and scrolls pitch
        /// down six semitones. Horizontal zoom goes 1.25, 1.5, 1.75, then wraps to 0.85 and moves
        /// the view one beat later. Vertical zoom goes 1.15, 1.3, 1.45, then wraps to 0.9. Pitch
        /// scroll wraps to 0 once it would pass the limit for the new vertical zoom.
        /// </summary>
        public void ZoomAndScroll()
        {
            horizontalZoom += 0.25f;
            if (horizontalZoom > 1.75f)
            {
                horizontalZoom = 0.85f;
                viewStartBeat = Mathf.Max(0f, viewStartBeat + 1f);
            }

            verticalZoom += 0.15f;
            if (verticalZoom > 1.5f)
            {
                verticalZoom = 0.9f;
            }

            int visiblePitchCount = VisiblePitchCount();
            int maxScroll = Mathf.Max(0, highestMidiNote - lowestMidiNote + 1 - visiblePitchCount);
            pitchScrollSemitones += 6;
            if (pitchScrollSemitones > maxScroll)
            {
                pitchScrollSemitones = 0;
            }

            AppendLog("Zoom/scroll: H " + horizontalZoom.ToString("0.##", CultureInfo.InvariantCulture) + "x, V " + verticalZoom.ToString("0.##", CultureInfo.InvariantCulture) + "x, view beat " + viewStartBeat.ToString("0.##", CultureInfo.InvariantCulture) + ", pitch scroll " + pitchScrollSemitones + " semitones.");
            RefreshAllPanels();
        }

        /// <summary>
        /// Initialises the engine if needed and schedules the target notes with probability
        /// applied, without seeking or starting transport. schedulerOk is true only if at least one
        /// note was sent.
        /// </summary>
        public void SendSelectedToScheduler()
        {
            if (audioManager == null || !audioManager.IsInitialized)
            {
                InitEngine();
            }

            int scheduled = ScheduleNotesToNative(SelectedOrAllCurrentChannel(), true);
            schedulerOk = scheduled > 0;
            AppendLog("Scheduler send: " + scheduled + " selected/current MIDI notes queued as sample positions for DawcitoAudioEngine.dll.");
            RefreshAllPanels();
        }

        /// <summary>
        /// Converts each note's start and length from beats to absolute sample positions and passes
        /// velocity scaled to 0..1 (100 becomes about 0.787). Muted notes are skipped. With
        /// applyProbability a note is dropped when Random.value exceeds its probability, so 1
        /// always plays and 0.35 plays about 35% of the time. Length is at least one sample, and
        /// lastScheduledCount records the count for the status panel.
        /// </summary>
        private int ScheduleNotesToNative(List<PianoNoteModel> notesToSchedule, bool applyProbability)
        {
            int count = 0;
            foreach (PianoNoteModel note in notesToSchedule)
            {
                if (note.muted)
                {
                    continue;
                }

                if (applyProbability && UnityEngine.Random.value > note.probability)
                {
                    continue;
                }

                long startSample = BeatToSample(note.startBeat);
                long durationSamples = Math.Max(1L, BeatToSample(note.durationBeats));
                audioManager.ScheduleMidiNoteSamples(TrackId, note.channel, note.pitch, note.velocity / 127f, startSample, durationSamples);
                count++;
            }

            lastScheduledCount = count;
            return count;
        }

        /// <summary>
        /// Ensures engine, audio and instrument in that order, and aborts if audio cannot start,
        /// since the timeline would not advance. It schedules unmuted visible notes without
        /// probability, seeks to the playhead's sample position and starts transport.
        /// lastEnginePositionSamples is preset to that position, so the first poll does not count
        /// the seek as movement. At 120 bpm and 48000 Hz, a playhead at beat 2 seeks to sample
        /// 48000.
        /// </summary>
        public void PlayFromPianoRoll()
        {
            if (audioManager == null || !audioManager.IsInitialized)
            {
                InitEngine();
            }

            if (!audioManager.IsAudioStarted)
            {
                StartAudio();
            }

            if (!audioManager.IsAudioStarted)
            {
                AppendLog("Play aborted: audio backend did not start, so timeline cannot advance.");
                RefreshAllPanels();
                return;
            }

            if (!instrumentOk)
            {
                instrumentOk = LoadPianoRollInstrument();
            }

            int scheduled = ScheduleNotesToNative(NotesForPlayback(), false);
            long startSample = BeatToSample(playheadBeat);
            lastEnginePositionSamples = startSample;
            audioManager.SeekSamples(startSample);
            audioManager.PlayTransport();
            AppendLog("Play from piano roll: scheduled " + scheduled + " note(s), beat " + playheadBeat.ToString("0.###", CultureInfo.InvariantCulture) + " -> sample " + startSample + ".");
            if (!instrumentOk)
            {
                AppendLog("Warning: no VST3/instrument loaded on track " + TrackId + "; scheduler may advance without audible sound.");
            }
            RefreshAllPanels();
        }

        /// <summary>
        /// StopCoroutine with a string only stops coroutines started by name, so the routine is
        /// started with the string overload as well. A second F1 therefore restarts the sequence.
        /// </summary>
        public void RunFullPianoRollTest()
        {
            StopCoroutine("RunFullPianoRollTestRoutine");
            StartCoroutine("RunFullPianoRollTestRoutine");
        }

        /// <summary>
        /// Runs each feature once, one frame apart, so the grid and panels redraw between steps.
        /// Ghost notes are toggled twice, which leaves the setting unchanged while ticking the
        /// checklist. The engine is initialised near the end, after the MIDI round trip.
        /// </summary>
        private IEnumerator RunFullPianoRollTestRoutine()
        {
            AppendLog("FULL FASE 4 TEST started.");
            BuildDemoPianoRoll();
            yield return null;
            SelectMultiple();
            yield return null;
            DuplicateSelected();
            yield return null;
            QuantizeSelected();
            yield return null;
            DrawVelocityCurve();
            yield return null;
            EditExpression();
            yield return null;
            ToggleGhostNotes();
            yield return null;
            ToggleGhostNotes();
            yield return null;
            CycleLayer();
            yield return null;
            InsertChord();
            yield return null;
            CreateArpeggio();
            yield return null;
            EditProbability();
            yield return null;
            CycleMicrotonalMode();
            yield return null;
            ColorizeAndZoom();
            yield return null;
            SimulateAudioToMidi();
            yield return null;
            MidiAndInstrumentFormatRoundTrip();
            yield return null;
            InitEngine();
            yield return null;
            StartAudio();
            yield return null;
            SendSelectedToScheduler();
            AppendLog("FULL FASE 4 TEST finished.");
            RefreshAllPanels();
        }

        /// <summary>
        /// Converts the click to grid-local coordinates, whose origin is the grid's top-left with y
        /// growing negative downward, and ignores clicks outside the grid. The beat and pitch under
        /// the pointer are then passed to the current tool. Clicks in the ruler strip map to the
        /// top visible pitch, because PitchFromY clamps negative rows.
        /// </summary>
        private void OnGridPointerClick(BaseEventData eventData)
        {
            PointerEventData pointer = eventData as PointerEventData;
            if (pointer == null || noteGridRoot == null)
            {
                return;
            }

            Vector2 localPoint;
            RectTransformUtility.ScreenPointToLocalPointInRectangle(noteGridRoot, pointer.position, pointer.pressEventCamera, out localPoint);
            if (localPoint.x < 0f || localPoint.x > noteGridRoot.rect.width || localPoint.y > 0f || -localPoint.y > noteGridRoot.rect.height)
            {
                return;
            }

            float clickedBeat = ViewBeatFromX(localPoint.x);
            int clickedPitch = PitchFromY(-localPoint.y);
            if (clickedPitch < lowestMidiNote || clickedPitch > highestMidiNote)
            {
                return;
            }

            switch (currentTool)
            {
                case PianoRollTool.Select:
                    // Holding Shift or Control adds to the selection instead of replacing it.
                    bool additive = Input.GetKey(KeyCode.LeftShift) || Input.GetKey(KeyCode.RightShift) || Input.GetKey(KeyCode.LeftControl) || Input.GetKey(KeyCode.RightControl);
                    SelectNoteAt(clickedBeat, clickedPitch, additive);
                    break;
                case PianoRollTool.Erase:
                    EraseNoteAt(clickedBeat, clickedPitch);
                    break;
                case PianoRollTool.Mute:
                    ToggleMuteAt(clickedBeat, clickedPitch);
                    break;
                case PianoRollTool.Slice:
                    SliceNoteAt(clickedBeat, clickedPitch);
                    break;
                case PianoRollTool.Paint:
                    PaintNotesAt(clickedBeat, clickedPitch);
                    break;
                case PianoRollTool.Brush:
                    BrushScaleAt(clickedBeat, clickedPitch);
                    break;
                default:
                    PushUndo();
                    ClearSelection();
                    // Pencil places the note at the snapped click beat; the other tools hit-test
                    // with the unsnapped beat.
                    CreateNoteAt(SnapBeat(clickedBeat), clickedPitch, true);
                    AppendLog("Click created note: " + PitchName(clickedPitch) + " at beat " + SnapBeat(clickedBeat).ToString("0.###", CultureInfo.InvariantCulture) + ".");
                    break;
            }

            RefreshAllPanels();
        }

        /// <summary>
        /// A non-additive click clears the selection even when no note is hit, so clicking empty
        /// grid deselects everything. Selection changes are not recorded in the undo history.
        /// </summary>
        private void SelectNoteAt(float beat, int pitch, bool additive)
        {
            PianoNoteModel found = FindNoteAt(beat, pitch);
            if (!additive)
            {
                ClearSelection();
            }
            if (found != null)
            {
                found.selected = true;
                selectedPitch = found.pitch;
                selectionOk = true;
                AppendLog("Selected note: " + PitchName(found.pitch) + " beat " + found.startBeat.ToString("0.###", CultureInfo.InvariantCulture) + ".");
            }
        }

        /// <summary>
        /// The undo snapshot is taken only when a note is hit, so clicks on empty grid do not fill
        /// the history.
        /// </summary>
        private void EraseNoteAt(float beat, int pitch)
        {
            PianoNoteModel found = FindNoteAt(beat, pitch);
            if (found == null)
            {
                return;
            }

            PushUndo();
            notes.Remove(found);
            noteEditOk = true;
            AppendLog("Erased note: " + PitchName(found.pitch) + ".");
        }

        private void ToggleMuteAt(float beat, int pitch)
        {
            PianoNoteModel found = FindNoteAt(beat, pitch);
            if (found == null)
            {
                return;
            }

            PushUndo();
            found.muted = !found.muted;
            AppendLog("Mute tool: " + PitchName(found.pitch) + " " + (found.muted ? "muted" : "active") + ".");
        }

        /// <summary>
        /// Finds the note with the unsnapped beat but cuts at the snapped beat, and only when that
        /// point lies strictly inside the note. A note from 0 to 1 clicked at 0.6 with 1/4 snap is
        /// cut at 0.5: the original keeps 0 to 0.5, and a selected clone with a new id covers 0.5
        /// to 1. A cut that snaps onto either end does nothing.
        /// </summary>
        private void SliceNoteAt(float beat, int pitch)
        {
            PianoNoteModel found = FindNoteAt(beat, pitch);
            beat = SnapBeat(beat);
            if (found == null || beat <= found.startBeat || beat >= found.EndBeat)
            {
                return;
            }

            PushUndo();
            // The end must be read before durationBeats is shortened, because EndBeat is computed
            // from it.
            float originalEnd = found.EndBeat;
            found.durationBeats = beat - found.startBeat;
            PianoNoteModel right = found.Clone();
            right.noteId = nextNoteId++;
            right.startBeat = SnapBeat(beat);
            right.durationBeats = originalEnd - beat;
            right.selected = true;
            notes.Add(right);
            noteEditOk = true;
            AppendLog("Slice tool: note split at beat " + beat.ToString("0.###", CultureInfo.InvariantCulture) + ".");
        }

        /// <summary>
        /// Adds four notes one snap step apart, each two steps long, so each overlaps the next by
        /// one step. snapDivisionBeats is used even when snap is off. With 1/4 snap a click at 1.1
        /// gives notes at 1, 1.25, 1.5 and 1.75.
        /// </summary>
        private void PaintNotesAt(float beat, int pitch)
        {
            PushUndo();
            ClearSelection();
            for (int i = 0; i < 4; i++)
            {
                CreateNoteAt(SnapBeat(beat + i * snapDivisionBeats), pitch, true);
            }
            AppendLog("Paint tool: repeated notes created.");
        }

        /// <summary>
        /// Adds a motif of 0, 2, 4 and 7 semitones above the clicked pitch at half-beat steps, each
        /// pitch clamped to the range; clicking 60 gives 60, 62, 64 and 67.
        /// </summary>
        private void BrushScaleAt(float beat, int pitch)
        {
            PushUndo();
            ClearSelection();
            int[] motif = { 0, 2, 4, 7 };
            for (int i = 0; i < motif.Length; i++)
            {
                CreateNoteAt(SnapBeat(beat + i * 0.5f), Mathf.Clamp(pitch + motif[i], lowestMidiNote, highestMidiNote), true);
            }
            AppendLog("Brush tool: scale motif created.");
        }

        /// <summary>
        /// Plays the clicked key. It stops any pitch still sounding, initialises engine, instrument
        /// and audio as needed, plays the note at velocity 0.85 and schedules StopAuditionNote
        /// after 0.28 s. CancelInvoke first, so rapid clicks keep only the newest timer; earlier
        /// pitches were already stopped here.
        /// </summary>
        private void OnPianoKeyClicked(int pitch)
        {
            selectedPitch = pitch;
            if (auditionPitch >= 0 && audioManager != null && audioManager.IsInitialized)
            {
                audioManager.StopMidiNote(TrackId, currentChannel, auditionPitch);
            }
            auditionPitch = pitch;
            AppendLog("Piano key audition: " + PitchName(pitch) + ".");
            if (audioManager == null || !audioManager.IsInitialized)
            {
                InitEngine();
            }

            if (audioManager != null && audioManager.IsInitialized)
            {
                if (!instrumentOk)
                {
                    instrumentOk = LoadPianoRollInstrument();
                }
                if (!audioManager.IsAudioStarted)
                {
                    StartAudio();
                }
                audioManager.SendMidiNote(TrackId, currentChannel, pitch, 0.85f);
                CancelInvoke("StopAuditionNote");
                Invoke("StopAuditionNote", 0.28f);
            }
            RefreshAllPanels();
        }

        /// <summary>
        /// Stops the auditioned pitch on currentChannel as it is when the timer fires, then clears
        /// the key highlight.
        /// </summary>
        private void StopAuditionNote()
        {
            if (audioManager != null && audioManager.IsInitialized && auditionPitch >= 0)
            {
                audioManager.StopMidiNote(TrackId, currentChannel, auditionPitch);
            }
            auditionPitch = -1;
            RefreshAllPanels();
        }

        /// <summary>
        /// Returns the cached manager, then the shared Instance, and creates a new one only when
        /// neither exists. The object is created inactive because Unity delays Awake of components
        /// added to an inactive object until activation. That way the auto-initialise and
        /// auto-start flags are already false when Awake runs.
        /// </summary>
        private DawcitoAudioManager EnsureAudioManager()
        {
            if (audioManager != null)
            {
                return audioManager;
            }

            audioManager = DawcitoAudioManager.Instance;
            if (audioManager != null)
            {
                return audioManager;
            }

            GameObject go = new GameObject("DawcitoAudioManager");
            go.SetActive(false);
            audioManager = go.AddComponent<DawcitoAudioManager>();
            audioManager.initializeOnAwake = false;
            audioManager.startAudioOnAwake = false;
            audioManager.statusPollSeconds = 0.1f;
            go.SetActive(true);
            return audioManager;
        }

        /// <summary>
        /// Returns true at once if an instrument is already marked loaded with a path, so repeated
        /// InitEngine calls do not reload it. Otherwise it loads the VST3 from ResolveVst3Path onto
        /// the track and sets its mixer channel and parameter 0. A missing plugin path only logs
        /// and returns false.
        /// </summary>
        private bool LoadPianoRollInstrument()
        {
            if (audioManager == null || !audioManager.IsInitialized)
            {
                return false;
            }

            if (instrumentOk && !string.IsNullOrWhiteSpace(loadedInstrumentPath))
            {
                return true;
            }

            string pluginPath = ResolveVst3Path();
            if (string.IsNullOrWhiteSpace(pluginPath))
            {
                AppendLog("Instrument load skipped: no .vst3 found under " + vst3ScanPath + ".");
                return false;
            }

            bool loaded = audioManager.LoadVST3(vstPluginId, pluginPath, TrackId);
            if (loaded)
            {
                loadedInstrumentPath = pluginPath;
                loadedInstrumentFormat = "VST3";
                audioManager.SetMixerChannel(TrackId, 1f, 0f, false, false);
                audioManager.SetVST3Parameter(vstPluginId, 0, 0.5f);
                AppendLog("Instrument loaded for Piano Roll: " + Path.GetFileName(pluginPath) + " -> track " + TrackId + ".");
            }
            else
            {
                AppendLog("Instrument load failed: " + NativeBridge.GetLastError());
            }
            return loaded;
        }

        /// <summary>
        /// Tries defaultVst3Path, then the first .vst3 entry directly inside vst3ScanPath, then the
        /// first one found recursively. Each foreach returns on its first element, so at most one
        /// match is read. Enumeration errors are logged and yield an empty string.
        /// </summary>
        private string ResolveVst3Path()
        {
            if (!string.IsNullOrWhiteSpace(defaultVst3Path) && (File.Exists(defaultVst3Path) || Directory.Exists(defaultVst3Path)))
            {
                return defaultVst3Path;
            }

            if (string.IsNullOrWhiteSpace(vst3ScanPath) || !Directory.Exists(vst3ScanPath))
            {
                return string.Empty;
            }

            try
            {
                foreach (string topLevel in Directory.EnumerateFileSystemEntries(vst3ScanPath, "*.vst3", SearchOption.TopDirectoryOnly))
                {
                    return topLevel;
                }

                foreach (string recursive in Directory.EnumerateFileSystemEntries(vst3ScanPath, "*.vst3", SearchOption.AllDirectories))
                {
                    return recursive;
                }
            }
            catch (Exception ex)
            {
                AppendLog("VST3 resolve failed: " + ex.Message);
            }

            return string.Empty;
        }

        /// <summary>
        /// Creates a note with clamped values: duration at least 1/16 beat, pitch within the editor
        /// range, velocity 1-127 and channel 0-15. Expression fields get fixed defaults and the
        /// note gets a fresh id. It is appended, so it draws on top.
        /// </summary>
        private PianoNoteModel AddNoteDirect(float startBeat, float durationBeats, int pitch, int velocity, int channel, string layer, bool selected)
        {
            PianoNoteModel note = new PianoNoteModel
            {
                noteId = nextNoteId++,
                startBeat = startBeat,
                durationBeats = Mathf.Max(0.0625f, durationBeats),
                pitch = Mathf.Clamp(pitch, lowestMidiNote, highestMidiNote),
                velocity = Mathf.Clamp(velocity, 1, 127),
                channel = Mathf.Clamp(channel, 0, 15),
                layer = layer,
                selected = selected,
                probability = 1f,
                pan = 0f,
                volume = 1f,
                expression = 1f,
                modulation = 0f,
                release = 0.5f,
                fineTuneCents = 0f,
                attack = 0.05f,
                decay = 0.2f,
                sustain = 0.8f,
                cutoff = 0.75f,
                resonance = 0.15f,
                colorMode = NoteColorMode.Channel
            };
            notes.Add(note);
            return note;
        }

        /// <summary>
        /// New notes are two snap steps long (0.5 beat at the default step) and go on the current
        /// channel and active layer. selectedPitch follows the last created note.
        /// </summary>
        private void CreateNoteAt(float startBeat, int pitch, bool selected)
        {
            selectedPitch = pitch;
            AddNoteDirect(startBeat, snapDivisionBeats > 0f ? snapDivisionBeats * 2f : 0.5f, pitch, 100, currentChannel, layers[activeLayerIndex], selected);
            noteEditOk = true;
        }

        /// <summary>
        /// Snapshots the notes before an edit and clears redo. When the stack holds more than 32
        /// entries, it is copied to a list (newest first), the last element, the oldest snapshot,
        /// is dropped, and the rest are pushed back from oldest to newest to keep their order.
        /// </summary>
        private void PushUndo()
        {
            undoStack.Push(CloneNotes(notes));
            redoStack.Clear();
            // Stack offers no way to remove its bottom element, hence the copy-and-rebuild when
            // trimming.
            while (undoStack.Count > 32)
            {
                List<List<PianoNoteModel>> snapshots = new List<List<PianoNoteModel>>(undoStack);
                snapshots.RemoveAt(snapshots.Count - 1);
                undoStack.Clear();
                for (int i = snapshots.Count - 1; i >= 0; i--)
                {
                    undoStack.Push(snapshots[i]);
                }
            }
        }

        /// <summary>
        /// Clones the source, so the restored list and the history snapshot never share note
        /// objects.
        /// </summary>
        private void ReplaceNotes(List<PianoNoteModel> source)
        {
            notes.Clear();
            notes.AddRange(CloneNotes(source));
        }

        /// <summary>
        /// A copy of every note; PianoNoteModel holds only value-type and string fields, so no
        /// clone shares mutable state with its source.
        /// </summary>
        private List<PianoNoteModel> CloneNotes(IEnumerable<PianoNoteModel> source)
        {
            List<PianoNoteModel> result = new List<PianoNoteModel>();
            foreach (PianoNoteModel note in source)
            {
                result.Add(note.Clone());
            }
            return result;
        }

        /// <summary>
        /// Edit target shared by most buttons. When at least one note is selected it returns the
        /// selected notes from any channel or layer; otherwise every current-channel note on a
        /// visible layer. The returned objects are the live notes, so callers edit them in place.
        /// </summary>
        private List<PianoNoteModel> SelectedOrAllCurrentChannel()
        {
            List<PianoNoteModel> result = new List<PianoNoteModel>();
            foreach (PianoNoteModel note in notes)
            {
                if (note.selected)
                {
                    result.Add(note);
                }
            }

            if (result.Count > 0)
            {
                return result;
            }

            foreach (PianoNoteModel note in notes)
            {
                if (note.channel == currentChannel && IsLayerVisible(note))
                {
                    result.Add(note);
                }
            }
            return result;
        }

        /// <summary>
        /// Notes that end at or after the playhead (EndBeat ≥ playheadBeat), are unmuted and on
        /// visible layers, across all channels. If that set is empty, for example with the playhead
        /// past the last note, every unmuted visible note is returned instead.
        /// </summary>
        private List<PianoNoteModel> NotesForPlayback()
        {
            List<PianoNoteModel> result = new List<PianoNoteModel>();
            foreach (PianoNoteModel note in notes)
            {
                if (!note.muted && IsLayerVisible(note) && note.EndBeat >= playheadBeat)
                {
                    result.Add(note);
                }
            }

            if (result.Count == 0)
            {
                foreach (PianoNoteModel note in notes)
                {
                    if (!note.muted && IsLayerVisible(note))
                    {
                        result.Add(note);
                    }
                }
            }

            return result;
        }

        /// <summary>
        /// Falls back to the first note in list order when nothing is selected, so the status panel
        /// shows a note whenever the list is not empty.
        /// </summary>
        private PianoNoteModel FirstSelectedNote()
        {
            foreach (PianoNoteModel note in notes)
            {
                if (note.selected)
                {
                    return note;
                }
            }
            return notes.Count > 0 ? notes[0] : null;
        }

        private void ClearSelection()
        {
            foreach (PianoNoteModel note in notes)
            {
                note.selected = false;
            }
        }

        /// <summary>
        /// Searches from the end so the note drawn on top wins where notes overlap. Both ends are
        /// inclusive, so a click exactly where one note ends and the next begins picks whichever
        /// comes later in the list. Only layer visibility is checked, not the ghost setting.
        /// </summary>
        private PianoNoteModel FindNoteAt(float beat, int pitch)
        {
            for (int i = notes.Count - 1; i >= 0; i--)
            {
                PianoNoteModel note = notes[i];
                if (IsLayerVisible(note) && note.pitch == pitch && beat >= note.startBeat && beat <= note.EndBeat)
                {
                    return note;
                }
            }
            return null;
        }

        /// <summary>
        /// Full refresh used after state changes. The grid part destroys and recreates every key,
        /// row, line and note object.
        /// </summary>
        private void RefreshAllPanels()
        {
            DrawPianoRoll();
            RefreshWorkflowPanels();
            RefreshRealtimeStatus();
        }

        /// <summary>
        /// Rewrites the description, checklist and selected-note panels and the log text from
        /// current state.
        /// </summary>
        private void RefreshWorkflowPanels()
        {
            if (workflowText != null)
            {
                workflowText.text = "What happens in Phase 4\nThe Piano Roll edits MIDI notes with duration, velocity, channel, layers, probability and per-note expression.\nThe grid shares the global timeline: beats, snap, zoom, scroll and playhead convert beat data to samplePosition.\nLoad Instrument opens WAV/SF2/SFZ/PAT and replaces the Piano Roll instrument in the native sampler DSP.\nScan VST3 builds VST3Cache.json; Load VST replaces the current track VST3 without opening a plugin GUI.";
            }

            if (checklistText != null)
            {
                checklistText.text =
                    "Checklist\n" +
                    Check(engineOk, "Engine init") + "\n" +
                    Check(audioOk, "Audio backend") + "\n" +
                    Check(instrumentOk, "VST3 instrument loaded") + "\n" +
                    Check(pianoRollOk, "Piano roll visual") + "\n" +
                    Check(noteEditOk, "Note editing") + "\n" +
                    Check(selectionOk, "Multi-select") + "\n" +
                    Check(quantizeOk, "Quantize/Humanize/Swing") + "\n" +
                    Check(velocityOk, "Velocity lane") + "\n" +
                    Check(expressionOk, "Per-note expression") + "\n" +
                    Check(ghostOk, "Ghost notes") + "\n" +
                    Check(layersOk, "Layers") + "\n" +
                    Check(microtonalOk, "Microtonal mode") + "\n" +
                    Check(probabilityOk, "Probability") + "\n" +
                    Check(midiIoOk, "MIDI import/export") + "\n" +
                    Check(instrumentFormatsOk, "WAV/SF2/SFZ/PAT visible") + "\n" +
                    Check(schedulerOk, "Native scheduler") + "\n" +
                    Check(audioToMidiOk, "Audio -> MIDI prototype");
            }

            if (selectedNoteText != null)
            {
                PianoNoteModel selected = FirstSelectedNote();
                selectedNoteText.text =
                    "SELECTED NOTE / TOOL\n" +
                    "tool: " + currentTool + "\n" +
                    "channel: " + currentChannel + " / layer: " + layers[activeLayerIndex] + "\n" +
                    "snap: " + (snapEnabled ? FormatSnap(snapDivisionBeats) : "Off") + "\n" +
                    "scroll: beat " + viewStartBeat.ToString("0.##", CultureInfo.InvariantCulture) + " / pitch -" + pitchScrollSemitones + " semitones\n" +
                    "scale: C " + scaleNames[scaleIndex] + " / " + (scaleHighlight ? "highlight on" : "off") + "\n" +
                    "microtonal: " + tuningStepsPerOctave + " TET\n" +
                    "sample format: " + FormatInstrumentSummary() + "\n" +
                    "loaded scanner VST3: " + (string.IsNullOrWhiteSpace(loadedScannerVst3Name) ? "none" : loadedScannerVst3Name) + "\n" +
                    (selected == null ? "note: none" : DescribeNote(selected));
            }

            RefreshLogTextOnly();
        }

        /// <summary>
        /// Reads live values when an initialised manager exists and falls back to the inspector
        /// values otherwise. Buffer time is buffer size over sample rate; 480 samples at 48000 Hz
        /// is 10 ms. Status and meter JSON are shortened to fit the panel. It also syncs the
        /// playhead, which can move playheadBeat without redrawing the grid.
        /// </summary>
        private void RefreshRealtimeStatus()
        {
            if (engineText == null)
            {
                return;
            }

            DawcitoAudioManager manager = audioManager != null ? audioManager : DawcitoAudioManager.Instance;
            SyncPlayheadFromEngine();
            double latency = manager != null && manager.IsInitialized ? manager.GetLatencyMs() : 0.0;
            double actualRate = manager != null && manager.IsInitialized ? manager.GetSampleRate() : sampleRate;
            int actualBuffer = manager != null && manager.IsInitialized ? manager.GetBufferSize() : bufferSize;
            long position = manager != null && manager.IsInitialized ? manager.GetTimelinePositionSamples() : BeatToSample(playheadBeat);
            double bufferMs = actualRate > 0.0 ? actualBuffer / actualRate * 1000.0 : 0.0;
            string driver = manager != null && manager.IsInitialized ? manager.GetDriverType() : preferredDriver;
            string device = manager != null && manager.IsInitialized ? manager.GetOutputDeviceName() : "(not started)";
            string status = manager != null && manager.IsInitialized ? Shorten(manager.GetStatusJson(), 180) : "{}";
            string meters = manager != null && manager.IsInitialized ? Shorten(manager.GetMetersJson(), 160) : "{}";

            engineText.text =
                "MOTOR ESTABLE / REALTIME\n" +
                "path: DawcitoEngineCore -> Transport -> TimelineClock -> Scheduler -> Sampler/VST3/AudioTrack -> Mixer -> WASAPI/ASIO\n" +
                "driver: " + driver + "\n" +
                "device: " + device + "\n" +
                "sampleRate: " + actualRate.ToString("0.##", CultureInfo.InvariantCulture) + " Hz / buffer: " + actualBuffer + "\n" +
                "latency: " + latency.ToString("0.###", CultureInfo.InvariantCulture) + " ms / buffer calc: " + bufferMs.ToString("0.###", CultureInfo.InvariantCulture) + " ms\n" +
                "instrument: " + (instrumentOk ? loadedInstrumentFormat + " " + Path.GetFileName(loadedInstrumentPath) : "not loaded") + " / last scheduled: " + lastScheduledCount + "\n" +
                "positionSamples: " + position + " / playheadBeat: " + playheadBeat.ToString("0.###", CultureInfo.InvariantCulture) + "\n" +
                "status: " + status + "\n" +
                "meters: " + meters;
        }

        /// <summary>
        /// Returns true only when the engine reports a new non-negative position whose beat differs
        /// from the playhead by at least 0.001; that is Update's signal to redraw. The seen
        /// position is stored even when the beat change is below that threshold.
        /// </summary>
        private bool SyncPlayheadFromEngine()
        {
            DawcitoAudioManager manager = audioManager != null ? audioManager : DawcitoAudioManager.Instance;
            if (manager == null || !manager.IsInitialized)
            {
                return false;
            }

            long position = manager.GetTimelinePositionSamples();
            if (position < 0 || position == lastEnginePositionSamples)
            {
                return false;
            }

            lastEnginePositionSamples = position;
            float nextPlayheadBeat = SampleToBeat(position);
            if (Mathf.Abs(nextPlayheadBeat - playheadBeat) < 0.001f)
            {
                return false;
            }

            playheadBeat = nextPlayheadBeat;
            return true;
        }

        /// <summary>
        /// Clears and rebuilds all three areas. Vertical zoom and scroll fix the visible pitch
        /// rows, which split the 382 px pitch area evenly; 16 beats divided by horizontal zoom span
        /// the 1026 px grid. At zoom 1 that is 52 rows of about 7.35 px, pitches 108 down to 57,
        /// and 64.125 px per beat.
        /// </summary>
        private void DrawPianoRoll()
        {
            if (keyboardRoot == null || noteGridRoot == null || velocityRoot == null)
            {
                return;
            }

            ClearChildren(keyboardRoot);
            ClearChildren(noteGridRoot);
            ClearChildren(velocityRoot);

            int visiblePitchCount = VisiblePitchCount();
            int topPitch = CurrentTopPitch();
            // The count is recomputed after the bottom is clamped to lowestMidiNote, so the row
            // height divides the rows actually drawn.
            int bottomPitch = Mathf.Max(lowestMidiNote, topPitch - visiblePitchCount + 1);
            visiblePitchCount = topPitch - bottomPitch + 1;
            float rowHeight = (PianoRollHeight - RulerHeight) / visiblePitchCount;
            float visibleBeats = 16f / Mathf.Max(0.5f, horizontalZoom);
            float pixelsPerBeat = (PianoRollWidth - KeyboardWidth) / visibleBeats;

            DrawGridBackground(bottomPitch, topPitch, rowHeight, visibleBeats, pixelsPerBeat);
            DrawNotes(bottomPitch, topPitch, rowHeight, pixelsPerBeat);
            DrawVelocityLane(pixelsPerBeat, visibleBeats);
        }

        /// <summary>
        /// Draws a clickable key and a background row for each visible pitch, top to bottom, then
        /// beat lines, snap subdivision lines and the playhead. Key labels appear on every C, and
        /// on all keys once rows are taller than 8 px. In-scale rows are tinted when highlighting
        /// is on, and the auditioned key gets its own colour.
        /// </summary>
        private void DrawGridBackground(int bottomPitch, int topPitch, float rowHeight, float visibleBeats, float pixelsPerBeat)
        {
            for (int pitch = topPitch; pitch >= bottomPitch; pitch--)
            {
                int row = topPitch - pitch;
                float y = RulerHeight + row * rowHeight;
                bool black = IsBlackKey(pitch);
                bool inScale = IsPitchInScale(pitch);
                Color keyColor = black ? new Color(0.05f, 0.055f, 0.064f, 1f) : new Color(0.17f, 0.18f, 0.19f, 1f);
                if (pitch == auditionPitch)
                {
                    keyColor = new Color(1f, 0.74f, 0.22f, 1f);
                }

                RectTransform key = CreateLayer(keyboardRoot, "Key_" + pitch, new Vector2(0f, -y), new Vector2(KeyboardWidth, rowHeight - 1f), keyColor);
                if (pitch % 12 == 0 || rowHeight > 8f)
                {
                    // Label font size follows row height, rounded and held between 8 and 12; 7.35
                    // px rows give size 9.
                    CreateText(keyboardRoot, "KeyLabel_" + pitch, PitchName(pitch), Mathf.Clamp(Mathf.RoundToInt(rowHeight + 2f), 8, 12), FontStyle.Bold, new Vector2(7f, -(y + 1f)), new Vector2(KeyboardWidth - 12f, rowHeight), black ? Color.white : Color.black).alignment = TextAnchor.MiddleLeft;
                }

                Button keyButton = key.gameObject.AddComponent<Button>();
                int capturedPitch = pitch;
                keyButton.onClick.AddListener(() => OnPianoKeyClicked(capturedPitch));

                Color rowColor = black ? new Color(0.048f, 0.052f, 0.061f, 1f) : new Color(0.07f, 0.076f, 0.088f, 1f);
                if (scaleHighlight && inScale)
                {
                    rowColor = black ? new Color(0.065f, 0.09f, 0.07f, 1f) : new Color(0.09f, 0.125f, 0.09f, 1f);
                }
                CreateLayer(noteGridRoot, "PitchRow_" + pitch, new Vector2(0f, -y), new Vector2(PianoRollWidth - KeyboardWidth, rowHeight - 1f), rowColor);
            }

            // Beat lines cover every whole beat that overlaps the view; every fourth beat gets a
            // wider, brighter line.
            int firstBeat = Mathf.FloorToInt(viewStartBeat);
            int lastBeat = Mathf.CeilToInt(viewStartBeat + visibleBeats);
            for (int beat = firstBeat; beat <= lastBeat; beat++)
            {
                float x = (beat - viewStartBeat) * pixelsPerBeat;
                bool strong = beat % 4 == 0;
                CreateLayer(noteGridRoot, "Beat_" + beat, new Vector2(x, -RulerHeight), new Vector2(strong ? 2f : 1f, PianoRollHeight - RulerHeight), strong ? new Color(0.35f, 0.42f, 0.5f, 0.9f) : new Color(0.17f, 0.2f, 0.24f, 0.85f));
                CreateText(noteGridRoot, "BeatLabel_" + beat, beat.ToString(CultureInfo.InvariantCulture), 11, FontStyle.Bold, new Vector2(x + 4f, -5f), new Vector2(40f, 20f), new Color(0.82f, 0.88f, 0.94f, 1f)).alignment = TextAnchor.UpperLeft;
            }

            // Subdivision lines start at the first whole beat, step by snapDivisionBeats, and are
            // drawn only while snap is on.
            if (snapEnabled && snapDivisionBeats > 0f)
            {
                for (float beat = firstBeat; beat <= lastBeat; beat += snapDivisionBeats)
                {
                    float x = (beat - viewStartBeat) * pixelsPerBeat;
                    CreateLayer(noteGridRoot, "Sub_" + beat.ToString("0.###", CultureInfo.InvariantCulture), new Vector2(x, -RulerHeight), new Vector2(1f, PianoRollHeight - RulerHeight), new Color(0.11f, 0.13f, 0.16f, 0.55f));
                }
            }

            // The playhead can fall outside the grid; the RectMask2D on the piano roll root clips
            // it.
            float playheadX = (playheadBeat - viewStartBeat) * pixelsPerBeat;
            CreateLayer(noteGridRoot, "Playhead", new Vector2(playheadX, -2f), new Vector2(3f, PianoRollHeight - 4f), new Color(1f, 0.84f, 0.28f, 1f));
        }

        /// <summary>
        /// Skips notes outside the visible pitch rows, hidden by layer or ghost settings, or wholly
        /// left or right of the grid. Widths are at least 10 px, so very short notes stay visible.
        /// Notes from another channel or layer get alpha 0.32 while ghosts are on and keep full
        /// alpha when they are off. Muted notes turn grey regardless, and selected notes get a
        /// white top stripe.
        /// </summary>
        private void DrawNotes(int bottomPitch, int topPitch, float rowHeight, float pixelsPerBeat)
        {
            foreach (PianoNoteModel note in notes)
            {
                if (note.pitch < bottomPitch || note.pitch > topPitch || !ShouldDrawNote(note))
                {
                    continue;
                }

                float x = (note.startBeat - viewStartBeat) * pixelsPerBeat;
                float width = Mathf.Max(10f, note.durationBeats * pixelsPerBeat);
                if (x + width < 0f || x > PianoRollWidth - KeyboardWidth)
                {
                    continue;
                }

                int row = topPitch - note.pitch;
                float y = RulerHeight + row * rowHeight + 1f;
                Color color = NoteColor(note);
                if (note.channel != currentChannel || note.layer != layers[activeLayerIndex])
                {
                    color.a = showGhostNotes ? 0.32f : color.a;
                }
                if (note.muted)
                {
                    color = new Color(0.18f, 0.18f, 0.18f, 0.7f);
                }

                RectTransform noteObject = CreateLayer(noteGridRoot, "Note_" + note.noteId, new Vector2(x, -y), new Vector2(width, Mathf.Max(4f, rowHeight - 2f)), color);
                if (note.selected)
                {
                    CreateLayer(noteObject, "SelectedStripe", Vector2.zero, new Vector2(width, 3f), new Color(1f, 1f, 1f, 0.92f));
                }
                // Labels need rows taller than 8 px and notes wider than 44 px. Default rows are
                // about 7.35 px; vertical zoom 1.15 gives 45 rows of about 8.5 px, enough for
                // labels.
                if (rowHeight > 8f && width > 44f)
                {
                    CreateText(noteObject, "NoteLabel", PitchName(note.pitch) + " v" + note.velocity + " p" + Mathf.RoundToInt(note.probability * 100f), 9, FontStyle.Bold, new Vector2(5f, -1f), new Vector2(width - 8f, rowHeight), Color.black).alignment = TextAnchor.MiddleLeft;
                }
            }
        }

        /// <summary>
        /// Draws one bar for each drawable note whose start is in view. Bar height follows velocity
        /// from 4 px at 0 to 58 px at 127 (100 gives about 46.5 px), and bar width is 30% of the
        /// note's pixel length but at least 4 px. A thin white marker beside it shows probability,
        /// 3 to 18 px. Bars grow upward from 5 px above the lane bottom.
        /// </summary>
        private void DrawVelocityLane(float pixelsPerBeat, float visibleBeats)
        {
            CreateLayer(velocityRoot, "VelocityBackground", Vector2.zero, new Vector2(PianoRollWidth, VelocityLaneHeight), new Color(0.047f, 0.052f, 0.061f, 1f));
            CreateText(velocityRoot, "VelocityTitle", "Velocity / Probability / Per-note expression lane", 12, FontStyle.Bold, new Vector2(8f, -6f), new Vector2(1104f, 18f), new Color(0.88f, 0.93f, 0.96f, 1f)).alignment = TextAnchor.UpperLeft;
            foreach (PianoNoteModel note in notes)
            {
                if (!ShouldDrawNote(note))
                {
                    continue;
                }

                // The lane spans the full piano roll width including the keyboard column, so x is
                // offset by KeyboardWidth to line up with the note grid; bars left of that offset
                // are skipped.
                float x = KeyboardWidth + (note.startBeat - viewStartBeat) * pixelsPerBeat;
                if (x < KeyboardWidth || x > PianoRollWidth)
                {
                    continue;
                }

                float height = Mathf.Lerp(4f, 58f, note.velocity / 127f);
                Color color = NoteColor(note);
                color.a = note.selected ? 1f : 0.72f;
                CreateLayer(velocityRoot, "Velocity_" + note.noteId, new Vector2(x, -(VelocityLaneHeight - 5f - height)), new Vector2(Mathf.Max(4f, note.durationBeats * pixelsPerBeat * 0.3f), height), color);
                float probHeight = Mathf.Lerp(3f, 18f, note.probability);
                CreateLayer(velocityRoot, "Probability_" + note.noteId, new Vector2(x + 5f, -(VelocityLaneHeight - 5f - probHeight)), new Vector2(3f, probHeight), new Color(1f, 1f, 1f, 0.65f));
            }
        }

        /// <summary>
        /// Adds a camera with a dark solid background only when Camera.main finds none.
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
            cam.backgroundColor = new Color(0.027f, 0.030f, 0.035f, 1f);
            cameraObject.tag = "MainCamera";
        }

        /// <summary>
        /// UI clicks need an EventSystem with an input module; one is added only when the scene has
        /// none. StandaloneInputModule works with the legacy Input class the hotkeys use.
        /// </summary>
        private void EnsureEventSystem()
        {
            if (FindObjectOfType<UnityEngine.EventSystems.EventSystem>() != null)
            {
                return;
            }

            GameObject eventSystemObject = new GameObject("EventSystem");
            eventSystemObject.AddComponent<UnityEngine.EventSystems.EventSystem>();
            eventSystemObject.AddComponent<UnityEngine.EventSystems.StandaloneInputModule>();
        }

        /// <summary>
        /// Builds the whole UI in code on a screen-space overlay canvas scaled from a 1600x900
        /// reference, with hand-placed button rows. The note grid receives clicks through an
        /// EventTrigger. The piano roll and velocity lane are clipped with RectMask2D, so content
        /// outside them is hidden.
        /// </summary>
        private void EnsureUI()
        {
            GameObject canvasObject = new GameObject("testfase4 Canvas", typeof(RectTransform), typeof(Canvas), typeof(CanvasScaler), typeof(GraphicRaycaster));
            Canvas canvas = canvasObject.GetComponent<Canvas>();
            canvas.renderMode = RenderMode.ScreenSpaceOverlay;
            CanvasScaler scaler = canvasObject.GetComponent<CanvasScaler>();
            scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
            scaler.referenceResolution = new Vector2(1600f, 900f);

            // The root starts at the reference size, then switches to stretched anchors with zero
            // size delta so it fills the canvas.
            RectTransform root = CreateLayer(canvasObject.transform, "Root", Vector2.zero, new Vector2(1600f, 900f), new Color(0.032f, 0.035f, 0.041f, 1f));
            root.anchorMin = Vector2.zero;
            root.anchorMax = Vector2.one;
            root.sizeDelta = Vector2.zero;
            uiRoot = root;

            Text title = CreateText(root, "Title", "DAWCito testfase4 - MIDI / Piano Roll", 28, FontStyle.Bold, new Vector2(28f, -18f), new Vector2(900f, 42f), new Color(0.74f, 0.95f, 1f, 1f));
            title.alignment = TextAnchor.MiddleLeft;
            Text flow = CreateText(root, "Flow", "Piano Roll -> MIDI notes -> DawcitoAudioManager -> NativeBridge -> DawcitoEngineCore -> Transport/TimelineClock/Scheduler -> Sampler/VST3/AudioTrack -> Mixer -> WASAPI/ASIO", 15, FontStyle.Normal, new Vector2(30f, -62f), new Vector2(1500f, 28f), new Color(0.88f, 0.92f, 0.94f, 1f));
            flow.alignment = TextAnchor.MiddleLeft;

            CreateButton(root, "RunButton", "RUN FASE4 F1", new Vector2(30f, -100f), new Vector2(128f, 34f), RunFullPianoRollTest);
            CreateButton(root, "InitButton", "INIT F2", new Vector2(166f, -100f), new Vector2(74f, 34f), InitEngine);
            CreateButton(root, "StartButton", "AUDIO F3", new Vector2(248f, -100f), new Vector2(84f, 34f), StartAudio);
            CreateButton(root, "ScheduleButton", "SCHED F4", new Vector2(340f, -100f), new Vector2(90f, 34f), SendSelectedToScheduler);
            CreateButton(root, "PlayButton", "PLAY F5", new Vector2(438f, -100f), new Vector2(78f, 34f), PlayFromPianoRoll);
            CreateButton(root, "StopButton", "STOP", new Vector2(524f, -100f), new Vector2(66f, 34f), StopAudioAndTransport);
            CreateButton(root, "ToolButton", "TOOL F6", new Vector2(598f, -100f), new Vector2(82f, 34f), CycleTool);
            CreateButton(root, "CreateButton", "NEW NOTE", new Vector2(688f, -100f), new Vector2(92f, 34f), CreateNoteButton);
            CreateButton(root, "DeleteButton", "DELETE", new Vector2(788f, -100f), new Vector2(78f, 34f), DeleteSelected);
            CreateButton(root, "MoveButton", "MOVE", new Vector2(874f, -100f), new Vector2(66f, 34f), MoveSelected);
            CreateButton(root, "DuplicateButton", "DUP", new Vector2(948f, -100f), new Vector2(58f, 34f), DuplicateSelected);
            CreateButton(root, "ResizeButton", "DUR", new Vector2(1014f, -100f), new Vector2(58f, 34f), ResizeSelected);
            CreateButton(root, "PitchButton", "PITCH", new Vector2(1080f, -100f), new Vector2(66f, 34f), PitchSelectedUp);
            CreateButton(root, "SelectButton", "SELECT", new Vector2(1154f, -100f), new Vector2(76f, 34f), SelectMultiple);
            CreateButton(root, "CopyButton", "COPY", new Vector2(1238f, -100f), new Vector2(60f, 34f), CopySelected);
            CreateButton(root, "CutButton", "CUT", new Vector2(1306f, -100f), new Vector2(54f, 34f), CutSelected);
            CreateButton(root, "PasteButton", "PASTE", new Vector2(1368f, -100f), new Vector2(68f, 34f), PasteClipboard);
            CreateButton(root, "UndoButton", "UNDO", new Vector2(1444f, -100f), new Vector2(64f, 34f), Undo);
            CreateButton(root, "MidiIoButton", "MIDI+FMT", new Vector2(1516f, -100f), new Vector2(64f, 34f), MidiAndInstrumentFormatRoundTrip);

            CreateButton(root, "RedoButton", "REDO", new Vector2(30f, -142f), new Vector2(64f, 34f), Redo);
            CreateButton(root, "QuantButton", "QUANT F7", new Vector2(102f, -142f), new Vector2(88f, 34f), QuantizeSelected);
            CreateButton(root, "HumanButton", "HUMAN", new Vector2(198f, -142f), new Vector2(74f, 34f), HumanizeSelected);
            CreateButton(root, "SwingButton", "SWING", new Vector2(280f, -142f), new Vector2(72f, 34f), ApplySwing);
            CreateButton(root, "SnapButton", "SNAP", new Vector2(360f, -142f), new Vector2(66f, 34f), CycleSnap);
            CreateButton(root, "VelocityButton", "VEL CURVE", new Vector2(434f, -142f), new Vector2(94f, 34f), DrawVelocityCurve);
            CreateButton(root, "ExpressionButton", "EXPR", new Vector2(536f, -142f), new Vector2(66f, 34f), EditExpression);
            CreateButton(root, "GhostButton", "GHOST F8", new Vector2(610f, -142f), new Vector2(86f, 34f), ToggleGhostNotes);
            CreateButton(root, "LayerButton", "LAYER", new Vector2(704f, -142f), new Vector2(70f, 34f), CycleLayer);
            CreateButton(root, "AllLayersButton", "ALL LAYERS", new Vector2(782f, -142f), new Vector2(96f, 34f), ToggleAllLayers);
            CreateButton(root, "ScaleButton", "SCALE", new Vector2(886f, -142f), new Vector2(70f, 34f), CycleScale);
            CreateButton(root, "ChordButton", "CHORD", new Vector2(964f, -142f), new Vector2(72f, 34f), InsertChord);
            CreateButton(root, "ArpButton", "ARP", new Vector2(1044f, -142f), new Vector2(56f, 34f), CreateArpeggio);
            CreateButton(root, "MicroButton", "MICRO F9", new Vector2(1108f, -142f), new Vector2(88f, 34f), CycleMicrotonalMode);
            CreateButton(root, "ProbabilityButton", "PROB", new Vector2(1204f, -142f), new Vector2(66f, 34f), EditProbability);
            CreateButton(root, "ColorButton", "CLR+ZOOM", new Vector2(1278f, -142f), new Vector2(70f, 34f), ColorizeAndZoom);
            CreateButton(root, "AudioToMidiButton", "AUDIO->MIDI F10", new Vector2(1356f, -142f), new Vector2(130f, 34f), SimulateAudioToMidi);
            CreateButton(root, "ModularButton", "+ ROLL", new Vector2(1494f, -142f), new Vector2(74f, 34f), NewModularPianoRoll);

            CreateButton(root, "LoadInstrumentButton", "Load Instrument", new Vector2(30f, -184f), new Vector2(168f, 34f), OpenAndLoadInstrument);
            Text instrumentHint = CreateText(root, "InstrumentHint", "WAV/SF2/SFZ/PAT -> NativeBridge -> Sampler DSP track 2", 12, FontStyle.Bold, new Vector2(212f, -184f), new Vector2(520f, 34f), new Color(0.84f, 0.96f, 1f, 1f));
            instrumentHint.alignment = TextAnchor.MiddleLeft;
            CreateButton(root, "ScanVST3Button", "Scan VST3", new Vector2(748f, -184f), new Vector2(104f, 34f), StartVst3Scan);
            vst3ProgressBarRoot = CreateLayer(root, "VST3ScanProgressBar", new Vector2(864f, -194f), new Vector2(270f, 14f), new Color(0.12f, 0.15f, 0.17f, 1f));
            vst3ProgressFill = CreateLayer(vst3ProgressBarRoot, "Fill", Vector2.zero, new Vector2(0f, 14f), new Color(0.45f, 0.84f, 0.98f, 1f));
            vst3ProgressText = CreateText(root, "VST3ScanProgressText", "VST3 scan idle", 11, FontStyle.Bold, new Vector2(864f, -174f), new Vector2(270f, 18f), new Color(0.84f, 0.96f, 1f, 1f));
            vst3ProgressText.alignment = TextAnchor.MiddleLeft;
            CreateButton(root, "SeekTimelineStartButton", "SEEK 0", new Vector2(1146f, -184f), new Vector2(82f, 34f), SeekTimelineStart);

            workflowText = CreateText(root, "WorkflowText", string.Empty, 12, FontStyle.Normal, new Vector2(30f, -226f), new Vector2(470f, 118f), new Color(0.9f, 0.95f, 0.97f, 1f));
            workflowText.alignment = TextAnchor.UpperLeft;
            workflowText.horizontalOverflow = HorizontalWrapMode.Wrap;
            workflowText.verticalOverflow = VerticalWrapMode.Truncate;
            checklistText = CreateText(root, "ChecklistText", string.Empty, 12, FontStyle.Bold, new Vector2(520f, -226f), new Vector2(300f, 118f), new Color(0.91f, 1f, 0.91f, 1f));
            checklistText.alignment = TextAnchor.UpperLeft;
            selectedNoteText = CreateText(root, "SelectedNoteText", string.Empty, 12, FontStyle.Normal, new Vector2(840f, -226f), new Vector2(300f, 118f), new Color(1f, 0.95f, 0.78f, 1f));
            selectedNoteText.alignment = TextAnchor.UpperLeft;
            selectedNoteText.horizontalOverflow = HorizontalWrapMode.Wrap;
            engineText = CreateText(root, "EngineText", string.Empty, 12, FontStyle.Normal, new Vector2(1160f, -226f), new Vector2(400f, 118f), new Color(0.84f, 0.92f, 1f, 1f));
            engineText.alignment = TextAnchor.UpperLeft;
            engineText.horizontalOverflow = HorizontalWrapMode.Wrap;
            engineText.verticalOverflow = VerticalWrapMode.Truncate;

            pianoRollRoot = CreateLayer(root, "PianoRollRoot", new Vector2(30f, -365f), new Vector2(PianoRollWidth, PianoRollHeight), new Color(0.045f, 0.049f, 0.057f, 1f));
            pianoRollRoot.gameObject.AddComponent<RectMask2D>();
            keyboardRoot = CreateLayer(pianoRollRoot, "KeyboardRoot", Vector2.zero, new Vector2(KeyboardWidth, PianoRollHeight), new Color(0.06f, 0.064f, 0.071f, 1f));
            noteGridRoot = CreateLayer(pianoRollRoot, "NoteGridRoot", new Vector2(KeyboardWidth, 0f), new Vector2(PianoRollWidth - KeyboardWidth, PianoRollHeight), new Color(0.052f, 0.058f, 0.067f, 1f));
            // Clicks reach OnGridPointerClick through the grid's own Image. Note and line objects
            // created later also carry Images but no click handlers, so a click on them bubbles up
            // to this trigger.
            EventTrigger trigger = noteGridRoot.gameObject.AddComponent<EventTrigger>();
            EventTrigger.Entry entry = new EventTrigger.Entry { eventID = EventTriggerType.PointerClick };
            entry.callback.AddListener(OnGridPointerClick);
            trigger.triggers.Add(entry);

            velocityRoot = CreateLayer(root, "VelocityRoot", new Vector2(30f, -790f), new Vector2(PianoRollWidth, VelocityLaneHeight), new Color(0.047f, 0.052f, 0.061f, 1f));
            velocityRoot.gameObject.AddComponent<RectMask2D>();

            logText = CreateText(root, "LogText", string.Empty, 12, FontStyle.Normal, new Vector2(1180f, -365f), new Vector2(380f, 512f), new Color(0.94f, 0.94f, 0.89f, 1f));
            logText.alignment = TextAnchor.UpperLeft;
            logText.horizontalOverflow = HorizontalWrapMode.Wrap;
            logText.verticalOverflow = VerticalWrapMode.Truncate;
        }

        /// <summary>
        /// Every panel, row, line and note is an Image under a RectTransform anchored and pivoted
        /// at the parent's top-left, so positions are offsets from that corner with negative y
        /// going down. Images are raycast targets by default, which lets grid children pass clicks
        /// up to the grid's trigger.
        /// </summary>
        private RectTransform CreateLayer(Transform parent, string name, Vector2 position, Vector2 size, Color color)
        {
            GameObject go = new GameObject(name, typeof(RectTransform), typeof(Image));
            go.transform.SetParent(parent, false);
            RectTransform rect = go.GetComponent<RectTransform>();
            rect.anchorMin = new Vector2(0f, 1f);
            rect.anchorMax = new Vector2(0f, 1f);
            rect.pivot = new Vector2(0f, 1f);
            rect.anchoredPosition = position;
            rect.sizeDelta = size;
            go.GetComponent<Image>().color = color;
            return rect;
        }

        /// <summary>
        /// Labels use the built-in LegacyRuntime font and have raycasting turned off, so they do
        /// not catch clicks meant for the buttons, keys or grid beneath them.
        /// </summary>
        private Text CreateText(Transform parent, string name, string text, int size, FontStyle style, Vector2 position, Vector2 dimensions, Color color)
        {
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
            label.font = Resources.GetBuiltinResource<Font>("LegacyRuntime.ttf");
            label.fontSize = size;
            label.fontStyle = style;
            label.color = color;
            label.raycastTarget = false;
            return label;
        }

        /// <summary>
        /// The label is stretched over the whole button and centred; the passed dimensions are
        /// replaced once the anchors stretch it.
        /// </summary>
        private Button CreateButton(Transform parent, string name, string label, Vector2 position, Vector2 dimensions, UnityEngine.Events.UnityAction action)
        {
            GameObject go = new GameObject(name, typeof(RectTransform), typeof(Image), typeof(Button));
            go.transform.SetParent(parent, false);
            RectTransform rect = go.GetComponent<RectTransform>();
            rect.anchorMin = new Vector2(0f, 1f);
            rect.anchorMax = new Vector2(0f, 1f);
            rect.pivot = new Vector2(0f, 1f);
            rect.anchoredPosition = position;
            rect.sizeDelta = dimensions;
            go.GetComponent<Image>().color = new Color(0.45f, 0.84f, 0.98f, 1f);
            Button button = go.GetComponent<Button>();
            button.onClick.AddListener(action);
            Text text = CreateText(go.transform, "Text", label, 10, FontStyle.Bold, Vector2.zero, dimensions, Color.black);
            RectTransform textRect = text.GetComponent<RectTransform>();
            textRect.anchorMin = Vector2.zero;
            textRect.anchorMax = Vector2.one;
            textRect.pivot = new Vector2(0.5f, 0.5f);
            textRect.anchoredPosition = Vector2.zero;
            textRect.sizeDelta = Vector2.zero;
            text.alignment = TextAnchor.MiddleCenter;
            return button;
        }

        /// <summary>
        /// Builds a top-to-bottom scrollbar from plain images. The 84 px handle height and the 0.35
        /// size are starting values; the caller sets the real size and value afterwards.
        /// </summary>
        private Scrollbar CreateVerticalScrollbar(Transform parent, string name, Vector2 position, Vector2 dimensions)
        {
            RectTransform scrollbarRect = CreateLayer(parent, name, position, dimensions, new Color(0.12f, 0.15f, 0.17f, 1f));
            scrollbarRect.GetComponent<Image>().raycastTarget = true;

            RectTransform slidingArea = CreateLayer(scrollbarRect, "Sliding Area", Vector2.zero, dimensions, new Color(0f, 0f, 0f, 0f));
            slidingArea.anchorMin = Vector2.zero;
            slidingArea.anchorMax = Vector2.one;
            slidingArea.offsetMin = Vector2.zero;
            slidingArea.offsetMax = Vector2.zero;

            RectTransform handle = CreateLayer(slidingArea, "Handle", Vector2.zero, new Vector2(dimensions.x, 84f), new Color(0.45f, 0.84f, 0.98f, 1f));
            handle.GetComponent<Image>().raycastTarget = true;

            Scrollbar scrollbar = scrollbarRect.gameObject.AddComponent<Scrollbar>();
            scrollbar.direction = Scrollbar.Direction.TopToBottom;
            scrollbar.targetGraphic = handle.GetComponent<Image>();
            scrollbar.handleRect = handle;
            scrollbar.size = 0.35f;
            scrollbar.value = 0f;
            return scrollbar;
        }

        /// <summary>
        /// Stamps the line with local time to the millisecond, trims the queue to MaxLogLines, and
        /// mirrors the message to the Unity console with a fixed prefix before refreshing only the
        /// log text.
        /// </summary>
        private void AppendLog(string message)
        {
            string line = DateTime.Now.ToString("HH:mm:ss.fff", CultureInfo.InvariantCulture) + "  " + message;
            logLines.Enqueue(line);
            while (logLines.Count > MaxLogLines)
            {
                logLines.Dequeue();
            }
            Debug.Log("[DAWCITO FASE4] " + message);
            RefreshLogTextOnly();
        }

        private void RefreshLogTextOnly()
        {
            if (logText == null)
            {
                return;
            }

            StringBuilder builder = new StringBuilder();
            builder.AppendLine("Visible realtime log");
            foreach (string line in logLines)
            {
                builder.AppendLine(line);
            }
            logText.text = builder.ToString();
        }

        /// <summary>
        /// Detaches each child before Destroy, because Unity destroys objects only at the end of
        /// the frame. Detaching removes them from the hierarchy and from childCount at once, so the
        /// redraw that follows does not see stale children. Iterating backwards keeps indices valid
        /// while children are removed.
        /// </summary>
        private void ClearChildren(Transform parent)
        {
            for (int i = parent.childCount - 1; i >= 0; i--)
            {
                Transform child = parent.GetChild(i);
                child.SetParent(null, false);
                Destroy(child.gameObject);
            }
        }

        /// <summary>
        /// Current-channel notes need only a visible layer; notes on other channels also need ghost
        /// notes turned on.
        /// </summary>
        private bool ShouldDrawNote(PianoNoteModel note)
        {
            if (note.channel == currentChannel)
            {
                return IsLayerVisible(note);
            }

            return showGhostNotes && IsLayerVisible(note);
        }

        /// <summary>
        /// With all layers shown every note passes; otherwise the note's layer string must equal
        /// the active layer name exactly.
        /// </summary>
        private bool IsLayerVisible(PianoNoteModel note)
        {
            return showAllLayers || note.layer == layers[activeLayerIndex];
        }

        /// <summary>
        /// Rounds to the nearest multiple of the snap step and clamps at 0; with snap off only the
        /// clamp applies. With step 0.25, 0.6 becomes 0.5 and -0.3 becomes 0. Mathf.Round sends
        /// exact halves to the even integer, so 0.125 goes to 0 and 0.375 to 0.5.
        /// </summary>
        private float SnapBeat(float beat)
        {
            if (!snapEnabled || snapDivisionBeats <= 0f)
            {
                return Mathf.Max(0f, beat);
            }
            return Mathf.Max(0f, Mathf.Round(beat / snapDivisionBeats) * snapDivisionBeats);
        }

        /// <summary>
        /// Inverse of the horizontal mapping in DrawPianoRoll: at zoom 1 with the view starting at
        /// beat 0, x = 128.25 px is beat 2.
        /// </summary>
        private float ViewBeatFromX(float x)
        {
            float visibleBeats = 16f / Mathf.Max(0.5f, horizontalZoom);
            float pixelsPerBeat = (PianoRollWidth - KeyboardWidth) / visibleBeats;
            return viewStartBeat + x / pixelsPerBeat;
        }

        /// <summary>
        /// Repeats the row computation of DrawPianoRoll, then maps a y measured down from the
        /// grid's top edge to a row. Rows outside the drawn range clamp to the top or bottom
        /// visible pitch. At default zoom a click 38 px down is row 1, pitch 107.
        /// </summary>
        private int PitchFromY(float y)
        {
            int visiblePitchCount = VisiblePitchCount();
            int topPitch = CurrentTopPitch();
            int bottomPitch = Mathf.Max(lowestMidiNote, topPitch - visiblePitchCount + 1);
            visiblePitchCount = topPitch - bottomPitch + 1;
            float rowHeight = (PianoRollHeight - RulerHeight) / visiblePitchCount;
            int row = Mathf.FloorToInt((y - RulerHeight) / rowHeight);
            return Mathf.Clamp(topPitch - row, bottomPitch, topPitch);
        }

        /// <summary>
        /// One beat lasts 60 / bpm seconds, with bpm held at 1 or more, and the result is rounded
        /// to the nearest sample. At 120 bpm and 48000 Hz, beat 1.5 is 0.75 s, sample 36000.
        /// </summary>
        private long BeatToSample(float beat)
        {
            double seconds = 60.0 / Math.Max(1.0, bpm);
            return (long)Math.Round(beat * seconds * sampleRate);
        }

        /// <summary>
        /// Inverse of BeatToSample, also holding the sample rate at 1 or more; sample 36000 at 120
        /// bpm and 48000 Hz is beat 1.5.
        /// </summary>
        private float SampleToBeat(long samplePosition)
        {
            double seconds = 60.0 / Math.Max(1.0, bpm);
            double rate = Math.Max(1.0, sampleRate);
            return (float)(samplePosition / rate / seconds);
        }

        /// <summary>
        /// 52 rows divided by vertical zoom (read as at least 0.5), rounded, then clamped between
        /// 24 and the size of the pitch range. Zoom 1.15 gives 45 rows and 0.9 gives 58.
        /// </summary>
        private int VisiblePitchCount()
        {
            return Mathf.Clamp(Mathf.RoundToInt(52f / Mathf.Max(0.5f, verticalZoom)), 24, highestMidiNote - lowestMidiNote + 1);
        }

        /// <summary>
        /// Also clamps pitchScrollSemitones as a side effect, so a scroll value left over from
        /// another zoom is corrected on the next draw. The top pitch is the range top minus the
        /// scroll; with 52 of 85 pitches visible the scroll runs from 0 to 33.
        /// </summary>
        private int CurrentTopPitch()
        {
            int maxScroll = Mathf.Max(0, highestMidiNote - lowestMidiNote + 1 - VisiblePitchCount());
            pitchScrollSemitones = Mathf.Clamp(pitchScrollSemitones, 0, maxScroll);
            return highestMidiNote - pitchScrollSemitones;
        }

        /// <summary>
        /// One channel event for export. priority breaks ties at equal ticks, so note-offs (0) sort
        /// before note-ons (1).
        /// </summary>
        private struct MidiFileEvent
        {
            public int tick;
            public byte status;
            public byte note;
            public byte velocity;
            public int priority;
        }

        /// <summary>
        /// An open note-on waiting for its matching note-off during import.
        /// </summary>
        private struct MidiPendingNote
        {
            public int startTick;
            public int velocity;
            public int channel;
            public int pitch;
        }

        /// <summary>
        /// Writes a format 0 standard MIDI file at 960 ticks per beat: a tempo event from bpm,
        /// note-on and note-off pairs for every unmuted note sorted by tick, then end-of-track. The
        /// track is built in memory first, because its byte length goes in the MTrk header ahead of
        /// the data. Channels are clamped to 0-15.
        /// </summary>
        private void ExportMidiFile(string path)
        {
            List<MidiFileEvent> events = new List<MidiFileEvent>();
            foreach (PianoNoteModel note in notes)
            {
                if (note.muted)
                {
                    continue;
                }

                int startTick = Mathf.Max(0, Mathf.RoundToInt(note.startBeat * 960f));
                // Each note lasts at least one tick; a note from beat 1 to 1.5 becomes ticks 960
                // to 1440.
                int endTick = Mathf.Max(startTick + 1, Mathf.RoundToInt(note.EndBeat * 960f));
                int channel = Mathf.Clamp(note.channel, 0, 15);
                events.Add(new MidiFileEvent { tick = startTick, status = (byte)(0x90 | channel), note = (byte)Mathf.Clamp(note.pitch, 0, 127), velocity = (byte)Mathf.Clamp(note.velocity, 1, 127), priority = 1 });
                events.Add(new MidiFileEvent { tick = endTick, status = (byte)(0x80 | channel), note = (byte)Mathf.Clamp(note.pitch, 0, 127), velocity = 0, priority = 0 });
            }

            // Note-off sorts before note-on at the same tick, so a note ending exactly where a
            // same-pitch note begins is closed before the next one opens.
            events.Sort(delegate (MidiFileEvent a, MidiFileEvent b)
            {
                int result = a.tick.CompareTo(b.tick);
                if (result == 0)
                {
                    result = a.priority.CompareTo(b.priority);
                }
                return result;
            });

            using (MemoryStream trackStream = new MemoryStream())
            using (BinaryWriter writer = new BinaryWriter(trackStream))
            {
                WriteVarLen(writer, 0);
                writer.Write((byte)0xFF);
                writer.Write((byte)0x51);
                writer.Write((byte)3);
                // Tempo is microseconds per quarter note in three big-endian bytes; 120 bpm gives
                // 500000, written as 07 A1 20.
                int mpqn = Mathf.RoundToInt((float)(60000000.0 / Math.Max(1.0, bpm)));
                writer.Write((byte)((mpqn >> 16) & 0xFF));
                writer.Write((byte)((mpqn >> 8) & 0xFF));
                writer.Write((byte)(mpqn & 0xFF));

                int lastTick = 0;
                foreach (MidiFileEvent ev in events)
                {
                    // Each delta time is relative to the previous event and is written as a MIDI
                    // variable-length number.
                    WriteVarLen(writer, Mathf.Max(0, ev.tick - lastTick));
                    writer.Write(ev.status);
                    writer.Write(ev.note);
                    writer.Write(ev.velocity);
                    lastTick = ev.tick;
                }
                WriteVarLen(writer, 0);
                writer.Write((byte)0xFF);
                writer.Write((byte)0x2F);
                writer.Write((byte)0);
                writer.Flush();

                string directory = Path.GetDirectoryName(path);
                if (!string.IsNullOrWhiteSpace(directory))
                {
                    Directory.CreateDirectory(directory);
                }

                using (FileStream file = File.Open(path, FileMode.Create, FileAccess.Write))
                using (BinaryWriter fileWriter = new BinaryWriter(file))
                {
                    // Header: chunk length 6, format 0, one track, 960 ticks per quarter note.
                    // FileMode.Create overwrites any earlier export.
                    fileWriter.Write(Encoding.ASCII.GetBytes("MThd"));
                    WriteInt32BE(fileWriter, 6);
                    WriteInt16BE(fileWriter, 0);
                    WriteInt16BE(fileWriter, 1);
                    WriteInt16BE(fileWriter, 960);
                    fileWriter.Write(Encoding.ASCII.GetBytes("MTrk"));
                    WriteInt32BE(fileWriter, (int)trackStream.Length);
                    fileWriter.Write(trackStream.ToArray());
                }
            }
        }

        /// <summary>
        /// Parses a format 0 file into notes: reads the header, walks the single track summing
        /// delta ticks, and handles running status, meta events and note events. A note-on with
        /// velocity 0 counts as a note-off, and each note-off closes the pending note with the same
        /// channel and pitch. New notes get fresh ids, the active layer and default expression
        /// values. Reads past the end of the data throw, and MidiImportExportRoundTrip catches
        /// them.
        /// </summary>
        private int ImportMidiFile(string path)
        {
            byte[] data = File.ReadAllBytes(path);
            int index = 0;
            if (ReadAscii(data, ref index, 4) != "MThd")
            {
                throw new InvalidDataException("Missing MThd header.");
            }
            int headerLength = ReadInt32BE(data, ref index);
            int chunkEnd = index + headerLength;
            int format = ReadInt16BE(data, ref index);
            int trackCount = ReadInt16BE(data, ref index);
            int division = ReadInt16BE(data, ref index);
            // Jumps to the end of the header chunk by its declared length, so a longer header is
            // skipped instead of misread.
            index = chunkEnd;
            if (format != 0 || trackCount < 1 || division <= 0)
            {
                throw new InvalidDataException("Only simple SMF type 0 files are supported in this test scene.");
            }

            if (ReadAscii(data, ref index, 4) != "MTrk")
            {
                throw new InvalidDataException("Missing MTrk chunk.");
            }
            int trackLength = ReadInt32BE(data, ref index);
            int trackEnd = index + trackLength;

            int tick = 0;
            byte runningStatus = 0;
            Dictionary<int, MidiPendingNote> pending = new Dictionary<int, MidiPendingNote>();
            List<PianoNoteModel> imported = new List<PianoNoteModel>();

            while (index < trackEnd)
            {
                tick += ReadVarLen(data, ref index);
                // A delta at the very end of the chunk with no event after it ends parsing.
                if (index >= trackEnd)
                {
                    break;
                }

                byte status = data[index++];
                // A data byte where a status byte is expected means running status: the byte is
                // put back and the previous status reused.
                if (status < 0x80)
                {
                    index--;
                    status = runningStatus;
                }
                else
                {
                    runningStatus = status;
                }

                // Meta events are skipped by their length. End-of-track (type 2F) stops parsing
                // even if the chunk declares more bytes.
                if (status == 0xFF)
                {
                    byte metaType = data[index++];
                    int length = ReadVarLen(data, ref index);
                    index += length;
                    if (metaType == 0x2F)
                    {
                        break;
                    }
                    continue;
                }

                int command = status & 0xF0;
                int channel = status & 0x0F;
                if (command == 0x90 || command == 0x80)
                {
                    int pitch = data[index++];
                    int velocity = data[index++];
                    // Pending notes are keyed by channel × 128 + pitch, so channel 1 pitch 60 is
                    // key 188. A second note-on for the same key replaces the first, and notes
                    // still pending when the track ends are not imported.
                    int key = channel * 128 + pitch;
                    if (command == 0x90 && velocity > 0)
                    {
                        pending[key] = new MidiPendingNote { startTick = tick, velocity = velocity, channel = channel, pitch = pitch };
                    }
                    else if (pending.TryGetValue(key, out MidiPendingNote start))
                    {
                        // Ticks divided by the file's division give beats; ticks 960 to 1440 at
                        // 960 per beat give start 1 and length 0.5. Lengths under 1/16 beat are
                        // raised to 1/16.
                        imported.Add(new PianoNoteModel
                        {
                            noteId = nextNoteId++,
                            startBeat = (float)start.startTick / division,
                            durationBeats = Mathf.Max(0.0625f, (float)(tick - start.startTick) / division),
                            pitch = start.pitch,
                            velocity = start.velocity,
                            channel = start.channel,
                            layer = layers[activeLayerIndex],
                            selected = true,
                            probability = 1f,
                            volume = 1f,
                            expression = 1f,
                            release = 0.5f,
                            attack = 0.05f,
                            decay = 0.2f,
                            sustain = 0.8f,
                            cutoff = 0.75f,
                            resonance = 0.15f
                        });
                        pending.Remove(key);
                    }
                }
                else
                {
                    // Other channel messages are skipped by data length: program change and
                    // channel pressure carry one data byte, the rest two.
                    int dataLength = command == 0xC0 || command == 0xD0 ? 1 : 2;
                    index += dataLength;
                }
            }

            // Only the imported notes end up selected, so follow-up edits act on them.
            ClearSelection();
            foreach (PianoNoteModel importedNote in imported)
            {
                notes.Add(importedNote);
            }

            return imported.Count;
        }

        /// <summary>
        /// Ignores blank, missing and already listed paths (compared case-insensitively), then
        /// picks a parser by extension. Parser exceptions are logged instead of passed on, and
        /// other extensions add nothing.
        /// </summary>
        private void TryAddInstrumentInfo(List<InstrumentFormatInfo> results, string path)
        {
            if (string.IsNullOrWhiteSpace(path) || !File.Exists(path))
            {
                return;
            }

            for (int i = 0; i < results.Count; i++)
            {
                if (string.Equals(results[i].path, path, StringComparison.OrdinalIgnoreCase))
                {
                    return;
                }
            }

            string extension = Path.GetExtension(path).ToLowerInvariant();
            try
            {
                if (extension == ".wav")
                {
                    results.Add(ReadWavInfo(path));
                }
                else if (extension == ".sfz")
                {
                    results.Add(ReadSfzInfo(path));
                }
                else if (extension == ".sf2")
                {
                    results.Add(ReadSf2Info(path));
                }
                else if (extension == ".pat")
                {
                    results.Add(ReadPatInfo(path));
                }
            }
            catch (Exception ex)
            {
                AppendLog("Format parse failed for " + Path.GetFileName(path) + ": " + ex.Message);
            }
        }

        /// <summary>
        /// Lazy iterator over at most 12 instrument files. It searches the configured search path,
        /// persistentDataPath and its SoundFonts folder, and a SoundFonts folder under Documents
        /// and one under Music. Each root is searched recursively for .wav, .sfz, .sf2 and .pat, in
        /// that order. Nonexistent roots are dropped and roots that fail when enumeration starts
        /// are skipped. Because it is lazy, the caller's break stops the disk search early.
        /// </summary>
        private IEnumerable<string> FindInstrumentCandidates()
        {
            List<string> searchRoots = new List<string>();
            AddSearchRoot(searchRoots, sampleInstrumentSearchPath);
            AddSearchRoot(searchRoots, Application.persistentDataPath);
            AddSearchRoot(searchRoots, Path.Combine(Application.persistentDataPath, "SoundFonts"));
            AddSearchRoot(searchRoots, Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "DAWCito", "SoundFonts"));
            AddSearchRoot(searchRoots, Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyMusic), "SoundFonts"));

            string[] patterns = { "*.wav", "*.sfz", "*.sf2", "*.pat" };
            int yielded = 0;
            foreach (string root in searchRoots)
            {
                foreach (string pattern in patterns)
                {
                    IEnumerable<string> files;
                    try
                    {
                        files = Directory.EnumerateFiles(root, pattern, SearchOption.AllDirectories);
                    }
                    catch
                    {
                        continue;
                    }

                    foreach (string file in files)
                    {
                        yield return file;
                        yielded++;
                        if (yielded >= 12)
                        {
                            yield break;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Adds a root only if it is an existing directory not already listed, comparing
        /// case-insensitively without normalising.
        /// </summary>
        private void AddSearchRoot(List<string> roots, string root)
        {
            if (string.IsNullOrWhiteSpace(root) || !Directory.Exists(root))
            {
                return;
            }

            for (int i = 0; i < roots.Count; i++)
            {
                if (string.Equals(roots[i], root, StringComparison.OrdinalIgnoreCase))
                {
                    return;
                }
            }
            roots.Add(root);
        }

        /// <summary>
        /// Picks a starting folder: the search path if it exists, else the folder of the first
        /// existing SFZ, SF2 or PAT file in that order, else persistentDataPath.
        /// </summary>
        private string ResolveInitialInstrumentDirectory()
        {
            if (!string.IsNullOrWhiteSpace(sampleInstrumentSearchPath) && Directory.Exists(sampleInstrumentSearchPath)) return sampleInstrumentSearchPath;
            if (!string.IsNullOrWhiteSpace(sfzPath) && File.Exists(sfzPath)) return Path.GetDirectoryName(sfzPath);
            if (!string.IsNullOrWhiteSpace(sf2Path) && File.Exists(sf2Path)) return Path.GetDirectoryName(sf2Path);
            if (!string.IsNullOrWhiteSpace(patPath) && File.Exists(patPath)) return Path.GetDirectoryName(patPath);
            return Application.persistentDataPath;
        }

        /// <summary>
        /// Reads metadata for one file by extension. Returns null for other extensions or when
        /// parsing throws, logging the error.
        /// </summary>
        private InstrumentFormatInfo ReadInstrumentInfoForPath(string path)
        {
            try
            {
                string extension = Path.GetExtension(path).ToLowerInvariant();
                if (extension == ".wav") return ReadWavInfo(path);
                if (extension == ".sfz") return ReadSfzInfo(path);
                if (extension == ".sf2") return ReadSf2Info(path);
                if (extension == ".pat") return ReadPatInfo(path);
            }
            catch (Exception ex)
            {
                AppendLog("Instrument metadata read failed: " + ex.Message);
            }
            return null;
        }

        /// <summary>
        /// Requires a RIFF/WAVE file of at least 44 bytes, then walks chunks from offset 12,
        /// skipping the pad byte after odd-sized chunks. The fmt chunk gives channels, rate and bit
        /// depth; the data chunk gives the frame count only if fmt came first. A stereo 16-bit data
        /// chunk of 192000 bytes holds 48000 frames. The local sampleRate hides the field of the
        /// same name, so the engine setting is untouched.
        /// </summary>
        private InstrumentFormatInfo ReadWavInfo(string path)
        {
            byte[] bytes = File.ReadAllBytes(path);
            if (bytes.Length < 44 || ReadAsciiAt(bytes, 0, 4) != "RIFF" || ReadAsciiAt(bytes, 8, 4) != "WAVE")
            {
                throw new InvalidDataException("Not a RIFF/WAVE sample.");
            }

            int channels = 0;
            int sampleRate = 0;
            int bits = 0;
            int frames = 0;
            int offset = 12;
            while (offset + 8 <= bytes.Length)
            {
                string chunkId = ReadAsciiAt(bytes, offset, 4);
                int chunkSize = ReadInt32LE(bytes, offset + 4);
                // A size read as negative (a 32-bit value above int range) stops the walk instead
                // of moving the offset backwards.
                if (chunkSize < 0) break;
                int chunkData = offset + 8;
                if (chunkId == "fmt " && chunkData + Math.Min(chunkSize, 16) <= bytes.Length)
                {
                    channels = ReadUInt16LE(bytes, chunkData + 2);
                    sampleRate = ReadInt32LE(bytes, chunkData + 4);
                    bits = ReadUInt16LE(bytes, chunkData + 14);
                }
                else if (chunkId == "data" && channels > 0 && bits > 0)
                {
                    int bytesPerFrame = Math.Max(1, channels * Math.Max(1, bits / 8));
                    frames = chunkSize / bytesPerFrame;
                }
                offset = chunkData + chunkSize + (chunkSize & 1);
            }

            return new InstrumentFormatInfo
            {
                format = "WAV",
                displayName = Path.GetFileNameWithoutExtension(path),
                path = path,
                sampleCount = frames,
                detail = "channels=" + channels + ", sampleRate=" + sampleRate + ", bits=" + bits + ", frames=" + frames
            };
        }

        /// <summary>
        /// Counts "&lt;region&gt;", "&lt;group&gt;" and "sample=" as raw text, ignoring case, so
        /// matches inside SFZ comments are counted too. It reads the first default_path and sample
        /// values for display.
        /// </summary>
        private InstrumentFormatInfo ReadSfzInfo(string path)
        {
            string text = File.ReadAllText(path);
            int regions = CountToken(text, "<region>");
            int groups = CountToken(text, "<group>");
            int samples = CountToken(text, "sample=");
            string defaultPath = ReadSfzOpcodeValue(text, "default_path");
            string firstSample = ReadSfzOpcodeValue(text, "sample");
            return new InstrumentFormatInfo
            {
                format = "SFZ",
                displayName = Path.GetFileNameWithoutExtension(path),
                path = path,
                regionCount = regions,
                sampleCount = samples,
                detail = "regions=" + regions + ", groups=" + groups + ", samples=" + samples + ", default_path=" + EmptyDash(defaultPath) + ", first sample=" + EmptyDash(firstSample)
            };
        }

        /// <summary>
        /// Requires a RIFF file of form type sfbk, then counts presets, instruments and samples by
        /// walking the chunks. The INAM text, when present, replaces the file name as display name.
        /// </summary>
        private InstrumentFormatInfo ReadSf2Info(string path)
        {
            byte[] bytes = File.ReadAllBytes(path);
            if (bytes.Length < 12 || ReadAsciiAt(bytes, 0, 4) != "RIFF" || ReadAsciiAt(bytes, 8, 4) != "sfbk")
            {
                throw new InvalidDataException("Not a RIFF sfbk SoundFont.");
            }

            InstrumentFormatInfo info = new InstrumentFormatInfo
            {
                format = "SF2",
                displayName = Path.GetFileNameWithoutExtension(path),
                path = path
            };
            ParseSf2Chunks(bytes, 12, bytes.Length, info);

            if (string.IsNullOrWhiteSpace(info.displayName) || info.displayName == Path.GetFileNameWithoutExtension(path))
            {
                string bankName = ReadSf2TextChunk(bytes, "INAM");
                if (!string.IsNullOrWhiteSpace(bankName)) info.displayName = bankName;
            }

            info.detail = "presets=" + info.presetCount + ", instruments=" + info.instrumentCount + ", samples=" + info.sampleCount + ", bank=" + info.displayName;
            return info;
        }

        /// <summary>
        /// Requires at least 12 bytes starting with the eight ASCII characters GF1PATCH, and shows
        /// the next three bytes as the version. The description and the instrument, voice and
        /// waveform numbers come from fixed offsets, read only when the file is long enough;
        /// otherwise they stay empty or 0.
        /// </summary>
        private InstrumentFormatInfo ReadPatInfo(string path)
        {
            byte[] bytes = File.ReadAllBytes(path);
            if (bytes.Length < 12 || ReadAsciiAt(bytes, 0, 8) != "GF1PATCH")
            {
                throw new InvalidDataException("Not a Gravis UltraSound GF1 patch.");
            }

            string version = SafeAscii(bytes, 8, Math.Min(3, bytes.Length - 8));
            string description = bytes.Length > 82 ? CleanAscii(bytes, 22, Math.Min(60, bytes.Length - 22)) : string.Empty;
            int instruments = bytes.Length > 82 ? bytes[82] : 0;
            int voices = bytes.Length > 83 ? bytes[83] : 0;
            int waveForms = bytes.Length > 86 ? ReadUInt16LE(bytes, 85) : 0;
            return new InstrumentFormatInfo
            {
                format = "PAT",
                displayName = string.IsNullOrWhiteSpace(description) ? Path.GetFileNameWithoutExtension(path) : description,
                path = path,
                presetCount = instruments,
                sampleCount = waveForms,
                detail = "GF1PATCH version=" + version + ", instruments=" + instruments + ", voices=" + voices + ", waveforms=" + waveForms
            };
        }

        /// <summary>
        /// Recursive chunk walker. LIST chunks are entered past their four-byte list type. Record
        /// counts are the phdr, inst and shdr sizes divided by their record lengths of 38, 22 and
        /// 46 bytes, minus the terminal record each list ends with, so a 380-byte phdr counts 9
        /// presets. Chunk ends are clamped to the data length and odd sizes skip a pad byte.
        /// </summary>
        private void ParseSf2Chunks(byte[] data, int start, int end, InstrumentFormatInfo info)
        {
            int offset = start;
            while (offset + 8 <= end && offset + 8 <= data.Length)
            {
                string id = ReadAsciiAt(data, offset, 4);
                int size = ReadInt32LE(data, offset + 4);
                if (size < 0) break;
                int chunkData = offset + 8;
                int chunkEnd = Math.Min(chunkData + size, data.Length);
                if (id == "LIST" && chunkData + 4 <= chunkEnd)
                {
                    ParseSf2Chunks(data, chunkData + 4, chunkEnd, info);
                }
                else if (id == "phdr")
                {
                    info.presetCount = Math.Max(0, (size / 38) - 1);
                }
                else if (id == "inst")
                {
                    info.instrumentCount = Math.Max(0, (size / 22) - 1);
                }
                else if (id == "shdr")
                {
                    info.sampleCount = Math.Max(0, (size / 46) - 1);
                }
                offset = chunkEnd + (size & 1);
            }
        }

        /// <summary>
        /// Searches the top-level chunks, and one level inside each LIST, for the first chunk with
        /// the given id, and returns its printable text. The nested search starts after the
        /// four-byte list type.
        /// </summary>
        private string ReadSf2TextChunk(byte[] data, string chunkId)
        {
            int offset = 12;
            while (offset + 8 <= data.Length)
            {
                string id = ReadAsciiAt(data, offset, 4);
                int size = ReadInt32LE(data, offset + 4);
                if (size < 0) break;
                int chunkData = offset + 8;
                if (id == chunkId && chunkData + size <= data.Length) return CleanAscii(data, chunkData, size);
                offset = chunkData + size + (size & 1);
                if (id == "LIST" && chunkData + 4 <= data.Length)
                {
                    string nested = ReadSf2TextChunkInRange(data, chunkId, chunkData + 4, Math.Min(chunkData + size, data.Length));
                    if (!string.IsNullOrWhiteSpace(nested)) return nested;
                }
            }
            return string.Empty;
        }

        /// <summary>
        /// Same search limited to one byte range, without going deeper; a chunk that would run past
        /// the range end is not returned.
        /// </summary>
        private string ReadSf2TextChunkInRange(byte[] data, string chunkId, int start, int end)
        {
            int offset = start;
            while (offset + 8 <= end)
            {
                string id = ReadAsciiAt(data, offset, 4);
                int size = ReadInt32LE(data, offset + 4);
                if (size < 0) break;
                int chunkData = offset + 8;
                if (id == chunkId && chunkData + size <= end) return CleanAscii(data, chunkData, size);
                offset = chunkData + size + (size & 1);
            }
            return string.Empty;
        }

        /// <summary>
        /// Big-endian writers for MIDI header fields, most significant byte first; 960 is written
        /// as 03 C0.
        /// </summary>
        private static void WriteInt16BE(BinaryWriter writer, int value)
        {
            writer.Write((byte)((value >> 8) & 0xFF));
            writer.Write((byte)(value & 0xFF));
        }

        private static void WriteInt32BE(BinaryWriter writer, int value)
        {
            writer.Write((byte)((value >> 24) & 0xFF));
            writer.Write((byte)((value >> 16) & 0xFF));
            writer.Write((byte)((value >> 8) & 0xFF));
            writer.Write((byte)(value & 0xFF));
        }

        /// <summary>
        /// MIDI variable-length encoding: seven bits per byte, with the high bit set on every byte
        /// but the last. The groups are packed into buffer in reverse, then written most
        /// significant first; 960 becomes 87 40 and 0 a single 00. Values up to 28 bits fit the
        /// four-byte buffer.
        /// </summary>
        private static void WriteVarLen(BinaryWriter writer, int value)
        {
            int buffer = value & 0x7F;
            while ((value >>= 7) > 0)
            {
                buffer <<= 8;
                buffer |= (value & 0x7F) | 0x80;
            }

            while (true)
            {
                writer.Write((byte)(buffer & 0xFF));
                if ((buffer & 0x80) == 0)
                {
                    break;
                }
                buffer >>= 8;
            }
        }

        /// <summary>
        /// Unchecked readers for the MIDI parser; they advance index and throw on a read past the
        /// end of the array.
        /// </summary>
        private static string ReadAscii(byte[] data, ref int index, int length)
        {
            string result = Encoding.ASCII.GetString(data, index, length);
            index += length;
            return result;
        }

        private static int ReadInt16BE(byte[] data, ref int index)
        {
            int value = (data[index] << 8) | data[index + 1];
            index += 2;
            return value;
        }

        private static int ReadInt32BE(byte[] data, ref int index)
        {
            int value = (data[index] << 24) | (data[index + 1] << 16) | (data[index + 2] << 8) | data[index + 3];
            index += 4;
            return value;
        }

        /// <summary>
        /// Reads a variable-length number; 87 40 gives (7 &lt;&lt; 7) | 0x40 = 960.
        /// </summary>
        private static int ReadVarLen(byte[] data, ref int index)
        {
            int value = 0;
            byte b;
            do
            {
                b = data[index++];
                value = (value << 7) | (b & 0x7F);
            }
            while ((b & 0x80) != 0);
            return value;
        }

        /// <summary>
        /// Takes the pitch class relative to C, kept non-negative for negative pitches, and tests
        /// it against the current scale row. With C Major, 61 (class 1) is outside and 62 (class 2)
        /// is inside.
        /// </summary>
        private bool IsPitchInScale(int pitch)
        {
            int pc = ((pitch % 12) + 12) % 12;
            int[] intervals = scaleIntervals[scaleIndex];
            for (int i = 0; i < intervals.Length; i++)
            {
                if (pc == intervals[i])
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Colour depends on the note's own mode: channel palette, layer colour, one colour for
        /// in-scale and another for out-of-scale pitches, or an octave hue.
        /// </summary>
        private Color NoteColor(PianoNoteModel note)
        {
            switch (note.colorMode)
            {
                case NoteColorMode.Instrument:
                    return LayerColor(note.layer);
                case NoteColorMode.Scale:
                    return IsPitchInScale(note.pitch) ? new Color(0.42f, 0.95f, 0.54f, 1f) : new Color(1f, 0.42f, 0.35f, 1f);
                case NoteColorMode.Octave:
                    return OctaveColor(note.pitch);
                default:
                    return ChannelColor(note.channel);
            }
        }

        /// <summary>
        /// Five colours repeat by channel, so channel 5 shares channel 0's colour.
        /// </summary>
        private Color ChannelColor(int channel)
        {
            Color[] colors =
            {
                new Color(0.35f, 0.72f, 1f, 1f),
                new Color(0.42f, 0.95f, 0.58f, 1f),
                new Color(1f, 0.68f, 0.28f, 1f),
                new Color(0.95f, 0.43f, 0.9f, 1f),
                new Color(0.8f, 0.72f, 1f, 1f)
            };
            return colors[Mathf.Abs(channel) % colors.Length];
        }

        /// <summary>
        /// Unknown layer names fall through to the same colour as Piano.
        /// </summary>
        private Color LayerColor(string layer)
        {
            if (layer == "Bass") return new Color(0.4f, 1f, 0.6f, 1f);
            if (layer == "Pads") return new Color(0.8f, 0.72f, 1f, 1f);
            if (layer == "Leads") return new Color(1f, 0.7f, 0.28f, 1f);
            return new Color(0.35f, 0.72f, 1f, 1f);
        }

        /// <summary>
        /// Octave is pitch / 12 - 1, clamped to 0-8 and spread over hues 0 to 8/9; pitch 60 is
        /// octave 4, hue 4/9.
        /// </summary>
        private Color OctaveColor(int pitch)
        {
            return Color.HSVToRGB(Mathf.Clamp(pitch / 12 - 1, 0, 8) / 9f, 0.65f, 0.95f);
        }

        /// <summary>
        /// Multi-line summary of one note for the status panel, formatted with the invariant
        /// culture so decimals use a point.
        /// </summary>
        private string DescribeNote(PianoNoteModel note)
        {
            return "note: " + PitchName(note.pitch) + " beat " + note.startBeat.ToString("0.###", CultureInfo.InvariantCulture) + " len " + note.durationBeats.ToString("0.###", CultureInfo.InvariantCulture) + "\n" +
                   "velocity: " + note.velocity + " probability: " + Mathf.RoundToInt(note.probability * 100f) + "%\n" +
                   "pan: " + note.pan.ToString("0.##", CultureInfo.InvariantCulture) + " volume: " + note.volume.ToString("0.##", CultureInfo.InvariantCulture) + " expr: " + note.expression.ToString("0.##", CultureInfo.InvariantCulture) + "\n" +
                   "cutoff: " + note.cutoff.ToString("0.##", CultureInfo.InvariantCulture) + " resonance: " + note.resonance.ToString("0.##", CultureInfo.InvariantCulture) + "\n" +
                   "ADSR: " + note.attack.ToString("0.##", CultureInfo.InvariantCulture) + "/" + note.decay.ToString("0.##", CultureInfo.InvariantCulture) + "/" + note.sustain.ToString("0.##", CultureInfo.InvariantCulture) + "/" + note.release.ToString("0.##", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Shows the selected format, name and detail (detail shortened to 88 characters), or a
        /// hint when no format is set.
        /// </summary>
        private string FormatInstrumentSummary()
        {
            if (selectedInstrumentFormat == null || string.IsNullOrWhiteSpace(selectedInstrumentFormat.format))
            {
                return "none; press Load Instrument or MIDI+FMT to scan WAV/SF2/SFZ/PAT";
            }

            string detail = string.IsNullOrWhiteSpace(selectedInstrumentFormat.detail) ? "metadata ready" : selectedInstrumentFormat.detail;
            return selectedInstrumentFormat.format + " " + EmptyDash(selectedInstrumentFormat.displayName) + " - " + Shorten(detail, 88);
        }

        private static string Check(bool ok, string label)
        {
            return (ok ? "[OK] " : "[--] ") + label;
        }

        /// <summary>
        /// Names the common steps and prints any other value in beats; 1 and 0.5 print without the
        /// word beat.
        /// </summary>
        private static string FormatSnap(float value)
        {
            if (Mathf.Approximately(value, 1f)) return "1/1";
            if (Mathf.Approximately(value, 0.5f)) return "1/2";
            if (Mathf.Approximately(value, 0.25f)) return "1/4 beat";
            if (Mathf.Approximately(value, 0.125f)) return "1/8 beat";
            if (Mathf.Approximately(value, 0.0625f)) return "1/16 beat";
            return value.ToString("0.###", CultureInfo.InvariantCulture) + " beat";
        }

        /// <summary>
        /// Null or empty text becomes "{}", matching the JSON fields it is used for. Longer text is
        /// cut to maxLength including the three dots, so a limit of 180 keeps 177 characters.
        /// </summary>
        private static string Shorten(string value, int maxLength)
        {
            if (string.IsNullOrEmpty(value))
            {
                return "{}";
            }
            return value.Length <= maxLength ? value : value.Substring(0, maxLength - 3) + "...";
        }

        /// <summary>
        /// Counts non-overlapping occurrences, ignoring case.
        /// </summary>
        private static int CountToken(string text, string token)
        {
            if (string.IsNullOrEmpty(text) || string.IsNullOrEmpty(token)) return 0;
            int count = 0;
            int offset = 0;
            while ((offset = text.IndexOf(token, offset, StringComparison.OrdinalIgnoreCase)) >= 0)
            {
                count++;
                offset += token.Length;
            }
            return count;
        }

        /// <summary>
        /// Finds the first "opcode=" ignoring case and skips whitespace. A quoted value runs to the
        /// closing quote; an unquoted one stops at the next whitespace, so "sample=piano C4.wav"
        /// yields "piano".
        /// </summary>
        private static string ReadSfzOpcodeValue(string text, string opcode)
        {
            if (string.IsNullOrEmpty(text) || string.IsNullOrEmpty(opcode)) return string.Empty;
            string needle = opcode + "=";
            int index = text.IndexOf(needle, StringComparison.OrdinalIgnoreCase);
            if (index < 0) return string.Empty;
            index += needle.Length;
            while (index < text.Length && char.IsWhiteSpace(text[index])) index++;
            if (index < text.Length && text[index] == '"')
            {
                int end = text.IndexOf('"', index + 1);
                if (end > index) return text.Substring(index + 1, end - index - 1).Trim();
            }
            int endWord = index;
            while (endWord < text.Length && !char.IsWhiteSpace(text[endWord])) endWord++;
            return text.Substring(index, endWord - index).Trim().Trim('"');
        }

        /// <summary>
        /// Dash for blank values in status text.
        /// </summary>
        private static string EmptyDash(string value)
        {
            return string.IsNullOrWhiteSpace(value) ? "-" : value;
        }

        /// <summary>
        /// Bounds-checked ASCII read: a start outside the array gives an empty string and lengths
        /// are clipped at the array end, so header checks on short files simply fail the
        /// comparison.
        /// </summary>
        private static string ReadAsciiAt(byte[] data, int index, int length)
        {
            if (data == null || index < 0 || length <= 0 || index >= data.Length) return string.Empty;
            int clamped = Math.Min(length, data.Length - index);
            return Encoding.ASCII.GetString(data, index, clamped);
        }

        private static string SafeAscii(byte[] data, int index, int length)
        {
            return CleanAscii(data, index, length);
        }

        /// <summary>
        /// Keeps only printable ASCII (32-126), dropping NUL padding and other bytes, then trims.
        /// Invalid arguments give an empty string.
        /// </summary>
        private static string CleanAscii(byte[] data, int index, int length)
        {
            if (data == null || index < 0 || length <= 0 || index >= data.Length) return string.Empty;
            int clamped = Math.Min(length, data.Length - index);
            StringBuilder sb = new StringBuilder(clamped);
            for (int i = 0; i < clamped; i++)
            {
                byte b = data[index + i];
                if (b == 0) continue;
                if (b >= 32 && b <= 126) sb.Append((char)b);
            }
            return sb.ToString().Trim();
        }

        /// <summary>
        /// Little-endian readers that return 0 when the bytes are out of range, so header parsing
        /// of truncated files does not throw here.
        /// </summary>
        private static int ReadUInt16LE(byte[] data, int index)
        {
            if (data == null || index < 0 || index + 1 >= data.Length) return 0;
            return data[index] | (data[index + 1] << 8);
        }

        private static int ReadInt32LE(byte[] data, int index)
        {
            if (data == null || index < 0 || index + 3 >= data.Length) return 0;
            return data[index] | (data[index + 1] << 8) | (data[index + 2] << 16) | (data[index + 3] << 24);
        }

        /// <summary>
        /// Black keys are pitch classes 1, 3, 6, 8 and 10 (C#, D#, F#, G# and A#).
        /// </summary>
        private static bool IsBlackKey(int pitch)
        {
            int pc = ((pitch % 12) + 12) % 12;
            return pc == 1 || pc == 3 || pc == 6 || pc == 8 || pc == 10;
        }

        /// <summary>
        /// Pitch 60 is named C4, so the octave is pitch / 12 - 1; 61 is C#4 and 24 is C1.
        /// </summary>
        private static string PitchName(int pitch)
        {
            string[] names = { "C", "C#", "D", "D#", "E", "F", "F#", "G", "G#", "A", "A#", "B" };
            int pc = ((pitch % 12) + 12) % 12;
            int octave = (pitch / 12) - 1;
            return names[pc] + octave;
        }
    }
}
