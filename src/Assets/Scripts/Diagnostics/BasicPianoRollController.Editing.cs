/*
 * Restores editor state after a project load and implements the piano-roll editing commands. The
 * restore helpers rebuild the selected-id set from the notes' saved flags. They reset each id
 * counter to one past the largest id in use, and reload the instruments of layers, channels and
 * track layers through the audio manager, starting the engine when needed. Most editing commands
 * follow one pattern: choose targets with GetEditableSelection or GetEditableSelectionOrAll, push
 * a clone of the notes list onto the undo stack, change notes in place, log, and refresh. Undo and
 * redo move whole cloned note lists between two stacks, and every new snapshot empties the redo
 * stack.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using DAWCito.Data;
using DAWCito.PianoRoll;
using UnityEngine;

namespace DAWCito.Diagnostics
{
    public sealed partial class BasicPianoRollController : MonoBehaviour
    {
        /// <summary>
        /// Collects the ids of every project note whose saved selected flag is set, across all MIDI
        /// layers, skipping null layers and null notes.
        /// </summary>
        private void RestoreSelectionFromProject(ProjectData project)
        {
            selectedNoteIds.Clear();
            for (int layerIndex = 0; layerIndex < project.midiLayers.Count; layerIndex++)
            {
                MidiLayerProjectData layer = project.midiLayers[layerIndex];
                if (layer == null)
                {
                    continue;
                }
                foreach (MidiLayerNoteProjectData note in layer.notes)
                {
                    if (note != null && note.selected)
                    {
                        selectedNoteIds.Add(note.noteId);
                    }
                }
            }
            // selectedNote is not reset here, so when no id matches, GetEditableSelection's
            // fallback can still return the previous selectedNote if that note is still in notes.
            selectedNote = GetEditableSelection().Count > 0 ? GetEditableSelection()[0] : null;
        }

        /// <summary>
        /// Resets nextNoteId to one past the largest noteId across all layers, or 1 when there are
        /// no notes; ids 3 and 9 give 10. Because it starts at 1, ids of zero or below never pull
        /// it lower.
        /// </summary>
        private void RecalculateNextNoteId()
        {
            nextNoteId = 1;
            foreach (MidiLayerData layer in midiLayerManager.Layers)
            {
                if (layer == null)
                {
                    continue;
                }
                foreach (LayerMidiNoteData note in layer.notes)
                {
                    if (note != null)
                    {
                        nextNoteId = Mathf.Max(nextNoteId, note.noteId + 1);
                    }
                }
            }
        }

        /// <summary>
        /// Applies the same one-past-the-maximum rule to channel ids, track layer numbers and clip
        /// ids, each with a floor of 1. Clip ids are scanned across every track layer, so a single
        /// clip counter is shared by all of them.
        /// </summary>
        private void RecalculateDawBlockIds()
        {
            nextChannelRackChannelId = 1;
            foreach (ChannelRackChannelData channel in channelRackChannels)
            {
                if (channel != null)
                {
                    nextChannelRackChannelId = Mathf.Max(nextChannelRackChannelId, channel.channelId + 1);
                }
            }

            nextTrackAreaLayerNumber = 1;
            nextTrackAreaClipId = 1;
            foreach (TrackAreaLayerData layer in trackAreaLayers)
            {
                if (layer == null)
                {
                    continue;
                }
                nextTrackAreaLayerNumber = Mathf.Max(nextTrackAreaLayerNumber, layer.layerNumber + 1);
                foreach (TrackAreaClipData clip in layer.clips)
                {
                    if (clip != null)
                    {
                        nextTrackAreaClipId = Mathf.Max(nextTrackAreaClipId, clip.clipId + 1);
                    }
                }
            }
        }

        /// <summary>
        /// Only layers with a non-blank vstPath are attempted. A failed load is logged and the loop
        /// moves on, so one missing plugin does not block the other layers.
        /// </summary>
        private void RestoreProjectLayerInstruments()
        {
            foreach (MidiLayerData layer in midiLayerManager.Layers)
            {
                if (layer == null || string.IsNullOrWhiteSpace(layer.vstPath))
                {
                    continue;
                }

                if (!TryLoadProjectLayerInstrument(layer))
                {
                    AppendLog("[Project] Layer instrument not loaded: " + layer.layerName + " -> " + layer.vstPath);
                }
            }
        }

        /// <summary>
        /// Runs after the channel rack and track area lists are in place, then pushes the mixer
        /// state to the native side once every instrument has been attempted.
        /// </summary>
        private void RestoreDawBlockInstruments()
        {
            foreach (ChannelRackChannelData channel in channelRackChannels)
            {
                EnsureChannelRackInstrumentLoaded(channel);
            }
            foreach (TrackAreaLayerData layer in trackAreaLayers)
            {
                EnsureTrackAreaInstrumentLoaded(layer);
            }
            ApplyMixerChannelsToNative();
        }

        /// <summary>
        /// Returns false without touching vstLoaded when the layer or its path is missing. When the
        /// path names neither a file nor a directory, it also clears vstLoaded. Both checks are
        /// made because a plugin path may point at a directory.
        /// </summary>
        private bool TryLoadProjectLayerInstrument(MidiLayerData layer)
        {
            if (layer == null || string.IsNullOrWhiteSpace(layer.vstPath))
            {
                return false;
            }

            if (!File.Exists(layer.vstPath) && !Directory.Exists(layer.vstPath))
            {
                layer.vstLoaded = false;
                return false;
            }

            // Starts the engine on demand. The second check below covers a start that did not
            // succeed.
            if (audioManager == null || !audioManager.IsInitialized)
            {
                InitEngine();
            }

            if (audioManager == null || !audioManager.IsInitialized)
            {
                return false;
            }

            bool loaded = false;
            // A .vst3 path goes to LoadVST3 under the layer's plugin id. Other supported formats
            // load straight into the track. If a .wav file fails that route, the track gets a new
            // sampler instrument and the file is retried with LoadSample.
            int nativeTrackId = TrackIdForLayer(layer);
            if (IsVst3Path(layer.vstPath))
            {
                loaded = audioManager.LoadVST3(PluginIdForLayer(layer), layer.vstPath, nativeTrackId);
            }
            else if (IsSupportedInstrumentPath(layer.vstPath))
            {
                loaded = audioManager.LoadInstrumentToTrack(nativeTrackId, layer.vstPath, defaultInstrumentRootNote);
                if (!loaded && Path.GetExtension(layer.vstPath).Equals(".wav", StringComparison.OrdinalIgnoreCase))
                {
                    audioManager.CreateSamplerInstrument(nativeTrackId);
                    loaded = audioManager.LoadSample(nativeTrackId, layer.vstPath, defaultInstrumentRootNote);
                }
            }

            // On success, the layer's volume, pan, mute, solo and envelope are applied, and the
            // layer becomes the active instrument shown in the status fields. During a restore of
            // several layers, the last one that loads wins.
            layer.vstLoaded = loaded;
            if (loaded)
            {
                audioManager.SetMixerChannel(nativeTrackId, layer.volume, layer.pan, layer.mute, layer.solo);
                ApplySamplerEnvelopeToLayer(layer, false);
                activeInstrument = layer.vstPath;
                // Non-VST3 formats are named by their upper-cased extension without the dot, so a
                // path ending in ".sf2" gives "SF2".
                activeInstrumentFormat = IsVst3Path(layer.vstPath) ? "VST3" : Path.GetExtension(layer.vstPath).TrimStart('.').ToUpperInvariant();
                loadedVst3Path = IsVst3Path(layer.vstPath) ? layer.vstPath : string.Empty;
                loadedVst3Name = IsVst3Path(layer.vstPath) ? layer.vstName : string.Empty;
                instrumentOk = true;
            }
            return loaded;
        }

        /// <summary>
        /// Resets the status fields to "none", then takes them from the first layer with a
        /// non-blank path. instrumentOk copies that layer's vstLoaded flag rather than loading
        /// anything.
        /// </summary>
        private void UpdateActiveInstrumentFromLayers()
        {
            activeInstrument = "none";
            activeInstrumentFormat = "none";
            loadedVst3Path = string.Empty;
            loadedVst3Name = string.Empty;
            instrumentOk = false;
            foreach (MidiLayerData layer in midiLayerManager.Layers)
            {
                if (layer != null && !string.IsNullOrWhiteSpace(layer.vstPath))
                {
                    activeInstrument = layer.vstPath;
                    activeInstrumentFormat = IsVst3Path(layer.vstPath) ? "VST3" : Path.GetExtension(layer.vstPath).TrimStart('.').ToUpperInvariant();
                    loadedVst3Path = IsVst3Path(layer.vstPath) ? layer.vstPath : string.Empty;
                    loadedVst3Name = IsVst3Path(layer.vstPath) ? layer.vstName : string.Empty;
                    instrumentOk = layer.vstLoaded;
                    break;
                }
            }
        }

        /// <summary>
        /// Only the extension is checked, with case ignored, so "Synth.VST3" counts as VST3.
        /// </summary>
        private static bool IsVst3Path(string path)
        {
            return !string.IsNullOrWhiteSpace(path) && Path.GetExtension(path).Equals(".vst3", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Writes "#" plus eight hex digits, so alpha is kept in the saved string.
        /// </summary>
        private static string ColorToProjectString(Color color)
        {
            return "#" + ColorUtility.ToHtmlStringRGBA(color);
        }

        /// <summary>
        /// Unparseable or blank strings fall back to a color derived from the index. The hue
        /// advances 0.17 per index and wraps, so index 2 gives hue 0.34 and index 6 gives 1.02 % 1
        /// = 0.02.
        /// </summary>
        private static Color ParseProjectColor(string color, int index)
        {
            Color parsed;
            if (!string.IsNullOrWhiteSpace(color) && ColorUtility.TryParseHtmlString(color, out parsed))
            {
                return parsed;
            }
            return Color.HSVToRGB((index * 0.17f) % 1f, 0.65f, 0.95f);
        }

        /// <summary>
        /// Each tool command only sets currentTool and logs through SetTool.
        /// </summary>
        public void ToolSelect()
        {
            SetTool(BasicTool.Select, "Select");
        }

        public void ToolPencil()
        {
            SetTool(BasicTool.Pencil, "Pencil");
        }

        public void ToolErase()
        {
            SetTool(BasicTool.Erase, "Erase");
        }

        /// <summary>
        /// The cut command selects the Slice tool.
        /// </summary>
        public void ToolCut()
        {
            SetTool(BasicTool.Slice, "Slice");
        }

        public void ToolMove()
        {
            SetTool(BasicTool.Move, "Move");
        }

        public void ToolResize()
        {
            SetTool(BasicTool.Resize, "Resize");
        }

        public void ToolMute()
        {
            SetTool(BasicTool.Mute, "Mute");
        }

        public void ToolPaint()
        {
            SetTool(BasicTool.Paint, "Paint");
        }

        public void ToolZoom()
        {
            SetTool(BasicTool.Zoom, "Zoom");
        }

        /// <summary>
        /// Each call flips the velocity editor, but the tool is set to Velocity even when the
        /// editor is being turned off.
        /// </summary>
        public void ToolVelocity()
        {
            velocityEditorActive = !velocityEditorActive;
            SetTool(BasicTool.Velocity, "Velocity");
            AppendLog("Velocity editor " + (velocityEditorActive ? "enabled." : "disabled."));
            RefreshAll();
        }

        public void ToggleLogPanel()
        {
            visibleLogPanelEnabled = !visibleLogPanelEnabled;
            if (logPanelRoot != null)
            {
                logPanelRoot.gameObject.SetActive(visibleLogPanelEnabled);
            }
            AppendLog("Visible log " + (visibleLogPanelEnabled ? "enabled." : "disabled."));
        }

        /// <summary>
        /// Removes the targets from notes by reference. No undo snapshot is taken when there is
        /// nothing to delete.
        /// </summary>
        public void DeleteSelected()
        {
            List<LayerMidiNoteData> targets = GetEditableSelection();
            if (targets.Count == 0)
            {
                return;
            }
            SaveUndoSnapshot();
            foreach (LayerMidiNoteData target in targets)
            {
                notes.Remove(target);
            }
            AppendLog("Delete: removed " + targets.Count + " note(s).");
            ClearSelection();
            RefreshAll();
        }

        /// <summary>
        /// Takes one grid step off each length, with one step as the minimum. With snap 0.25, a
        /// 0.3-beat note becomes max(0.25, 0.05) = 0.25.
        /// </summary>
        public void ShortenSelected()
        {
            List<LayerMidiNoteData> targets = GetEditableSelection();
            if (targets.Count == 0)
            {
                return;
            }
            SaveUndoSnapshot();
            foreach (LayerMidiNoteData target in targets)
            {
                target.durationBeats = Mathf.Max(snapBeats, target.durationBeats - snapBeats);
            }
            AppendLog("Resize: shortened " + targets.Count + " note(s).");
            RefreshAll();
        }

        public void LengthenSelected()
        {
            List<LayerMidiNoteData> targets = GetEditableSelection();
            if (targets.Count == 0)
            {
                return;
            }
            SaveUndoSnapshot();
            foreach (LayerMidiNoteData target in targets)
            {
                target.durationBeats += snapBeats;
            }
            AppendLog("Resize: lengthened " + targets.Count + " note(s).");
            RefreshAll();
        }

        /// <summary>
        /// Acts on every note when nothing is selected. Starts go through Snap, and lengths are
        /// floored at one grid step so no note collapses to zero.
        /// </summary>
        public void Quantize()
        {
            List<LayerMidiNoteData> targets = GetEditableSelectionOrAll();
            SaveUndoSnapshot();
            foreach (LayerMidiNoteData target in targets)
            {
                target.startBeat = Snap(target.startBeat);
                target.durationBeats = Mathf.Max(snapBeats, Snap(target.durationBeats));
            }
            AppendLog("Quantize applied to " + targets.Count + " note(s).");
            RefreshAll();
        }

        /// <summary>
        /// The current notes are saved to the redo stack before the popped snapshot replaces them,
        /// so Redo can return to this state.
        /// </summary>
        public void Undo()
        {
            if (undoStack.Count == 0)
            {
                AppendLog("Undo: nothing to undo.");
                return;
            }
            redoStack.Push(CloneNotes(notes));
            RestoreNotes(undoStack.Pop());
            AppendLog("Undo.");
            RefreshAll();
        }

        /// <summary>
        /// Mirrors Undo: the current notes go back onto the undo stack directly, so the redo stack
        /// is not cleared here.
        /// </summary>
        public void Redo()
        {
            if (redoStack.Count == 0)
            {
                AppendLog("Redo: nothing to redo.");
                return;
            }
            undoStack.Push(CloneNotes(notes));
            RestoreNotes(redoStack.Pop());
            AppendLog("Redo.");
            RefreshAll();
        }

        public void CutSelection()
        {
            CopySelection();
            DeleteSelected();
            AppendLog("Cut.");
        }

        /// <summary>
        /// Replaces the clipboard with a Clone of each note in the current selection. An empty
        /// selection leaves the clipboard empty.
        /// </summary>
        public void CopySelection()
        {
            clipboardNotes.Clear();
            foreach (LayerMidiNoteData note in GetEditableSelection())
            {
                clipboardNotes.Add(note.Clone());
            }
            AppendLog("Copy: " + clipboardNotes.Count + " note(s).");
        }

        /// <summary>
        /// Keeps the spacing between notes, but moves the earliest note to the playhead. Clipboard
        /// starts 2 and 2.5 with the playhead at 8 give 8 and 8.5. Starts are clamped at 0. The
        /// pasted notes get fresh ids and become the new selection.
        /// </summary>
        public void PasteClipboard()
        {
            if (clipboardNotes.Count == 0)
            {
                AppendLog("Paste: clipboard is empty.");
                return;
            }
            SaveUndoSnapshot();
            ClearSelection();
            float minBeat = float.MaxValue;
            foreach (LayerMidiNoteData clipboardNote in clipboardNotes)
            {
                minBeat = Mathf.Min(minBeat, clipboardNote.startBeat);
            }
            foreach (LayerMidiNoteData clipboardNote in clipboardNotes)
            {
                LayerMidiNoteData pasted = clipboardNote.Clone();
                pasted.noteId = nextNoteId++;
                pasted.startBeat = Mathf.Max(0f, playheadBeat + clipboardNote.startBeat - minBeat);
                notes.Add(pasted);
                selectedNoteIds.Add(pasted.noteId);
                selectedNote = pasted;
            }
            AppendLog("Paste: " + clipboardNotes.Count + " note(s).");
            RefreshAll();
        }

        /// <summary>
        /// Each copy gets a fresh id and starts one grid step after its source. The copies replace
        /// the originals as the selection.
        /// </summary>
        public void DuplicateSelected()
        {
            List<LayerMidiNoteData> targets = GetEditableSelection();
            if (targets.Count == 0)
            {
                return;
            }
            SaveUndoSnapshot();
            ClearSelection();
            foreach (LayerMidiNoteData target in targets)
            {
                LayerMidiNoteData copy = target.Clone();
                copy.noteId = nextNoteId++;
                copy.startBeat += snapBeats;
                notes.Add(copy);
                selectedNoteIds.Add(copy.noteId);
                selectedNote = copy;
            }
            AppendLog("Duplicate: " + targets.Count + " note(s).");
            RefreshAll();
        }

        /// <summary>
        /// selectedNote ends on the last note in list order.
        /// </summary>
        public void SelectAll()
        {
            selectedNoteIds.Clear();
            foreach (LayerMidiNoteData note in notes)
            {
                selectedNoteIds.Add(note.noteId);
                selectedNote = note;
            }
            AppendLog("Select All: " + selectedNoteIds.Count + " note(s).");
            RefreshAll();
        }

        /// <summary>
        /// Builds the complement into a separate set first, because selectedNoteIds is read while
        /// iterating. selectedNote becomes the last newly selected note, or null when every note
        /// was selected.
        /// </summary>
        public void InvertSelection()
        {
            HashSet<int> inverted = new HashSet<int>();
            foreach (LayerMidiNoteData note in notes)
            {
                if (!selectedNoteIds.Contains(note.noteId))
                {
                    inverted.Add(note.noteId);
                    selectedNote = note;
                }
            }
            selectedNoteIds.Clear();
            foreach (int noteId in inverted)
            {
                selectedNoteIds.Add(noteId);
            }
            if (selectedNoteIds.Count == 0)
            {
                selectedNote = null;
            }
            AppendLog("Invert Selection: " + selectedNoteIds.Count + " note(s).");
            RefreshAll();
        }

        public void Humanize()
        {
            ApplyTimingJitter(0.035f, "Humanize");
        }

        /// <summary>
        /// The integer Range excludes its upper bound, so velocity moves by -18 to +18 and stays
        /// within 1 to 127. Probability moves by -0.15 to +0.16 and is clamped to 0 to 1.
        /// </summary>
        public void Randomize()
        {
            List<LayerMidiNoteData> targets = GetEditableSelectionOrAll();
            SaveUndoSnapshot();
            foreach (LayerMidiNoteData target in targets)
            {
                target.velocity = Mathf.Clamp(target.velocity + UnityEngine.Random.Range(-18, 19), 1, 127);
                target.probability = Mathf.Clamp01(target.probability + UnityEngine.Random.Range(-0.15f, 0.16f));
            }
            AppendLog("Randomize applied.");
            RefreshAll();
        }

        public void TransposeUp()
        {
            TransposeSelection(1, "Transpose Up");
        }

        public void TransposeDown()
        {
            TransposeSelection(-1, "Transpose Down");
        }

        public void OctaveUp()
        {
            TransposeSelection(12, "Octave Up");
        }

        public void OctaveDown()
        {
            TransposeSelection(-12, "Octave Down");
        }

        /// <summary>
        /// Sorts a private copy of the targets by start. Each note then ends where the next one
        /// starts, with a minimum of 1/32 beat for notes sharing a start. The last note keeps its
        /// length.
        /// </summary>
        public void Legato()
        {
            List<LayerMidiNoteData> targets = GetEditableSelectionOrAll();
            if (targets.Count < 2)
            {
                return;
            }
            SaveUndoSnapshot();
            targets.Sort((a, b) => a.startBeat.CompareTo(b.startBeat));
            for (int i = 0; i < targets.Count - 1; i++)
            {
                targets[i].durationBeats = Mathf.Max(0.03125f, targets[i + 1].startBeat - targets[i].startBeat);
            }
            AppendLog("Legato applied.");
            RefreshAll();
        }

        /// <summary>
        /// Takes pitch and velocity from the first selected note in list order, and spans from the
        /// earliest start to the latest end. The merged note is built from scratch, so fields other
        /// than those set here keep their defaults.
        /// </summary>
        public void Glue()
        {
            List<LayerMidiNoteData> targets = GetEditableSelection();
            if (targets.Count < 2)
            {
                AppendLog("Glue: select at least two notes.");
                return;
            }
            SaveUndoSnapshot();
            float start = float.MaxValue;
            float end = 0f;
            int pitch = targets[0].pitch;
            int velocity = targets[0].velocity;
            foreach (LayerMidiNoteData target in targets)
            {
                start = Mathf.Min(start, target.startBeat);
                end = Mathf.Max(end, target.EndBeat);
                notes.Remove(target);
            }
            LayerMidiNoteData glued = new LayerMidiNoteData
            {
                noteId = nextNoteId++,
                startBeat = start,
                durationBeats = Mathf.Max(0.03125f, end - start),
                pitch = pitch,
                velocity = velocity
            };
            notes.Add(glued);
            SelectOnly(glued);
            AppendLog("Glue: merged selected notes.");
            RefreshAll();
        }

        /// <summary>
        /// One snapshot covers all the cuts, so a single Undo reverts every split.
        /// </summary>
        public void Split()
        {
            List<LayerMidiNoteData> targets = new List<LayerMidiNoteData>(GetEditableSelection());
            if (targets.Count == 0)
            {
                AppendLog("Split: select a note first.");
                return;
            }
            SaveUndoSnapshot();
            foreach (LayerMidiNoteData target in targets)
            {
                CutNote(target);
            }
            RefreshAll();
        }

        /// <summary>
        /// Adds a major third (+4) and a fifth (+7) with the same start and length as each target.
        /// The new notes join the selection alongside the originals.
        /// </summary>
        public void Chord()
        {
            List<LayerMidiNoteData> targets = GetEditableSelection();
            if (targets.Count == 0)
            {
                AppendLog("Chord: select a note first.");
                return;
            }
            SaveUndoSnapshot();
            foreach (LayerMidiNoteData target in targets)
            {
                AddGeneratedNote(target, 4, 0f, target.durationBeats);
                AddGeneratedNote(target, 7, 0f, target.durationBeats);
            }
            AppendLog("Chord: major triads generated.");
            RefreshAll();
        }

        /// <summary>
        /// Orders the targets by pitch and spaces them one grid step apart from the lowest pitch's
        /// start, each through Snap. Lengths are at least 1/16 beat. With snap 0.25 and a start of
        /// 1, notes land at 1, 1.25 and 1.5.
        /// </summary>
        public void Arpeggiator()
        {
            List<LayerMidiNoteData> targets = GetEditableSelectionOrAll();
            if (targets.Count == 0)
            {
                return;
            }
            SaveUndoSnapshot();
            targets.Sort((a, b) => a.pitch.CompareTo(b.pitch));
            float start = targets[0].startBeat;
            for (int i = 0; i < targets.Count; i++)
            {
                targets[i].startBeat = Snap(start + (i * snapBeats));
                targets[i].durationBeats = Mathf.Max(0.0625f, snapBeats);
            }
            AppendLog("Arpeggiator applied.");
            RefreshAll();
        }

        /// <summary>
        /// Turning snap on moves the targets' pitches into C major with one undo step. Turning it
        /// off changes no notes.
        /// </summary>
        public void ToggleScaleSnap()
        {
            scaleSnapEnabled = !scaleSnapEnabled;
            AppendLog("Scale Snap " + (scaleSnapEnabled ? "enabled." : "disabled."));
            if (scaleSnapEnabled)
            {
                SaveUndoSnapshot();
                foreach (LayerMidiNoteData note in GetEditableSelectionOrAll())
                {
                    note.pitch = SnapPitchToCMajor(note.pitch);
                }
            }
            RefreshAll();
        }

        /// <summary>
        /// Delays each higher-pitched note by another 0.025 beat, so three notes shift by 0, 0.025
        /// and 0.05.
        /// </summary>
        public void Strum()
        {
            List<LayerMidiNoteData> targets = GetEditableSelectionOrAll();
            SaveUndoSnapshot();
            targets.Sort((a, b) => a.pitch.CompareTo(b.pitch));
            for (int i = 0; i < targets.Count; i++)
            {
                targets[i].startBeat += i * 0.025f;
            }
            AppendLog("Strum applied.");
            RefreshAll();
        }

        /// <summary>
        /// Flam, Repeat, Echo and Ratchet differ only in copy count, spacing and per-copy velocity
        /// factor passed to GenerateRepeatLike.
        /// </summary>
        public void Flam()
        {
            GenerateRepeatLike("Flam", 1, 0.035f, 0.72f);
        }

        public void Repeat()
        {
            GenerateRepeatLike("Repeat", 3, snapBeats, 0.85f);
        }

        public void Echo()
        {
            GenerateRepeatLike("Echo", 4, snapBeats * 1.5f, 0.65f);
        }

        /// <summary>
        /// Switches between two values: probability at or above 0.99 becomes 0.5, and anything
        /// lower becomes 1.
        /// </summary>
        public void Probability()
        {
            List<LayerMidiNoteData> targets = GetEditableSelectionOrAll();
            SaveUndoSnapshot();
            foreach (LayerMidiNoteData target in targets)
            {
                target.probability = target.probability >= 0.99f ? 0.5f : 1f;
            }
            AppendLog("Probability toggled for " + targets.Count + " note(s).");
            RefreshAll();
        }

        public void Ratchet()
        {
            GenerateRepeatLike("Ratchet", 2, Mathf.Max(0.03125f, snapBeats * 0.5f), 0.92f);
        }

        /// <summary>
        /// Delays notes that sit on odd grid steps by 18% of a step. With snap 0.25, a start of
        /// 0.25 is step 1 and moves to 0.295.
        /// </summary>
        public void Swing()
        {
            List<LayerMidiNoteData> targets = GetEditableSelectionOrAll();
            SaveUndoSnapshot();
            foreach (LayerMidiNoteData target in targets)
            {
                if (Mathf.RoundToInt(target.startBeat / snapBeats) % 2 == 1)
                {
                    target.startBeat += snapBeats * 0.18f;
                }
            }
            AppendLog("Swing applied.");
            RefreshAll();
        }

        /// <summary>
        /// Alternates +8 and -6 by position in the target list, which follows the order of notes,
        /// clamped to 1 to 127.
        /// </summary>
        public void Groove()
        {
            List<LayerMidiNoteData> targets = GetEditableSelectionOrAll();
            SaveUndoSnapshot();
            for (int i = 0; i < targets.Count; i++)
            {
                targets[i].velocity = Mathf.Clamp(targets[i].velocity + ((i % 2 == 0) ? 8 : -6), 1, 127);
            }
            AppendLog("Groove applied.");
            RefreshAll();
        }

        /// <summary>
        /// Microtiming and snap only change flags, so only the status is refreshed. Ghost notes
        /// change what is drawn, so they refresh everything.
        /// </summary>
        public void ToggleMicrotiming()
        {
            microtimingEnabled = !microtimingEnabled;
            AppendLog("Microtiming " + (microtimingEnabled ? "enabled." : "disabled."));
            RefreshStatus();
        }

        public void ToggleGhostNotes()
        {
            ghostNotesVisible = !ghostNotesVisible;
            AppendLog("Ghost Notes " + (ghostNotesVisible ? "enabled." : "disabled."));
            RefreshAll();
        }

        public void ToggleSnap()
        {
            snapEnabled = !snapEnabled;
            AppendLog("Snap " + (snapEnabled ? "enabled." : "disabled."));
            RefreshStatus();
        }

        /// <summary>
        /// Steps to the next finer grid and wraps from 1/16 back to 1. A snap value not in the list
        /// matches nothing, leaves current at 0, and gives 0.5 next.
        /// </summary>
        public void CycleGrid()
        {
            float[] grids = new float[] { 1f, 0.5f, 0.25f, 0.125f, 0.0625f };
            int current = 0;
            for (int i = 0; i < grids.Length; i++)
            {
                if (Mathf.Approximately(snapBeats, grids[i]))
                {
                    current = i;
                    break;
                }
            }
            snapBeats = grids[(current + 1) % grids.Length];
            AppendLog("Grid: " + snapBeats.ToString("0.####", CultureInfo.InvariantCulture) + " beat(s).");
            RefreshStatus();
        }

        /// <summary>
        /// Each step scales zoom by 1.2, kept between 0.35 and 4.
        /// </summary>
        public void ZoomIn()
        {
            horizontalZoom = Mathf.Clamp(horizontalZoom * 1.2f, 0.35f, 4f);
            AppendLog("Zoom in.");
            RefreshAll();
        }

        public void ZoomOut()
        {
            horizontalZoom = Mathf.Clamp(horizontalZoom / 1.2f, 0.35f, 4f);
            AppendLog("Zoom out.");
            RefreshAll();
        }

        private void SetTool(BasicTool tool, string label)
        {
            currentTool = tool;
            AppendLog("Tool: " + label + ".");
            RefreshStatus();
        }

        /// <summary>
        /// Call before changing notes so Undo can return to the state just before the edit.
        /// </summary>
        private void SaveUndoSnapshot()
        {
            SaveUndoSnapshot(notes);
        }

        /// <summary>
        /// Pushing a snapshot clears the redo stack, so a new edit ends any redo chain. Above 64
        /// entries, ToArray returns the newest first, so walking indices 63 down to 0 re-pushes the
        /// 64 newest in their order and drops the oldest.
        /// </summary>
        private void SaveUndoSnapshot(List<LayerMidiNoteData> snapshotSource)
        {
            undoStack.Push(CloneNotes(snapshotSource));
            redoStack.Clear();
            if (undoStack.Count > 64)
            {
                List<LayerMidiNoteData>[] snapshots = undoStack.ToArray();
                undoStack.Clear();
                for (int i = Mathf.Min(64, snapshots.Length) - 1; i >= 0; i--)
                {
                    undoStack.Push(snapshots[i]);
                }
            }
        }

        /// <summary>
        /// A null source yields an empty list and null entries are dropped, so snapshots never hold
        /// nulls.
        /// </summary>
        private static List<LayerMidiNoteData> CloneNotes(List<LayerMidiNoteData> source)
        {
            List<LayerMidiNoteData> clone = new List<LayerMidiNoteData>();
            if (source == null)
            {
                return clone;
            }
            foreach (LayerMidiNoteData note in source)
            {
                if (note != null)
                {
                    clone.Add(note.Clone());
                }
            }
            return clone;
        }

        /// <summary>
        /// Adds a Clone of each stored note rather than the stored object itself. It raises
        /// nextNoteId so new notes cannot reuse a restored id. The selection is cleared because the
        /// selected ids may not exist in the snapshot.
        /// </summary>
        private void RestoreNotes(List<LayerMidiNoteData> snapshot)
        {
            notes.Clear();
            foreach (LayerMidiNoteData note in snapshot)
            {
                notes.Add(note.Clone());
                nextNoteId = Mathf.Max(nextNoteId, note.noteId + 1);
            }
            ClearSelection();
        }

        private void ClearSelection()
        {
            selectedNoteIds.Clear();
            selectedNote = null;
        }

        private void SelectOnly(LayerMidiNoteData note)
        {
            selectedNoteIds.Clear();
            selectedNote = note;
            if (note != null)
            {
                selectedNoteIds.Add(note.noteId);
            }
        }

        private bool IsSelected(LayerMidiNoteData note)
        {
            return note != null && selectedNoteIds.Contains(note.noteId);
        }

        /// <summary>
        /// Returns a new list of selected notes in the order of notes. If no id matches but
        /// selectedNote is still in notes, that single note is used instead.
        /// </summary>
        private List<LayerMidiNoteData> GetEditableSelection()
        {
            List<LayerMidiNoteData> targets = new List<LayerMidiNoteData>();
            foreach (LayerMidiNoteData note in notes)
            {
                if (IsSelected(note))
                {
                    targets.Add(note);
                }
            }
            if (targets.Count == 0 && selectedNote != null && notes.Contains(selectedNote))
            {
                targets.Add(selectedNote);
            }
            return targets;
        }

        /// <summary>
        /// Either branch returns a new list, so callers that sort their targets never reorder notes
        /// itself.
        /// </summary>
        private List<LayerMidiNoteData> GetEditableSelectionOrAll()
        {
            List<LayerMidiNoteData> targets = GetEditableSelection();
            return targets.Count > 0 ? targets : new List<LayerMidiNoteData>(notes);
        }

        /// <summary>
        /// Clamps the shifted pitch to the allowed range. With scale snap on, an upward move that
        /// would snap back down is snapped from one semitone higher. For example, 65 + 1 = 66 snaps
        /// down to 65, so 67 is snapped instead and gives 67.
        /// </summary>
        private void TransposeSelection(int semitones, string actionName)
        {
            List<LayerMidiNoteData> targets = GetEditableSelectionOrAll();
            SaveUndoSnapshot();
            foreach (LayerMidiNoteData note in targets)
            {
                note.pitch = Mathf.Clamp(note.pitch + semitones, lowestMidiNote, highestMidiNote);
                if (scaleSnapEnabled)
                {
                    note.pitch = SnapPitchToCMajor(semitones > 0 && SnapPitchToCMajor(note.pitch) < note.pitch ? note.pitch + 1 : note.pitch);
                }
            }
            AppendLog(actionName + ": " + targets.Count + " note(s).");
            RefreshAll();
        }

        /// <summary>
        /// Shifts starts by a random amount within plus or minus amountBeats, clamped at 0, and
        /// velocity by -8 to +8 within 1 to 127.
        /// </summary>
        private void ApplyTimingJitter(float amountBeats, string actionName)
        {
            List<LayerMidiNoteData> targets = GetEditableSelectionOrAll();
            SaveUndoSnapshot();
            foreach (LayerMidiNoteData target in targets)
            {
                target.startBeat = Mathf.Max(0f, target.startBeat + UnityEngine.Random.Range(-amountBeats, amountBeats));
                target.velocity = Mathf.Clamp(target.velocity + UnityEngine.Random.Range(-8, 9), 1, 127);
            }
            AppendLog(actionName + " applied.");
            RefreshAll();
        }

        /// <summary>
        /// The copy gets a fresh id, a pitch clamped to range, a start of at least 0 and a length
        /// of at least 1/32 beat. It joins the selection.
        /// </summary>
        private void AddGeneratedNote(LayerMidiNoteData source, int semitoneOffset, float beatOffset, float duration)
        {
            LayerMidiNoteData copy = source.Clone();
            copy.noteId = nextNoteId++;
            copy.pitch = Mathf.Clamp(source.pitch + semitoneOffset, lowestMidiNote, highestMidiNote);
            copy.startBeat = Mathf.Max(0f, source.startBeat + beatOffset);
            copy.durationBeats = Mathf.Max(0.03125f, duration);
            notes.Add(copy);
            selectedNoteIds.Add(copy.noteId);
            selectedNote = copy;
        }

        /// <summary>
        /// Adds a given number of copies of each selected note, spaced by spacingBeats times r.
        /// Velocity is scaled by velocityScale to the power r. Echo from velocity 100 gives 65, 42,
        /// 27 and 18. The copies are not added to the selection.
        /// </summary>
        private void GenerateRepeatLike(string actionName, int repeats, float spacingBeats, float velocityScale)
        {
            List<LayerMidiNoteData> targets = GetEditableSelection();
            if (targets.Count == 0)
            {
                AppendLog(actionName + ": select a note first.");
                return;
            }
            SaveUndoSnapshot();
            foreach (LayerMidiNoteData source in targets)
            {
                for (int r = 1; r <= repeats; r++)
                {
                    LayerMidiNoteData copy = source.Clone();
                    copy.noteId = nextNoteId++;
                    copy.startBeat += spacingBeats * r;
                    copy.velocity = Mathf.Clamp(Mathf.RoundToInt(source.velocity * Mathf.Pow(velocityScale, r)), 1, 127);
                    notes.Add(copy);
                }
            }
            AppendLog(actionName + " generated.");
            RefreshAll();
        }

        /// <summary>
        /// Moves a pitch to the nearest C-major degree in its own octave. The strict comparison
        /// sends ties to the lower degree, so 61 gives 60. FloorToInt and the double modulo keep
        /// negative pitches in the right octave.
        /// </summary>
        private static int SnapPitchToCMajor(int pitch)
        {
            int[] scale = new int[] { 0, 2, 4, 5, 7, 9, 11 };
            int octave = Mathf.FloorToInt(pitch / 12f) * 12;
            int semitone = ((pitch % 12) + 12) % 12;
            int best = scale[0];
            int bestDistance = 99;
            foreach (int candidate in scale)
            {
                int distance = Mathf.Abs(candidate - semitone);
                if (distance < bestDistance)
                {
                    best = candidate;
                    bestDistance = distance;
                }
            }
            return octave + best;
        }
    }
}
