/*
 * Keeps an ordered list of MIDI layers for a piano roll, one of which is selected and receives
 * note edits and VST actions. A separate component sends one track's notes to the audio manager
 * for audition or scheduling. MidiLayerManager adds a default layer whenever a reset, replace or
 * delete would leave the list empty. Layer numbers come from a counter that deletions never lower,
 * so a deleted number is not handed out again until a reset or replace. Playback filtering applies
 * the enable, mute and solo flags, and ghost layers are the enabled, ghost-flagged layers other
 * than the selected one.
 */
namespace DAWCito.PianoRoll
{
    using System.Collections.Generic;
    using DAWCito.Audio;
    using DAWCito.Data;
    using UnityEngine;

    public sealed class MidiLayerManager
    {
        private readonly List<MidiLayerData> layers = new List<MidiLayerData>();
        /// <summary>
        /// Number given to the next new or cloned layer; it rises on each creation and only goes
        /// back to 1 in ResetToDefaultLayer or ReplaceLayers.
        /// </summary>
        private int nextLayerNumber = 1;

        public IReadOnlyList<MidiLayerData> Layers => layers;

        public MidiLayerData CreateLayer()
        {
            // Only a layer created into an empty list starts with ghost mode on. Hue steps by 0.17
            // per layer number and wraps at 1: layer 1 gets hue 0, layer 2 gets 0.17, and layer 7
            // gets 1.02 % 1 = 0.02, close to layer 1.
            var layer = new MidiLayerData
            {
                layerId = System.Guid.NewGuid().ToString("N"),
                layerNumber = nextLayerNumber,
                layerName = "Layer " + nextLayerNumber,
                isEnabled = true,
                ghostEnabled = layers.Count == 0,
                isSelected = false,
                layerColor = Color.HSVToRGB(((nextLayerNumber - 1) * 0.17f) % 1f, 0.65f, 0.95f),
                volume = 1f,
                pan = 0f,
                samplerAttack = 0f,
                samplerDecay = 0f,
                samplerSustain = 1f,
                samplerRelease = 0.03f,
            };
            nextLayerNumber++;
            layers.Add(layer);
            // The new layer becomes the selected one, and every other layer's flag is cleared.
            SelectLayer(layer.layerId);
            return layer;
        }

        public MidiLayerData ResetToDefaultLayer()
        {
            layers.Clear();
            nextLayerNumber = 1;
            return CreateLayer();
        }

        /// <summary>
        /// Adopts the passed layer objects themselves and repairs them in place: a new id when
        /// blank, the counter's value when the number is zero or less, a default name when blank,
        /// and an empty note list when null. Null entries are skipped.
        /// </summary>
        public void ReplaceLayers(IEnumerable<MidiLayerData> replacementLayers)
        {
            layers.Clear();
            nextLayerNumber = 1;
            if (replacementLayers != null)
            {
                foreach (var layer in replacementLayers)
                {
                    if (layer == null) continue;
                    if (string.IsNullOrWhiteSpace(layer.layerId)) layer.layerId = System.Guid.NewGuid().ToString("N");
                    if (layer.layerNumber <= 0) layer.layerNumber = nextLayerNumber;
                    layer.layerName = string.IsNullOrWhiteSpace(layer.layerName) ? "Layer " + layer.layerNumber : layer.layerName.Trim();
                    layer.notes = layer.notes ?? new List<LayerMidiNoteData>();
                    layer.isSelected = false;
                    // Keeps the counter one past the highest number seen. For example, inputs
                    // numbered 3 and 0 become layers 3 and 4, and the counter ends at 5.
                    nextLayerNumber = Mathf.Max(nextLayerNumber, layer.layerNumber + 1);
                    layers.Add(layer);
                }
            }

            // An empty or all-null input still ends with one default layer. Otherwise the first
            // layer is selected, because every flag was cleared above.
            if (layers.Count == 0)
                CreateLayer();
            else
                SelectLayer(layers[0].layerId);
        }

