/*
 * Holds the controller's layout constants and state and drives the session. Start builds the UI,
 * starts the engine, loads a default instrument and MIDI file and draws everything, while Update
 * polls the engine every 0.12 s to move the playheads. Transport commands stop, reschedule and
 * restart the engine for one playback scope at a time, and a second consecutive Stop returns to
 * beat 0. File commands get a path from RuntimeFileDialog, tell a cancel from a failure by its
 * LastError, and report outcomes through AppendLog.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using DAWCito.Audio;
using DAWCito.Data;
using DAWCito.PianoRoll;
using UnityEngine;
using UnityEngine.UI;

namespace DAWCito.Diagnostics
{
    public sealed partial class BasicPianoRollController : MonoBehaviour
    {
        /// <summary>
        /// Content is a fixed 2100 by 2440 canvas. The TopY constants below stack the sections
        /// downward: channel rack at -190, piano roll menu at -548, piano roll at -774, legend at
        /// -1474, track area at -1714 and mixer at -2080.
        /// </summary>
        private const float ContentWidth = 2100f;
        private const float ContentHeight = 2440f;
        /// <summary>
        /// GridWidth minus KeyboardWidth leaves 1388 units of note grid, the width the drawing code
        /// culls against.
        /// </summary>
        private const float GridWidth = 1480f;
        private const float GridHeight = 520f;
        private const float KeyboardWidth = 92f;
        private const float RulerHeight = 28f;
        /// <summary>
        /// Velocity bars can grow to this height minus 34, which is 86.
        /// </summary>
        private const float VelocityHeight = 120f;
        private const float ChannelRackWidth = 1480f;
        private const float ChannelRackHeight = 340f;
        private const float ChannelRackTopY = -190f;
        private const float PianoRollMenuHeight = 208f;
        private const float PianoRollMenuTopY = -548f;
        private const float PianoRollTopY = -774f;
        private const float LegendTopY = -1474f;
        private const float TrackAreaTopY = -1714f;
        private const float MixerTopY = -2080f;
        private const float TrackAreaWidth = 1480f;
        private const float TrackAreaHeight = 330f;
        private const float TrackAreaRowHeight = 112f;
        private const float TrackAreaLeftX = 24f;
        private const float TrackAreaTimelineStartY = -42f;
        private const float TrackAreaLayersWindowWidth = 760f;
        private const float TrackAreaLayersWindowHeight = 386f;
        private const float TrackAreaLayersListHeight = 286f;
        private const float TrackAreaLayersListRowHeight = 36f;
        private const int TrackAreaWaveformBars = 256;
        private const float MixerHeight = 260f;
        private const float SamplerEnvelopeMaxSeconds = 5f;
        private const float DefaultSamplerReleaseSeconds = 0.03f;
        private const int ChannelRackStepCount = 16;
        private const int MaxLogLines = 18;
        private static Font cachedUiFont;

        /// <summary>
        /// viewStartBeat is the beat at the grid's left edge, and pitchScrollSemitones is how far
        /// the top row sits below highestMidiNote. Both are public, and both are clamped before
        /// drawing.
        /// </summary>
        public float viewStartBeat;
        public int pitchScrollSemitones;

        private DawcitoAudioManager audioManager;
        private RectTransform contentRoot;
        private RectTransform gridRoot;
        private RectTransform gridBackRoot;
        private RectTransform noteLayer;
        private RectTransform keyboardRoot;
        private RectTransform velocityRoot;
        private RectTransform playheadRoot;
        private RectTransform channelRackRoot;
        private RectTransform channelRackStepRoot;
        private RectTransform channelRackPlayheadRoot;
        private RectTransform trackAreaRoot;
        private RectTransform trackAreaBackRoot;
        private RectTransform trackAreaClipRoot;
        private RectTransform trackAreaPlayheadRoot;
        private RectTransform trackAreaLayersWindowRoot;
        private RectTransform trackAreaLayersListRoot;
        private RectTransform mixerRoot;
        private RectTransform midiLayersWindowRoot;
        private RectTransform layerVstWindowRoot;
        private RectTransform logPanelRoot;
        private Text logText;
        private Text statusText;
        private Text installedInstrumentsText;
        private Text selectionText;
        private Text midiText;
        private Text editPanelText;
        private Text samplerEnvelopeText;
        private Text nativeGuiMessageText;
        private Text tooltipText;
        private Slider velocityEditSlider;
        private Slider probabilityEditSlider;
        private Slider panEditSlider;
        private Slider volumeEditSlider;
        private Slider pitchBendEditSlider;
        private Slider fineTuneEditSlider;
        private Slider modulationEditSlider;
        private Slider expressionEditSlider;
        private Slider releaseEditSlider;
        private Slider samplerAttackSlider;
        private Slider samplerDecaySlider;
        private Slider samplerSustainSlider;
        private Slider samplerReleaseSlider;
        private InputField bpmInputField;
        private RectTransform vst3BrowserRoot;
        private RectTransform vst3BrowserListRoot;
        private Text vst3BrowserStatusText;
        private Scrollbar vst3BrowserScrollbar;
        private Scrollbar screenHorizontalScrollbar;
        private Scrollbar screenVerticalScrollbar;
        private Scrollbar gridHorizontalScrollbar;
        private Scrollbar gridVerticalScrollbar;
        private Scrollbar trackAreaLayersScrollbar;
        private BasicTool currentTool = BasicTool.Draw;
        private LayerMidiNoteData selectedNote;
        private LayerMidiNoteData dragNote;
        /// <summary>
        /// Non-null only between a velocity-bar press and FinishVelocityDrag; the velocity handlers
        /// use it as their in-progress flag.
        /// </summary>
        private LayerMidiNoteData velocityDragNote;
        private RectTransform dragVisualRect;
        private RectTransform velocityDragRect;
        private TrackAreaClipData dragTrackAreaClip;
        private TrackAreaLayerData dragTrackAreaLayer;
        private RectTransform dragTrackAreaRect;
        private Vector2 dragStartLocal;
        private Vector2 dragVisualStartSize;
        private Vector2 trackAreaDragStartLocal;
        private Vector2 midiLayersWindowDragStartPointer;
        private Vector2 midiLayersWindowDragStartPosition;
        private Vector2 trackAreaLayersWindowDragStartPointer;
        private Vector2 trackAreaLayersWindowDragStartPosition;
        private Vector2 vst3BrowserWindowDragStartPointer;
        private Vector2 vst3BrowserWindowDragStartPosition;
        private float dragStartBeat;
        private float dragStartDuration;
        private float trackAreaDragStartBeat;
        private float trackAreaDragStartDuration;
        private int dragStartPitch;
        private bool dragResize;
        private bool dragResizeLeft;
        private bool trackAreaDragResize;
        private int importedNoteCount;
        private int scheduledNoteCount;
        private float playheadBeat;
        private float nextStatusPoll;
        /// <summary>
        /// activePlaybackScope matters only while hasActivePlaybackScope is true. Together they
        /// tell a repeated Play of the same scope apart from a switch to another scope.
        /// </summary>
        private DawPlaybackScope activePlaybackScope = DawPlaybackScope.PianoRoll;
        private bool hasActivePlaybackScope;
        /// <summary>
        /// Set by Stop and cleared by any Play or SeekStart, so only two Stops in a row seek to the
        /// start.
        /// </summary>
        private bool secondStopSeeksStartArmed;
        private bool vst3BrowserScanRunning;
        private bool vst3BrowserResultsPending;
        private bool vst3BrowserRedrawPending;
        private bool scaleSnapEnabled;
        private bool microtimingEnabled;
        /// <summary>
        /// While true, the edit-slider callbacks return without editing.
        /// </summary>
        private bool suppressEditSliderEvents;
        private int installedInstrumentCount;
        private bool engineOk;
        private bool audioOk;
        private bool instrumentOk;
        private bool midiOk;
        private bool midiTempoFound;
        /// <summary>
        /// Re-read on every access, so it always refers to the currently selected layer's list;
        /// clearing it empties that layer.
        /// </summary>
        private List<LayerMidiNoteData> notes { get { return midiLayerManager.GetSelectedLayer().notes; } }
        /// <summary>
        /// Zoom is clamped to 0.35..4, giving 30.1 to 344 pixels per beat. At zoom 1 that is 86
        /// pixels, showing 1388 / 86 ≈ 16.1 beats; at zoom 4 about 4 beats are visible.
        /// </summary>
        private float PixelsPerBeat { get { return 86f * Mathf.Clamp(horizontalZoom, 0.35f, 4f); } }
        private float PianoRollVisibleBeats { get { return Mathf.Max(0.25f, (GridWidth - KeyboardWidth) / PixelsPerBeat); } }
        /// <summary>
        /// Rows are 13 units tall at zoom 1 and range from 9.75 to 28.6 after clamping.
        /// </summary>
        private float RowHeight { get { return 13f * Mathf.Clamp(verticalZoom, 0.75f, 2.2f); } }

        /// <summary>
        /// Runs in the editor when inspector values change, possibly before Start has built the log
        /// panel, so the null check is needed.
        /// </summary>
        private void OnValidate()
        {
            if (logPanelRoot != null) logPanelRoot.gameObject.SetActive(visibleLogPanelEnabled);
        }
        /// <summary>
        /// Order matters here. The camera and EventSystem must exist before the UI is built so its
        /// pointer events work. The engine is initialized before the default instrument and MIDI
        /// are loaded. RefreshAll comes last so the first drawn frame shows the loaded notes.
        /// </summary>
        private void Start()
        {
            EnsureCamera();
            EnsureEventSystem();
            BuildUi();
            AppendLog("basicpianoroll2 listo.");
            AppendLog("Tecnologia: DawcitoEngineCore -> Transport -> TimelineClock -> Scheduler -> Sampler/VST3/AudioTrack -> Mixer -> WASAPI/ASIO.");
            var selectedMidiLayer = midiLayerManager.GetSelectedLayer();
            AppendLog("[MIDI Layers] New layer created: " + selectedMidiLayer.layerName);
            EnsureDawBlockDefaults();
            ScanInstalledInstruments();
            AppendLog("[VST3 Browser] Legacy VST3 list disabled. Use Open VST3 Browser.");
            InitEngine();
            LoadDefaultInstrument();
            LoadDefaultMidi();
            RefreshAll();
        }

        /// <summary>
        /// Keyboard input and VST3 scan results are handled every frame, while engine polling,
        /// status and playhead drawing are throttled to about eight times a second. unscaledTime
        /// keeps the poll running even when Time.timeScale is 0.
        /// </summary>
        private void Update()
        {
            HandleKeyboard();
            DrainVst3BrowserScan();

            if (Time.unscaledTime < nextStatusPoll) return;
            nextStatusPoll = Time.unscaledTime + 0.12f;

            SyncPlayheadFromEngine();
            RefreshStatus();
            DrawPlayheadOnly();
            DrawDawBlockPlayheads();
        }

        /// <summary>
        /// Copies the inspector's driver, sample rate, buffer size and BPM into the manager's
        /// settings before initializing. BPM is also set directly after init, whether or not init
        /// succeeded, and a failure is logged with the native bridge's last error.
        /// </summary>
        public void InitEngine()
        {
            audioManager = EnsureAudioManager();
            audioManager.settings.preferredDriver = preferredDriver;
            audioManager.settings.sampleRate = sampleRate;
            audioManager.settings.bufferSize = bufferSize;
            audioManager.settings.bpm = bpm;

            engineOk = audioManager.InitializeEngine();
            audioManager.SetBpm(bpm);
            AppendLog(engineOk ? "InitEngine OK." : "InitEngine FAIL: " + NativeBridge.GetLastError());
            RefreshStatus();
        }

        /// <summary>
        /// Initializes the engine on demand, so StartAudio also works when called on its own.
        /// audioOk stays false when no manager exists.
        /// </summary>
        public void StartAudio()
        {
            if (audioManager == null || !audioManager.IsInitialized) InitEngine();
            audioOk = audioManager != null && audioManager.StartAudio();
            AppendLog(audioOk ? "Audio backend started: " + preferredDriver + "." : "StartAudio FAIL: " + NativeBridge.GetLastError());
            RefreshStatus();
        }

        public void Play()
        {
            PlayPianoRollBlock();
        }

        public void PlaySong()
        {
            PlayWithScope(DawPlaybackScope.Song, "Play Song");
        }

        public void PlayPianoRollBlock()
        {
            PlayWithScope(DawPlaybackScope.PianoRoll, "Piano Roll Play");
        }

        public void PlayChannelRackBlock()
        {
            PlayWithScope(DawPlaybackScope.ChannelRack, "Channel Rack Play");
        }

        public void PlayTrackAreaBlock()
        {
            PlayWithScope(DawPlaybackScope.TrackArea, "Track Area Play");
        }

        public void PlayOnlySelectedTrackAreaLayer()
        {
            PlayWithScope(DawPlaybackScope.TrackAreaSelectedLayer, "Play Only Selected Layer");
        }

        /// <summary>
        /// Restarts playback for one scope from the current playhead. The sample position is
        /// computed first. The transport and any sounding layer notes are then stopped so events
        /// from the previous scope cannot overlap. Next the scope's notes are scheduled, and
        /// finally the engine is seeked and played. Repeating Play for the scope already playing is
        /// ignored, while choosing another scope restarts playback.
        /// </summary>
        private void PlayWithScope(DawPlaybackScope scope, string label)
        {
            if (audioManager == null || !audioManager.IsInitialized) InitEngine();
            if (audioManager == null) return;
            if (!audioManager.IsAudioStarted) StartAudio();
            // Any Play disarms the double-Stop reset, so Stop, Play, Stop does not jump to the
            // start.
            secondStopSeeksStartArmed = false;

            if (IsDuplicatePlayRequest(scope))
            {
                AppendLog(label + ": already playing; duplicate Play ignored.");
                RefreshStatus();
                return;
            }

            long playbackSample = BeatToSample(playheadBeat);
            audioManager.StopTransport();
            StopAllLayerMidiNotes();
            ScheduleDawScopeToNative(scope);
            // Keeps the stored engine position equal to the seek target before the transport
            // starts.
            lastEnginePosition = playbackSample;
            audioManager.SeekSamples(playbackSample);
            audioManager.PlayTransport();
            activePlaybackScope = scope;
            hasActivePlaybackScope = true;
            AppendLog(label + ": scheduled " + scheduledNoteCount + " note event(s) from beat " + playheadBeat.ToString("0.###", CultureInfo.InvariantCulture) + ".");
            RefreshStatus();
        }

        /// <summary>
        /// True only when a scope is active and it is the one requested.
        /// </summary>
        private bool IsDuplicatePlayRequest(DawPlaybackScope scope)
        {
            if (!hasActivePlaybackScope || activePlaybackScope != scope) return false;
            return true;
        }

        /// <summary>
        /// The first Stop halts the transport and sounding notes and arms the reset; a second Stop
        /// with no Play in between calls SeekStart. For example, when playing at beat 12, Stop
        /// leaves the playhead at 12 and Stop again moves it to 0. hasActivePlaybackScope is
        /// cleared either way, so the next Play is not treated as a duplicate.
        /// </summary>
        public void Stop()
        {
            bool resetToStart = secondStopSeeksStartArmed;
            if (audioManager != null)
            {
                audioManager.StopTransport();
                StopAllLayerMidiNotes();
            }
            hasActivePlaybackScope = false;
            if (resetToStart)
            {
                secondStopSeeksStartArmed = false;
                SeekStart();
                return;
            }
            secondStopSeeksStartArmed = true;
            AppendLog("Stop transport.");
            RefreshStatus();
        }

        /// <summary>
        /// Resets the playhead and transport flags even when no engine exists; the engine seek
        /// happens only once it is initialized.
        /// </summary>
        public void SeekStart()
        {
            playheadBeat = 0f;
            hasActivePlaybackScope = false;
            secondStopSeeksStartArmed = false;
            if (audioManager != null && audioManager.IsInitialized) audioManager.SeekSamples(0);
            AppendLog("Seek 0.");
            RefreshAll();
        }

        /// <summary>
        /// Invalid text leaves BPM unchanged and only logs; valid values go through ApplyBpm.
        /// </summary>
        public void SetBpmFromInput(string value)
        {
            double parsedBpm;
            if (!TryParseBpm(value, out parsedBpm))
            {
                AppendLog("BPM edit ignored: enter a numeric value between 20 and 300.");
                RefreshStatus();
                return;
            }

            ApplyBpm(parsedBpm, "BPM changed from UI");
        }

        public void ScanVst3()
        {
            OpenVst3Browser();
        }

        /// <summary>
        /// Without a chosen plugin path this only opens the browser. The plugin window opens only
        /// when loading into the selected layer succeeded.
        /// </summary>
        public void LoadVst3()
        {
            if (string.IsNullOrWhiteSpace(selectedVst3Path))
            {
                OpenVst3Browser();
                AppendLog("[VST3 Browser] Select a plugin in the browser, then press Load VST3.");
                return;
            }

            if (LoadVstToSelectedLayerInternal()) OpenVstWindowForSelectedLayer();
        }

        public void OpenWindowVst3()
        {
            OpenVstWindowForSelectedLayer();
        }

        public void LoadDefaultInstrument()
        {
            LoadInstrument(defaultInstrumentPath, defaultInstrumentRootNote);
        }

        /// <summary>
        /// An empty path means a cancel when LastError is empty and a dialog failure otherwise;
        /// every dialog command below uses the same test.
        /// </summary>
        public void OpenInstrument()
        {
            string selectedPath = RuntimeFileDialog.OpenInstrumentFile("Load Instrument", instrumentsRootPath);
            if (string.IsNullOrWhiteSpace(selectedPath))
            {
                AppendLog(string.IsNullOrWhiteSpace(RuntimeFileDialog.LastError) ? "Load Instrument canceled." : "Load Instrument dialog FAIL: " + RuntimeFileDialog.LastError);
                return;
            }

            // The root note comes from SelectedOrDefaultRootNote rather than from
            // defaultInstrumentRootNote.
            LoadInstrument(selectedPath, SelectedOrDefaultRootNote());
        }

        public void LoadDefaultMidi()
        {
            LoadMidi(defaultMidiPath, midiLayerManager.GetSelectedLayer());
        }

        public void OpenMidi()
        {
            // The target layer is read before the dialog opens, so the import goes to the layer
            // that was selected when the command started.
            var targetLayer = midiLayerManager.GetSelectedLayer();
            string selectedPath = RuntimeFileDialog.OpenMidiFile("Import MIDI", Path.GetDirectoryName(defaultMidiPath));
            if (string.IsNullOrWhiteSpace(selectedPath))
            {
                AppendLog(string.IsNullOrWhiteSpace(RuntimeFileDialog.LastError) ? "Import MIDI canceled." : "Import MIDI dialog FAIL: " + RuntimeFileDialog.LastError);
                return;
            }

            LoadMidi(selectedPath, targetLayer);
        }

        /// <summary>
        /// Saves an undo snapshot before clearing so the old notes can be restored. Only the
        /// selected layer is cleared, and the playhead and import count are reset.
        /// </summary>
        public void NewMidi()
        {
            SaveUndoSnapshot();
            notes.Clear();
            ClearSelection();
            playheadBeat = 0f;
            importedNoteCount = 0;
            midiOk = true;
            AppendLog("New MIDI: empty clip created in selected layer.");
            RefreshAll();
        }

        public void ExportMidi()
        {
            string path = RuntimeFileDialog.SaveMidiFile("Export MIDI", Application.persistentDataPath, "DAWCito Piano Roll.mid");
            if (string.IsNullOrWhiteSpace(path))
            {
                AppendLog(string.IsNullOrWhiteSpace(RuntimeFileDialog.LastError) ? "Export MIDI canceled." : "Export MIDI dialog FAIL: " + RuntimeFileDialog.LastError);
                return;
            }

            // Write errors are caught and logged, so a failed export leaves the app running.
            try
            {
                WriteMidiFile(path);
                AppendLog("Export MIDI OK: " + Path.GetFileName(path));
            }
            catch (Exception ex)
            {
                AppendLog("Export MIDI FAIL: " + ex.Message);
            }
        }

        public void ExportAudio()
        {
            string path = RuntimeFileDialog.SaveWavFile("Export WAV", Application.persistentDataPath, "DAWCito Render.wav");
            if (string.IsNullOrWhiteSpace(path))
            {
                AppendLog(string.IsNullOrWhiteSpace(RuntimeFileDialog.LastError) ? "Export MP3/WAV canceled." : "Export MP3/WAV dialog FAIL: " + RuntimeFileDialog.LastError);
                return;
            }

            try
            {
                // A name typed without an extension gets .wav, and one with any extension is kept
                // as typed. Length in seconds is beats * 60 / BPM with a 1-second minimum: 32
                // beats at 120 BPM gives 16 s, and a very short song gives 1 s.
                path = EnsureExtension(path, ".wav");
                WriteSilentWav(path, Mathf.Max(1f, SongLengthBeats() * 60f / (float)bpm));
                AppendLog("Export WAV structure ready: offline native render is not implemented yet, placeholder WAV written.");
                AppendLog("Export MP3 prepared: MP3 encoder support is not available yet.");
            }
            catch (Exception ex)
            {
                AppendLog("Export MP3/WAV FAIL: " + ex.Message);
            }
        }
        public void NewProject()
        {
            var projectData = ProjectData.CreateDefault("Untitled DAWCito Project");
            ApplyProjectData(projectData, string.Empty, false);
            AppendLog("New Project: empty .dawcito session created.");
        }

        public void OpenProject()
        {
            string selectedPath = PromptOpenProjectPath();
            if (string.IsNullOrWhiteSpace(selectedPath))
            {
                AppendLog(string.IsNullOrWhiteSpace(RuntimeFileDialog.LastError) ? "Open Project canceled." : "Open Project dialog FAIL: " + RuntimeFileDialog.LastError);
                return;
            }

            ProjectData projectData;
            string errorMessage;
            if (DawcitoProjectStore.TryLoad(selectedPath, out projectData, out errorMessage))
            {
                ApplyProjectData(projectData, selectedPath, true);
                AppendLog("Open Project OK: " + Path.GetFileName(currentProjectPath));
                return;
            }

            AppendLog("Open Project FAIL: " + errorMessage);
        }

        /// <summary>
        /// Saves to the current path when there is one and otherwise asks for a path. The path is
        /// normalized, and the project name is taken from the file name. currentProjectPath and
        /// currentProjectName change only after a successful save, so a failed save keeps the
        /// previous target.
        /// </summary>
        public void SaveProject()
        {
            string targetPath = currentProjectPath;
            if (string.IsNullOrWhiteSpace(targetPath)) targetPath = PromptSaveProjectPath();
            if (string.IsNullOrWhiteSpace(targetPath))
            {
                AppendLog(string.IsNullOrWhiteSpace(RuntimeFileDialog.LastError) ? "Save Project canceled." : "Save Project dialog FAIL: " + RuntimeFileDialog.LastError);
                return;
            }

            targetPath = DawcitoProjectStore.NormalizeProjectPath(targetPath);
            var projectData = CaptureCurrentProjectData(ProjectNameFromPathOrCurrent(targetPath));
            string errorMessage;
            if (DawcitoProjectStore.TrySave(projectData, targetPath, out errorMessage))
            {
                currentProjectPath = targetPath;
                currentProjectName = projectData.projectName;
                AppendLog("Save Project OK: " + Path.GetFileName(currentProjectPath));
                return;
            }

            AppendLog("Save Project FAIL: " + errorMessage);
        }


        /// <summary>
        /// Adds an extension only when the path has none: song becomes song.wav, while song.mp3 is
        /// returned unchanged. Blank inputs come back as given.
        /// </summary>
        private static string EnsureExtension(string path, string extension)
        {
            if (string.IsNullOrWhiteSpace(path) || string.IsNullOrWhiteSpace(extension)) return path;
            if (!string.IsNullOrEmpty(Path.GetExtension(path))) return path;
            return Path.ChangeExtension(path, extension);
        }

        private string PromptOpenProjectPath()
        {
            string initialDirectory = EnsureDefaultProjectDirectory();
            return RuntimeFileDialog.OpenProjectFile("Open Project", initialDirectory);
        }

        private string PromptSaveProjectPath()
        {
            string initialDirectory = EnsureDefaultProjectDirectory();
            string initialFileName = DefaultProjectFileName();
            return RuntimeFileDialog.SaveProjectFile("Save Project", initialDirectory, initialFileName);
        }

        /// <summary>
        /// Uses the current project's folder when there is one, then the store's default folder,
        /// then persistentDataPath. CreateDirectory does nothing for an existing folder, and any
        /// exception is logged and persistentDataPath is returned.
        /// </summary>
        private string EnsureDefaultProjectDirectory()
        {
            try
            {
                string directory = !string.IsNullOrWhiteSpace(currentProjectPath) ? Path.GetDirectoryName(currentProjectPath) : DawcitoProjectStore.GetDefaultProjectsDirectory();
                if (string.IsNullOrWhiteSpace(directory)) directory = Application.persistentDataPath;
                Directory.CreateDirectory(directory);
                return directory;
            }
            catch (Exception ex)
            {
                AppendLog("Project directory fallback: " + ex.Message);
                return Application.persistentDataPath;
            }
        }

        /// <summary>
        /// Reuses the current file name, or builds one from the sanitized project name plus
        /// .dawcito.
        /// </summary>
        private string DefaultProjectFileName()
        {
            string safeName = !string.IsNullOrWhiteSpace(currentProjectPath) ? Path.GetFileName(currentProjectPath) : SanitizeProjectFileName(currentProjectName) + ".dawcito";
            if (!string.IsNullOrWhiteSpace(safeName)) return safeName;
            return "Untitled DAWCito Project.dawcito";
        }

        /// <summary>
        /// Prefers the file name without its extension (My Song.dawcito gives My Song), then the
        /// current project name, then a fixed default.
        /// </summary>
        private string ProjectNameFromPathOrCurrent(string path)
        {
            if (!string.IsNullOrWhiteSpace(path))
            {
                string fromPath = Path.GetFileNameWithoutExtension(path);
                if (!string.IsNullOrWhiteSpace(fromPath)) return fromPath;
            }
            if (!string.IsNullOrWhiteSpace(currentProjectName)) return currentProjectName;
            return "Untitled DAWCito Project";
        }

        /// <summary>
        /// Trims the name and replaces each character the platform forbids in file names with an
        /// underscore; on Windows, Beat: v2 becomes Beat_ v2. Blank names fall back to the default.
        /// </summary>
        private static string SanitizeProjectFileName(string value)
        {
            string safe = string.IsNullOrWhiteSpace(value) ? "Untitled DAWCito Project" : value.Trim();
            foreach (char c in Path.GetInvalidFileNameChars()) safe = safe.Replace(c, '_');
            if (!string.IsNullOrWhiteSpace(safe)) return safe;
            return "Untitled DAWCito Project";
        }
    }
}
