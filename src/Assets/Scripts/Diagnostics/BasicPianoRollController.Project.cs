/*
 * Converts the controller's live editing state (piano-roll MIDI layers, channel rack channels and
 * track-area layers) into a ProjectData snapshot, and rebuilds that state from one.
 * CaptureCurrentProjectData empties every collection it writes and refills them in three passes.
 * Each source item becomes a track, a mixer channel and a route to the single Master bus; VST3
 * instrument paths also become plugin entries. ApplyProjectData does the reverse: it stops and
 * unloads the current layers, reads clamped audio settings, and clears selection, clipboard and
 * undo history. It then restores MIDI layers, channel rack, track area and selection in that
 * order, recomputes the id counters and, on request, reloads instruments. The restore helpers put
 * defaults in place of null entries, missing ids and fields absent from older schema versions.
 */
using System;
using System.Collections.Generic;
using System.IO;
using DAWCito.Data;
using DAWCito.PianoRoll;
using UnityEngine;
using UnityEngine.UI;

namespace DAWCito.Diagnostics
{
    public sealed partial class BasicPianoRollController : MonoBehaviour
    {
        /// <summary>
        /// Builds the snapshot from a fresh default project, so nothing from a previous save
        /// carries over. The passes run in a fixed order: MIDI layers, then channel rack channels,
        /// then track-area layers. Tracks, mixer channels and routes therefore appear in that
        /// order. Track and plugin ids come from per-source helpers (TrackIdForLayer,
        /// ChannelRackTrackId, TrackAreaTrackId and their plugin counterparts).
        /// </summary>
        private ProjectData CaptureCurrentProjectData(string projectName)
        {
            ProjectData project = ProjectData.CreateDefault(projectName);
            project.dawcitoVersion = "BasicPianoRoll";
            // The tempo is written both here and into audioSettings.bpm. On load, ApplyProjectData
            // uses tempo.bpm when it is positive and falls back to audioSettings.bpm otherwise.
            project.tempo.bpm = bpm;
            project.audioSettings.preferredDriver = preferredDriver;
            project.audioSettings.sampleRate = sampleRate;
            project.audioSettings.bufferSize = bufferSize;
            project.audioSettings.bpm = bpm;
            // The playhead is stored in samples, not beats, so it depends on the tempo and sample
            // rate saved alongside it. ApplyProjectData assigns those two values before converting
            // it back with SampleToBeat.
            project.transport.positionSamples = BeatToSample(playheadBeat);
            project.assetPaths.vst3Root = vst3ScanPath;
            project.notes = "Saved from basicpianoroll2.";

            // Every list is cleared before filling because CreateDefault may seed them. Without
            // this, default entries would sit beside the captured ones and duplicate ids.
            project.tracks.Clear();
            project.midiTracks.Clear();
            project.midiLayers.Clear();
            project.channelRack.Clear();
            project.trackAreaLayers.Clear();
            project.plugins.Clear();
            project.mixer.channels.Clear();
            project.mixer.buses.Clear();
            project.routing.connections.Clear();
            // Bus 0 is the only bus. Every outputBusId and destinationBusId written below points
            // at it, so a second bus would need those literals changed too.
            project.mixer.buses.Add(new MixerBusData { busId = 0, name = "Master", gain = 1.0f });
            project.routing.masterBusId = 0;

            // Null layers are skipped. Each remaining layer yields one TrackData, one MidiData,
            // one MidiLayerProjectData, one mixer channel and one route. A layer whose path is a
            // VST3 also yields a plugin entry.
            foreach (MidiLayerData layer in midiLayerManager.Layers)
            {
                if (layer == null)
                {
                    continue;
                }

                int currentTrackId = TrackIdForLayer(layer);
                int pluginId = PluginIdForLayer(layer);
                string color = ColorToProjectString(layer.layerColor);

                TrackData track = new TrackData
                {
                    trackId = currentTrackId,
                    name = layer.layerName,
                    kind = TrackKind.Instrument,
                    mute = layer.mute,
                    solo = layer.solo,
                    gain = layer.volume,
                    pan = layer.pan,
                    outputBusId = 0,
                    color = color
                };

                // A VST3 path is linked by plugin id. Another path that IsSupportedInstrumentPath
                // accepts becomes a sampler track whose instrument id equals the track id. Any
                // other path leaves the track without an instrument, although vstPath is still
                // kept in the layer record below.
                if (!string.IsNullOrWhiteSpace(layer.vstPath))
                {
                    if (IsVst3Path(layer.vstPath))
                    {
                        track.pluginIds.Add(pluginId);
                    }
                    else if (IsSupportedInstrumentPath(layer.vstPath))
                    {
                        track.samplePath = layer.vstPath;
                        track.samplerInstrumentId = currentTrackId;
                    }
                }

                project.tracks.Add(track);

                // MidiData holds a reduced note list with normalised velocity and no note ids.
                // CreateLayersFromProject reads it only when no midiLayers entries are restored.
                MidiData midi = new MidiData
                {
                    trackId = currentTrackId,
                    name = layer.layerName,
                    mute = layer.mute,
                    solo = layer.solo,
                    defaultChannel = 0
                };

                MidiLayerProjectData layerProject = new MidiLayerProjectData
                {
                    layerId = layer.layerId,
                    layerNumber = layer.layerNumber,
                    layerName = layer.layerName,
                    enabled = layer.isEnabled,
                    ghostEnabled = layer.ghostEnabled,
                    color = color,
                    vstPath = layer.vstPath,
                    vstName = layer.vstName,
                    volume = layer.volume,
                    pan = layer.pan,
                    mute = layer.mute,
                    solo = layer.solo,
                    samplerAttack = layer.samplerAttack,
                    samplerDecay = layer.samplerDecay,
                    samplerSustain = Mathf.Clamp01(layer.samplerSustain),
                    samplerRelease = ClampSamplerEnvelopeSeconds(layer.samplerRelease)
                };

                foreach (LayerMidiNoteData note in layer.notes)
                {
                    if (note == null)
                    {
                        continue;
                    }

                    // Velocity is scaled from 1..127 to 0..1. For example, 96 becomes 96/127 ≈
                    // 0.756, and the fallback load path multiplies by 127 and rounds back to 96. A
                    // note counts as selected when its id is in selectedNoteIds.
                    midi.notes.Add(new MidiNoteData
                    {
                        channel = note.channel,
                        note = note.pitch,
                        velocity = Mathf.Clamp01(note.velocity / 127.0f),
                        startBeat = note.startBeat,
                        durationBeats = note.durationBeats,
                        selected = selectedNoteIds.Contains(note.noteId)
                    });

                    // The full note record keeps the raw 1..127 velocity and every per-note
                    // expression field. This is what a normal load restores.
                    layerProject.notes.Add(new MidiLayerNoteProjectData
                    {
                        noteId = note.noteId,
                        channel = note.channel,
                        pitch = note.pitch,
                        velocity = note.velocity,
                        startBeat = note.startBeat,
                        durationBeats = note.durationBeats,
                        muted = note.muted,
                        selected = selectedNoteIds.Contains(note.noteId),
                        probability = note.probability,
                        pan = note.pan,
                        volume = note.volume,
                        pitchBend = note.pitchBend,
                        fineTune = note.fineTune,
                        modulation = note.modulation,
                        expression = note.expression,
                        release = note.release
                    });
                }

                project.midiTracks.Add(midi);
                project.midiLayers.Add(layerProject);

                MixerChannelData mixerChannel = new MixerChannelData
                {
                    channelId = currentTrackId,
                    gain = layer.volume,
                    pan = layer.pan,
                    mute = layer.mute,
                    solo = layer.solo,
                    outputBusId = 0
                };

                // The plugin entry is added here, not next to the track's pluginIds above, so only
                // VST3 layers reach the plugins list. With no vstName, the file name minus its
                // extension is used; for example, "Synth.vst3" gives "Synth".
                if (!string.IsNullOrWhiteSpace(layer.vstPath) && IsVst3Path(layer.vstPath))
                {
                    mixerChannel.insertPluginIds.Add(pluginId);
                    project.plugins.Add(new PluginData
                    {
                        pluginId = pluginId,
                        trackId = currentTrackId,
                        name = string.IsNullOrWhiteSpace(layer.vstName) ? Path.GetFileNameWithoutExtension(layer.vstPath) : layer.vstName,
                        vst3Path = layer.vstPath,
                        editorOpen = false
                    });
                }

                project.mixer.channels.Add(mixerChannel);
                project.routing.connections.Add(new RouteConnectionData
                {
                    sourceTrackId = currentTrackId,
                    destinationBusId = 0
                });
            }

            // The channel rack pass. On the track and the mixer channel, a disabled channel is
            // written as muted (mute || !enabled). The channel record keeps enabled and mute
            // separately, so a load can tell the two apart.
            foreach (ChannelRackChannelData channel in channelRackChannels)
            {
                int currentTrackId = ChannelRackTrackId(channel);
                int pluginId = ChannelRackPluginId(channel);
                string color = ColorToProjectString(channel.color);
                TrackData track = new TrackData
                {
                    trackId = currentTrackId,
                    name = channel.name,
                    kind = TrackKind.Instrument,
                    mute = channel.mute || !channel.enabled,
                    solo = channel.solo,
                    gain = channel.volume,
                    pan = channel.pan,
                    outputBusId = 0,
                    color = color
                };

                // Unlike the MIDI layer pass, any non-VST3 path here is taken as a sample path
                // without an IsSupportedInstrumentPath check. The plugin entry is also added in
                // this branch.
                if (!string.IsNullOrWhiteSpace(channel.instrumentPath))
                {
                    if (IsVst3Path(channel.instrumentPath))
                    {
                        track.pluginIds.Add(pluginId);
                        project.plugins.Add(new PluginData
                        {
                            pluginId = pluginId,
                            trackId = currentTrackId,
                            name = string.IsNullOrWhiteSpace(channel.instrumentName) ? Path.GetFileNameWithoutExtension(channel.instrumentPath) : channel.instrumentName,
                            vst3Path = channel.instrumentPath
                        });
                    }
                    else
                    {
                        track.samplePath = channel.instrumentPath;
                        track.samplerInstrumentId = currentTrackId;
                    }
                }

                project.tracks.Add(track);
                // steps records the current step count. RestoreChannelRackFromProject rebuilds the
                // larger of this and ChannelRackStepCount.
                ChannelRackProjectData channelProject = new ChannelRackProjectData
                {
                    channelId = channel.channelId,
                    name = channel.name,
                    enabled = channel.enabled,
                    mute = channel.mute,
                    solo = channel.solo,
                    color = color,
                    volume = channel.volume,
                    pan = channel.pan,
                    instrumentPath = channel.instrumentPath,
                    instrumentName = channel.instrumentName,
                    rootNote = channel.rootNote,
                    midiNote = channel.midiNote,
                    steps = channel.steps.Count
                };

                // Each step carries its own stepIndex. The restore looks steps up by index, so the
                // order written here does not matter.
                foreach (ChannelRackStepData step in channel.steps)
                {
                    channelProject.pattern.Add(new ChannelRackStepProjectData
                    {
                        stepIndex = step.stepIndex,
                        active = step.active,
                        velocity = step.velocity
                    });
                }

                project.channelRack.Add(channelProject);

                project.mixer.channels.Add(new MixerChannelData
                {
                    channelId = currentTrackId,
                    gain = channel.volume,
                    pan = channel.pan,
                    mute = channel.mute || !channel.enabled,
                    solo = channel.solo,
                    outputBusId = 0
                });
                project.routing.connections.Add(new RouteConnectionData
                {
                    sourceTrackId = currentTrackId,
                    destinationBusId = 0
                });
            }

            // The track-area pass. EnsureAudioTrack runs before any of the layer's data is read,
            // so the audio tracks copied below include the one it returns.
            foreach (TrackAreaLayerData layer in trackAreaLayers)
            {
                EnsureAudioTrack(layer);
                int currentTrackId = TrackAreaTrackId(layer);
                int pluginId = TrackAreaPluginId(layer);
                string color = ColorToProjectString(layer.color);
                TrackData track = new TrackData
                {
                    trackId = currentTrackId,
                    name = layer.name,
                    kind = TrackAreaLayerHasAudio(layer) && string.IsNullOrWhiteSpace(layer.instrumentPath) ? TrackKind.Audio : TrackKind.Instrument,
                    mute = layer.mute || !layer.enabled,
                    solo = layer.solo,
                    gain = layer.volume,
                    pan = layer.pan,
                    outputBusId = 0,
                    color = color
                };

                if (!string.IsNullOrWhiteSpace(layer.instrumentPath))
                {
                    if (IsVst3Path(layer.instrumentPath))
                    {
                        track.pluginIds.Add(pluginId);
                        project.plugins.Add(new PluginData
                        {
                            pluginId = pluginId,
                            trackId = currentTrackId,
                            name = string.IsNullOrWhiteSpace(layer.instrumentName) ? Path.GetFileNameWithoutExtension(layer.instrumentPath) : layer.instrumentName,
                            vst3Path = layer.instrumentPath
                        });
                    }
                    else
                    {
                        track.samplePath = layer.instrumentPath;
                        track.samplerInstrumentId = currentTrackId;
                    }
                }

                project.tracks.Add(track);
                // selected is derived from selectedTrackAreaLayerId. The restore honours it only
                // for schema version 5 and above. The stereo mode is stored as a string and parsed
                // back by ParseStereoEditMode.
                TrackAreaLayerProjectData layerProject = new TrackAreaLayerProjectData
                {
                    layerId = layer.layerId,
                    layerNumber = layer.layerNumber,
                    name = layer.name,
                    enabled = layer.enabled,
                    selected = layer.layerId == selectedTrackAreaLayerId,
                    locked = layer.locked,
                    stereoEditMode = StereoEditModeToProjectString(layer.stereoEditMode),
                    ghostEnabled = layer.ghostEnabled,
                    mute = layer.mute,
                    solo = layer.solo,
                    color = color,
                    volume = layer.volume,
                    pan = layer.pan,
                    instrumentPath = layer.instrumentPath,
                    instrumentName = layer.instrumentName,
                    rootNote = layer.rootNote
                };

                // Null audio tracks are skipped. The clip ids are copied one by one into a new
                // list owned by the project record.
                foreach (TrackAreaAudioTrackData audioTrack in layer.audioTracks)
                {
                    if (audioTrack == null)
                    {
                        continue;
                    }

                    TrackAreaAudioTrackProjectData audioTrackProject = new TrackAreaAudioTrackProjectData
                    {
                        trackId = audioTrack.trackId,
                        name = audioTrack.name,
                        muted = audioTrack.muted,
                        solo = audioTrack.solo,
                        volume = audioTrack.volume,
                        pan = audioTrack.pan
                    };
                    foreach (int clipId in audioTrack.clipIds)
                    {
                        audioTrackProject.clipIds.Add(clipId);
                    }

                    layerProject.audioTracks.Add(audioTrackProject);
                }

                foreach (TrackAreaClipData clip in layer.clips)
                {
                    // A clip with no audio track is given the id of the layer's default audio
                    // track. This assignment changes the live clip, so a save also updates the
                    // editor state.
                    if (clip.audioTrackId <= 0)
                    {
                        clip.audioTrackId = EnsureAudioTrack(layer).trackId;
                    }

                    // Position and length are stored in beats and also in seconds at the current
                    // tempo. On load, only durationSeconds is read, and only to derive a missing
                    // sample rate.
                    TrackAreaClipProjectData clipProject = new TrackAreaClipProjectData
                    {
                        clipId = clip.clipId,
                        name = clip.name,
                        kind = clip.kind.ToString(),
                        layerId = layer.layerId,
                        audioTrackId = clip.audioTrackId,
                        startBeat = clip.startBeat,
                        durationBeats = clip.durationBeats,
                        sourceStartBeat = clip.sourceStartBeat,
                        startTimeSeconds = BeatToSeconds(clip.startBeat),
                        durationSeconds = BeatToSeconds(clip.durationBeats),
                        sourceOffsetSeconds = clip.sourceOffsetSeconds,
                        sourceLayerId = clip.sourceLayerId,
                        sourceChannelId = clip.sourceChannelId,
                        audioFilePath = clip.audioFilePath,
                        audioRelativePath = clip.audioRelativePath,
                        audioLengthSamples = clip.audioLengthSamples,
                        audioSourceSampleRate = clip.audioSourceSampleRate,
                        audioChannels = clip.audioChannels,
                        muted = clip.muted
                    };
                    layerProject.clips.Add(clipProject);
                    // The track lists the clip ids of every clip on the layer, piano-roll clips
                    // included.
                    track.clipIds.Add(clip.clipId);

                    // Only audio clips with a file path get an AudioClipData entry. The source
                    // start is the offset in seconds times the source rate. For example, 1.5 s at
                    // 48000 Hz gives 72000 samples. A negative offset is treated as 0, and an
                    // unknown rate (0) gives 0.
                    if (clip.kind == TrackAreaClipKind.Audio && !string.IsNullOrWhiteSpace(clip.audioFilePath))
                    {
                        project.audioClips.Add(new AudioClipData
                        {
                            clipId = clip.clipId,
                            trackId = currentTrackId,
                            name = clip.name,
                            filePath = clip.audioFilePath,
                            relativePath = clip.audioRelativePath,
                            timelineStartSample = BeatToSample(clip.startBeat),
                            sourceStartSample = clip.audioSourceSampleRate > 0
                                ? (long)Math.Round(Math.Max(0.0f, clip.sourceOffsetSeconds) * clip.audioSourceSampleRate)
                                : 0L,
                            lengthSamples = clip.audioLengthSamples,
                            timelineStartBeat = clip.startBeat,
                            lengthBeats = clip.durationBeats,
                            sourceSampleRate = clip.audioSourceSampleRate,
                            channels = clip.audioChannels,
                            muted = clip.muted
                        });
                    }
                }

                project.trackAreaLayers.Add(layerProject);
                project.mixer.channels.Add(new MixerChannelData
                {
                    channelId = currentTrackId,
                    gain = layer.volume,
                    pan = layer.pan,
                    mute = layer.mute || !layer.enabled,
                    solo = layer.solo,
                    outputBusId = 0
                });
                project.routing.connections.Add(new RouteConnectionData
                {
                    sourceTrackId = currentTrackId,
                    destinationBusId = 0
                });
            }

            return project;
        }

