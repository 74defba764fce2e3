/*
 * Builds a diagnostic screen at runtime that drives the native audio engine through
 * DawcitoAudioManager and reports which stages work. Start creates the camera, event system,
 * canvas, buttons and text panels, then finds or creates the manager; the buttons and the F1, F6,
 * F7 and F8 keys call the public step methods. Audio steps call EnsureAudioStarted, which calls
 * EnsureInitialized, so any step can run first. Step results live in boolean flags that
 * RefreshAllPanels reads to redraw the checklist, the status and meter JSON and a bounded log.
 * Update polls meters and position to latch the signal and transport flags.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using DAWCito.Audio;

namespace DAWCito.Diagnostics
{
    /// <summary>
    /// test1.unity: prueba real Motor Estable v1.
    /// Unity solo controla. Todo el audio sale de DawcitoAudioManager -> DLL -> JUCE.
    /// </summary>
    public sealed class MotorStableV1Test1Controller : MonoBehaviour
    {
        /// <summary>
        /// Engine settings that InitEngine copies into AudioSettingsData. sampleRate also sets the
        /// length of the scheduled note and the rate and length of the generated WAV.
        /// </summary>
        [Header("Motor Stable v1")]
        public string preferredDriver = "WASAPI Shared";
        public int sampleRate = 48000;
        public int bufferSize = 480;
        public double bpm = 120.0;
        /// <summary>
        /// ResolveVst3Path tries defaultVst3Path first and searches vst3ScanPath only when the
        /// default is missing. The IDs, note and velocity are passed unchanged to the manager's
        /// VST3 and MIDI calls.
        /// </summary>
        [Header("VST3 Test")]
        public string vst3ScanPath = @"C:\Program Files\Common Files\VST3";
        public string defaultVst3Path = @"C:\Program Files\Common Files\VST3\Podolski(x64).vst3";
        public int vstPluginId = 5101;
        public int vstTrackId = 2;
        public int vstNote = 60;
        public float vstVelocity = 0.9f;
        /// <summary>
        /// pollSeconds sets the controller's Update poll interval, with a floor of 0.05 s. It also
        /// sets statusPollSeconds on any manager this controller creates.
        /// </summary>
        [Header("Audio Clip Test")]
        public int audioClipId = 6101;
        public int audioTrackId = 3;
        public float pollSeconds = 0.15f;

        /// <summary>
        /// Cap on logLines; once the queue grows past it, AppendLog drops the oldest entries.
        /// </summary>
        private const int MaxLogLines = 24;
        private readonly Queue<string> logLines = new Queue<string>();
        private DawcitoAudioManager audioManager;
        private Text logText;
        private Text statusText;
        private Text metersText;
        private Text checklistText;
        private Text workflowText;
        private float nextPoll;
        /// <summary>
        /// Checklist flags, each set by its step method; PollEngineState also sets transportOk and
        /// metersSignalOk. metersSignalOk is only ever set to true, so once any signal is seen it
        /// stays checked.
        /// </summary>
        private bool initOk;
        private bool audioOk;
        private bool transportOk;
        private bool vstOk;
        private bool audioClipOk;
        private bool metersSignalOk;
        /// <summary>
        /// Set only after LoadVST3 succeeds, and shown at the top of the log panel.
        /// </summary>
        private string loadedVstPath = string.Empty;

        /// <summary>
        /// The UI is built before the first AppendLog so the log and panels have text targets. The
        /// manager is found or created here but not initialized.
        /// </summary>
        void Start()
        {
            EnsureCamera();
            EnsureEventSystem();
            EnsureUI();
            EnsureAudioManager();

            AppendLog("test1 ready.");
            AppendLog("Unity is control only. Audio is generated in DawcitoAudioEngine.dll.");
            AppendLog("Target: Unity UI -> DawcitoAudioManager -> NativeBridge -> DawcitoAudioEngine.dll/JUCE -> VST3Host/AudioTrack -> Mixer -> WASAPI -> audio real.");
            RefreshAllPanels();
        }

        void Update()
        {
            if (Input.GetKeyDown(KeyCode.F1)) RunFullMotorTest();
            if (Input.GetKeyDown(KeyCode.F6)) StartVSTFlow();
            if (Input.GetKeyDown(KeyCode.F7)) PlayVSTNote();
            if (Input.GetKeyDown(KeyCode.F8)) StopTransportAndAudio();

            // Keys are handled every frame, but polling is throttled on unscaled time so a paused
            // timeScale does not stop it. With pollSeconds 0.15 the engine is read about every
            // 0.15 s; a value of 0 or below is raised to 0.05 s.
            if (Time.unscaledTime < nextPoll) return;
            nextPoll = Time.unscaledTime + Mathf.Max(0.05f, pollSeconds);
            PollEngineState();
        }

        /// <summary>
        /// Releases the test note, then stops the transport and the audio device so a destroyed
        /// scene does not leave the engine playing. Nothing runs if no manager was ever obtained.
        /// </summary>
        void OnDestroy()
        {
            if (audioManager == null) return;
            audioManager.StopMidiNote(vstTrackId, 0, vstNote);
            audioManager.StopTransport();
            audioManager.StopAudio();
        }

        /// <summary>
        /// Replaces the manager's settings with this component's inspector values, using an empty
        /// outputDevice and master gain 1. initOk holds only InitializeEngine's result. The
        /// settings and BPM are applied afterwards whatever that result was, and a failure logs
        /// NativeBridge.GetLastError.
        /// </summary>
        public void InitEngine()
        {
            var manager = EnsureAudioManager();
            manager.settings = new AudioSettingsData
            {
                preferredDriver = preferredDriver,
                outputDevice = string.Empty,
                sampleRate = sampleRate,
                bufferSize = bufferSize,
                bpm = bpm,
                masterGain = 1f
            };
            AppendLog("Init: DawcitoAudioManager.InitializeEngine().");
            initOk = manager.InitializeEngine();
            manager.ApplyAudioSettings(manager.settings);
            manager.SetBpm(bpm);
            AppendLog(initOk ? "OK InitEngine -> DawcitoEngineCore connected." : "FAIL InitEngine: " + NativeBridge.GetLastError());
            RefreshAllPanels();
        }

        /// <summary>
        /// Initializes first if needed. audioOk holds the manager's StartAudio result and drives
        /// both the checklist and EnsureAudioStarted.
        /// </summary>
        public void StartAudio()
        {
            EnsureInitialized();
            AppendLog("StartAudio: NativeBridge -> JUCE AudioDeviceManager -> " + preferredDriver + ".");
            audioOk = audioManager.StartAudio();
            AppendLog(audioOk ? "OK StartAudio. Audio callback should be active." : "FAIL StartAudio: " + NativeBridge.GetLastError());
            RefreshAllPanels();
        }

        /// <summary>
        /// Initializes and starts audio first if needed. transportOk is set as soon as play is
        /// requested; PollEngineState also sets it once the native position is above zero.
        /// </summary>
        public void PlayTransport()
        {
            EnsureAudioStarted();
            AppendLog("PlayTransport: samplePosition becomes the single project clock.");
            audioManager.PlayTransport();
            transportOk = true;
            RefreshAllPanels();
        }

        /// <summary>
        /// Stops only the transport; the audio device keeps running and audioOk is left unchanged.
        /// </summary>
        public void StopTransport()
        {
            if (audioManager == null) return;
            audioManager.StopTransport();
            transportOk = false;
            AppendLog("StopTransport.");
            RefreshAllPanels();
        }

        /// <summary>
        /// Sends Note Off for the test note before stopping. It then clears audioOk and transportOk
        /// so the next audio step restarts the device through EnsureAudioStarted. vstOk,
        /// audioClipOk and metersSignalOk are kept.
        /// </summary>
        public void StopTransportAndAudio()
        {
            if (audioManager == null) return;
            audioManager.StopMidiNote(vstTrackId, 0, vstNote);
            audioManager.StopTransport();
            audioManager.StopAudio();
            audioOk = false;
            transportOk = false;
            AppendLog("Stop: transport and WASAPI audio stopped.");
            RefreshAllPanels();
        }

        /// <summary>
        /// Asks the engine for position 0. No local clock is kept; the position is read back in
        /// PollEngineState.
        /// </summary>
        public void SeekZero()
        {
            EnsureInitialized();
            audioManager.SeekSamples(0);
            AppendLog("Seek 0: Unity requested samplePosition=0. Native transport is source of truth.");
            RefreshAllPanels();
        }

        /// <summary>
        /// Full VST3 run: resolve a plugin, scan the folder, load the plugin onto vstTrackId and
        /// set its mixer channel and parameter 0. It then schedules one note at sample 0 and starts
        /// the transport. It returns early with vstOk false when no .vst3 is found or loading
        /// fails.
        /// </summary>
        public void StartVSTFlow()
        {
            EnsureAudioStarted();

            var resolvedPath = ResolveVst3Path();
            if (string.IsNullOrWhiteSpace(resolvedPath))
            {
                AppendLog("FAIL VST3: no .vst3 found under " + vst3ScanPath);
                RefreshAllPanels();
                return;
            }

            AppendLog("ScanVST3Path: " + vst3ScanPath);
            // The scan result is only logged, and loading goes ahead even if the scan returns
            // false. The plugin list JSON is cut to 160 characters for the log.
            bool scanned = audioManager.ScanVST3Path(vst3ScanPath);
            AppendLog("Scan result: " + scanned + " " + Shorten(audioManager.GetVST3PluginsJson(), 160));

            AppendLog("LoadVST3: " + Path.GetFileName(resolvedPath) + " -> track " + vstTrackId + ".");
            vstOk = audioManager.LoadVST3(vstPluginId, resolvedPath, vstTrackId);
            if (!vstOk)
            {
                AppendLog("FAIL LoadVST3: " + NativeBridge.GetLastError());
                RefreshAllPanels();
                return;
            }
            loadedVstPath = resolvedPath;

            audioManager.SetMixerChannel(vstTrackId, 1f, 0f, false, false);
            audioManager.SetVST3Parameter(vstPluginId, 0, 0.5f);
            // Seeking to 0 before scheduling and playing puts the playhead at the note's start
            // sample. At 48000 Hz the note lasts sampleRate / 2 = 24000 samples, half a second;
            // integer division truncates odd rates.
            audioManager.SeekSamples(0);
            audioManager.ScheduleMidiNoteSamples(vstTrackId, 0, vstNote, vstVelocity, 0, sampleRate / 2);
            AppendLog("Scheduler: note " + vstNote + " scheduled at sample 0 for " + (sampleRate / 2) + " samples.");
            AppendLog("VST3Host -> processBlock -> Mixer -> WASAPI will be validated by meters.");
            PlayTransport();
        }

        /// <summary>
        /// Live note test. If no plugin is loaded yet, it runs StartVSTFlow instead and sends no
        /// live note on this call.
        /// </summary>
        public void PlayVSTNote()
        {
            EnsureAudioStarted();
            if (!vstOk)
            {
                StartVSTFlow();
                return;
            }
            audioManager.SendMidiNote(vstTrackId, 0, vstNote, vstVelocity);
            // A pending StopVSTNote is cancelled before a new one is scheduled. Repeated presses
            // therefore keep the note held until 0.7 s after the last press, instead of an earlier
            // press ending it. Invoke counts scaled time.
            CancelInvoke(nameof(StopVSTNote));
            Invoke(nameof(StopVSTNote), 0.7f);
            AppendLog("Live MIDI: Note On " + vstNote + " sent to VST3Host track " + vstTrackId + ".");
            RefreshAllPanels();
        }

        /// <summary>
        /// Note Off for the fixed test note on channel 0; PlayVSTNote also schedules it through
        /// Invoke.
        /// </summary>
        public void StopVSTNote()
        {
            if (audioManager == null) return;
            audioManager.StopMidiNote(vstTrackId, 0, vstNote);
            AppendLog("Live MIDI: Note Off " + vstNote + ".");
            RefreshAllPanels();
        }

        /// <summary>
        /// Writes a one-second stereo sine WAV, adds it as a clip on audioTrackId and plays from 0.
        /// lengthSamples equals sampleRate, the frame count CreateTestWav writes, so the clip
        /// covers the whole file.
        /// </summary>
        public void RunAudioClipFlow()
        {
            EnsureAudioStarted();
            var wavPath = CreateTestWav();
            var lengthSamples = sampleRate;

            audioManager.SetMixerChannel(audioTrackId, 1f, 0f, false, false);
            bool ok = audioManager.AddAudioClip(audioClipId, audioTrackId, wavPath, 0, 0, lengthSamples);
            audioClipOk = ok;
            AppendLog(ok ? "AudioTrackEngine: generated WAV clip added to timeline track " + audioTrackId + "." : "FAIL AddAudioClip: " + NativeBridge.GetLastError());
            // Seeks and plays only when the clip was added; after a failed add the transport is
            // left as it was.
            if (ok)
            {
                audioManager.SeekSamples(0);
                PlayTransport();
            }
            RefreshAllPanels();
        }

        /// <summary>
        /// Log only: it changes no flags, and the checklist's loop line stays unchecked whatever
        /// happens.
        /// </summary>
        public void LoopCheck()
        {
            AppendLog("Loop: pending native API for SetLoop(startSample,endSample,enabled). TransportEngine currently exposes play/stop/seek/BPM/position.");
            AppendLog("Workflow note: implement loop after WASAPI transport/meters remain stable.");
            RefreshAllPanels();
        }

        /// <summary>
        /// Log only: it changes no flags and calls no engine method.
        /// </summary>
        public void RealtimeSafeCheck()
        {
            AppendLog("Realtime-safe rule: Unity/UI commands must enter native queues; audio callback must avoid file IO, plugin scan, large allocation, and heavy locks.");
            AppendLog("Current test validates status/meter snapshots from Unity while callback renders VST/audio.");
            RefreshAllPanels();
        }

        /// <summary>
        /// Stopping by name before starting means a second F1 or button press mid-run restarts the
        /// sequence instead of running two at once. Both calls use the string name so that
        /// StopCoroutine can match it.
        /// </summary>
        public void RunFullMotorTest()
        {
            StopCoroutine(nameof(RunFullMotorTestRoutine));
            StartCoroutine(nameof(RunFullMotorTestRoutine));
        }

        /// <summary>
        /// Runs the steps in dependency order with real-time waits, unaffected by timeScale, so the
        /// engine gets time between commands. The polls after the VST and clip steps read meters
        /// and position while sound should be playing.
        /// </summary>
        IEnumerator RunFullMotorTestRoutine()
        {
            AppendLog("FULL TEST started.");
            InitEngine();
            yield return new WaitForSecondsRealtime(0.2f);
            StartAudio();
            yield return new WaitForSecondsRealtime(0.2f);
            SeekZero();
            yield return new WaitForSecondsRealtime(0.1f);
            StartVSTFlow();
            yield return new WaitForSecondsRealtime(0.8f);
            PollEngineState();
            RunAudioClipFlow();
            yield return new WaitForSecondsRealtime(0.8f);
            PollEngineState();
            AppendLog("FULL TEST finished. Check status positionSamples and master meters.");
            RefreshAllPanels();
        }

        /// <summary>
        /// Runs InitEngine again when either the local flag or the manager's own state says the
        /// engine is not initialized. A manager reset elsewhere is therefore noticed.
        /// </summary>
        void EnsureInitialized()
        {
            EnsureAudioManager();
            if (!initOk || !audioManager.IsInitialized)
                InitEngine();
        }

        /// <summary>
        /// Chains initialization, then device start; every step that produces audio calls this
        /// first.
        /// </summary>
        void EnsureAudioStarted()
        {
            EnsureInitialized();
            if (!audioOk || !audioManager.IsAudioStarted)
                StartAudio();
        }

        /// <summary>
        /// Lookup order: the cached field, then DawcitoAudioManager.Instance, then a new
        /// GameObject.
        /// </summary>
        DawcitoAudioManager EnsureAudioManager()
        {
            if (audioManager != null) return audioManager;
            audioManager = DawcitoAudioManager.Instance;
            if (audioManager != null) return audioManager;

            // The object is created inactive so the component's Awake waits until the auto-init
            // and auto-start flags are turned off. Activating it afterwards lets Awake run with
            // this controller in charge of startup.
            var go = new GameObject("DawcitoAudioManager");
            go.SetActive(false);
            audioManager = go.AddComponent<DawcitoAudioManager>();
            audioManager.initializeOnAwake = false;
            audioManager.startAudioOnAwake = false;
            audioManager.statusPollSeconds = pollSeconds;
            go.SetActive(true);
            return audioManager;
        }

        /// <summary>
        /// Even when reads are skipped because the engine is uninitialized, the panels are
        /// refreshed so status shows the placeholder JSON.
        /// </summary>
        void PollEngineState()
        {
            if (audioManager == null || !audioManager.IsInitialized)
            {
                RefreshAllPanels();
                return;
            }

            // Each channel is read from the first "left": and "right": keys in the meter JSON. A
            // threshold of 0.0001 counts any audible level as signal; for example, left 0.02
            // latches metersSignalOk.
            double left = ReadJsonNumber(audioManager.GetMetersJson(), "\"left\":");
            double right = ReadJsonNumber(audioManager.GetMetersJson(), "\"right\":");
            if (left > 0.0001 || right > 0.0001) metersSignalOk = true;

            // Any position above 0 is taken as proof that the transport advanced.
            long position = audioManager.GetTimelinePositionSamples();
            if (position > 0) transportOk = true;
            RefreshAllPanels();
        }

        /// <summary>
        /// Rebuilds all five text panels from the flags, the manager's JSON and the log queue.
        /// Every AppendLog calls it, so each log line also queries status and meters. The null
        /// checks allow calls before EnsureUI has created the texts.
        /// </summary>
        void RefreshAllPanels()
        {
            if (workflowText != null)
            {
                workflowText.text =
                    "Motor Estable v1 workflow\n" +
                    "1. Reloj unico: TransportEngine samplePosition\n" +
                    "2. Play/Stop/Seek: Unity -> DawcitoAudioManager -> NativeBridge\n" +
                    "3. Scheduler sample-accurate: notes by sample/beat\n" +
                    "4. Realtime-safe: UI commands must not block callback\n" +
                    "5. Graph: clear -> MIDI -> Scheduler -> Sampler/VST3/AudioTrack -> Mixer -> meters -> advance\n" +
                    "6. Status/Meters: GetEngineStatusJson + GetMixerMetersJson\n" +
                    "7. Visible test: WASAPI, positionSamples, master left/right > 0";
            }

            if (checklistText != null)
            {
                checklistText.text =
                    "Checklist\n" +
                    Check(initOk, "Init DawcitoEngineCore") + "\n" +
                    Check(audioOk, "WASAPI StartAudio") + "\n" +
                    Check(transportOk, "Transport positionSamples advancing") + "\n" +
                    Check(vstOk, "VST3Host loaded") + "\n" +
                    Check(audioClipOk, "AudioTrackEngine clip added") + "\n" +
                    Check(metersSignalOk, "Mixer master meters > 0") + "\n" +
                    Check(false, "Loop SetLoop API pending");
            }

            if (statusText != null)
            {
                // Status and meters show placeholders until the manager reports initialized, so
                // native JSON calls are made here only on an initialized engine.
                var json = audioManager != null && audioManager.IsInitialized ? audioManager.GetStatusJson() : "{}";
                statusText.text = "STATUS JSON\n" + PrettyLine(json, 115);
            }

            if (metersText != null)
            {
                var json = audioManager != null && audioManager.IsInitialized ? audioManager.GetMetersJson() : "{\"master\":{\"left\":0,\"right\":0}}";
                metersText.text = "METERS JSON\n" + PrettyLine(json, 115);
            }

            if (logText != null)
            {
                // The loaded VST path heads the log, followed by at most MaxLogLines timestamped
                // entries, oldest first.
                var sb = new StringBuilder();
                sb.AppendLine("Visible detailed log");
                sb.AppendLine("VST: " + (string.IsNullOrWhiteSpace(loadedVstPath) ? "not loaded" : loadedVstPath));
                foreach (var line in logLines) sb.AppendLine(line);
                logText.text = sb.ToString();
            }
        }

        /// <summary>
        /// Timestamps use local time with an invariant culture, so the format does not depend on
        /// the system locale. The queue is trimmed to MaxLogLines, so the 25th entry drops the
        /// first.
        /// </summary>
        void AppendLog(string message)
        {
            string line = DateTime.Now.ToString("HH:mm:ss.fff", CultureInfo.InvariantCulture) + "  " + message;
            logLines.Enqueue(line);
            while (logLines.Count > MaxLogLines) logLines.Dequeue();
            Debug.Log("[DAWCITO TEST1] " + message);
            RefreshAllPanels();
        }

        /// <summary>
        /// Returns defaultVst3Path when it exists as a file or a folder, since a .vst3 can be a
        /// bundle directory. Otherwise it returns the first *.vst3 entry at vst3ScanPath's top
        /// level, then the first one found recursively. An empty string means nothing was found or
        /// the search threw, which is logged.
        /// </summary>
        string ResolveVst3Path()
        {
            if (!string.IsNullOrWhiteSpace(defaultVst3Path) && (File.Exists(defaultVst3Path) || Directory.Exists(defaultVst3Path)))
                return defaultVst3Path;
            if (string.IsNullOrWhiteSpace(vst3ScanPath) || !Directory.Exists(vst3ScanPath))
                return string.Empty;

            try
            {
                // Returning inside the loop takes the first match in enumeration order. The
                // top-level pass runs first so direct children win over nested ones.
                foreach (var child in Directory.EnumerateFileSystemEntries(vst3ScanPath, "*.vst3", SearchOption.TopDirectoryOnly))
                    return child;
                foreach (var child in Directory.EnumerateFileSystemEntries(vst3ScanPath, "*.vst3", SearchOption.AllDirectories))
                    return child;
            }
            catch (Exception exception)
            {
                AppendLog("VST3 resolve failed: " + exception.Message);
            }
            return string.Empty;
        }

        /// <summary>
        /// Writes a 16-bit PCM stereo WAV into persistentDataPath, overwriting any earlier file of
        /// that name. At 48000 Hz: dataBytes = 48000 × 2 × 2 = 192000, RIFF size 36 + 192000 =
        /// 192036, byte rate 192000, block align 4.
        /// </summary>
        string CreateTestWav()
        {
            var wavPath = Path.Combine(Application.persistentDataPath, "dawcito_test1_audio_clip.wav");
            int channels = 2;
            int bytesPerSample = 2;
            int lengthSamples = sampleRate;
            int dataBytes = lengthSamples * channels * bytesPerSample;

            using (var writer = new BinaryWriter(File.Open(wavPath, FileMode.Create, FileAccess.Write)))
            {
                writer.Write(Encoding.ASCII.GetBytes("RIFF"));
                // 36 counts the header bytes after this field and before the samples: the WAVE
                // tag, the 24-byte fmt chunk and the data chunk's 8-byte header.
                writer.Write(36 + dataBytes);
                writer.Write(Encoding.ASCII.GetBytes("WAVE"));
                writer.Write(Encoding.ASCII.GetBytes("fmt "));
                // fmt chunk size 16, followed by format code 1 for PCM.
                writer.Write(16);
                writer.Write((short)1);
                writer.Write((short)channels);
                writer.Write(sampleRate);
                writer.Write(sampleRate * channels * bytesPerSample);
                writer.Write((short)(channels * bytesPerSample));
                writer.Write((short)16);
                writer.Write(Encoding.ASCII.GetBytes("data"));
                writer.Write(dataBytes);

                for (int i = 0; i < lengthSamples; i++)
                {
                    // A 330 Hz sine with a peak of 9000 within the 16-bit range of 32767. Each
                    // value is written twice per frame, giving identical interleaved left and
                    // right samples.
                    short sample = (short)(Math.Sin(2.0 * Math.PI * 330.0 * i / sampleRate) * 9000.0);
                    writer.Write(sample);
                    writer.Write(sample);
                }
            }

            AppendLog("Generated test WAV: " + wavPath);
            return wavPath;
        }

        /// <summary>
        /// Tagging the new camera MainCamera lets Camera.main find it on later calls.
        /// </summary>
        void EnsureCamera()
        {
            if (Camera.main != null) return;
            var go = new GameObject("Main Camera");
            var camera = go.AddComponent<Camera>();
            camera.clearFlags = CameraClearFlags.SolidColor;
            camera.backgroundColor = new Color(0.027f, 0.029f, 0.033f, 1f);
            go.tag = "MainCamera";
        }

        /// <summary>
        /// StandaloneInputModule lets the EventSystem deliver mouse clicks to the buttons.
        /// </summary>
        void EnsureEventSystem()
        {
            if (FindFirstObjectByType<EventSystem>() != null) return;
            var go = new GameObject("EventSystem");
            go.AddComponent<EventSystem>();
            go.AddComponent<StandaloneInputModule>();
        }

        /// <summary>
        /// Always creates a new canvas. Scaling against 1600×900 keeps the fixed layout below
        /// proportional at other resolutions.
        /// </summary>
        void EnsureUI()
        {
            var canvasGo = new GameObject("test1 Canvas", typeof(RectTransform), typeof(Canvas), typeof(CanvasScaler), typeof(GraphicRaycaster));
            var canvas = canvasGo.GetComponent<Canvas>();
            canvas.renderMode = RenderMode.ScreenSpaceOverlay;
            var scaler = canvasGo.GetComponent<CanvasScaler>();
            scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
            scaler.referenceResolution = new Vector2(1600f, 900f);

            var root = CreatePanel(canvasGo.transform, "Root", new Vector2(0f, 0f), new Vector2(1600f, 900f), new Color(0.035f, 0.037f, 0.042f, 1f));
            // CreatePanel sets top-left anchors; these overrides stretch the root over the whole
            // canvas.
            root.anchorMin = Vector2.zero;
            root.anchorMax = Vector2.one;
            root.sizeDelta = Vector2.zero;

            CreateText(root, "Title", "DAWCito test1 - Motor Estable v1", 28, FontStyle.Bold, new Vector2(28f, -18f), new Vector2(760f, 42f), new Color(1f, 0.76f, 0.28f, 1f)).alignment = TextAnchor.MiddleLeft;
            CreateText(root, "Flow", "Unity UI -> DawcitoAudioManager -> NativeBridge -> DawcitoAudioEngine.dll/JUCE -> VST3Host/AudioTrack -> Mixer -> WASAPI -> audio real", 15, FontStyle.Normal, new Vector2(30f, -62f), new Vector2(1220f, 28f), new Color(0.86f, 0.9f, 0.93f, 1f)).alignment = TextAnchor.MiddleLeft;

            // Buttons sit in one row at y -108 with 10-unit gaps: each x is the previous x plus
            // its width plus 10, e.g. 30 + 184 + 10 = 224 for INIT. STOP calls
            // StopTransportAndAudio, not StopTransport.
            CreateButton(root, "FullTestButton", "RUN FULL TEST  F1", new Vector2(30f, -108f), new Vector2(184f, 38f), RunFullMotorTest);
            CreateButton(root, "InitButton", "INIT", new Vector2(224f, -108f), new Vector2(82f, 38f), InitEngine);
            CreateButton(root, "StartAudioButton", "START AUDIO", new Vector2(316f, -108f), new Vector2(136f, 38f), StartAudio);
            CreateButton(root, "PlayButton", "PLAY", new Vector2(462f, -108f), new Vector2(82f, 38f), PlayTransport);
            CreateButton(root, "StopTransportButton", "STOP", new Vector2(554f, -108f), new Vector2(82f, 38f), StopTransportAndAudio);
            CreateButton(root, "SeekButton", "SEEK 0", new Vector2(646f, -108f), new Vector2(88f, 38f), SeekZero);
            CreateButton(root, "VstFlowButton", "START VST FLOW  F6", new Vector2(744f, -108f), new Vector2(184f, 38f), StartVSTFlow);
            CreateButton(root, "VstNoteButton", "VST NOTE  F7", new Vector2(938f, -108f), new Vector2(132f, 38f), PlayVSTNote);
            CreateButton(root, "AudioClipButton", "AUDIO CLIP", new Vector2(1080f, -108f), new Vector2(126f, 38f), RunAudioClipFlow);
            CreateButton(root, "LoopButton", "LOOP CHECK", new Vector2(1216f, -108f), new Vector2(126f, 38f), LoopCheck);
            CreateButton(root, "RTButton", "RT-SAFE", new Vector2(1352f, -108f), new Vector2(104f, 38f), RealtimeSafeCheck);

            // The text panels are kept in fields for RefreshAllPanels. Positions are offsets from
            // the root's top-left corner, with negative y going down.
            workflowText = CreateText(root, "WorkflowText", string.Empty, 14, FontStyle.Normal, new Vector2(30f, -166f), new Vector2(510f, 250f), new Color(0.9f, 0.94f, 0.96f, 1f));
            workflowText.alignment = TextAnchor.UpperLeft;
            workflowText.horizontalOverflow = HorizontalWrapMode.Wrap;
            checklistText = CreateText(root, "ChecklistText", string.Empty, 15, FontStyle.Bold, new Vector2(570f, -166f), new Vector2(420f, 250f), new Color(0.92f, 0.96f, 0.94f, 1f));
            checklistText.alignment = TextAnchor.UpperLeft;
            statusText = CreateText(root, "StatusText", string.Empty, 13, FontStyle.Normal, new Vector2(1010f, -166f), new Vector2(540f, 170f), new Color(0.86f, 0.93f, 1f, 1f));
            statusText.alignment = TextAnchor.UpperLeft;
            statusText.horizontalOverflow = HorizontalWrapMode.Wrap;
            metersText = CreateText(root, "MetersText", string.Empty, 13, FontStyle.Normal, new Vector2(1010f, -346f), new Vector2(540f, 100f), new Color(0.8f, 1f, 0.82f, 1f));
            metersText.alignment = TextAnchor.UpperLeft;
            metersText.horizontalOverflow = HorizontalWrapMode.Wrap;
            logText = CreateText(root, "LogText", string.Empty, 13, FontStyle.Normal, new Vector2(30f, -446f), new Vector2(1520f, 400f), new Color(0.92f, 0.92f, 0.88f, 1f));
            logText.alignment = TextAnchor.UpperLeft;
            logText.horizontalOverflow = HorizontalWrapMode.Wrap;
            // The log panel truncates vertically, so lines beyond its 400-unit height are cut off.
            logText.verticalOverflow = VerticalWrapMode.Truncate;
        }

        /// <summary>
        /// Anchor and pivot at the top-left make position an offset from the parent's top-left
        /// corner and size a fixed size.
        /// </summary>
        RectTransform CreatePanel(Transform parent, string name, Vector2 position, Vector2 size, Color color)
        {
            var go = new GameObject(name, typeof(RectTransform), typeof(Image));
            go.transform.SetParent(parent, false);
            var rect = go.GetComponent<RectTransform>();
            rect.anchorMin = new Vector2(0f, 1f);
            rect.anchorMax = new Vector2(0f, 1f);
            rect.pivot = new Vector2(0f, 1f);
            rect.anchoredPosition = position;
            rect.sizeDelta = size;
            go.GetComponent<Image>().color = color;
            return rect;
        }

        /// <summary>
        /// Same top-left layout as CreatePanel. raycastTarget is off so labels never block clicks
        /// meant for the buttons beneath them.
        /// </summary>
        Text CreateText(Transform parent, string name, string text, int size, FontStyle style, Vector2 position, Vector2 dimensions, Color color)
        {
            var go = new GameObject(name, typeof(RectTransform), typeof(Text));
            go.transform.SetParent(parent, false);
            var rect = go.GetComponent<RectTransform>();
            rect.anchorMin = new Vector2(0f, 1f);
            rect.anchorMax = new Vector2(0f, 1f);
            rect.pivot = new Vector2(0f, 1f);
            rect.anchoredPosition = position;
            rect.sizeDelta = dimensions;
            var textComponent = go.GetComponent<Text>();
            textComponent.text = text;
            textComponent.font = Resources.GetBuiltinResource<Font>("LegacyRuntime.ttf");
            textComponent.fontSize = size;
            textComponent.fontStyle = style;
            textComponent.color = color;
            textComponent.raycastTarget = false;
            return textComponent;
        }

        /// <summary>
        /// Wires action to onClick, then stretches the label over the whole button by anchoring it
        /// from 0 to 1 with zero size delta.
        /// </summary>
        Button CreateButton(Transform parent, string name, string label, Vector2 position, Vector2 dimensions, UnityEngine.Events.UnityAction action)
        {
            var go = new GameObject(name, typeof(RectTransform), typeof(Image), typeof(Button));
            go.transform.SetParent(parent, false);
            var rect = go.GetComponent<RectTransform>();
            rect.anchorMin = new Vector2(0f, 1f);
            rect.anchorMax = new Vector2(0f, 1f);
            rect.pivot = new Vector2(0f, 1f);
            rect.anchoredPosition = position;
            rect.sizeDelta = dimensions;
            go.GetComponent<Image>().color = new Color(1f, 0.62f, 0.15f, 1f);
            var button = go.GetComponent<Button>();
            button.onClick.AddListener(action);
            var text = CreateText(go.transform, "Text", label, 12, FontStyle.Bold, Vector2.zero, dimensions, Color.black);
            var textRect = text.GetComponent<RectTransform>();
            textRect.anchorMin = Vector2.zero;
            textRect.anchorMax = Vector2.one;
            textRect.pivot = new Vector2(0.5f, 0.5f);
            textRect.anchoredPosition = Vector2.zero;
            textRect.sizeDelta = Vector2.zero;
            text.alignment = TextAnchor.MiddleCenter;
            return button;
        }

        static string Check(bool ok, string label) => (ok ? "[OK] " : "[--] ") + label;

        /// <summary>
        /// Null or empty becomes "{}". Longer strings keep maxLength - 3 characters plus "...";
        /// with 160, a 200-character string becomes 157 + 3 = 160 characters.
        /// </summary>
        static string Shorten(string value, int maxLength)
        {
            if (string.IsNullOrEmpty(value)) return "{}";
            return value.Length <= maxLength ? value : value.Substring(0, maxLength - 3) + "...";
        }

        /// <summary>
        /// Delegates to Shorten without reformatting the text.
        /// </summary>
        static string PrettyLine(string value, int maxLength)
        {
            return Shorten(value, maxLength);
        }

        /// <summary>
        /// Finds the first case-insensitive match of key anywhere in json and parses the run of
        /// number characters right after it. E.g. {"master":{"left":0.25,"right":0.3}} with key
        /// "left": yields 0.25, stopping at the comma. A missing key, blank json, or a value that
        /// does not start right after the key, such as one after a space, returns 0.
        /// </summary>
        static double ReadJsonNumber(string json, string key)
        {
            if (string.IsNullOrWhiteSpace(json)) return 0.0;
            int index = json.IndexOf(key, StringComparison.OrdinalIgnoreCase);
            if (index < 0) return 0.0;
            index += key.Length;
            int end = index;
            while (end < json.Length && "-+0123456789.eE".IndexOf(json[end]) >= 0) end++;
            double value;
            return double.TryParse(json.Substring(index, end - index), NumberStyles.Float, CultureInfo.InvariantCulture, out value) ? value : 0.0;
        }
    }
}
