/*
 * Loads instruments and MIDI files into the selected MIDI layer, writes Standard MIDI and silent
 * WAV files, sends notes and audio clips to the native audio manager, counts installed instrument
 * files, and builds a VST3 browser window. Scheduling turns beats into sample positions with
 * BeatToSample and hands them to audioManager, adding to the shared scheduledNoteCount.
 * ScheduleDawScopeToNative resets that count, removes the audio clips listed in nativeAudioClipIds
 * and reapplies mixer channels before any block is scheduled. The browser is rebuilt from scratch
 * on every DrawVst3BrowserWindow call, and its scroll math depends on GetVst3BrowserContentHeight
 * using the same row spacing as DrawVst3BrowserList.
 */
using System;
using System.Collections.Generic;
using System.IO;
using DAWCito.Audio;
using DAWCito.PianoRoll;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace DAWCito.Diagnostics
{
    public sealed partial class BasicPianoRollController : MonoBehaviour
    {
        /// <summary>
        /// Loads a file as the instrument of the selected MIDI layer's native track and returns
        /// whether it loaded; a missing file or path fails at once without touching the layer.
        /// </summary>
        private bool LoadInstrument(string path, int rootNote)
        {
            if (string.IsNullOrWhiteSpace(path) || !File.Exists(path))
            {
                AppendLog("Instrumento no encontrado: " + path);
                return false;
            }

            // Starts the engine on demand; if audioManager is still null afterwards, ok stays
            // false and the method takes the failure path.
            if (audioManager == null || !audioManager.IsInitialized)
                InitEngine();

            // The extension is lower-cased here so that ".WAV" also matches the sampler fallback,
            // and it becomes the display format below, for example ".wav" -> "WAV".
            string ext = Path.GetExtension(path).ToLowerInvariant();
            MidiLayerData selectedLayer = midiLayerManager.GetSelectedLayer();
            int targetTrackId = TrackIdForLayer(selectedLayer);
            // The layer's current sound is stopped and unloaded before the new load, so a failed
            // load leaves the layer without its previous instrument.
            StopAndUnloadLayer(selectedLayer);
            bool ok = false;
            if (audioManager != null)
            {
                ok = audioManager.LoadInstrumentToTrack(targetTrackId, path, rootNote);
                // When the direct load fails for a WAV file, a sampler is created on the same
                // track and the file is loaded into it as a sample at rootNote.
                if (!ok && ext == ".wav")
                {
                    audioManager.CreateSamplerInstrument(targetTrackId);
                    ok = audioManager.LoadSample(targetTrackId, path, rootNote);
                    if (ok)
                    {
                        AppendLog("Fallback WAV: LoadSampleToInstrument used because LoadInstrumentToTrack is not available in the active DLL.");
                    }
                }
            }

            // On success the global instrument state and the layer's own fields both point at the
            // new file, so the layers window shows it as loaded.
            if (ok)
            {
                activeInstrument = path;
                activeInstrumentFormat = ext.TrimStart('.').ToUpperInvariant();
                // A sample or file instrument replaces any VST3, so the VST3 path and name are
                // cleared.
                loadedVst3Path = string.Empty;
                loadedVst3Name = string.Empty;
                instrumentOk = true;
                selectedLayer.vstPath = path;
                selectedLayer.vstName = Path.GetFileName(path);
                selectedLayer.vstLoaded = true;
                // The new instrument gets the layer's stored volume, pan, mute, solo and sampler
                // envelope, so it sounds the way the layer is set up rather than with defaults.
                audioManager.SetMixerChannel(targetTrackId, selectedLayer.volume, selectedLayer.pan, selectedLayer.mute, selectedLayer.solo);
                ApplySamplerEnvelopeToLayer(selectedLayer, false);
                AppendLog("New active instrument: " + Path.GetFileName(path));
                AppendLog("[MIDI Layers] Instrument assigned to layer: " + selectedLayer.layerName + " -> " + selectedLayer.vstName);
                DrawMidiLayersWindow();
                return true;
            }

            // instrumentOk is cleared, and the native bridge's last error is logged to explain the
            // failure.
            instrumentOk = false;
            AppendLog("Load Instrument FAIL: " + NativeBridge.GetLastError());
            return false;
        }

        /// <summary>
        /// Imports into the currently selected layer.
        /// </summary>
        private bool LoadMidi(string path)
        {
            return LoadMidi(path, midiLayerManager.GetSelectedLayer());
        }

        /// <summary>
        /// Replaces targetLayer's notes with those read from a MIDI file, falling back to the
        /// selected layer when targetLayer is null, and returns true only when at least one note
        /// was imported.
        /// </summary>
        private bool LoadMidi(string path, MidiLayerData targetLayer)
        {
            targetLayer = targetLayer ?? midiLayerManager.GetSelectedLayer();
            List<LayerMidiNoteData> targetNotes = targetLayer.notes;
            midiLayerManager.SelectLayer(targetLayer.layerId);
            // A missing file gives the layer fallback notes without taking an undo snapshot or
            // changing the BPM.
            if (string.IsNullOrWhiteSpace(path) || !File.Exists(path))
            {
                AppendLog("MIDI not found: " + path);
                BuildFallbackNotes(targetLayer);
                return false;
            }

            double previousBpm = bpm;
            try
            {
                // The snapshot is taken before the list is cleared, so undo can bring back the
                // notes the import replaces.
                SaveUndoSnapshot(targetNotes);
                targetNotes.Clear();
                ClearSelection();
                // The tempo flag and BPM are reset before the import, so a file with no tempo meta
                // event ends at the MIDI default of 120 BPM, which ApplyBpm then reports.
                midiTempoFound = false;
                bpm = 120d;
                importedNoteCount = ImportMidi(path, targetNotes);
                // An import that yields zero notes counts as a failure, and the layer gets
                // fallback notes instead of staying empty.
                midiOk = importedNoteCount > 0;
                if (!midiOk)
                    BuildFallbackNotes(targetLayer);

                ApplyBpm(bpm, midiTempoFound
                    ? "MIDI tempo imported"
                    : "MIDI file has no tempo meta event; using MIDI default BPM");
                AppendLog("MIDI loaded in " + targetLayer.layerName + ": " + Path.GetFileName(path) + " / notes: " + importedNoteCount + ".");
                RefreshAll();
                return midiOk;
            }
            catch (Exception ex)
            {
                // By this point the notes may already be cleared, so the previous BPM is restored
                // and fallback notes are built before the views are refreshed.
                ApplyBpm(previousBpm, "MIDI import failed; restored previous BPM");
                AppendLog("MIDI import FAIL: " + ex.Message);
                BuildFallbackNotes(targetLayer);
                RefreshAll();
                return false;
            }
        }

        /// <summary>
        /// Writes every MIDI layer that has notes as a format-1 Standard MIDI File at 960 ticks per
        /// quarter note, with one tempo track followed by one track per layer.
        /// </summary>
        private void WriteMidiFile(string path)
        {
            List<List<LayerMidiNoteData>> layerTracks = new List<List<LayerMidiNoteData>>();
            foreach (MidiLayerData layer in midiLayerManager.Layers)
            {
                if (layer != null && layer.notes.Count > 0)
                    layerTracks.Add(CloneNotes(layer.notes));
            }
            // When no layer has notes, one empty note track is still written, so the file always
            // has the tempo track plus at least one more.
            if (layerTracks.Count == 0)
            {
                layerTracks.Add(new List<LayerMidiNoteData>());
            }

            using (FileStream fs = File.Create(path))
            {
                // The header chunk holds a length of 6, format 1, the track count including the
                // tempo track, and the 960 tick division. All values are big-endian, as the MIDI
                // standard requires.
                WriteAscii(fs, "MThd");
                WriteUInt32BE(fs, 6);
                WriteUInt16BE(fs, 1);
                WriteUInt16BE(fs, (ushort)(layerTracks.Count + 1));
                WriteUInt16BE(fs, 960);

                using (MemoryStream tempoTrack = new MemoryStream())
                {
                    // The set-tempo meta event stores microseconds per quarter note in three
                    // bytes, for example 120 BPM -> 60000000 / 120 = 500000. BPM is floored at 1
                    // to avoid dividing by zero.
                    int tempoMicros = Mathf.RoundToInt(60000000f / Mathf.Max(1f, (float)bpm));
                    WriteVarLen(tempoTrack, 0);
                    tempoTrack.WriteByte(0xff);
                    tempoTrack.WriteByte(0x51);
                    tempoTrack.WriteByte(0x03);
                    tempoTrack.WriteByte((byte)((tempoMicros >> 16) & 0xff));
                    tempoTrack.WriteByte((byte)((tempoMicros >> 8) & 0xff));
                    tempoTrack.WriteByte((byte)(tempoMicros & 0xff));
                    WriteEndOfTrack(tempoTrack);
                    WriteTrackChunk(fs, tempoTrack);
                }

                // Each layer is written as its own track chunk from a cloned note list, with
                // paired note-on and note-off events.
                foreach (List<LayerMidiNoteData> notesForTrack in layerTracks)
                {
                    using (MemoryStream trackData = new MemoryStream())
                    {
                        List<MidiWriteEvent> events = new List<MidiWriteEvent>();
                        foreach (LayerMidiNoteData note in notesForTrack)
                        {
                            // Beats become ticks at 960 per beat, for example startBeat 1.5 ->
                            // 1440; negative starts are clamped to tick 0.
                            int startTick = Mathf.Max(0, Mathf.RoundToInt(note.startBeat * 960f));
                            // The end tick is kept at least one tick after the start, so a
                            // zero-length note still gets its note-off after its note-on.
                            int endTick = Mathf.Max(startTick + 1, Mathf.RoundToInt((note.startBeat + note.durationBeats) * 960f));
                            events.Add(new MidiWriteEvent { tick = startTick, on = true, channel = note.channel, pitch = note.pitch, velocity = note.velocity });
                            events.Add(new MidiWriteEvent { tick = endTick, on = false, channel = note.channel, pitch = note.pitch, velocity = 0 });
                        }

                        // Events are ordered by tick, and at equal ticks false sorts before true,
                        // so note-offs come before note-ons; a note that ends exactly where the
                        // same pitch starts again is not cut off by the later off.
                        events.Sort((a, b) =>
                        {
                            int tickCompare = a.tick.CompareTo(b.tick);
                            if (tickCompare == 0)
                                return a.on.CompareTo(b.on);
                            return tickCompare;
                        });
                        int last = 0;
                        foreach (MidiWriteEvent evt in events)
                        {
                            // MIDI stores delta times, so each event writes the gap since the
                            // previous event as a variable-length quantity.
                            WriteVarLen(trackData, evt.tick - last);
                            last = evt.tick;
                            // The status byte is 0x90 for note-on or 0x80 for note-off, combined
                            // with the channel clamped to 0–15; pitch and velocity are clamped to
                            // the 7-bit range.
                            trackData.WriteByte((byte)((evt.on ? 0x90 : 0x80) | Mathf.Clamp(evt.channel, 0, 15)));
                            trackData.WriteByte((byte)Mathf.Clamp(evt.pitch, 0, 127));
                            trackData.WriteByte((byte)Mathf.Clamp(evt.velocity, 0, 127));
                        }
                        WriteEndOfTrack(trackData);
                        WriteTrackChunk(fs, trackData);
                    }
                }
            }
        }

        /// <summary>
        /// Writes a 16-bit stereo PCM WAV file of silence that lasts the given number of seconds.
        /// </summary>
        private void WriteSilentWav(string path, float seconds)
        {
            // The rate is at least 8000 Hz and the length is at least one frame, rounded up; for
            // example 1 s at 48000 Hz gives 48000 frames * 2 channels * 2 bytes = 192000 data
            // bytes.
            int rate = Mathf.Max(8000, sampleRate);
            int frames = Mathf.Max(1, Mathf.CeilToInt(seconds * rate));
            int channels = 2;
            int bytesPerSample = 2;
            int dataSize = frames * channels * bytesPerSample;
            using (FileStream fs = File.Create(path))
            {
                WriteAscii(fs, "RIFF");
                // The RIFF size counts everything after its own 8-byte header: "WAVE" (4 bytes),
                // the fmt chunk (24 bytes) and the data chunk header (8 bytes), 36 in all, plus
                // the sample data.
                WriteUInt32LE(fs, (uint)(36 + dataSize));
                WriteAscii(fs, "WAVE");
                WriteAscii(fs, "fmt ");
                WriteUInt32LE(fs, 16);
                WriteUInt16LE(fs, 1);
                WriteUInt16LE(fs, (ushort)channels);
                WriteUInt32LE(fs, (uint)rate);
                // The byte rate is rate * 4 and the block align is 4 bytes per stereo 16-bit
                // frame; format tag 1 means uncompressed PCM.
                WriteUInt32LE(fs, (uint)(rate * channels * bytesPerSample));
                WriteUInt16LE(fs, (ushort)(channels * bytesPerSample));
                WriteUInt16LE(fs, 16);
                WriteAscii(fs, "data");
                WriteUInt32LE(fs, (uint)dataSize);
                // Silence is written from a zero buffer of at most 8192 bytes, reused until
                // dataSize bytes have been written.
                byte[] zeros = new byte[Mathf.Min(8192, dataSize)];
                int remaining = dataSize;
                while (remaining > 0)
                {
                    int count = Mathf.Min(zeros.Length, remaining);
                    fs.Write(zeros, 0, count);
                    remaining -= count;
                }
            }
        }

        /// <summary>
        /// Clears and rebuilds the native schedule for one playback scope. It does nothing until
        /// the engine is initialized.
        /// </summary>
        private void ScheduleDawScopeToNative(DawPlaybackScope scope)
        {
            if (audioManager == null || !audioManager.IsInitialized)
                return;

            // Audio clips added by the previous pass are removed first, so repeated scheduling
            // does not stack copies of the same clip; the ID list is then emptied for this pass to
            // refill.
            scheduledNoteCount = 0;
            foreach (int clipId in nativeAudioClipIds)
                audioManager.RemoveAudioClip(clipId);
            nativeAudioClipIds.Clear();
            // Mixer channels are applied before any notes are sent, so the first notes already
            // play with the current mix.
            ApplyMixerChannelsToNative();

            // Full schedules the channel rack, the piano roll and every track-area layer;
            // TrackAreaSelectedLayer schedules only the selected track-area layer.
            if (scope == DawPlaybackScope.Full || scope == DawPlaybackScope.ChannelRack)
                ScheduleChannelRackToNative();
            if (scope == DawPlaybackScope.Full || scope == DawPlaybackScope.PianoRoll)
                SchedulePianoRollToNative();
            if (scope == DawPlaybackScope.Full || scope == DawPlaybackScope.TrackArea)
                ScheduleTrackAreaToNative(false);
            if (scope == DawPlaybackScope.TrackAreaSelectedLayer)
                ScheduleTrackAreaToNative(true);

            AppendLog("[Transport] Scope " + scope + ": enabled blocks/layers only.");
        }

        /// <summary>
        /// Schedules only the piano roll layers. Unlike ScheduleDawScopeToNative, it leaves any
        /// native audio clips and the mixer state as they are.
        /// </summary>
        private void ScheduleMidiToNative()
        {
            scheduledNoteCount = 0;
            SchedulePianoRollToNative();
            AppendLog("[MIDI Layers] Play: enabled layers only.");
        }

        /// <summary>
        /// Sends the notes of every enabled MIDI layer to that layer's native track, with start and
        /// length in samples.
        /// </summary>
        private void SchedulePianoRollToNative()
        {
            if (audioManager == null || !audioManager.IsInitialized)
                return;

            foreach (MidiLayerData layer in midiLayerManager.GetAllEnabledLayers())
            {
                int layerTrackId = TrackIdForLayer(layer);
                foreach (LayerMidiNoteData note in layer.notes)
                {
                    // Muted notes and notes that end before the playhead are skipped. Probability
                    // is rolled on each pass, so a note with probability 1 always plays and lower
                    // values drop it at random.
                    if (note.muted || note.EndBeat < playheadBeat || UnityEngine.Random.value > note.probability)
                        continue;

                    // The length is kept at least one sample, so very short notes still produce an
                    // on and off.
                    long startSample = BeatToSample(note.startBeat);
                    long lengthSamples = Math.Max(1L, BeatToSample(note.durationBeats));
                    // Velocity 0–127 is scaled to 0–1 for the native call, for example 100 ->
                    // about 0.787.
                    audioManager.ScheduleMidiNoteSamples(layerTrackId, note.channel, note.pitch, note.velocity / 127f, startSample, lengthSamples);
                    scheduledNoteCount++;
                }
            }
        }

        /// <summary>
        /// Schedules the step patterns of the channel rack, repeated every 4 beats from beat 0, for
        /// each channel that passes the enable, mute and solo checks.
        /// </summary>
        private void ScheduleChannelRackToNative()
        {
            // If any enabled channel is soloed, only soloed channels are scheduled.
            bool soloActive = false;
            foreach (ChannelRackChannelData channel in channelRackChannels)
            {
                if (channel.enabled && channel.solo)
                {
                    soloActive = true;
                    break;
                }
            }

            const float ChannelRackPatternBeats = 4f;
            // A pattern is 4 beats long, so each step is 4 / ChannelRackStepCount beats; with 16
            // steps that is 0.25 beats.
            float stepBeats = ChannelRackPatternBeats / ChannelRackStepCount;
            // Patterns are laid out to cover the song length, or at least one pattern past the
            // playhead when the song is shorter.
            float patternEnd = Mathf.Max(SongLengthBeats(), playheadBeat + ChannelRackPatternBeats);
            foreach (ChannelRackChannelData channel in channelRackChannels)
            {
                if (!channel.enabled || channel.mute || (soloActive && !channel.solo))
                    continue;

                EnsureChannelRackInstrumentLoaded(channel);
                int channelTrackId = ChannelRackTrackId(channel);
                // The loop runs one extra pattern past patternEnd. For example, with patternEnd 8
                // it schedules patterns starting at 0, 4, 8 and 12.
                for (float pattern = 0f; pattern <= patternEnd + ChannelRackPatternBeats; pattern += ChannelRackPatternBeats)
                {
                    for (int step = 0; step < channel.steps.Count; step++)
                    {
                        ChannelRackStepData stepData = channel.steps[step];
                        if (!stepData.active)
                            continue;

                        float startBeat = pattern + step * stepBeats;
                        // Steps that end before the playhead are skipped, so scheduling from
                        // mid-song does not replay earlier steps.
                        if (startBeat + stepBeats < playheadBeat)
                            continue;

                        // Notes go on MIDI channel 0 at the channel's fixed pitch, and each lasts
                        // 86% of a step, which leaves a gap before the next step.
                        audioManager.ScheduleMidiNoteSamples(
                            channelTrackId,
                            0,
                            channel.midiNote,
                            stepData.velocity / 127f,
                            BeatToSample(startBeat),
                            Math.Max(1L, BeatToSample(stepBeats * 0.86f)));
                        scheduledNoteCount++;
                    }
                }
            }
        }

        /// <summary>
        /// Schedules the clips of track-area layers; with selectedOnly only the layer matching
        /// selectedTrackAreaLayerId is used, and mute and solo are still checked.
        /// </summary>
        private void ScheduleTrackAreaToNative(bool selectedOnly)
        {
            bool soloActive = false;
            foreach (TrackAreaLayerData layer in trackAreaLayers)
            {
                // Solo is only looked for when scheduling all layers, so in selected-layer mode
                // another layer's solo does not silence the selected one.
                if (!selectedOnly && layer.enabled && layer.solo)
                {
                    soloActive = true;
                    break;
                }
            }

            foreach (TrackAreaLayerData layer in trackAreaLayers)
            {
                if (selectedOnly && layer.layerId != selectedTrackAreaLayerId)
                    continue;
                if (!layer.enabled || layer.mute || (soloActive && !layer.solo))
                    continue;

                EnsureTrackAreaInstrumentLoaded(layer);
                int trackAreaTrackId = TrackAreaTrackId(layer);
                foreach (TrackAreaClipData clip in layer.clips)
                {
                    if (clip.muted)
                        continue;
                    // Clips that end before the playhead are skipped as a whole.
                    if (clip.startBeat + clip.durationBeats < playheadBeat)
                        continue;

                    // Each clip kind has its own scheduler; any other kind schedules nothing.
                    if (clip.kind == TrackAreaClipKind.PianoRollRange)
                        ScheduleTrackAreaPianoClip(trackAreaTrackId, clip);
                    else if (clip.kind == TrackAreaClipKind.ChannelRackPattern)
                        ScheduleTrackAreaChannelRackClip(trackAreaTrackId, clip);
                    else if (clip.kind == TrackAreaClipKind.Audio)
                        ScheduleTrackAreaAudioClip(trackAreaTrackId, clip);
                }
            }
        }

        /// <summary>
        /// Plays the part of a MIDI layer that starts at clip.sourceStartBeat and spans
        /// clip.durationBeats, moved to start at clip.startBeat.
        /// </summary>
        private void ScheduleTrackAreaPianoClip(int nativeTrackId, TrackAreaClipData clip)
        {
            // If the source layer can't be found, the selected layer's notes are used instead.
            MidiLayerData source = midiLayerManager.FindLayer(clip.sourceLayerId) ?? midiLayerManager.GetSelectedLayer();
            foreach (LayerMidiNoteData note in source.notes)
            {
                if (note.muted)
                    continue;
                // Only notes starting inside the source window are used; a note starting before
                // sourceStartBeat is dropped even if it sounds into the window.
                float relative = note.startBeat - clip.sourceStartBeat;
                if (relative < 0f || relative > clip.durationBeats)
                    continue;
                float startBeat = clip.startBeat + relative;
                // Notes are cut at the clip's end. For example, with sourceStartBeat 8 and
                // duration 4, a 3-beat note at beat 10 has relative 2 and length min(3, 2) = 2. A
                // note exactly at the window's end gets length 0 and is skipped.
                float noteLength = Mathf.Min(note.durationBeats, clip.durationBeats - relative);
                if (startBeat + noteLength < playheadBeat || noteLength <= 0f)
                    continue;
                audioManager.ScheduleMidiNoteSamples(nativeTrackId, note.channel, note.pitch, note.velocity / 127f, BeatToSample(startBeat), Math.Max(1L, BeatToSample(noteLength)));
                scheduledNoteCount++;
            }
        }

        /// <summary>
        /// Repeats a channel rack channel's steps every 4 beats over the clip's length, placed from
        /// clip.startBeat; nothing is scheduled when the source channel is gone.
        /// </summary>
        private void ScheduleTrackAreaChannelRackClip(int nativeTrackId, TrackAreaClipData clip)
        {
            ChannelRackChannelData sourceChannel = FindChannelRackChannel(clip.sourceChannelId);
            if (sourceChannel == null)
                return;

            // This gives the same step length as the channel rack scheduler: 4 /
            // ChannelRackStepCount beats.
            float stepBeats = 1f / ChannelRackStepCount * 4f;
            const float ChannelRackPatternBeats = 4f;
            // Steps that fall at or beyond the clip's length are dropped. For example, a 6-beat
            // clip plays one full pattern and the first 2 beats of a second.
            for (float pattern = 0f; pattern <= clip.durationBeats; pattern += ChannelRackPatternBeats)
            {
                for (int step = 0; step < sourceChannel.steps.Count; step++)
                {
                    ChannelRackStepData stepData = sourceChannel.steps[step];
                    if (!stepData.active)
                        continue;

                    float relative = pattern + step * stepBeats;
                    if (relative >= clip.durationBeats)
                        continue;

                    float startBeat = clip.startBeat + relative;
                    if (startBeat + stepBeats < playheadBeat)
                        continue;

                    audioManager.ScheduleMidiNoteSamples(
                        nativeTrackId,
                        0,
                        sourceChannel.midiNote,
                        stepData.velocity / 127f,
                        BeatToSample(startBeat),
                        Math.Max(1L, BeatToSample(stepBeats * 0.86f)));
                    scheduledNoteCount++;
                }
            }
        }

        /// <summary>
        /// Adds an audio file clip to the native track; a missing or blank file path, or an engine
        /// that is not ready, adds nothing.
        /// </summary>
        private void ScheduleTrackAreaAudioClip(int nativeTrackId, TrackAreaClipData clip)
        {
            if (audioManager == null || !audioManager.IsInitialized || string.IsNullOrWhiteSpace(clip.audioFilePath) || !File.Exists(clip.audioFilePath))
                return;

            long startSample = BeatToSample(clip.startBeat);
            // The source offset in seconds becomes source samples at the file's own rate, for
            // example 0.5 s at 44100 Hz -> 22050. An unknown rate gives offset 0.
            long offset = clip.audioSourceSampleRate > 0 ? (long)Math.Round(Mathf.Max(0f, clip.sourceOffsetSeconds) * clip.audioSourceSampleRate) : 0L;
            // The length is what is left of the file after the offset, at least 1 sample; for
            // example 88200 - 22050 = 66150. When the file length is unknown, 0 is passed.
            long length = clip.audioLengthSamples > 0L ? Math.Max(1L, clip.audioLengthSamples - offset) : 0L;
            // Only clips the native side accepted are recorded, so the next full scheduling pass
            // removes exactly those.
            if (audioManager.AddAudioClip(clip.clipId, nativeTrackId, clip.audioFilePath, startSample, offset, length))
            {
                nativeAudioClipIds.Add(clip.clipId);
                scheduledNoteCount++;
            }
        }

        /// <summary>
        /// Stops playback and unloads the instrument on trackId, then resets the active instrument
        /// state. It returns false and leaves that state unchanged when something was loaded but
        /// the unload could not be confirmed.
        /// </summary>
        private bool PrepareExclusiveInstrumentChange()
        {
            bool pluginLoadedBeforeChange = activeInstrumentFormat != "none" || !string.IsNullOrWhiteSpace(loadedVst3Path);
            bool wasVst3Loaded = activeInstrumentFormat == "VST3" || !string.IsNullOrWhiteSpace(loadedVst3Path);
            bool instrumentCleared = !pluginLoadedBeforeChange;
            bool vst3Cleared = !wasVst3Loaded;

            // Without an initialized engine, nothing is unloaded, so if an instrument or VST3 is
            // recorded as loaded, the check below blocks the change.
            if (audioManager != null && audioManager.IsInitialized)
            {
                audioManager.StopTransport();
                StopAllActiveMidiNotes();
                instrumentCleared = audioManager.ClearTrackInstrument(trackId);
                vst3Cleared = audioManager.UnloadVST3ForTrack(trackId);
            }

            // The unload counts as confirmed when nothing was loaded, when the track instrument
            // was cleared, or when a VST3 was loaded and its unload succeeded.
            bool unloadConfirmed = !pluginLoadedBeforeChange || instrumentCleared || (wasVst3Loaded && vst3Cleared);
            if (pluginLoadedBeforeChange && !unloadConfirmed)
            {
                AppendLog("Error: the active DLL did not confirm the previous instrument unload; load blocked to avoid layered instruments.");
                return false;
            }

            if (pluginLoadedBeforeChange)
                AppendLog("[BasicPianoRoll] Previous instrument unloaded.");

            // "none" is the marker that pluginLoadedBeforeChange checks for on the next change.
            activeInstrument = "none";
            activeInstrumentFormat = "none";
            loadedVst3Path = string.Empty;
            loadedVst3Name = string.Empty;
            instrumentOk = false;
            HideVst3Window();
            return true;
        }

        /// <summary>
        /// Releases sounding layer notes, but only while the engine is running.
        /// </summary>
        private void StopAllActiveMidiNotes()
        {
            if (audioManager == null || !audioManager.IsInitialized)
                return;
            StopAllLayerMidiNotes();
        }

        /// <summary>
        /// Counts supported instrument files under instrumentsRootPath, up to 5000, and shows the
        /// result in the label when one is assigned; a missing folder gives 0.
        /// </summary>
        private void ScanInstalledInstruments()
        {
            installedInstrumentCount = 0;
            if (Directory.Exists(instrumentsRootPath))
                installedInstrumentCount = CountInstrumentFiles(instrumentsRootPath, 5000);
            if (installedInstrumentsText != null)
                installedInstrumentsText.text = "Installed instruments: " + installedInstrumentCount;
            AppendLog("[BasicPianoRoll] Installed instruments: " + installedInstrumentCount);
        }

        /// <summary>
        /// Walks the folder tree depth-first with an explicit stack instead of recursion, and stops
        /// once maxFiles supported files are counted.
        /// </summary>
        private int CountInstrumentFiles(string root, int maxFiles)
        {
            int count = 0;
            Stack<string> folders = new Stack<string>();
            folders.Push(root);
            while (folders.Count > 0 && count < maxFiles)
            {
                string folder = folders.Pop();
                IEnumerable<string> files;
                // A folder that can't be listed counts as empty, so one unreadable folder does not
                // stop the scan.
                try { files = Directory.EnumerateFiles(folder); }
                catch { files = Array.Empty<string>(); }
                foreach (string file in files)
                {
                    if (IsSupportedInstrumentPath(file))
                    {
                        count++;
                        if (count >= maxFiles)
                            break;
                    }
                }

                IEnumerable<string> subfolders;
                try { subfolders = Directory.EnumerateDirectories(folder); }
                catch { subfolders = Array.Empty<string>(); }
                // Subfolders are pushed after the files are counted, so each is visited on a later
                // pass of the loop.
                foreach (string child in subfolders)
                    folders.Push(child);
            }
            return count;
        }

        /// <summary>
        /// Creates the browser window on first use, brings it to the front, draws it, and starts a
        /// plugin scan each time it is opened.
        /// </summary>
        public void OpenVst3Browser()
        {
            if (vst3BrowserRoot == null)
            {
                vst3BrowserRoot = CreateLayer(contentRoot, "VST3Browser", new Vector2(TrackAreaLeftX, ChannelRackTopY), new Vector2(900f, 600f), new Color(0.055f, 0.068f, 0.078f, 0.98f));
            }
            vst3BrowserRoot.SetAsLastSibling();
            DrawVst3BrowserWindow();
            StartVst3BrowserScan();
        }

        /// <summary>
        /// Destroys the window and clears every reference into it, so the draw and scroll methods
        /// see a closed browser and return early or rebuild it.
        /// </summary>
        private void CloseVst3Browser()
        {
            if (vst3BrowserRoot != null)
            {
                Destroy(vst3BrowserRoot.gameObject);
                vst3BrowserRoot = null;
                vst3BrowserListRoot = null;
                vst3BrowserStatusText = null;
                vst3BrowserScrollbar = null;
                AppendLog("[VST3 Browser] Window closed.");
            }
        }

        /// <summary>
        /// Rebuilds the whole browser UI: title bar with drag handling and buttons, selection and
        /// status lines, a masked viewport with the plugin list, and a vertical scrollbar.
        /// </summary>
        private void DrawVst3BrowserWindow()
        {
            if (vst3BrowserRoot == null)
                return;

            // Old children are destroyed first, so each redraw starts empty and nothing from
            // earlier draws is left behind.
            ClearChildren(vst3BrowserRoot);
            RectTransform titleBar = CreateLayer(
                vst3BrowserRoot,
                "TitleBar",
                new Vector2(0f, 0f),
                new Vector2(900f, 38f),
                new Color(0.105f, 0.130f, 0.145f, 1f));
            titleBar.GetComponent<Image>().raycastTarget = true;
            // Dragging the title bar moves the window through the begin-drag and drag handlers.
            EventTrigger trigger = titleBar.gameObject.AddComponent<EventTrigger>();
            AddTrigger(trigger, EventTriggerType.BeginDrag, BeginVst3BrowserWindowDrag);
            AddTrigger(trigger, EventTriggerType.Drag, DragVst3BrowserWindow);
            CreateText(titleBar, "Title", "VST3 Browser", 16, FontStyle.Bold, new Vector2(14f, -6f), new Vector2(210f, 26f), new Color(0.94f, 0.98f, 1f, 1f)).alignment = TextAnchor.MiddleLeft;
            CreateButton(titleBar, "OpenVST", "Open VST", new Vector2(596f, -6f), new Vector2(96f, 26f), OpenVstFromBrowser, "Open the real native GUI for the active or selected VST3.");
            CreateButton(titleBar, "Rescan", "Rescan", new Vector2(706f, -6f), new Vector2(88f, 26f), StartVst3BrowserScan, "Scan standard Windows VST3 folders again.");
            CreateButton(titleBar, "Close", "X", new Vector2(852f, -6f), new Vector2(32f, 26f), CloseVst3Browser, "Close VST3 Browser.");

            string selected = string.IsNullOrWhiteSpace(selectedVst3Name) ? "Selected: none" : "Selected: " + selectedVst3Name;
            CreateText(vst3BrowserRoot, "Selected", selected, 11, FontStyle.Bold, new Vector2(16f, -46f), new Vector2(420f, 22f), new Color(1f, 0.78f, 0.45f, 1f)).alignment = TextAnchor.MiddleLeft;
            vst3BrowserStatusText = CreateText(vst3BrowserRoot, "Status", vst3BrowserStatus, 11, FontStyle.Normal, new Vector2(452f, -46f), new Vector2(420f, 22f), new Color(0.82f, 0.93f, 1f, 1f));
            vst3BrowserStatusText.alignment = TextAnchor.MiddleRight;

            RectTransform viewport = CreateLayer(vst3BrowserRoot, "Viewport", new Vector2(16f, -78f), new Vector2(836f, 498f), new Color(0.035f, 0.045f, 0.052f, 1f));
            viewport.gameObject.AddComponent<RectMask2D>();
            // The list is never shorter than the 498-pixel viewport, so a short list has nothing
            // to scroll.
            float contentHeight = Mathf.Max(498f, GetVst3BrowserContentHeight());
            float scrollablePixels = Mathf.Max(0f, contentHeight - 498f);
            // Scroll value 1 is the top: for example, content 998 gives 500 scrollable pixels,
            // value 1 -> offset 0, and value 0 -> offset 500, which shows the bottom.
            float y = (1f - Mathf.Clamp01(vst3BrowserScrollValue)) * scrollablePixels;
            vst3BrowserListRoot = CreateLayer(viewport, "PluginList", new Vector2(0f, y), new Vector2(836f, contentHeight), new Color(0f, 0f, 0f, 0f));
            DrawVst3BrowserList(vst3BrowserListRoot);

            vst3BrowserScrollbar = CreateScrollbar(vst3BrowserRoot, "VST3BrowserScroll", new Vector2(862f, -78f), new Vector2(14f, 498f), true);
            vst3BrowserScrollbar.direction = Scrollbar.Direction.BottomToTop;
            // The thumb size is the visible fraction, for example 498 / 998 ≈ 0.5.
            vst3BrowserScrollbar.size = contentHeight <= 498f ? 1f : Mathf.Clamp01(498f / contentHeight);
            vst3BrowserScrollbar.value = Mathf.Clamp01(vst3BrowserScrollValue);
            // The listener is added after the value is set, so that assignment does not call
            // SetVst3BrowserScroll during the draw.
            vst3BrowserScrollbar.onValueChanged.AddListener(SetVst3BrowserScroll);
        }

        /// <summary>
        /// Lays out the scan notice, then one header button per category and, under expanded
        /// categories, one row per plugin, moving down from y = -10.
        /// </summary>
        private void DrawVst3BrowserList(Transform parent)
        {
            float y = -10f;
            if (vst3BrowserScanRunning)
            {
                CreateText(parent, "Scanning", "Scanning VST3 plugins asynchronously...", 12, FontStyle.Bold, new Vector2(14f, y), new Vector2(520f, 24f), new Color(1f, 0.78f, 0.45f, 1f)).alignment = TextAnchor.MiddleLeft;
                y -= 34f;
            }

            // With no results and no scan running, only the empty hint is shown.
            if (scannedVst3.Count == 0 && !vst3BrowserScanRunning)
            {
                CreateText(parent, "Empty", "No VST3 plugins found yet. Open this window or press Rescan.", 12, FontStyle.Normal, new Vector2(14f, y), new Vector2(720f, 40f), new Color(0.80f, 0.86f, 0.88f, 1f)).alignment = TextAnchor.UpperLeft;
                return;
            }

            List<string> categories = GetVst3BrowserCategories();
            for (int i = 0; i < categories.Count; i++)
            {
                string category = categories[i];
                bool expanded = expandedVst3BrowserCategories.Contains(category);
                string marker = expanded ? "- " : "+ ";
                string categoryTitle = marker + category + " (" + CountVst3Category(category) + ")";
                // Each button's closure keeps its own category or entry, so clicking it acts on
                // that row.
                string capturedCategory = category;
                CreateButton(parent, "Category_" + i, categoryTitle, new Vector2(10f, y), new Vector2(806f, 28f), () => ToggleVst3BrowserCategory(capturedCategory), "Expand or collapse this VST3 category.");
                y -= 34f;

                if (!expanded)
                    continue;

                for (int e = 0; e < scannedVst3.Count; e++)
                {
                    Vst3Entry entry = scannedVst3[e];
                    if (!string.Equals(entry.category, category, StringComparison.OrdinalIgnoreCase))
                        continue;
                    bool loaded = string.Equals(entry.path, loadedVst3Path, StringComparison.OrdinalIgnoreCase);
                    bool selected = string.Equals(entry.path, selectedVst3Path, StringComparison.OrdinalIgnoreCase);
                    // The loaded plugin's row color wins over the selected row color.
                    Color rowColor = loaded ? new Color(0.12f, 0.18f, 0.13f, 1f) : selected ? new Color(0.14f, 0.16f, 0.19f, 1f) : new Color(0.075f, 0.091f, 0.102f, 1f);
                    RectTransform row = CreateLayer(parent, "Plugin_" + e, new Vector2(22f, y), new Vector2(792f, 66f), rowColor);
                    CreateText(row, "Name", entry.name + (loaded ? " [loaded]" : string.Empty), 12, FontStyle.Bold, new Vector2(10f, -6f), new Vector2(520f, 22f), new Color(0.94f, 0.98f, 1f, 1f)).alignment = TextAnchor.MiddleLeft;
                    CreateText(row, "Path", entry.path, 9, FontStyle.Normal, new Vector2(10f, -30f), new Vector2(610f, 28f), new Color(0.72f, 0.80f, 0.84f, 1f)).alignment = TextAnchor.UpperLeft;
                    Vst3Entry captured = entry;
                    CreateButton(row, "LoadVST3", "Load VST3", new Vector2(646f, -18f), new Vector2(118f, 30f), () => LoadVst3FromBrowser(captured), "Load this VST3 into the active piano roll layer and open its native GUI.");
                    y -= 72f;
                }
            }
        }

        /// <summary>
        /// Must match DrawVst3BrowserList's spacing: 34 pixels per category header and for the
        /// scanning line, 72 per plugin row in expanded categories, plus 24 for the top padding.
        /// </summary>
        private float GetVst3BrowserContentHeight()
        {
            float height = 24f;
            List<string> categories = GetVst3BrowserCategories();
            foreach (string category in categories)
            {
                height += 34f;
                if (expandedVst3BrowserCategories.Contains(category))
                    height += CountVst3Category(category) * 72f;
            }
            if (vst3BrowserScanRunning)
                height += 34f;
            return height;
        }

        /// <summary>
        /// Returns the distinct categories sorted without regard to case, with blank categories
        /// shown as "VST3".
        /// </summary>
        private List<string> GetVst3BrowserCategories()
        {
            List<string> categories = new List<string>();
            foreach (Vst3Entry entry in scannedVst3)
            {
                string category = string.IsNullOrWhiteSpace(entry.category) ? "VST3" : entry.category;
                if (!categories.Contains(category))
                    categories.Add(category);
            }
            categories.Sort(StringComparer.OrdinalIgnoreCase);
            return categories;
        }

        /// <summary>
        /// Counts entries whose category equals the given one, ignoring case.
        /// </summary>
        private int CountVst3Category(string category)
        {
            int count = 0;
            foreach (Vst3Entry entry in scannedVst3)
            {
                if (string.Equals(entry.category, category, StringComparison.OrdinalIgnoreCase))
                    count++;
            }
            return count;
        }

        /// <summary>
        /// Flips the category between expanded and collapsed, then redraws, since the content
        /// height changes.
        /// </summary>
        private void ToggleVst3BrowserCategory(string category)
        {
            if (expandedVst3BrowserCategories.Contains(category))
                expandedVst3BrowserCategories.Remove(category);
            else
                expandedVst3BrowserCategories.Add(category);
            DrawVst3BrowserWindow();
        }

        /// <summary>
        /// Moves the list with the same formula used when drawing, taking the content height from
        /// the list's current height.
        /// </summary>
        private void SetVst3BrowserScroll(float value)
        {
            vst3BrowserScrollValue = Mathf.Clamp01(value);
            if (vst3BrowserListRoot != null)
                vst3BrowserListRoot.anchoredPosition = new Vector2(0f, (1f - vst3BrowserScrollValue) * Mathf.Max(0f, vst3BrowserListRoot.sizeDelta.y - 498f));
        }

        /// <summary>
        /// Records the pointer in contentRoot's local space and the window's position at drag
        /// start; the null camera argument is the one used for a screen-space overlay canvas.
        /// </summary>
        private void BeginVst3BrowserWindowDrag(BaseEventData data)
        {
            if (vst3BrowserRoot == null)
                return;
            RectTransformUtility.ScreenPointToLocalPointInRectangle(contentRoot, ((PointerEventData)data).position, null, out vst3BrowserWindowDragStartPointer);
            vst3BrowserWindowDragStartPosition = vst3BrowserRoot.anchoredPosition;
            vst3BrowserRoot.SetAsLastSibling();
        }
    }
}