        /// <summary>
        /// Replaces the whole editor state with the given project; a null project leaves everything
        /// untouched. path sets the current project path and can be empty. loadLayerInstruments
        /// decides whether instruments are reloaded or left unloaded.
        /// </summary>
        private void ApplyProjectData(ProjectData project, string path, bool loadLayerInstruments)
        {
            if (project == null)
            {
                return;
            }

            // Defaults are filled in before any field is read, so the code below can index the
            // project's lists and sub-objects directly.
            project.EnsureDefaults(false);
            // Notes are stopped and every current layer is unloaded before the layer list is
            // replaced. Otherwise their instruments could keep playing after the layers are gone.
            StopAllLayerMidiNotes();
            foreach (MidiLayerData layer in midiLayerManager.Layers)
            {
                StopAndUnloadLayer(layer);
            }

            // An empty path leaves currentProjectPath empty. The name then comes from the project,
            // or from ProjectNameFromPathOrCurrent when the project has no name.
            currentProjectPath = string.IsNullOrWhiteSpace(path) ? string.Empty : DawcitoProjectStore.NormalizeProjectPath(path);
            currentProjectName = string.IsNullOrWhiteSpace(project.projectName)
                ? ProjectNameFromPathOrCurrent(currentProjectPath)
                : project.projectName;

            preferredDriver = project.audioSettings.preferredDriver;
            // The loaded settings are clamped: the sample rate is at least 8000, the buffer at
            // least 64, and the bpm between 20 and 300. For example, tempo.bpm 0 with
            // audioSettings.bpm 140 gives 140, and tempo.bpm 500 gives 300.
            sampleRate = Mathf.Max(8000, project.audioSettings.sampleRate);
            bufferSize = Mathf.Max(64, project.audioSettings.bufferSize);
            bpm = Math.Max(20.0, Math.Min(300.0, project.tempo.bpm > 0.0 ? project.tempo.bpm : project.audioSettings.bpm));

            // The audio manager always receives the new settings. They are applied to the running
            // engine only if it is already initialized.
            if (audioManager != null)
            {
                audioManager.settings.preferredDriver = preferredDriver;
                audioManager.settings.sampleRate = sampleRate;
                audioManager.settings.bufferSize = bufferSize;
                audioManager.settings.bpm = bpm;
                if (audioManager.IsInitialized)
                {
                    audioManager.ApplyAudioSettings(audioManager.settings);
                }
            }

            if (bpmInputField != null)
            {
                bpmInputField.text = BpmText();
            }

            // This runs after the tempo and sample rate have been assigned, mirroring the capture,
            // which converted the playhead with the values being saved.
            playheadBeat = SampleToBeat(project.transport.positionSamples);
            // The view start is kept between 0 and the playhead. For example, a view start of 16
            // with the playhead at 8 moves to 8.
            viewStartBeat = Mathf.Max(0.0f, Mathf.Min(viewStartBeat, playheadBeat));
            // The selection, clipboard and undo/redo history are cleared because they refer to
            // notes of the layers about to be replaced.
            selectedNote = null;
            selectedNoteIds.Clear();
            clipboardNotes.Clear();
            undoStack.Clear();
            redoStack.Clear();

            // The layers are replaced before selection is restored and before
            // RecalculateNextNoteId runs. The legacy path in CreateLayersFromProject hands out ids
            // from nextNoteId, and the recalculation resynchronises the counter with all loaded
            // notes.
            midiLayerManager.ReplaceLayers(CreateLayersFromProject(project));
            RestoreChannelRackFromProject(project);
            RestoreTrackAreaFromProject(project);
            RestoreSelectionFromProject(project);
            RecalculateNextNoteId();
            RecalculateDawBlockIds();
            UpdateActiveInstrumentFromLayers();

            // Without this step, each restored layer and channel keeps the unloaded flag set in
            // the restore helpers.
            if (loadLayerInstruments)
            {
                RestoreProjectLayerInstruments();
                RestoreDawBlockInstruments();
            }

            // The windows are redrawn and the status refreshed only after all the state above is
            // in place.
            DrawMidiLayersWindow();
            DrawTrackAreaLayersWindow();
            RefreshAll();
            RefreshStatus();
        }

