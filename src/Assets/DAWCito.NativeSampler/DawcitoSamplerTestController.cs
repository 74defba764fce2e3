/*
 * Drives a test scene for the native sampler and a VST3 plugin through DawcitoAudioManager. Panel
 * buttons and the F6, F7 and F8 keys reach handlers that initialize the engine, start audio, load
 * a WAV or plugin, and send or schedule MIDI notes. The flags initialized, audioStarted and
 * vstLoaded let the play and load entry points call EnsureInitialized, and for playback
 * EnsureAudioStarted, so no separate setup step is needed first. The manager is found or created
 * on demand and cached in audioManager. Status changes go through UpdateStatus, which feeds a
 * short log queue. RefreshVisibleLog renders that queue with engine status and meters into a text
 * panel, which is built at runtime when none is assigned.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using DAWCito.NativeSampler.Platform;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.EventSystems;
using UnityEngine.Events;
using DAWCito.Audio;

namespace DAWCito.NativeSampler.Core
{
    public sealed class DawcitoSamplerTestController : MonoBehaviour
    {
        /// <summary>
        /// Cap on queued log lines; AppendVisibleLog drops the oldest once a 15th arrives, so the
        /// panel shows the 14 most recent.
        /// </summary>
        private const int MaxVisibleLogLines = 14;

        /// <summary>
        /// InitializeEngine copies these into AudioSettingsData, and UpdateStatus shows them until
        /// the manager reports initialized. At the defaults a 480-sample buffer at 48000 Hz is 480
        /// / 48000 = 10 ms of audio.
        /// </summary>
        [Header("Native Audio")]
        public string preferredDriver = "WASAPI Shared";
        public int sampleRate = 48000;
        public int bufferSize = 480;
        /// <summary>
        /// One id serves as both the sampler instrument and its track: instrument creation, volume,
        /// sample loading and note on/off all address it.
        /// </summary>
        public int instrumentId = 1;
        /// <summary>
        /// Root note passed with each WAV to LoadSample.
        /// </summary>
        public int rootNote = 60;
        public float volume = 1f;

        /// <summary>
        /// Used by StartVST3Flow; ResolveDefaultVst3Path prefers defaultVst3Path when it exists and
        /// otherwise takes the first .vst3 entry found under vst3ScanPath.
        /// </summary>
        [Header("VST3 Flow")]
        public string vst3ScanPath = @"C:\Program Files\Common Files\VST3";
        public string defaultVst3Path = @"C:\Program Files\Common Files\VST3\Podolski(x64).vst3";
        /// <summary>
        /// The plugin id goes to LoadVST3 and the parameter call; the track id goes to LoadVST3,
        /// the mixer channel and every VST note on and off.
        /// </summary>
        public int vstPluginId = 3001;
        public int vstTrackId = 2;
        public int vstNote = 60;
        public float vstVelocity = 0.9f;
        /// <summary>
        /// Seconds between periodic panel refreshes in Update; values below 0.1 are raised to 0.1.
        /// </summary>
        public float visibleLogPollSeconds = 0.25f;

        [Header("UI")]
        public Text statusText;
        public Text sampleText;
        public Text visibleFlowLogText;

        /// <summary>
        /// Recent log lines, oldest first, bounded by MaxVisibleLogLines.
        /// </summary>
        private readonly Queue<string> visibleLogLines = new Queue<string>();
        /// <summary>
        /// Set only after the engine initializes successfully, so a failed init leaves it false and
        /// the next EnsureInitialized tries again.
        /// </summary>
        private bool initialized;
        /// <summary>
        /// Holds the last StartAudio result and is cleared by StopAudio and StopVST3Flow, so
        /// EnsureAudioStarted restarts audio after either stop.
        /// </summary>
        private bool audioStarted;
        /// <summary>
        /// Set after LoadVST3 succeeds and not cleared by any stop, so after StopVST3Flow the F7
        /// path sends a live note instead of rerunning the whole flow.
        /// </summary>
        private bool vstLoaded;
        /// <summary>
        /// Non-empty only after a WAV loads successfully; PlayNote refuses to play until then.
        /// </summary>
        private string loadedSamplePath = string.Empty;
        private string loadedVst3Path = string.Empty;
        /// <summary>
        /// Cached by EnsureAudioManager; the stop paths read this field directly and do nothing
        /// while it is null rather than creating a manager.
        /// </summary>
        private DawcitoAudioManager audioManager;
        /// <summary>
        /// Unscaled time at which Update next refreshes the panel.
        /// </summary>
        private float nextVisibleLogPoll;

        /// <summary>
        /// Resolves the manager first so status text can read live engine data, and builds the
        /// panel before the first log lines so they appear at once.
        /// </summary>
        private void Start()
        {
            EnsureAudioManager();
            EnsureVisibleFlowPanel();
            AppendVisibleLog("Scene ready.");
            AppendVisibleLog("Flow target: Unity UI -> DawcitoAudioManager -> NativeBridge -> DawcitoAudioEngine.dll/JUCE -> VST3Host -> Mixer -> WASAPI -> audio real.");
            UpdateStatus("Ready. No AudioSource is used for instrument or VST playback.");
        }

        private void Update()
        {
            // F6 starts the VST3 flow, F7 plays a VST note and F8 stops the flow, the same actions
            // as the runtime panel buttons.
            if (Input.GetKeyDown(KeyCode.F6))
            {
                StartVST3Flow();
            }

            if (Input.GetKeyDown(KeyCode.F7))
            {
                PlayVST3Note();
            }

            if (Input.GetKeyDown(KeyCode.F8))
            {
                StopVST3Flow();
            }

            // Throttled with unscaled time, so the refresh keeps running while Time.timeScale is
            // 0; log appends refresh immediately regardless.
            if (Time.unscaledTime < nextVisibleLogPoll)
            {
                return;
            }

            nextVisibleLogPoll = Time.unscaledTime + Mathf.Max(0.1f, visibleLogPollSeconds);
            RefreshVisibleLog();
        }

        /// <summary>
        /// Sends Note Off for every pitch this controller can play before stopping the test tone
        /// and audio, so no voice is left held.
        /// </summary>
        private void OnDestroy()
        {
            StopAllNotes();
            if (audioManager != null)
            {
                audioManager.StopTestTone();
                audioManager.StopAudio();
            }
        }

        /// <summary>
        /// Builds settings from the inspector fields with fixed 120 BPM and unity master gain, then
        /// asks the manager to initialize. Only on success does it set the flag, apply the
        /// settings, create the sampler instrument and set its volume. On failure it reports
        /// NativeBridge's last error and leaves the flag false.
        /// </summary>
        public void InitializeEngine()
        {
            DawcitoAudioManager manager = EnsureAudioManager();
            manager.settings = new AudioSettingsData
            {
                preferredDriver = preferredDriver,
                sampleRate = sampleRate,
                bufferSize = bufferSize,
                bpm = 120.0,
                masterGain = 1f
            };

            AppendVisibleLog("Unity UI: initialize requested.");
            if (!manager.InitializeEngine())
            {
                UpdateStatus("Init failed: " + NativeBridge.GetLastError());
                return;
            }

            initialized = true;
            manager.ApplyAudioSettings(manager.settings);
            manager.CreateSamplerInstrument(instrumentId);
            manager.SetTrackVolume(instrumentId, volume);
            UpdateStatus("Native DAW engine initialized through DawcitoAudioManager.");
        }

        /// <summary>
        /// Initializes first if needed and returns if that fails, so this method does not start
        /// audio on an engine that failed to initialize.
        /// </summary>
        public void StartAudio()
        {
            EnsureInitialized();
            if (!initialized)
            {
                return;
            }

            AppendVisibleLog("DawcitoAudioManager: StartAudio -> NativeBridge -> WASAPI.");
            // The flag takes the start result, so after a failed start EnsureAudioStarted retries
            // on the next play action.
            audioStarted = EnsureAudioManager().StartAudio();
            UpdateStatus(audioStarted ? "Audio started." : "Start failed: " + NativeBridge.GetLastError());
        }

        /// <summary>
        /// Releases held notes before stopping the device, and clears the flag even when no manager
        /// exists.
        /// </summary>
        public void StopAudio()
        {
            StopAllNotes();
            if (audioManager != null)
            {
                audioManager.StopAudio();
            }
            audioStarted = false;
            UpdateStatus("Audio stopped.");
        }

        /// <summary>
        /// Opens a native file dialog; a blank path counts as a cancel. The path is stored only
        /// after LoadSample succeeds, and that stored path is what unlocks PlayNote.
        /// </summary>
        public void LoadWav()
        {
            EnsureInitialized();
            string path = NativeWavFileDialog.OpenWav();
            if (string.IsNullOrWhiteSpace(path))
            {
                UpdateStatus("Load canceled.");
                return;
            }

            if (!EnsureAudioManager().LoadSample(instrumentId, path, rootNote))
            {
                UpdateStatus("Sample load failed: " + NativeBridge.GetLastError());
                return;
            }

            loadedSamplePath = path;
            if (sampleText != null)
            {
                sampleText.text = "Sample: " + Path.GetFileName(path);
            }

            UpdateStatus("Loaded WAV into native sampler.");
        }

        /// <summary>
        /// Initializes and starts audio, resolves a plugin path, scans the folder (its result is
        /// only logged), and loads the plugin onto vstTrackId. It then sets the mixer channel and
        /// parameter 0, seeks to sample 0, schedules one note at offset 0 and starts the transport.
        /// A missing plugin path stops before scanning; a failed load stops before any routing.
        /// </summary>
        public void StartVST3Flow()
        {
            EnsureInitialized();
            EnsureAudioStarted();

            DawcitoAudioManager manager = EnsureAudioManager();
            string pluginPath = ResolveDefaultVst3Path();
            if (string.IsNullOrWhiteSpace(pluginPath))
            {
                UpdateStatus("VST3 flow failed: no .vst3 found in " + vst3ScanPath);
                return;
            }

            AppendVisibleLog("VST3 scan: " + vst3ScanPath);
            bool scanned = manager.ScanVST3Path(vst3ScanPath);
            AppendVisibleLog("VST3 scan result: " + scanned + " " + Shorten(manager.GetVST3PluginsJson(), 180));
            AppendVisibleLog("VST3Host: loading " + Path.GetFileName(pluginPath));
            if (!manager.LoadVST3(vstPluginId, pluginPath, vstTrackId))
            {
                UpdateStatus("LoadVST3 failed: " + NativeBridge.GetLastError());
                return;
            }

            loadedVst3Path = pluginPath;
            vstLoaded = true;
            manager.SetMixerChannel(vstTrackId, 1f, 0f, false, false);
            manager.SetVST3Parameter(vstPluginId, 0, 0.5f);
            manager.SeekSamples(0L);
            // The last argument is sampleRate / 2 in samples: at 48000 that is 24000, half a
            // second at the configured rate, and integer division drops an odd sample, e.g. 44101
            // gives 22050.
            manager.ScheduleMidiNoteSamples(vstTrackId, 0, vstNote, vstVelocity, 0L, sampleRate / 2);
            manager.PlayTransport();
            UpdateStatus("VST3 flow running. MIDI note scheduled into VST3Host and routed to Mixer/WASAPI.");
        }

        /// <summary>
        /// With no plugin loaded it runs the full flow, whose scheduled note takes the place of
        /// this one, and returns. Otherwise it sends a live Note On and schedules StopVST3Note
        /// after 0.7 s. Cancelling first restarts that timer on repeated presses instead of queuing
        /// several Note Offs.
        /// </summary>
        public void PlayVST3Note()
        {
            EnsureInitialized();
            EnsureAudioStarted();
            if (!vstLoaded)
            {
                StartVST3Flow();
                return;
            }

            EnsureAudioManager().SendMidiNote(vstTrackId, 0, vstNote, vstVelocity);
            CancelInvoke("StopVST3Note");
            // Invoke finds the method by its name string, so renaming StopVST3Note silently breaks
            // the automatic Note Off.
            Invoke("StopVST3Note", 0.7f);
            UpdateStatus("Live VST MIDI Note On " + vstNote + " sent through NativeBridge.");
        }

        /// <summary>
        /// Sends Note Off for vstNote whether or not it is sounding, and logs even when there is no
        /// manager.
        /// </summary>
        public void StopVST3Note()
        {
            if (audioManager != null)
            {
                audioManager.StopMidiNote(vstTrackId, 0, vstNote);
            }
            AppendVisibleLog("VST MIDI Note Off " + vstNote + ".");
        }

        /// <summary>
        /// Stops the VST note, transport and audio device. vstLoaded stays true, so PlayVST3Note
        /// skips the load step afterwards.
        /// </summary>
        public void StopVST3Flow()
        {
            StopVST3Note();
            if (audioManager != null)
            {
                audioManager.StopTransport();
                audioManager.StopAudio();
            }
            audioStarted = false;
            UpdateStatus("VST3 flow stopped.");
        }

        public void PlayC4()
        {
            PlayNote(60);
        }

        public void StopC4()
        {
            StopNote(60);
        }

        public void PlayC5()
        {
            PlayNote(72);
        }

        public void StopC5()
        {
            StopNote(72);
        }

        /// <summary>
        /// C major triad as three separate Note Ons; StopChord and StopAllNotes release the same
        /// pitches.
        /// </summary>
        public void PlayChord()
        {
            PlayNote(60);
            PlayNote(64);
            PlayNote(67);
        }

        public void StopChord()
        {
            StopNote(60);
            StopNote(64);
            StopNote(67);
        }

        /// <summary>
        /// Initializes and starts audio before asking the manager for the tone.
        /// </summary>
        public void PlayTestTone()
        {
            EnsureInitialized();
            EnsureAudioStarted();
            EnsureAudioManager().PlayTestTone(440f, 0.12f);
            UpdateStatus("Native test tone on.");
        }

        public void StopTestTone()
        {
            if (audioManager != null)
            {
                audioManager.StopTestTone();
            }
            UpdateStatus("Native test tone off.");
        }

        /// <summary>
        /// Clamps to 0..1 before storing and sending, and the status shows a rounded percentage,
        /// e.g. 1.4 becomes 1 and reads 100, 0.456 reads 46. With no manager the value is still
        /// kept, and the next InitializeEngine applies it.
        /// </summary>
        public void SetVolume(float value)
        {
            volume = Mathf.Clamp01(value);
            if (audioManager != null)
            {
                audioManager.SetTrackVolume(instrumentId, volume);
            }
            UpdateStatus("Instrument volume: " + Mathf.RoundToInt(volume * 100f));
        }

        /// <summary>
        /// Channel 0, full velocity. Initialization and audio start happen before the loaded-sample
        /// check, so they run even when the note is refused.
        /// </summary>
        private void PlayNote(int note)
        {
            EnsureInitialized();
            EnsureAudioStarted();
            if (string.IsNullOrWhiteSpace(loadedSamplePath))
            {
                UpdateStatus("Load a WAV first, then play notes.");
                return;
            }

            EnsureAudioManager().SendMidiNote(instrumentId, 0, note, 1f);
            UpdateStatus("Note On " + note + " through native sampler.");
        }

        private void StopNote(int note)
        {
            if (audioManager != null)
            {
                audioManager.StopMidiNote(instrumentId, 0, note);
            }
            AppendVisibleLog("Sampler Note Off " + note + ".");
        }

        /// <summary>
        /// Pitches 60, 64, 67 and 72 are exactly the ones the Play handlers use, plus the VST note;
        /// any pitch added to a Play handler needs adding here too.
        /// </summary>
        private void StopAllNotes()
        {
            StopNote(60);
            StopNote(64);
            StopNote(67);
            StopNote(72);
            StopVST3Note();
        }

        private void EnsureInitialized()
        {
            if (!initialized)
            {
                InitializeEngine();
            }
        }

        /// <summary>
        /// Lookup order is the cached field, then DawcitoAudioManager.Instance, then a new
        /// GameObject. A new manager is created inactive so that its auto-init and auto-start flags
        /// can be turned off before its Awake runs on activation; this controller then drives
        /// initialization itself.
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

            GameObject managerObject = new GameObject("DawcitoAudioManager");
            managerObject.SetActive(false);
            audioManager = managerObject.AddComponent<DawcitoAudioManager>();
            audioManager.initializeOnAwake = false;
            audioManager.startAudioOnAwake = false;
            managerObject.SetActive(true);
            return audioManager;
        }

        private void EnsureAudioStarted()
        {
            if (!audioStarted)
            {
                StartAudio();
            }
        }

        /// <summary>
        /// Does nothing when a log text is already assigned. Otherwise it reuses the first Canvas
        /// found or creates an overlay scaled to 1280x720, and adds an EventSystem if none exists
        /// so the buttons receive clicks. It then builds a panel with a title, three buttons wired
        /// to the VST3 handlers, and the log text.
        /// </summary>
        private void EnsureVisibleFlowPanel()
        {
            if (visibleFlowLogText != null)
            {
                return;
            }

            Canvas canvas = UnityEngine.Object.FindFirstObjectByType<Canvas>();
            if (canvas == null)
            {
                GameObject canvasObject = new GameObject("Canvas", typeof(RectTransform), typeof(Canvas), typeof(CanvasScaler), typeof(GraphicRaycaster));
                canvas = canvasObject.GetComponent<Canvas>();
                canvas.renderMode = RenderMode.ScreenSpaceOverlay;
                CanvasScaler scaler = canvasObject.GetComponent<CanvasScaler>();
                scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
                scaler.referenceResolution = new Vector2(1280f, 720f);
            }

            if (UnityEngine.Object.FindFirstObjectByType<EventSystem>() == null)
            {
                GameObject eventObject = new GameObject("EventSystem");
                eventObject.AddComponent<EventSystem>();
                eventObject.AddComponent<StandaloneInputModule>();
            }

            GameObject panel = new GameObject("DAWCito VST3 Flow Log", typeof(RectTransform), typeof(Image));
            panel.transform.SetParent(canvas.transform, false);
            RectTransform panelRect = panel.GetComponent<RectTransform>();
            // Anchored and pivoted at the parent's bottom-right corner, offset 18 units left and
            // up.
            panelRect.anchorMin = new Vector2(1f, 0f);
            panelRect.anchorMax = new Vector2(1f, 0f);
            panelRect.pivot = new Vector2(1f, 0f);
            panelRect.anchoredPosition = new Vector2(-18f, 18f);
            panelRect.sizeDelta = new Vector2(520f, 292f);
            panel.GetComponent<Image>().color = new Color(0.02f, 0.02f, 0.024f, 0.92f);

            Text title = CreateRuntimeText(panel.transform, "Title", "DAWCITO VST3 / WASAPI FLOW", 15, FontStyle.Bold, new Vector2(14f, -10f), new Vector2(492f, 24f), new Color(1f, 0.77f, 0.25f));
            title.alignment = TextAnchor.MiddleLeft;
            CreateRuntimeButton(panel.transform, "StartVSTFlowButton", "START VST FLOW", new Vector2(14f, -42f), new Vector2(154f, 32f), StartVST3Flow);
            CreateRuntimeButton(panel.transform, "VSTNoteButton", "VST NOTE", new Vector2(178f, -42f), new Vector2(112f, 32f), PlayVST3Note);
            CreateRuntimeButton(panel.transform, "StopVSTFlowButton", "STOP", new Vector2(300f, -42f), new Vector2(76f, 32f), StopVST3Flow);

            // Starts 82 units below the panel top and is 196 tall, ending at 278 inside the
            // 292-tall panel; truncation cuts extra lines instead of letting them spill out.
            visibleFlowLogText = CreateRuntimeText(panel.transform, "VisibleLogText", string.Empty, 12, FontStyle.Normal, new Vector2(14f, -82f), new Vector2(492f, 196f), new Color(0.90f, 0.94f, 0.96f));
            visibleFlowLogText.alignment = TextAnchor.UpperLeft;
            visibleFlowLogText.horizontalOverflow = HorizontalWrapMode.Wrap;
            visibleFlowLogText.verticalOverflow = VerticalWrapMode.Truncate;
        }

        /// <summary>
        /// Anchors and pivots at the parent's top-left, so position is an offset from that corner
        /// and negative y moves down. Raycasting is off so the text never catches pointer events.
        /// </summary>
        private Text CreateRuntimeText(Transform parent, string name, string text, int size, FontStyle style, Vector2 position, Vector2 dimensions, Color color)
        {
            GameObject textObject = new GameObject(name, typeof(RectTransform), typeof(Text));
            textObject.transform.SetParent(parent, false);
            RectTransform rect = textObject.GetComponent<RectTransform>();
            rect.anchorMin = new Vector2(0f, 1f);
            rect.anchorMax = new Vector2(0f, 1f);
            rect.pivot = new Vector2(0f, 1f);
            rect.anchoredPosition = position;
            rect.sizeDelta = dimensions;

            Text uiText = textObject.GetComponent<Text>();
            uiText.text = text;
            uiText.font = Resources.GetBuiltinResource<Font>("LegacyRuntime.ttf");
            uiText.fontSize = size;
            uiText.fontStyle = style;
            uiText.color = color;
            uiText.raycastTarget = false;
            return uiText;
        }

        /// <summary>
        /// The label made by CreateRuntimeText is re-anchored to stretch over the whole button with
        /// zero size delta and centered text, replacing its top-left layout.
        /// </summary>
        private Button CreateRuntimeButton(Transform parent, string name, string label, Vector2 position, Vector2 dimensions, UnityAction action)
        {
            GameObject buttonObject = new GameObject(name, typeof(RectTransform), typeof(Image), typeof(Button));
            buttonObject.transform.SetParent(parent, false);
            RectTransform rect = buttonObject.GetComponent<RectTransform>();
            rect.anchorMin = new Vector2(0f, 1f);
            rect.anchorMax = new Vector2(0f, 1f);
            rect.pivot = new Vector2(0f, 1f);
            rect.anchoredPosition = position;
            rect.sizeDelta = dimensions;
            buttonObject.GetComponent<Image>().color = new Color(1f, 0.62f, 0.12f);

            Button button = buttonObject.GetComponent<Button>();
            button.onClick.AddListener(action);
            Text text = CreateRuntimeText(buttonObject.transform, "Text", label, 11, FontStyle.Bold, Vector2.zero, dimensions, Color.black);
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
        /// Returns defaultVst3Path if it exists as a file or a folder. Otherwise it searches
        /// vst3ScanPath, top level first and then all subfolders, returning the first *.vst3 match
        /// in whatever order the filesystem yields. A missing scan folder or an IO or permission
        /// error during the search yields an empty string; errors are also logged.
        /// </summary>
        private string ResolveDefaultVst3Path()
        {
            if (!string.IsNullOrWhiteSpace(defaultVst3Path))
            {
                if (File.Exists(defaultVst3Path) || Directory.Exists(defaultVst3Path))
                {
                    return defaultVst3Path;
                }
            }

            if (string.IsNullOrWhiteSpace(vst3ScanPath) || !Directory.Exists(vst3ScanPath))
            {
                return string.Empty;
            }

            try
            {
                // File-system entries are searched rather than files alone, so .vst3 folders match
                // as well as single files.
                foreach (string pluginPath in Directory.EnumerateFileSystemEntries(vst3ScanPath, "*.vst3", SearchOption.TopDirectoryOnly))
                {
                    return pluginPath;
                }

                // Reached only when the top level has no match; the recursive pass revisits the
                // top level but can then only find nested entries.
                foreach (string pluginPath in Directory.EnumerateFileSystemEntries(vst3ScanPath, "*.vst3", SearchOption.AllDirectories))
                {
                    return pluginPath;
                }
            }
            catch (Exception ex)
            {
                AppendVisibleLog("VST3 path resolve failed: " + ex.Message);
            }

            return string.Empty;
        }

        /// <summary>
        /// Falls back to Instance without caching it. Without an initialized manager it shows the
        /// inspector values, device Pending and latency 0. Sample rate prints with no decimals and
        /// latency with one, e.g. 48000 and 10.0 ms. Only the bare message goes to the visible log;
        /// the full text goes to statusText and the console.
        /// </summary>
        private void UpdateStatus(string message)
        {
            DawcitoAudioManager manager = audioManager != null ? audioManager : DawcitoAudioManager.Instance;
            bool ready = manager != null && manager.IsInitialized;
            string backend = ready ? manager.GetDriverType() : preferredDriver;
            string device = ready ? manager.GetOutputDeviceName() : "Pending";
            double currentSampleRate = ready ? manager.GetSampleRate() : sampleRate;
            int currentBufferSize = ready ? manager.GetBufferSize() : bufferSize;
            double latency = ready ? manager.GetLatencyMs() : 0.0;

            string full = message
                + "\nBackend: " + (string.IsNullOrWhiteSpace(backend) ? "Not initialized" : backend)
                + " | Device: " + (string.IsNullOrWhiteSpace(device) ? "None" : device)
                + " | Sample Rate: " + currentSampleRate.ToString("F0")
                + " | Buffer: " + currentBufferSize
                + " | Latency: " + latency.ToString("F1") + " ms";

            if (statusText != null)
            {
                statusText.text = full;
            }

            AppendVisibleLog(message);
            Debug.Log("[DAWCITO VST FLOW] " + full);
        }

        private void AppendVisibleLog(string message)
        {
            // Prefixes seconds since startup with four integer digits and two decimals, e.g. 3.456
            // becomes 0003.46.
            string line = Time.realtimeSinceStartup.ToString("0000.00") + "  " + message;
            visibleLogLines.Enqueue(line);
            // Trims from the front so only the newest MaxVisibleLogLines remain.
            while (visibleLogLines.Count > MaxVisibleLogLines)
            {
                visibleLogLines.Dequeue();
            }

            // Refreshes at once so new lines appear without waiting for the Update poll.
            RefreshVisibleLog();
        }

        /// <summary>
        /// Rebuilds the whole panel text each time: flow header, plugin name, then status and meter
        /// JSON, each shortened to 180 characters. Placeholder JSON stands in for both when the
        /// engine is not ready. A blank line and the queued log follow.
        /// </summary>
        private void RefreshVisibleLog()
        {
            if (visibleFlowLogText == null)
            {
                return;
            }

            DawcitoAudioManager manager = audioManager != null ? audioManager : DawcitoAudioManager.Instance;
            bool ready = manager != null && manager.IsInitialized;
            StringBuilder sb = new StringBuilder();
            sb.AppendLine("Unity UI -> DawcitoAudioManager -> NativeBridge -> DawcitoAudioEngine.dll/JUCE -> VST3Host -> Mixer -> WASAPI -> audio real");
            sb.AppendLine("VST: " + (string.IsNullOrWhiteSpace(loadedVst3Path) ? "not loaded" : Path.GetFileName(loadedVst3Path)));
            sb.AppendLine("STATUS: " + Shorten(ready ? manager.GetStatusJson() : "{\"ready\":false,\"driver\":\"" + preferredDriver + "\"}", 180));
            sb.AppendLine("METERS: " + Shorten(ready ? manager.GetMetersJson() : "{\"master\":{\"left\":0,\"right\":0}}", 180));
            sb.AppendLine();
            foreach (string item in visibleLogLines)
            {
                sb.AppendLine(item);
            }

            visibleFlowLogText.text = sb.ToString();
        }

        /// <summary>
        /// Null or empty input returns "{}". Longer strings keep maxLength - 3 characters plus
        /// "...", so the result is exactly maxLength long, e.g. 200 characters with a limit of 180
        /// become 177 plus the ellipsis.
        /// </summary>
        private static string Shorten(string value, int maxLength)
        {
            if (string.IsNullOrEmpty(value) || value.Length <= maxLength)
            {
                return string.IsNullOrEmpty(value) ? "{}" : value;
            }

            return value.Substring(0, maxLength - 3) + "...";
        }
    }
}
