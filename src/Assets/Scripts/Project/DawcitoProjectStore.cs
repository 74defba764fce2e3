/*
 * Reads and writes project files as indented JSON through Unity's JsonUtility, and pushes a
 * project into DawcitoAudioManager. Load normalizes the path, parses, repairs defaults without
 * touching modifiedUtc and records the file's folder as the project root. Save writes to a temp
 * file first and keeps a .bak of the previous file. ApplyToEngine configures the engine, mixer and
 * tempo, then optionally loads samplers, clips and plugins, and always schedules MIDI last.
 * ResolveAssetPath and GetProjectRoot turn stored paths into full paths, using the project root,
 * the asset roots or the default projects folder.
 */
using System;
using System.IO;
using DAWCito.Audio;
using UnityEngine;

namespace DAWCito.Data
{
    public static class DawcitoProjectStore
    {
        /// <summary>
        /// NormalizeProjectPath appends this suffix unless the path already ends with it, in any
        /// letter case.
        /// </summary>
        public const string Extension = ".dawcito";

        /// <summary>
        /// Throws FileNotFoundException for a missing file and InvalidDataException when parsing
        /// gives null. Exceptions from reading or parsing propagate.
        /// </summary>
        public static ProjectData Load(string path)
        {
            string fullPath = NormalizeProjectPath(path);
            if (!File.Exists(fullPath))
            {
                throw new FileNotFoundException("DAWCito project file was not found.", fullPath);
            }

            string json = File.ReadAllText(fullPath);
            ProjectData project = JsonUtility.FromJson<ProjectData>(json);
            if (project == null)
            {
                throw new InvalidDataException("The .dawcito file could not be parsed.");
            }

            // Passing false leaves modifiedUtc as stored, so loading alone does not mark the
            // project as changed.
            project.EnsureDefaults(false);
            string projectRoot = Path.GetDirectoryName(fullPath);
            // Set from where the file actually is, so a moved project resolves relative assets
            // from its new folder.
            project.assetPaths.projectRoot = projectRoot ?? string.Empty;
            return project;
        }

        /// <summary>
        /// Throws ArgumentNullException for a null project. Other I/O errors propagate.
        /// </summary>
        public static void Save(ProjectData project, string path)
        {
            if (project == null)
            {
                throw new ArgumentNullException(nameof(project));
            }

            string fullPath = NormalizeProjectPath(path);
            string directory = Path.GetDirectoryName(fullPath);
            if (!string.IsNullOrWhiteSpace(directory))
            {
                Directory.CreateDirectory(directory);
            }

            // This mutates the caller's object: modifiedUtc gets the current time and projectRoot
            // becomes the target folder.
            project.EnsureDefaults();
            project.assetPaths.projectRoot = directory ?? string.Empty;

            // The JSON is written completely to the .tmp file before the existing file is touched,
            // so a failed write leaves the old project in place. The .bak file is overwritten on
            // every save.
            string tempPath = fullPath + ".tmp";
            string backupPath = fullPath + ".bak";
            string json = JsonUtility.ToJson(project, true);
            File.WriteAllText(tempPath, json);

            // File.Move without an overwrite flag throws if the destination exists, so the old
            // file is copied to .bak and deleted first.
            if (File.Exists(fullPath))
            {
                File.Copy(fullPath, backupPath, true);
                File.Delete(fullPath);
            }

            File.Move(tempPath, fullPath);
        }

        /// <summary>
        /// On any exception, project is null and error holds only the exception's message.
        /// </summary>
        public static bool TryLoad(string path, out ProjectData project, out string error)
        {
            try
            {
                project = Load(path);
                error = string.Empty;
                return true;
            }
            catch (Exception exc)
            {
                project = null;
                error = exc.Message;
                return false;
            }
        }

        /// <summary>
        /// Even when this returns false, the project may already have been changed by
        /// EnsureDefaults and the projectRoot update.
        /// </summary>
        public static bool TrySave(ProjectData project, string path, out string error)
        {
            try
            {
                Save(project, path);
                error = string.Empty;
                return true;
            }
            catch (Exception exc)
            {
                error = exc.Message;
                return false;
            }
        }