        /// <summary>
        /// Rebuilds the channel rack from the project. If nothing valid was saved, it adds the
        /// default channels, and it always selects the first channel.
        /// </summary>
        private void RestoreChannelRackFromProject(ProjectData project)
        {
            channelRackChannels.Clear();
            if (project.channelRack != null)
            {
                foreach (ChannelRackProjectData channel in project.channelRack)
                {
                    if (channel == null)
                    {
                        continue;
                    }

                    ChannelRackChannelData restored = new ChannelRackChannelData
                    {
                        channelId = channel.channelId <= 0 ? nextChannelRackChannelId++ : channel.channelId,
                        name = string.IsNullOrWhiteSpace(channel.name) ? "Channel" : channel.name,
                        enabled = channel.enabled,
                        mute = channel.mute,
                        solo = channel.solo,
                        color = ParseProjectColor(channel.color, channel.channelId),
                        volume = channel.volume < 0.0f ? 1.0f : Mathf.Clamp01(channel.volume),
                        pan = Mathf.Clamp(channel.pan, -1.0f, 1.0f),
                        instrumentPath = channel.instrumentPath,
                        instrumentName = channel.instrumentName,
                        rootNote = channel.rootNote <= 0 ? defaultInstrumentRootNote : channel.rootNote,
                        midiNote = Mathf.Clamp(channel.midiNote <= 0 ? 60 : channel.midiNote, 0, 127),
                        instrumentLoaded = false
                    };
                    // The step count never drops below ChannelRackStepCount; for example, 32 saved
                    // steps are all kept. A step with no saved record is inactive with velocity
                    // 96, and a saved velocity is clamped to 1..127.
                    int steps = Mathf.Max(ChannelRackStepCount, channel.steps);
                    for (int step = 0; step < steps; step++)
                    {
                        // List.Find returns the first record with a matching stepIndex, so a
                        // duplicate index uses the earlier entry and a missing pattern leaves
                        // every step at its default.
                        ChannelRackStepProjectData savedStep = channel.pattern == null
                            ? null
                            : channel.pattern.Find(candidate => candidate.stepIndex == step);
                        restored.steps.Add(new ChannelRackStepData
                        {
                            stepIndex = step,
                            active = savedStep != null && savedStep.active,
                            velocity = savedStep == null ? 96 : Mathf.Clamp(savedStep.velocity, 1, 127)
                        });
                    }

                    channelRackChannels.Add(restored);
                }
            }

            if (channelRackChannels.Count == 0)
            {
                AddDefaultChannelRackChannels();
            }

            selectedChannelRackChannelId = channelRackChannels[0].channelId;
        }