        /// <summary>
        /// Returns null for an unknown id. Otherwise the copy gets a fresh id, the next number and
        /// a "Copy" name.
        /// </summary>
        public MidiLayerData CloneLayer(string layerId)
        {
            var source = FindLayer(layerId);
            if (source == null) return null;

            // The copy starts with the VST unloaded and no instance reference, so only the path
            // and name carry over. Sustain is clamped into 0..1.
            var clone = new MidiLayerData
            {
                layerId = System.Guid.NewGuid().ToString("N"),
                layerNumber = nextLayerNumber,
                layerName = "Layer " + nextLayerNumber + " Copy",
                isEnabled = source.isEnabled,
                ghostEnabled = source.ghostEnabled,
                isSelected = false,
                layerColor = source.layerColor,
                vstPath = source.vstPath,
                vstName = source.vstName,
                vstLoaded = false,
                vstInstanceReference = null,
                volume = source.volume,
                pan = source.pan,
                mute = source.mute,
                solo = source.solo,
                samplerAttack = source.samplerAttack,
                samplerDecay = source.samplerDecay,
                samplerSustain = Mathf.Clamp01(source.samplerSustain),
                samplerRelease = source.samplerRelease,
            };
            // Each note is added as its own Clone result rather than the source reference, and
            // null notes are dropped.
            foreach (var sourceNote in source.notes)
            {
                if (sourceNote != null) clone.notes.Add(sourceNote.Clone());
            }
            nextLayerNumber++;
            layers.Add(clone);
            SelectLayer(clone.layerId);
            return clone;
        }

        /// <summary>
        /// If removing the layer empties the list, a default layer is created. If the removed layer
        /// was selected, selection moves to the layer now at the same index, or to the last layer;
        /// deleting index 2 of 3 selects the new index 1.
        /// </summary>
        public bool DeleteLayer(string layerId)
        {
            var index = layers.FindIndex(layer => layer.layerId == layerId);
            if (index < 0) return false;
            var wasSelected = layers[index].isSelected;
            layers.RemoveAt(index);

            if (layers.Count == 0)
            {
                CreateLayer();
                return true;
            }

            if (wasSelected)
            {
                var replacementIndex = Mathf.Clamp(index, 0, layers.Count - 1);
                SelectLayer(layers[replacementIndex].layerId);
            }
            return true;
        }

        /// <summary>
        /// Clears every non-matching flag even when no id matches, so an unknown id leaves nothing
        /// selected and returns false.
        /// </summary>
        public bool SelectLayer(string layerId)
        {
            MidiLayerData selected = null;
            foreach (var layer in layers)
            {
                var shouldSelect = layer.layerId == layerId;
                layer.isSelected = shouldSelect;
                if (shouldSelect) selected = layer;
            }
            return selected != null;
        }

        /// <summary>
        /// Sets the flag to the given value rather than flipping it. Returns false only for an
        /// unknown id.
        /// </summary>
        public bool ToggleLayerEnabled(string layerId, bool value)
        {
            var layer = FindLayer(layerId);
            if (layer == null) return false;
            layer.isEnabled = value;
            return true;
        }

        public bool ToggleGhostMode(string layerId, bool value)
        {
            var layer = FindLayer(layerId);
            if (layer == null) return false;
            layer.ghostEnabled = value;
            return true;
        }

        public bool RenameLayer(string layerId, string newName)
        {
            var layer = FindLayer(layerId);
            if (layer == null) return false;
            // A blank name falls back to "Layer N", using the layer's own number.
            layer.layerName = string.IsNullOrWhiteSpace(newName) ? "Layer " + layer.layerNumber : newName.Trim();
            return true;
        }

        /// <summary>
        /// Never returns null. With no selection it selects the first layer, and with no layers it
        /// creates one, so the callers below use the result directly.
        /// </summary>
        public MidiLayerData GetSelectedLayer()
        {
            for (var i = 0; i < layers.Count; i++)
            {
                if (layers[i].isSelected) return layers[i];
            }
            if (layers.Count == 0) return CreateLayer();
            layers[0].isSelected = true;
            return layers[0];
        }

        /// <summary>
        /// Solo takes effect only when some enabled layer is soloed; a soloed but disabled layer
        /// silences nothing. Mute excludes a layer even when it is soloed. For example, A soloed, B
        /// plain and C soloed but muted gives [A].
        /// </summary>
        public List<MidiLayerData> GetAllEnabledLayers()
        {
            var hasSolo = false;
            foreach (var layer in layers)
            {
                if (layer.isEnabled && layer.solo)
                {
                    hasSolo = true;
                    break;
                }
            }

            var result = new List<MidiLayerData>();
            foreach (var layer in layers)
            {
                if (!layer.isEnabled || layer.mute) continue;
                if (hasSolo && !layer.solo) continue;
                result.Add(layer);
            }
            return result;
        }

        public List<MidiLayerData> GetGhostLayers()
        {
            // Compared by reference below. This call may select or create a layer as a side
            // effect.
            var selected = GetSelectedLayer();
            var result = new List<MidiLayerData>();
            foreach (var layer in layers)
            {
                if (layer != selected && layer.isEnabled && layer.ghostEnabled) result.Add(layer);
            }
            return result;
        }