        /// <summary>
        /// Application.persistentDataPath is Unity's writable folder for each platform.
        /// </summary>
        public static string GetDefaultProjectsDirectory()
        {
            return Path.Combine(Application.persistentDataPath, "Projects");
        }

        /// <summary>
        /// A blank name becomes "Untitled". Characters not allowed in file names become '_' and the
        /// result is trimmed. On Windows, "My:Song" gives "My_Song.dawcito".
        /// </summary>
        public static string CreateProjectPath(string projectName)
        {
            string safeName = SanitizeFileName(string.IsNullOrWhiteSpace(projectName) ? "Untitled" : projectName);
            return Path.Combine(GetDefaultProjectsDirectory(), safeName + Extension);
        }

        /// <summary>
        /// A blank path becomes the default Untitled path, and "song" becomes "song.dawcito".
        /// Relative paths are made absolute against the current working directory.
        /// </summary>
        public static string NormalizeProjectPath(string path)
        {
            string result = string.IsNullOrWhiteSpace(path) ? CreateProjectPath("Untitled") : path;
            if (!result.EndsWith(Extension, StringComparison.OrdinalIgnoreCase))
            {
                result += Extension;
            }
            return Path.GetFullPath(result);
        }

        /// <summary>
        /// Returns silently if either argument is null. Calls EnsureDefaults(), which refreshes
        /// modifiedUtc. Audio settings are assigned before InitializeEngine and applied again after
        /// it.
        /// </summary>
        public static void ApplyToEngine(ProjectData project, DawcitoAudioManager audioManager, bool loadExternalAssets = true)
        {
            if (project == null || audioManager == null)
            {
                return;
            }

            project.EnsureDefaults();

            audioManager.settings = project.audioSettings;
            audioManager.InitializeEngine();
            audioManager.ApplyAudioSettings(project.audioSettings);
            audioManager.SetBpm(project.tempo.bpm);
            audioManager.SeekSamples(project.transport.positionSamples);
            audioManager.SetMasterGain(project.mixer.masterGain);

            // Channels are set before clips. This lets the clip loop find them and add default
            // channels only for clip tracks that have none.
            foreach (MixerChannelData channel in project.mixer.channels)
            {
                if (channel != null)
                {
                    audioManager.SetMixerChannel(channel.channelId, channel.gain, channel.pan, channel.mute, channel.solo);
                }
            }

            // With loadExternalAssets false, samplers, clips and plugins are skipped, but MIDI is
            // still scheduled.
            if (loadExternalAssets)
            {
                foreach (TrackData track in project.tracks)
                {
                    if (track == null || track.samplerInstrumentId <= 0)
                    {
                        continue;
                    }

                    audioManager.CreateSamplerInstrument(track.samplerInstrumentId);
                    string samplePath = ResolveAssetPath(project, track.samplePath, string.Empty, project.assetPaths.samplesRoot);
                    if (!string.IsNullOrWhiteSpace(samplePath))
                    {
                        // The sample is always loaded with root note 60.
                        audioManager.LoadSample(track.samplerInstrumentId, samplePath, 60);
                    }
                }

                foreach (AudioClipData clip in project.audioClips)
                {
                    if (clip == null)
                    {
                        continue;
                    }

                    // A clip is skipped when both filePath and relativePath are blank.
                    string clipPath = ResolveAssetPath(project, clip.filePath, clip.relativePath, project.assetPaths.recordingsRoot);
                    if (!string.IsNullOrWhiteSpace(clipPath))
                    {
                        audioManager.AddAudioClip(clip.clipId, clip.trackId, clipPath, clip.timelineStartSample, clip.sourceStartSample, clip.lengthSamples);
                        // For example, a clip on trackId 5 with no mixer channel 5 gets
                        // SetMixerChannel(5, 1.0, 0.0, false, false).
                        if (!project.mixer.channels.Exists(channel => channel != null && channel.channelId == clip.trackId))
                        {
                            audioManager.SetMixerChannel(clip.trackId, 1.0f, 0.0f, false, false);
                        }
                    }
                }

                foreach (PluginData plugin in project.plugins)
                {
                    if (plugin == null || plugin.bypass)
                    {
                        continue;
                    }

                    string pluginPath = ResolveAssetPath(project, plugin.vst3Path, plugin.relativePath, project.assetPaths.vst3Root);
                    if (string.IsNullOrWhiteSpace(pluginPath))
                    {
                        continue;
                    }

                    // Parameters are applied in list order. A later entry with the same
                    // parameterIndex overrides an earlier one.
                    if (audioManager.LoadVST3(plugin.pluginId, pluginPath, plugin.trackId))
                    {
                        foreach (PluginParameterData parameter in plugin.parameters)
                        {
                            if (parameter != null)
                            {
                                audioManager.SetVST3Parameter(plugin.pluginId, parameter.parameterIndex, parameter.normalizedValue);
                            }
                        }
                    }
                }
            }

            // MIDI is scheduled last and runs whatever loadExternalAssets is.
            ScheduleMidi(project, audioManager);
        }