        /// <summary>
        /// Rebuilds the track-area layers, their audio tracks and clips, then recomputes the layer,
        /// clip and audio-track counters and restores the selected layer.
        /// </summary>
        private void RestoreTrackAreaFromProject(ProjectData project)
        {
            trackAreaLayers.Clear();
            // The audio-track counter is reset before reading and shared across all layers. Ids
            // that are missing get numbers above every id seen so far in the load.
            nextTrackAreaAudioTrackId = 1;
            string restoredSelectedLayerId = string.Empty;
            if (project.trackAreaLayers != null)
            {
                for (int layerIndex = 0; layerIndex < project.trackAreaLayers.Count; layerIndex++)
                {
                    TrackAreaLayerProjectData projectLayer = project.trackAreaLayers[layerIndex];
                    if (projectLayer == null)
                    {
                        continue;
                    }

                    TrackAreaLayerData restored = new TrackAreaLayerData
                    {
                        layerId = string.IsNullOrWhiteSpace(projectLayer.layerId) ? Guid.NewGuid().ToString("N") : projectLayer.layerId,
                        layerNumber = projectLayer.layerNumber > 0 ? projectLayer.layerNumber : layerIndex + 1,
                        name = string.IsNullOrWhiteSpace(projectLayer.name) ? "Audio Layer " + (layerIndex + 1).ToString() : projectLayer.name,
                        enabled = projectLayer.enabled,
                        locked = project.schemaVersion >= 5 && projectLayer.locked,
                        stereoEditMode = project.schemaVersion >= 6
                            ? ParseStereoEditMode(projectLayer.stereoEditMode)
                            : TrackAreaStereoEditMode.Both,
                        ghostEnabled = project.schemaVersion < 4 || projectLayer.ghostEnabled,
                        mute = projectLayer.mute,
                        solo = projectLayer.solo,
                        color = ParseProjectColor(projectLayer.color, layerIndex + 6),
                        volume = projectLayer.volume < 0.0f ? 1.0f : Mathf.Clamp01(projectLayer.volume),
                        pan = Mathf.Clamp(projectLayer.pan, -1.0f, 1.0f),
                        instrumentPath = projectLayer.instrumentPath,
                        instrumentName = projectLayer.instrumentName,
                        rootNote = projectLayer.rootNote <= 0 ? defaultInstrumentRootNote : projectLayer.rootNote,
                        instrumentLoaded = false
                    };

                    if (project.schemaVersion >= 5 && projectLayer.selected)
                    {
                        restoredSelectedLayerId = restored.layerId;
                    }

                    if (projectLayer.audioTracks != null)
                    {
                         foreach (TrackAreaAudioTrackProjectData audioTrack in projectLayer.audioTracks)
                         {
                             if (audioTrack == null)
                             {
                                 continue;
                             }

                             TrackAreaAudioTrackData restoredAudioTrack = new TrackAreaAudioTrackData
                             {
                                 trackId = audioTrack.trackId <= 0 ? nextTrackAreaAudioTrackId++ : audioTrack.trackId,
                                 name = string.IsNullOrWhiteSpace(audioTrack.name)
                                     ? "Audio Track " + (restored.audioTracks.Count + 1).ToString()
                                     : audioTrack.name,
                                muted = audioTrack.muted,
                                solo = audioTrack.solo,
                                volume = audioTrack.volume < 0.0f ? 1.0f : Mathf.Clamp01(audioTrack.volume),
                                pan = Mathf.Clamp(audioTrack.pan, -1.0f, 1.0f)
                            };
                             if (audioTrack.clipIds != null)
                             {
                                 foreach (int audioClipId in audioTrack.clipIds)
                                 {
                                     restoredAudioTrack.clipIds.Add(audioClipId);
                                 }
                             }

                             restored.audioTracks.Add(restoredAudioTrack);
                             nextTrackAreaAudioTrackId = Mathf.Max(nextTrackAreaAudioTrackId, restoredAudioTrack.trackId + 1);
                         }
                     }

                     // The default audio track is fetched after the saved tracks are added. Clips
                     // saved without an audio track id are placed on it.
                     TrackAreaAudioTrackData defaultTrack = EnsureAudioTrack(restored);
                    if (projectLayer.clips != null)
                    {
                        foreach (TrackAreaClipProjectData clipProject in projectLayer.clips)
                        {
                            if (clipProject == null)
                            {
                                continue;
                            }

                            int restoredAudioTrackId = clipProject.audioTrackId > 0 ? clipProject.audioTrackId : defaultTrack.trackId;

                            TrackAreaClipKind clipKind;
                            // The kind was saved with ToString, so known names parse back. An
                            // unknown or missing name falls back to PianoRollLayer.
                            if (!Enum.TryParse(clipProject.kind, out clipKind))
                            {
                                clipKind = TrackAreaClipKind.PianoRollLayer;
                            }

                            TrackAreaClipData restoredClip = new TrackAreaClipData
                            {
                                clipId = clipProject.clipId,
                                name = string.IsNullOrWhiteSpace(clipProject.name) ? "Clip" : clipProject.name,
                                kind = clipKind,
                                audioTrackId = restoredAudioTrackId,
                                startBeat = Mathf.Max(0.0f, clipProject.startBeat),
                                durationBeats = Mathf.Max(0.25f, clipProject.durationBeats),
                                sourceStartBeat = Mathf.Max(0.0f, clipProject.sourceStartBeat),
                                sourceOffsetSeconds = Mathf.Max(0.0f, clipProject.sourceOffsetSeconds),
                                sourceLayerId = clipProject.sourceLayerId,
                                sourceChannelId = clipProject.sourceChannelId,
                                audioFilePath = clipProject.audioFilePath,
                                audioRelativePath = clipProject.audioRelativePath,
                                audioLengthSamples = Math.Max(0L, clipProject.audioLengthSamples),
                                audioSourceSampleRate = Mathf.Max(0, clipProject.audioSourceSampleRate),
                                audioChannels = Mathf.Max(1, clipProject.audioChannels),
                                muted = clipProject.muted
                            };
                            // A missing source rate is derived from the length and duration. For
                            // example, 96000 samples over 2.0 s gives 48000. The 0.001 floor keeps
                            // the divisor from reaching zero.
                            if (restoredClip.audioSourceSampleRate <= 0 && restoredClip.audioLengthSamples > 0 && clipProject.durationSeconds > 0.0f)
                            {
                                restoredClip.audioSourceSampleRate = Mathf.RoundToInt(restoredClip.audioLengthSamples / Mathf.Max(0.001f, clipProject.durationSeconds));
                            }

                            restored.clips.Add(restoredClip);
                            // The clip is registered on its audio track, and a waveform preview is
                            // built for every restored clip, piano-roll clips included.
                            AddClipToAudioTrack(restored, restoredAudioTrackId, restoredClip.clipId);
                            BuildWaveformPreview(restoredClip);
                        }
                    }

                    trackAreaLayers.Add(restored);
                }
            }

            // There is always at least one layer afterwards, so the indexing into trackAreaLayers
            // below cannot fail.
            if (trackAreaLayers.Count == 0)
            {
                AddTrackAreaLayer(false);
            }

            // The counters are recomputed as one past the highest value in use. For example, clips
            // with ids 2 and 7 set the next clip id to 8.
            nextTrackAreaLayerNumber = 1;
            nextTrackAreaClipId = 1;
            foreach (TrackAreaLayerData layer in trackAreaLayers)
            {
                nextTrackAreaLayerNumber = Mathf.Max(nextTrackAreaLayerNumber, layer.layerNumber + 1);
                foreach (TrackAreaClipData clip in layer.clips)
                {
                    nextTrackAreaClipId = Mathf.Max(nextTrackAreaClipId, clip.clipId + 1);
                }
            }

            // When several saved layers are flagged as selected, the last one wins because the
            // loop overwrites the id. With none flagged, the first layer is selected.
            selectedTrackAreaLayerId = !string.IsNullOrWhiteSpace(restoredSelectedLayerId)
                ? restoredSelectedLayerId
                : trackAreaLayers[0].layerId;
            GetVisibleTrackAreaLayer();
        }

