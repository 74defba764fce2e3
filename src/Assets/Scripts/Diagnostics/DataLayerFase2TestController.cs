/*
 * Builds a self-contained Unity test scene for the DAW project data layer: on start it makes sure
 * a camera, an event system, a canvas with buttons and text panels, and a project session exist,
 * then creates a blank project. Buttons and the F1–F5 keys edit the session's current ProjectData
 * (MIDI notes, an audio clip that points to a generated WAV, a VST3 plugin reference, an
 * automation lane), then save, load, apply it to the audio engine or serialize it to JSON. Each
 * action sets a checklist flag, writes a timestamped log line and redraws every panel from the
 * session's current project. The full test is a coroutine that runs these steps in order, one
 * frame apart.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using DAWCito.Audio;
using DAWCito.Data;

namespace DAWCito.Diagnostics
{
    public sealed class DataLayerFase2TestController : MonoBehaviour
    {
        /// <summary>
        /// Upper bound on the log queue; AppendLog drops the oldest lines once the count goes past
        /// it, so the log panel shows at most the last 30 messages.
        /// </summary>
        const int MaxLogLines = 30;

        [Header("Fase 2 Data Layer")]
        public string projectName = "DAWCito Fase 2 Data Layer Test";
        /// <summary>
        /// The default values below are copied into each new project's audio settings by
        /// ApplyDefaultSettings. Clip lengths and the fixture WAV use sampleRate, so with 48000 one
        /// "second" of material is 48000 frames.
        /// </summary>
        public string preferredDriver = "WASAPI Shared";
        public int sampleRate = 48000;
        public int bufferSize = 480;
        public double bpm = 120d;
        /// <summary>
        /// Stored as the plugin's vst3Path, and its file-name part becomes the plugin's
        /// relativePath.
        /// </summary>
        public string defaultVst3Path = "C:\\Program Files\\Common Files\\VST3\\Podolski(x64).vst3";

        /// <summary>
        /// Found or created lazily by EnsureSession. Every project edit, save, load and apply goes
        /// through this session's currentProject.
        /// </summary>
        DawcitoProjectSession session;
        /// <summary>
        /// Assigned only by EnsureAudioManager and handed to the session just before an apply call.
        /// </summary>
        DawcitoAudioManager audioManager;
        /// <summary>
        /// These stay null until EnsureUI runs, which is why RefreshAllPanels checks each one
        /// before writing.
        /// </summary>
        Text workflowText, checklistText, projectText, pathText, jsonText, logText;
        /// <summary>
        /// Checklist state shown in the checklist panel. Each flag is set by the action of the same
        /// topic. ResetChecklist clears all of them except projectOk.
        /// </summary>
        bool projectOk, midiOk, audioClipOk, pluginOk, automationOk, savedOk, loadedOk, appliedOk;
        readonly Queue<string> logLines = new Queue<string>();
        /// <summary>
        /// Mirrors session.currentProjectPath after new, template and save. SaveProject and
        /// LoadProject read it to choose the file.
        /// </summary>
        string lastProjectPath = string.Empty;

        void Start()
        {
            // The UI is built before the session so that any messages the session raises through
            // LogMessage, and the log lines below, have panels to show in.
            EnsureCamera();
            EnsureEventSystem();
            EnsureUI();
            EnsureSession();
            AppendLog("testfase2 ready.");
            AppendLog("Fase 2 target: ProjectData .dawcito saves DAW session data; Unity controls, native DLL renders audio.");
            NewBlankProject();
            RefreshAllPanels();
        }

        void Update()
        {
            // Polled through the legacy Input manager, once per frame. Each key calls the same
            // public method as its button.
            if (Input.GetKeyDown(KeyCode.F1)) RunFullDataLayerTest();
            if (Input.GetKeyDown(KeyCode.F2)) SaveProject();
            if (Input.GetKeyDown(KeyCode.F3)) LoadProject();
            if (Input.GetKeyDown(KeyCode.F4)) ApplyProjectDataOnly();
            if (Input.GetKeyDown(KeyCode.F5)) PrintProjectJson();
        }

        public void NewBlankProject()
        {
            EnsureSession();
            session.NewProject(projectName);
            // Takes whatever path the session assigned to the new project. If it is blank,
            // SaveProject builds one later.
            lastProjectPath = session.currentProjectPath;
            ApplyDefaultSettings(session.currentProject);
            EnsureMasterBus(session.currentProject);
            // The checklist is cleared after the project exists, so only projectOk is marked for a
            // fresh blank project.
            ResetChecklist();
            projectOk = true;
            AppendLog("New blank ProjectData created.");
            AppendLog("Path: " + lastProjectPath);
            RefreshAllPanels();
        }

        /// <summary>
        /// Unlike NewBlankProject, no master bus is added here. The MIDI, plugin and automation
        /// flags are set from the template's own content rather than by running those steps.
        /// </summary>
        public void NewMotorStableTemplate()
        {
            EnsureSession();
            session.NewMotorStableTemplate();
            lastProjectPath = session.currentProjectPath;
            ApplyDefaultSettings(session.currentProject);
            ResetChecklist();
            projectOk = true;
            ProjectData p = session.currentProject;
            midiOk = p.midiTracks.Count > 0;
            pluginOk = p.plugins.Count > 0;
            automationOk = p.automation.Count > 0;
            AppendLog("Motor Stable v1 template loaded into ProjectData.");
            RefreshAllPanels();
        }

        public void AddMidiClip()
        {
            ProjectData project = EnsureProject();
            EnsureTrack(project, 2, TrackKind.Instrument, "VST3 Instrument");
            MidiData midi = FindMidi(project, 2);
            // Reuses the existing MIDI entry for track 2, so repeated calls keep adding notes to
            // one clip instead of creating new clips.
            if (midi == null) { midi = new MidiData { trackId = 2, name = "Fase 2 MIDI Clip" }; project.midiTracks.Add(midi); }
            int n = midi.notes.Count;
            // The note count n fixes both pitch and position, so each call extends an upward run
            // of half-beat notes. For example, the third call (n = 2) adds pitch 62 at beat 1.0,
            // lasting until beat 1.5.
            midi.notes.Add(new MidiNoteData { channel = 0, note = 60 + n, velocity = 0.85f, startBeat = n * 0.5, durationBeats = 0.5 });
            midiOk = true;
            TouchProject(project);
            AppendLog("MIDI clip updated: track 2 now has " + midi.notes.Count + " note(s).");
            RefreshAllPanels();
        }

        public void AddAudioClipReference()
        {
            ProjectData project = EnsureProject();
            EnsureTrack(project, 3, TrackKind.Audio, "Audio Track");
            // Each call rewrites the same fixture file and returns its full path.
            string wav = CreateFixtureWav();
            // The id is derived from the current clip count, so the first clip is 9001 and the
            // second is 9002.
            int clipId = 9000 + project.audioClips.Count + 1;
            // The clip starts one second into the timeline (sample 48000 at 48 kHz) and lasts one
            // second, which matches the length of the fixture WAV.
            project.audioClips.Add(new AudioClipData
            {
                clipId = clipId, trackId = 3, name = "Fixture WAV Clip " + clipId,
                filePath = wav, relativePath = Path.GetFileName(wav),
                timelineStartSample = sampleRate, sourceStartSample = 0L, lengthSamples = sampleRate,
                sourceSampleRate = sampleRate, channels = 2, gain = 1f
            });
            AddClipIdToTrack(project, 3, clipId);
            audioClipOk = true;
            TouchProject(project);
            AppendLog("AudioClipData reference added: " + wav);
            RefreshAllPanels();
        }

        public void AddVST3Reference()
        {
            ProjectData project = EnsureProject();
            EnsureTrack(project, 2, TrackKind.Instrument, "VST3 Instrument");
            int pluginId = 3001;
            // Plugin 3001 is looked up first, so repeated calls reuse one plugin entry. The
            // parameter and the track link below are also added only when they are missing.
            PluginData plugin = FindPlugin(project, pluginId);
            if (plugin == null)
            {
                plugin = new PluginData { pluginId = pluginId, trackId = 2, name = "Podolski", manufacturer = "u-he", vst3Path = defaultVst3Path, relativePath = Path.GetFileName(defaultVst3Path) };
                project.plugins.Add(plugin);
            }
            if (plugin.parameters.Count == 0) plugin.parameters.Add(new PluginParameterData { parameterIndex = 0, name = "Parameter 0", normalizedValue = 0.5f });
            AddPluginIdToTrack(project, 2, pluginId);
            pluginOk = true;
            TouchProject(project);
            AppendLog("PluginData VST3 reference added: " + defaultVst3Path);
            RefreshAllPanels();
        }

        public void AddAutomationLane()
        {
            ProjectData project = EnsureProject();
            // Runs first so that plugin 3001 on track 2 and its parameter 0, which the lane
            // targets, exist. This also writes that step's own log line and sets pluginOk.
            AddVST3Reference();
            // The id comes from the lane count, so the first lane is 7001. Every call appends a
            // new lane, even when it has the same target as an earlier one.
            int laneId = 7000 + project.automation.Count + 1;
            AutomationLaneData lane = new AutomationLaneData { laneId = laneId, name = "Fase 2 VST Param Automation", targetKind = AutomationTargetKind.PluginParameter, trackId = 2, pluginId = 3001, parameterIndex = 0, parameterName = "Parameter 0" };
            // Two linear points ramp the parameter from 0.25 at beat 0 to 0.75 at beat 2.
            lane.points.Add(new AutomationPointData { beat = 0d, value = 0.25f, curve = "linear" });
            lane.points.Add(new AutomationPointData { beat = 2d, value = 0.75f, curve = "linear" });
            project.automation.Add(lane);
            automationOk = true;
            TouchProject(project);
            AppendLog("Automation lane added for plugin parameter 0.");
            RefreshAllPanels();
        }

        public void SaveProject()
        {
            EnsureProject();
            // When no path exists yet, one is built from projectName, so a first save always has a
            // target.
            if (string.IsNullOrWhiteSpace(lastProjectPath)) lastProjectPath = DawcitoProjectStore.CreateProjectPath(projectName);
            bool ok = session.SaveProjectAs(lastProjectPath);
            // A save only counts when the session reports success and a file actually exists at
            // the session's resulting path.
            savedOk = ok && File.Exists(session.currentProjectPath);
            // The stored path is taken back from the session, even after a failed save.
            lastProjectPath = session.currentProjectPath;
            AppendLog(ok ? "Saved .dawcito: " + DescribeFile(lastProjectPath) : "Save failed.");
            RefreshAllPanels();
        }

        public void LoadProject()
        {
            // With no file on disk, the project is saved first so that the load has something to
            // read.
            if (string.IsNullOrWhiteSpace(lastProjectPath) || !File.Exists(lastProjectPath)) { AppendLog("No .dawcito exists yet. Saving first."); SaveProject(); }
            bool ok = session.LoadProject(lastProjectPath);
            loadedOk = ok;
            AppendLog(ok ? "Loaded .dawcito into ProjectData." : "Load failed.");
            RefreshAllPanels();
        }

        public void ApplyProjectDataOnly()
        {
            EnsureAudioManager();
            EnsureSession();
            session.audioManager = audioManager;
            // false asks the session to apply the project data only. The log line states that this
            // skips loading external samples and VST files.
            session.ApplyCurrentProjectToEngine(false);
            appliedOk = true;
            AppendLog("Applied project to native engine without loading external samples/VST files.");
            RefreshAllPanels();
        }

        public void ApplyProjectWithAssets()
        {
            EnsureAudioManager();
            EnsureSession();
            session.audioManager = audioManager;
            // Same as ApplyProjectDataOnly, but passes true so external assets are loaded as well.
            session.ApplyCurrentProjectToEngine(true);
            appliedOk = true;
            AppendLog("Applied project to native engine with external asset loading enabled.");
            RefreshAllPanels();
        }

        public void PrintProjectJson()
        {
            // Only the length is logged; a shortened copy of the JSON appears in the JSON panel
            // during the refresh.
            string json = JsonUtility.ToJson(EnsureProject(), true);
            AppendLog("Project JSON generated: " + json.Length + " characters.");
            RefreshAllPanels();
        }

        public void RunFullDataLayerTest()
        {
            // The string form of Stop/StartCoroutine is used so that pressing F1 again stops the
            // running sequence and restarts it, instead of running two copies side by side.
            StopCoroutine("RunFullDataLayerTestRoutine");
            StartCoroutine("RunFullDataLayerTestRoutine");
        }

        /// <summary>
        /// The log is cleared first and one new line is then added, so the panel shows only that
        /// line.
        /// </summary>
        public void ClearLog() { logLines.Clear(); AppendLog("Log cleared."); RefreshAllPanels(); }

        IEnumerator RunFullDataLayerTestRoutine()
        {
            AppendLog("FULL FASE 2 TEST started.");
            // Each yield waits one frame, so the panels redraw between steps. The order matters:
            // data is added before the save, the save comes before the load, and the load comes
            // before the apply.
            NewBlankProject(); yield return null;
            AddMidiClip(); yield return null;
            AddAudioClipReference(); yield return null;
            AddVST3Reference(); yield return null;
            AddAutomationLane(); yield return null;
            SaveProject(); yield return null;
            LoadProject(); yield return null;
            ApplyProjectDataOnly(); yield return null;
            PrintProjectJson();
            AppendLog("FULL FASE 2 TEST finished.");
            RefreshAllPanels();
        }

        DawcitoProjectSession EnsureSession()
        {
            // There are three cases: the cached session, an existing session found in the scene,
            // or a new one. AppendLog is subscribed only when the field is first filled, so the
            // handler is never added twice.
            if (session != null) return session;
            session = FindObjectOfType<DawcitoProjectSession>();
            if (session != null) { session.LogMessage += AppendLog; return session; }
            GameObject go = new GameObject("DawcitoProjectSession");
            // The object is created inactive so that Unity delays the component's Awake until
            // activation. That lets the two flags below take effect before Awake runs, so no
            // template is created and nothing is applied to the engine on its own.
            go.SetActive(false);
            session = go.AddComponent<DawcitoProjectSession>();
            session.createTemplateOnAwake = false;
            session.applyToEngineOnLoad = false;
            session.audioManager = DawcitoAudioManager.Instance;
            go.SetActive(true);
            session.LogMessage += AppendLog;
            return session;
        }

        DawcitoAudioManager EnsureAudioManager()
        {
            if (audioManager != null) return audioManager;
            // Tries the static instance before creating one, so an existing manager in the scene
            // is reused.
            audioManager = DawcitoAudioManager.Instance;
            if (audioManager != null) return audioManager;
            GameObject go = new GameObject("DawcitoAudioManager");
            // Created inactive for the same reason as the session: the flags must be off before
            // Awake so that creating the manager neither initializes nor starts audio.
            go.SetActive(false);
            audioManager = go.AddComponent<DawcitoAudioManager>();
            audioManager.initializeOnAwake = false;
            audioManager.startAudioOnAwake = false;
            go.SetActive(true);
            return audioManager;
        }

        ProjectData EnsureProject()
        {
            EnsureSession();
            // Creating a blank project here also resets the checklist, because NewBlankProject
            // clears it.
            if (session.currentProject == null) NewBlankProject();
            return session.currentProject;
        }

        void ApplyDefaultSettings(ProjectData project)
        {
            project.audioSettings.preferredDriver = preferredDriver;
            project.audioSettings.sampleRate = sampleRate;
            project.audioSettings.bufferSize = bufferSize;
            // The bpm value is written to both audioSettings and tempo, so the summary panel,
            // which reads tempo.bpm, matches the audio settings.
            project.audioSettings.bpm = bpm;
            project.audioSettings.masterGain = 1f;
            project.tempo.bpm = bpm;
            project.assetPaths.vst3Root = "C:\\Program Files\\Common Files\\VST3";
            // This is the folder where CreateFixtureWav writes its file.
            project.assetPaths.samplesRoot = Application.persistentDataPath;
            project.assetPaths.recordingsRoot = Application.persistentDataPath;
            project.notes = "Fase 2 test project. Unity stores project data; DawcitoAudioEngine.dll renders audio.";
        }

        void EnsureMasterBus(ProjectData project)
        {
            // Master bus 0 is added only when the bus list is empty. masterBusId is set to 0 in
            // every case.
            if (project.mixer.buses.Count == 0) project.mixer.buses.Add(new MixerBusData { busId = 0, name = "Master", gain = 1f });
            project.routing.masterBusId = 0;
        }

        /// <summary>
        /// Creates the track, a mixer channel whose channelId equals the track id, and a route from
        /// the track to bus 0, each only when missing. Repeated calls add no duplicates, and an
        /// existing track keeps its kind and name.
        /// </summary>
        TrackData EnsureTrack(ProjectData project, int trackId, TrackKind kind, string name)
        {
            TrackData track = FindTrack(project, trackId);
            if (track == null) { track = new TrackData { trackId = trackId, kind = kind, name = name, outputBusId = 0, gain = 1f }; project.tracks.Add(track); }
            if (FindMixerChannel(project, trackId) == null) project.mixer.channels.Add(new MixerChannelData { channelId = trackId, gain = 1f, outputBusId = 0 });
            if (FindRoute(project, trackId) == null) project.routing.connections.Add(new RouteConnectionData { sourceTrackId = trackId, destinationBusId = 0, gain = 1f, enabled = true });
            EnsureMasterBus(project);
            return track;
        }

        void AddClipIdToTrack(ProjectData project, int trackId, int clipId)
        {
            TrackData track = EnsureTrack(project, trackId, TrackKind.Audio, "Audio Track");
            // Guards against listing the same clip id twice on the track.
            if (!track.clipIds.Contains(clipId)) track.clipIds.Add(clipId);
        }

        void AddPluginIdToTrack(ProjectData project, int trackId, int pluginId)
        {
            TrackData track = EnsureTrack(project, trackId, TrackKind.Instrument, "VST3 Instrument");
            if (!track.pluginIds.Contains(pluginId)) track.pluginIds.Add(pluginId);
        }

        /// <summary>
        /// Writes a 16-bit stereo PCM WAV holding one second of sound. FileMode.Create overwrites
        /// any earlier copy.
        /// </summary>
        string CreateFixtureWav()
        {
            string path = Path.Combine(Application.persistentDataPath, "dawcito_fase2_fixture.wav");
            int frames = sampleRate;
            int channels = 2;
            int bytesPerSample = 2;
            // Frames times channels times bytes per sample. For example, at 48000 Hz: 48000 × 2 ×
            // 2 = 192000 bytes.
            int dataBytes = frames * channels * bytesPerSample;
            // BinaryWriter writes integers little-endian, which is the byte order the RIFF/WAV
            // format uses.
            using (BinaryWriter w = new BinaryWriter(File.Open(path, FileMode.Create, FileAccess.Write)))
            {
                w.Write(Encoding.ASCII.GetBytes("RIFF"));
                // The RIFF chunk size counts everything after this field: 4 bytes for "WAVE", 24
                // for the fmt chunk and 8 for the data header, which makes 36, plus the data. At
                // 48 kHz that is 192036.
                w.Write(36 + dataBytes);
                w.Write(Encoding.ASCII.GetBytes("WAVE"));
                w.Write(Encoding.ASCII.GetBytes("fmt "));
                // fmt chunk length 16, followed by format 1 (integer PCM) and the channel count.
                w.Write(16);
                w.Write((short)1);
                w.Write((short)channels);
                w.Write(sampleRate);
                // The byte rate and block align fields; at 48 kHz these are 192000 bytes per
                // second and 4 bytes per frame.
                w.Write(sampleRate * channels * bytesPerSample);
                w.Write((short)(channels * bytesPerSample));
                w.Write((short)16);
                w.Write(Encoding.ASCII.GetBytes("data"));
                w.Write(dataBytes);
                for (int i = 0; i < frames; i++)
                {
                    // A 220 Hz sine with a peak of 7000, well inside the 16-bit range of ±32767.
                    // The same sample is written to the left and right channels.
                    short s = (short)(Math.Sin(2.0 * Math.PI * 220.0 * i / sampleRate) * 7000d);
                    w.Write(s);
                    w.Write(s);
                }
            }
            return path;
        }

        /// <summary>
        /// projectOk is left as it is; the callers set it themselves.
        /// </summary>
        void ResetChecklist() { midiOk = false; audioClipOk = false; pluginOk = false; automationOk = false; savedOk = false; loadedOk = false; appliedOk = false; }

        void TouchProject(ProjectData project) { project.EnsureDefaults(true); projectOk = true; }

        /// <summary>
        /// Called after every action and every log line, so the whole display, including a fresh
        /// JSON serialization, is rebuilt each time. project is null while no session exists.
        /// </summary>
        void RefreshAllPanels()
        {
            ProjectData project = session != null ? session.currentProject : null;
            if (workflowText != null)
                workflowText.text = "Que sucede en la Fase 2\nLa escena prueba el formato real de proyecto .dawcito.\nUnity crea y edita ProjectData: tracks, MIDI, audio clips, VST3, parametros, mixer, routing, tempo y automation.\nSAVE escribe un archivo .tmp, crea .bak si ya existia, y deja la sesion final como .dawcito.\nLOAD reconstruye ProjectData y ajusta projectRoot para resolver rutas relativas.\nAPPLY DATA envia la sesion a DawcitoAudioManager y NativeBridge.\nLa DLL sigue siendo la responsable del audio real: scheduler, sampler, VST3, audio tracks, mixer y WASAPI/ASIO.";
            if (checklistText != null)
                checklistText.text = "Checklist\n" + Check(projectOk, "ProjectData active") + "\n" + Check(midiOk, "MIDI clip data") + "\n" + Check(audioClipOk, "AudioClipData reference") + "\n" + Check(pluginOk, "PluginData VST3 reference") + "\n" + Check(automationOk, "Automation lane") + "\n" + Check(savedOk, ".dawcito saved") + "\n" + Check(loadedOk, ".dawcito loaded") + "\n" + Check(appliedOk, "Applied to native engine");
            if (projectText != null) projectText.text = "PROJECT SUMMARY\n" + DescribeProject(project);
            if (pathText != null) pathText.text = "PROJECT PATH\n" + (string.IsNullOrWhiteSpace(lastProjectPath) ? "(not saved yet)" : lastProjectPath);
            if (jsonText != null)
            {
                string json = project == null ? "{}" : JsonUtility.ToJson(project, true);
                // Capped at 1600 characters so that large projects do not overflow the panel.
                jsonText.text = "JSON PREVIEW\n" + Shorten(json, 1600);
            }
            if (logText != null)
            {
                StringBuilder sb = new StringBuilder();
                sb.AppendLine("Visible detailed log");
                foreach (string line in logLines) sb.AppendLine(line);
                logText.text = sb.ToString();
            }
        }

        /// <summary>
        /// Turns the project into a multi-line summary of its settings and the count of each
        /// collection.
        /// </summary>
        string DescribeProject(ProjectData project)
        {
            if (project == null) return "(no project)";
            return "name: " + project.projectName
                + "\nschema: " + project.schemaVersion + " / " + project.fileType
                + "\nbpm: " + project.tempo.bpm.ToString("0.###", CultureInfo.InvariantCulture)
                + "\naudio: " + project.audioSettings.preferredDriver + " " + project.audioSettings.sampleRate + "Hz buffer " + project.audioSettings.bufferSize
                + "\ntracks: " + project.tracks.Count
                + "\nmidi clips: " + project.midiTracks.Count
                + "\naudio clips: " + project.audioClips.Count
                + "\nplugins: " + project.plugins.Count
                + "\nmixer channels: " + project.mixer.channels.Count
                + "\nroutes: " + project.routing.connections.Count
                + "\nautomation lanes: " + project.automation.Count;
        }

        string DescribeFile(string path)
        {
            // Appends the size on disk, or "(missing)" when the path is blank or no file exists
            // there.
            if (string.IsNullOrWhiteSpace(path) || !File.Exists(path)) return path + " (missing)";
            return path + " (" + new FileInfo(path).Length + " bytes)";
        }

        void AppendLog(string message)
        {
            // Each line gets a local time-of-day stamp with milliseconds.
            logLines.Enqueue(DateTime.Now.ToString("HH:mm:ss.fff", CultureInfo.InvariantCulture) + "  " + message);
            while (logLines.Count > MaxLogLines) logLines.Dequeue();
            Debug.Log("[DAWCITO FASE2] " + message);
            // Refreshes here, so every logged message, including those raised by the session,
            // redraws the panels at once.
            RefreshAllPanels();
        }

        void EnsureCamera()
        {
            // A camera is created only when no camera is tagged MainCamera. The new one gets that
            // tag so Camera.main will find it.
            if (Camera.main != null) return;
            GameObject go = new GameObject("Main Camera");
            Camera cam = go.AddComponent<Camera>();
            cam.clearFlags = CameraClearFlags.SolidColor;
            cam.backgroundColor = new Color(0.031f, 0.034f, 0.038f, 1f);
            go.tag = "MainCamera";
        }

        void EnsureEventSystem()
        {
            // An EventSystem with an input module is needed for the buttons to receive clicks.
            if (FindObjectOfType<EventSystem>() != null) return;
            GameObject go = new GameObject("EventSystem");
            go.AddComponent<EventSystem>();
            go.AddComponent<StandaloneInputModule>();
        }

        void EnsureUI()
        {
            // A new canvas is built on every call; nothing checks for an existing one.
            GameObject c = new GameObject("testfase2 Canvas", typeof(RectTransform), typeof(Canvas), typeof(CanvasScaler), typeof(GraphicRaycaster));
            c.GetComponent<Canvas>().renderMode = RenderMode.ScreenSpaceOverlay;
            // With ScaleWithScreenSize, the layout is authored in 1600×900 units and scaled to the
            // actual screen.
            CanvasScaler scaler = c.GetComponent<CanvasScaler>(); scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize; scaler.referenceResolution = new Vector2(1600f, 900f);
            RectTransform root = CreatePanel(c.transform, "Root", Vector2.zero, new Vector2(1600f, 900f), new Color(0.038f, 0.041f, 0.047f, 1f));
            // Overrides the fixed size set by CreatePanel so that the root panel stretches over
            // the whole canvas.
            root.anchorMin = Vector2.zero; root.anchorMax = Vector2.one; root.sizeDelta = Vector2.zero;

            CreateText(root, "Title", "DAWCito testfase2 - Data Layer .dawcito", 28, FontStyle.Bold, new Vector2(28f, -18f), new Vector2(860f, 42f), new Color(0.67f, 0.9f, 1f, 1f)).alignment = TextAnchor.MiddleLeft;
            CreateText(root, "Flow", "Fase 2 guarda/carga sesiones: ProjectData -> DawcitoProjectStore -> .dawcito -> Load -> ApplyToEngine -> DawcitoAudioManager -> NativeBridge -> DawcitoAudioEngine.dll", 15, FontStyle.Normal, new Vector2(30f, -62f), new Vector2(1460f, 28f), new Color(0.88f, 0.92f, 0.94f, 1f)).alignment = TextAnchor.MiddleLeft;

            // Positions are measured from the top-left corner, so negative y values move down. The
            // buttons sit in one row at y = -108.
            CreateButton(root, "FullTestButton", "RUN FASE 2 TEST F1", new Vector2(30f, -108f), new Vector2(184f, 38f), RunFullDataLayerTest);
            CreateButton(root, "BlankButton", "NEW BLANK", new Vector2(224f, -108f), new Vector2(116f, 38f), NewBlankProject);
            CreateButton(root, "TemplateButton", "TEMPLATE", new Vector2(350f, -108f), new Vector2(104f, 38f), NewMotorStableTemplate);
            CreateButton(root, "MidiButton", "ADD MIDI", new Vector2(464f, -108f), new Vector2(96f, 38f), AddMidiClip);
            CreateButton(root, "AudioButton", "ADD AUDIO REF", new Vector2(570f, -108f), new Vector2(136f, 38f), AddAudioClipReference);
            CreateButton(root, "PluginButton", "ADD VST3 REF", new Vector2(716f, -108f), new Vector2(130f, 38f), AddVST3Reference);
            CreateButton(root, "AutomationButton", "AUTOMATION", new Vector2(856f, -108f), new Vector2(120f, 38f), AddAutomationLane);
            CreateButton(root, "SaveButton", "SAVE F2", new Vector2(986f, -108f), new Vector2(90f, 38f), SaveProject);
            CreateButton(root, "LoadButton", "LOAD F3", new Vector2(1086f, -108f), new Vector2(90f, 38f), LoadProject);
            CreateButton(root, "ApplyDataButton", "APPLY DATA F4", new Vector2(1186f, -108f), new Vector2(126f, 38f), ApplyProjectDataOnly);
            CreateButton(root, "ApplyAssetsButton", "APPLY ASSETS", new Vector2(1322f, -108f), new Vector2(122f, 38f), ApplyProjectWithAssets);
            CreateButton(root, "JsonButton", "JSON F5", new Vector2(1454f, -108f), new Vector2(86f, 38f), PrintProjectJson);

            workflowText = CreateText(root, "WorkflowText", string.Empty, 13, FontStyle.Normal, new Vector2(30f, -166f), new Vector2(500f, 210f), new Color(0.9f, 0.95f, 0.97f, 1f));
            workflowText.alignment = TextAnchor.UpperLeft; workflowText.horizontalOverflow = HorizontalWrapMode.Wrap; workflowText.verticalOverflow = VerticalWrapMode.Truncate;
            checklistText = CreateText(root, "ChecklistText", string.Empty, 15, FontStyle.Bold, new Vector2(560f, -166f), new Vector2(360f, 210f), new Color(0.91f, 1f, 0.91f, 1f));
            checklistText.alignment = TextAnchor.UpperLeft;
            projectText = CreateText(root, "ProjectText", string.Empty, 13, FontStyle.Normal, new Vector2(950f, -166f), new Vector2(590f, 210f), new Color(0.86f, 0.93f, 1f, 1f));
            projectText.alignment = TextAnchor.UpperLeft; projectText.horizontalOverflow = HorizontalWrapMode.Wrap;
            pathText = CreateText(root, "PathText", string.Empty, 13, FontStyle.Normal, new Vector2(30f, -396f), new Vector2(1510f, 48f), new Color(1f, 0.93f, 0.72f, 1f));
            pathText.alignment = TextAnchor.UpperLeft; pathText.horizontalOverflow = HorizontalWrapMode.Wrap;
            jsonText = CreateText(root, "JsonText", string.Empty, 12, FontStyle.Normal, new Vector2(30f, -456f), new Vector2(740f, 390f), new Color(0.82f, 0.91f, 1f, 1f));
            jsonText.alignment = TextAnchor.UpperLeft; jsonText.horizontalOverflow = HorizontalWrapMode.Wrap; jsonText.verticalOverflow = VerticalWrapMode.Truncate;
            logText = CreateText(root, "LogText", string.Empty, 13, FontStyle.Normal, new Vector2(800f, -456f), new Vector2(740f, 390f), new Color(0.94f, 0.94f, 0.89f, 1f));
            logText.alignment = TextAnchor.UpperLeft; logText.horizontalOverflow = HorizontalWrapMode.Wrap; logText.verticalOverflow = VerticalWrapMode.Truncate;
        }

        RectTransform CreatePanel(Transform parent, string name, Vector2 position, Vector2 size, Color color)
        {
            // The top-left anchor and pivot make anchoredPosition the offset of the element's
            // top-left corner from its parent's top-left corner.
            GameObject go = new GameObject(name, typeof(RectTransform), typeof(Image)); go.transform.SetParent(parent, false);
            RectTransform rt = go.GetComponent<RectTransform>(); rt.anchorMin = new Vector2(0f, 1f); rt.anchorMax = new Vector2(0f, 1f); rt.pivot = new Vector2(0f, 1f); rt.anchoredPosition = position; rt.sizeDelta = size;
            go.GetComponent<Image>().color = color;
            return rt;
        }

        Text CreateText(Transform parent, string name, string text, int size, FontStyle style, Vector2 position, Vector2 dimensions, Color color)
        {
            GameObject go = new GameObject(name, typeof(RectTransform), typeof(Text)); go.transform.SetParent(parent, false);
            RectTransform rt = go.GetComponent<RectTransform>(); rt.anchorMin = new Vector2(0f, 1f); rt.anchorMax = new Vector2(0f, 1f); rt.pivot = new Vector2(0f, 1f); rt.anchoredPosition = position; rt.sizeDelta = dimensions;
            // Uses Unity's built-in legacy font. raycastTarget is off so that labels never block
            // clicks on the buttons under them.
            Text t = go.GetComponent<Text>(); t.text = text; t.font = Resources.GetBuiltinResource<Font>("LegacyRuntime.ttf"); t.fontSize = size; t.fontStyle = style; t.color = color; t.raycastTarget = false;
            return t;
        }

        Button CreateButton(Transform parent, string name, string label, Vector2 position, Vector2 dimensions, UnityAction action)
        {
            GameObject go = new GameObject(name, typeof(RectTransform), typeof(Image), typeof(Button)); go.transform.SetParent(parent, false);
            RectTransform rt = go.GetComponent<RectTransform>(); rt.anchorMin = new Vector2(0f, 1f); rt.anchorMax = new Vector2(0f, 1f); rt.pivot = new Vector2(0f, 1f); rt.anchoredPosition = position; rt.sizeDelta = dimensions;
            go.GetComponent<Image>().color = new Color(0.39f, 0.77f, 0.95f, 1f);
            Button b = go.GetComponent<Button>(); b.onClick.AddListener(action);
            Text t = CreateText(go.transform, "Text", label, 11, FontStyle.Bold, Vector2.zero, dimensions, Color.black);
            // The label is stretched to fill the button, with its text centered.
            RectTransform trt = t.GetComponent<RectTransform>(); trt.anchorMin = Vector2.zero; trt.anchorMax = Vector2.one; trt.pivot = new Vector2(0.5f, 0.5f); trt.anchoredPosition = Vector2.zero; trt.sizeDelta = Vector2.zero;
            t.alignment = TextAnchor.MiddleCenter;
            return b;
        }

        static string Check(bool ok, string label) { return (ok ? "[OK] " : "[--] ") + label; }

        static string Shorten(string value, int maxLength)
        {
            if (string.IsNullOrEmpty(value)) return "{}";
            // Keeps maxLength - 3 characters and adds "...", so the result is exactly maxLength
            // long. With 1600 that is 1597 characters plus the ellipsis.
            if (value.Length > maxLength) return value.Substring(0, maxLength - 3) + "...";
            return value;
        }

        /// <summary>
        /// This and the lookups below scan their list in order, skip null entries, return the first
        /// match, and return null when nothing matches.
        /// </summary>
        static TrackData FindTrack(ProjectData project, int trackId)
        {
            foreach (TrackData t in project.tracks) if (t != null && t.trackId == trackId) return t;
            return null;
        }

        static MidiData FindMidi(ProjectData project, int trackId)
        {
            foreach (MidiData m in project.midiTracks) if (m != null && m.trackId == trackId) return m;
            return null;
        }

        static PluginData FindPlugin(ProjectData project, int pluginId)
        {
            foreach (PluginData p in project.plugins) if (p != null && p.pluginId == pluginId) return p;
            return null;
        }

        static MixerChannelData FindMixerChannel(ProjectData project, int channelId)
        {
            foreach (MixerChannelData ch in project.mixer.channels) if (ch != null && ch.channelId == channelId) return ch;
            return null;
        }

        /// <summary>
        /// A route is matched by its source track only, so any existing route from the track
        /// counts, whatever its destination.
        /// </summary>
        static RouteConnectionData FindRoute(ProjectData project, int trackId)
        {
            foreach (RouteConnectionData r in project.routing.connections) if (r != null && r.sourceTrackId == trackId) return r;
            return null;
        }
    }
}