        /// <summary>
        /// Builds a project with three tracks: a sampler track, a VST3 instrument track with one
        /// middle-C note and one plugin, and an audio track. It also adds three mixer channels,
        /// master bus 0, a route from each track to it, and an automation lane going from 0.5 to
        /// 0.75 over four beats. The plugin path is absolute, so ResolveAssetPath returns it
        /// unchanged.
        /// </summary>
        public static ProjectData CreateMotorStableTemplate(string projectName = "Motor Stable v1 Session")
        {
            ProjectData project = ProjectData.CreateDefault(projectName);
            project.audioSettings.preferredDriver = "WASAPI Shared";
            project.audioSettings.sampleRate = 48000;
            project.audioSettings.bufferSize = 480;
            project.audioSettings.bpm = 120.0;
            project.tempo.bpm = 120.0;
            project.assetPaths.vst3Root = @"C:\Program Files\Common Files\VST3";

            project.tracks.Add(new TrackData { trackId = 1, name = "Piano Roll / Sampler", kind = TrackKind.Instrument, samplerInstrumentId = 1, outputBusId = 0 });
            project.tracks.Add(new TrackData { trackId = 2, name = "VST3 Instrument", kind = TrackKind.Instrument, outputBusId = 0 });
            project.tracks.Add(new TrackData { trackId = 3, name = "Audio Track", kind = TrackKind.Audio, outputBusId = 0 });

            project.midiTracks.Add(new MidiData { trackId = 2, name = "VST3 MIDI Clip" });
            MidiData midiTrack = project.midiTracks[project.midiTracks.Count - 1];
            midiTrack.notes.Add(new MidiNoteData { channel = 0, note = 60, velocity = 0.9f, startBeat = 0.0, durationBeats = 1.0 });

            project.plugins.Add(new PluginData { pluginId = 3001, trackId = 2, name = "Podolski", manufacturer = "u-he", vst3Path = @"C:\Program Files\Common Files\VST3\Podolski(x64).vst3" });
            PluginData plugin = project.plugins[project.plugins.Count - 1];
            plugin.parameters.Add(new PluginParameterData { parameterIndex = 0, name = "Parameter 0", normalizedValue = 0.5f });

            project.mixer.channels.Add(new MixerChannelData { channelId = 1, gain = 1f, outputBusId = 0 });
            project.mixer.channels.Add(new MixerChannelData { channelId = 2, gain = 1f, outputBusId = 0 });
            project.mixer.channels.Add(new MixerChannelData { channelId = 3, gain = 1f, outputBusId = 0 });
            project.mixer.buses.Add(new MixerBusData { busId = 0, name = "Master", gain = 1f });
            project.routing.masterBusId = 0;
            project.routing.connections.Add(new RouteConnectionData { sourceTrackId = 1, destinationBusId = 0 });
            project.routing.connections.Add(new RouteConnectionData { sourceTrackId = 2, destinationBusId = 0 });
            project.routing.connections.Add(new RouteConnectionData { sourceTrackId = 3, destinationBusId = 0 });

            project.automation.Add(new AutomationLaneData { laneId = 1, name = "VST Parameter 0", targetKind = AutomationTargetKind.PluginParameter, trackId = 2, pluginId = 3001, parameterIndex = 0 });
            AutomationLaneData lane = project.automation[project.automation.Count - 1];
            lane.points.Add(new AutomationPointData { beat = 0.0, value = 0.5f });
            lane.points.Add(new AutomationPointData { beat = 4.0, value = 0.75f });

            return project;
        }