        /// <summary>
        /// Prefers the detailed midiLayers records. It falls back to the reduced midiTracks data
        /// only when no layer results, which includes the case where every saved layer is null.
        /// </summary>
        private List<MidiLayerData> CreateLayersFromProject(ProjectData project)
        {
            List<MidiLayerData> layers = new List<MidiLayerData>();
            // Sampler sustain and release exist only from schema version 2. Older projects get a
            // sustain of 1.0 and the default release.
            bool hasSamplerEnvelope = project.schemaVersion >= 2;

            if (project.midiLayers.Count > 0)
            {
                for (int layerIndex = 0; layerIndex < project.midiLayers.Count; layerIndex++)
                {
                    MidiLayerProjectData savedLayer = project.midiLayers[layerIndex];
                    if (savedLayer == null)
                    {
                        continue;
                    }

                    MidiLayerData layer = new MidiLayerData
                    {
                        layerId = savedLayer.layerId,
                        layerNumber = savedLayer.layerNumber > 0 ? savedLayer.layerNumber : layerIndex + 1,
                        layerName = string.IsNullOrWhiteSpace(savedLayer.layerName) ? "Layer " + (layerIndex + 1) : savedLayer.layerName,
                        isEnabled = savedLayer.enabled,
                        ghostEnabled = savedLayer.ghostEnabled,
                        layerColor = ParseProjectColor(savedLayer.color, layerIndex),
                        vstPath = savedLayer.vstPath,
                        vstName = savedLayer.vstName,
                        vstLoaded = false,
                        volume = savedLayer.volume < 0.0f ? 1.0f : savedLayer.volume,
                        pan = savedLayer.pan,
                        mute = savedLayer.mute,
                        solo = savedLayer.solo,
                        samplerAttack = ClampSamplerEnvelopeSeconds(savedLayer.samplerAttack),
                        samplerDecay = ClampSamplerEnvelopeSeconds(savedLayer.samplerDecay),
                        samplerSustain = hasSamplerEnvelope ? Mathf.Clamp01(savedLayer.samplerSustain) : 1.0f,
                        samplerRelease = hasSamplerEnvelope
                            ? ClampSamplerEnvelopeSeconds(savedLayer.samplerRelease)
                            : DefaultSamplerReleaseSeconds
                    };

                    foreach (MidiLayerNoteProjectData savedNote in savedLayer.notes)
                    {
                        if (savedNote == null)
                        {
                            continue;
                        }

                        layer.notes.Add(new LayerMidiNoteData
                        {
                            noteId = savedNote.noteId,
                            channel = savedNote.channel,
                            pitch = Mathf.Clamp(savedNote.pitch, lowestMidiNote, highestMidiNote),
                            velocity = Mathf.Clamp(savedNote.velocity, 1, 127),
                            startBeat = Mathf.Max(0.0f, (float)savedNote.startBeat),
                            durationBeats = Mathf.Max(0.03125f, (float)savedNote.durationBeats),
                            muted = savedNote.muted,
                            probability = savedNote.probability <= 0.0f ? 1.0f : Mathf.Clamp01(savedNote.probability),
                            pan = Mathf.Clamp(savedNote.pan, -1.0f, 1.0f),
                            volume = savedNote.volume <= 0.0f ? 1.0f : Mathf.Clamp01(savedNote.volume),
                            pitchBend = Mathf.Clamp(savedNote.pitchBend, -1.0f, 1.0f),
                            fineTune = Mathf.Clamp(savedNote.fineTune, -1.0f, 1.0f),
                            modulation = Mathf.Clamp01(savedNote.modulation),
                            expression = savedNote.expression <= 0.0f ? 1.0f : Mathf.Clamp01(savedNote.expression),
                            release = savedNote.release <= 0.0f ? 0.5f : Mathf.Clamp01(savedNote.release)
                        });
                    }

                    layers.Add(layer);
                }
            }

            if (layers.Count == 0)
            {
                for (int trackIndex = 0; trackIndex < project.midiTracks.Count; trackIndex++)
                {
                    MidiData midiTrack = project.midiTracks[trackIndex];
                    if (midiTrack == null)
                    {
                        continue;
                    }

                    // The layer number is taken from the offset of the saved track id from the
                    // controller's trackId field, with a minimum of 1. For example, a base of 10
                    // and a saved track id of 12 give layer 3.
                    int layerNumber = Mathf.Max(1, midiTrack.trackId - trackId + 1);
                    TrackData track = FindProjectTrack(project, midiTrack.trackId);
                    MidiLayerData layer = new MidiLayerData
                    {
                        layerNumber = layerNumber,
                        layerName = string.IsNullOrWhiteSpace(midiTrack.name) ? "Layer " + layerNumber : midiTrack.name,
                        isEnabled = true,
                        ghostEnabled = trackIndex == 0,
                        layerColor = ParseProjectColor(track != null ? track.color : string.Empty, trackIndex),
                        volume = track != null ? track.gain : 1.0f,
                        pan = track != null ? track.pan : 0.0f,
                        mute = midiTrack.mute,
                        solo = midiTrack.solo,
                        vstPath = track != null ? track.samplePath : string.Empty,
                        vstName = track != null && !string.IsNullOrWhiteSpace(track.samplePath) ? Path.GetFileName(track.samplePath) : string.Empty,
                        samplerAttack = 0.0f,
                        samplerDecay = 0.0f,
                        samplerSustain = 1.0f,
                        samplerRelease = DefaultSamplerReleaseSeconds
                    };

                    foreach (MidiNoteData note in midiTrack.notes)
                    {
                        if (note == null)
                        {
                            continue;
                        }

                        layer.notes.Add(new LayerMidiNoteData
                        {
                            noteId = nextNoteId++,
                            channel = note.channel,
                            pitch = Mathf.Clamp(note.note, lowestMidiNote, highestMidiNote),
                            velocity = Mathf.Clamp(Mathf.RoundToInt(note.velocity * 127.0f), 1, 127),
                            startBeat = Mathf.Max(0.0f, (float)note.startBeat),
                            durationBeats = Mathf.Max(0.03125f, (float)note.durationBeats)
                        });
                    }

                    layers.Add(layer);
                }
            }

            return layers;
        }

        /// <summary>
        /// Linear scan that returns the first non-null track with the given id, or null when there
        /// is none. Callers above check for null before reading the colour, gain, pan or sample
        /// path.
        /// </summary>
        private TrackData FindProjectTrack(ProjectData project, int projectTrackId)
        {
            foreach (TrackData track in project.tracks)
            {
                if (track != null && track.trackId == projectTrackId)
                {
                    return track;
                }
            }

            return null;
        }
    }
}