        public void AddNoteToSelectedLayer(LayerMidiNoteData note)
        {
            GetSelectedLayer().notes.Add(note);
        }

        /// <summary>
        /// Removes every note carrying that id and reports whether any was removed.
        /// </summary>
        public bool DeleteNoteFromSelectedLayer(int noteId)
        {
            return GetSelectedLayer().notes.RemoveAll(note => note.noteId == noteId) > 0;
        }

        public bool MoveNoteInSelectedLayer(int noteId, float newTime, int newPitch)
        {
            var note = FindSelectedLayerNote(noteId);
            if (note == null) return false;
            // Start is clamped to beat 0 or later, while pitch is stored as given.
            note.startBeat = Mathf.Max(0f, newTime);
            note.pitch = newPitch;
            return true;
        }

        public bool ResizeNoteInSelectedLayer(int noteId, float newLength)
        {
            var note = FindSelectedLayerNote(noteId);
            if (note == null) return false;
            // Floored at 0.001 beats, so a note never gets a zero or negative length.
            note.durationBeats = Mathf.Max(0.001f, newLength);
            return true;
        }

        public bool AssignVSTToSelectedLayer(string vstPath)
        {
            // Runs before the blank-path check, so even a rejected call may select or create a
            // layer.
            var layer = GetSelectedLayer();
            if (string.IsNullOrWhiteSpace(vstPath)) return false;
            layer.vstPath = vstPath;
            // A path ending in Synth.dll gives the name Synth. Any loaded state is dropped, so
            // LoadVSTForSelectedLayer must run again.
            layer.vstName = System.IO.Path.GetFileNameWithoutExtension(vstPath);
            layer.vstLoaded = false;
            layer.vstInstanceReference = null;
            return true;
        }

        public bool LoadVSTForSelectedLayer()
        {
            var layer = GetSelectedLayer();
            // Only marks the layer as loaded, and only when a non-blank path was assigned earlier.
            if (string.IsNullOrWhiteSpace(layer.vstPath)) return false;
            layer.vstLoaded = true;
            return true;
        }

        public bool OpenVSTWindowForSelectedLayer()
        {
            var layer = GetSelectedLayer();
            // Reports whether the selected layer is loaded and still has a path; no window is
            // opened here.
            return layer != null && layer.vstLoaded && !string.IsNullOrWhiteSpace(layer.vstPath);
        }

        public bool UnloadVSTFromLayer(string layerId)
        {
            // Keeps the path and name, so the layer can be loaded again later.
            var layer = FindLayer(layerId);
            if (layer == null) return false;
            layer.vstLoaded = false;
            layer.vstInstanceReference = null;
            return true;
        }

        public MidiLayerData FindLayer(string layerId)
        {
            return layers.Find(layer => layer.layerId == layerId);
        }

        /// <summary>
        /// Looks only in the selected layer, so note ids from other layers are not found.
        /// </summary>
        private LayerMidiNoteData FindSelectedLayerNote(int noteId)
        {
            return GetSelectedLayer().notes.Find(note => note.noteId == noteId);
        }
    }

    /// <summary>
    /// Sends the notes of one MidiData track to the audio manager. Audition always uses channel 0
    /// at velocity 1.
    /// </summary>
    public sealed class PianoRollController : MonoBehaviour
    {
        public DawcitoAudioManager audioManager;
        public MidiData midiData = new MidiData();

        private void Awake()
        {
            audioManager = audioManager != null ? audioManager : DawcitoAudioManager.Instance;
        }

        public void AuditionNote(int note)
        {
            // Resolved again here, so a manager that appears after Awake is still used.
            audioManager = audioManager != null ? audioManager : DawcitoAudioManager.Instance;
            audioManager?.SendMidiNote(midiData.trackId, 0, note, 1f);
        }

        public void StopAuditionNote(int note)
        {
            // Unlike AuditionNote, this does not resolve the manager again; it stops on channel 0
            // to match the audition.
            audioManager?.StopMidiNote(midiData.trackId, 0, note);
        }

        public void ScheduleAllNotes()
        {
            audioManager = audioManager != null ? audioManager : DawcitoAudioManager.Instance;
            if (audioManager == null) return;

            foreach (var note in midiData.notes)
            {
                // Each note is scheduled with its own channel, velocity, start and length in
                // beats.
                audioManager.ScheduleMidiNoteBeats(midiData.trackId, note.channel, note.note, note.velocity, note.startBeat, note.durationBeats);
            }
        }
    }
}