        /// <summary>
        /// Schedules midiTracks notes first, then piano-roll layer notes. Null tracks, layers and
        /// notes are skipped.
        /// </summary>
        private static void ScheduleMidi(ProjectData project, DawcitoAudioManager audioManager)
        {
            foreach (MidiData midi in project.midiTracks)
            {
                if (midi == null)
                {
                    continue;
                }

                foreach (MidiNoteData note in midi.notes)
                {
                    if (note == null)
                    {
                        continue;
                    }

                    if (note.durationSamples > 0)
                    {
                        audioManager.ScheduleMidiNoteSamples(midi.trackId, note.channel, note.note, note.velocity, note.startSample, note.durationSamples);
                    }
                    else
                    {
                        audioManager.ScheduleMidiNoteBeats(midi.trackId, note.channel, note.note, note.velocity, note.startBeat, note.durationBeats);
                    }
                }
            }

            // Only an enabled, unmuted layer with solo set turns solo on. For example, with A
            // soloed, B plain and C soloed but muted, A alone is scheduled.
            bool anySolo = false;
            foreach (MidiLayerProjectData layer in project.midiLayers)
            {
                if (layer != null && layer.enabled && layer.solo && !layer.mute)
                {
                    anySolo = true;
                    break;
                }
            }

            foreach (MidiLayerProjectData layer in project.midiLayers)
            {
                if (layer == null || !layer.enabled || layer.mute || (anySolo && !layer.solo))
                {
                    continue;
                }

                // A layerNumber of zero or less maps to track 1, so layers can share engine tracks
                // with each other and with midiTracks.
                int trackId = Math.Max(1, layer.layerNumber);
                foreach (MidiLayerNoteProjectData note in layer.notes)
                {
                    if (note != null && !note.muted)
                    {
                        // Integer velocity is scaled to 0–1: 127 gives 1.0 and 96 gives about
                        // 0.756.
                        audioManager.ScheduleMidiNoteBeats(trackId, note.channel, note.pitch, note.velocity / 127.0f, note.startBeat, note.durationBeats);
                    }
                }
            }
        }

        /// <summary>
        /// Replaces each character from Path.GetInvalidFileNameChars with '_' and then trims
        /// surrounding whitespace.
        /// </summary>
        private static string SanitizeFileName(string value)
        {
            char[] invalid = Path.GetInvalidFileNameChars();
            foreach (char c in invalid)
            {
                value = value.Replace(c, '_');
            }
            return value.Trim();
        }

        /// <summary>
        /// A direct path wins: a rooted one is returned as it is, and a relative one is joined to
        /// the project root. Failing that, relativePath is joined to preferredRoot, or to the
        /// project root when preferredRoot is blank. A relative preferredRoot is itself placed
        /// under the project root. For example, "take1.wav" with recordingsRoot "Recordings" gives
        /// &lt;projectRoot&gt;/Recordings/take1.wav. Returns empty when both paths are blank.
        /// </summary>
        private static string ResolveAssetPath(ProjectData project, string absoluteOrDirectPath, string relativePath, string preferredRoot)
        {
            string absoluteOrDirect = absoluteOrDirectPath ?? string.Empty;
            if (!string.IsNullOrWhiteSpace(absoluteOrDirect))
            {
                return Path.IsPathRooted(absoluteOrDirect) ? absoluteOrDirect : Path.GetFullPath(Path.Combine(GetProjectRoot(project), absoluteOrDirect));
            }

            if (string.IsNullOrWhiteSpace(relativePath))
            {
                return string.Empty;
            }

            string root = string.IsNullOrWhiteSpace(preferredRoot) ? GetProjectRoot(project) : preferredRoot;
            if (!Path.IsPathRooted(root))
            {
                root = Path.Combine(GetProjectRoot(project), root);
            }

            return Path.GetFullPath(Path.Combine(root, relativePath));
        }

        /// <summary>
        /// Falls back to the default projects folder when no projectRoot is set, for example for a
        /// project that has never been loaded or saved.
        /// </summary>
        private static string GetProjectRoot(ProjectData project)
        {
            if (project != null && project.assetPaths != null && !string.IsNullOrWhiteSpace(project.assetPaths.projectRoot))
            {
                return project.assetPaths.projectRoot;
            }
            return GetDefaultProjectsDirectory();
        }
    }
}
