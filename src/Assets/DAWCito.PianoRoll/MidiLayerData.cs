/*
 * Serializable data for piano roll layers: each MidiLayerData holds per-layer mix, sampler
 * envelope and plugin settings plus a list of LayerMidiNoteData notes, each timed in beats with
 * its own pitch, velocity and expression values.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace DAWCito.PianoRoll
{
    [Serializable]
    public sealed class LayerMidiNoteData
    {
        public int noteId;
        public float startBeat;
        public float durationBeats = 0.25f;
        public int pitch = 60;
        public int velocity = 96;
        public float probability = 1f;
        public float volume = 1f;
        public float expression = 1f;
        public int channel;
        public bool muted;
        public float pan;
        public float pitchBend;
        public float fineTune;
        public float modulation;
        public float release = 0.5f;

        /// <summary>
        /// End in beats, e.g. a start of 2 with a duration of 0.25 ends at 2.25.
        /// </summary>
        public float EndBeat => startBeat + durationBeats;

        /// <summary>
        /// Shallow copy; every field is a value type, so the copy shares nothing with the original.
        /// </summary>
        public LayerMidiNoteData Clone()
        {
            return (LayerMidiNoteData)MemberwiseClone();
        }
    }

    [Serializable]
    public sealed class MidiLayerData
    {
        /// <summary>
        /// Each new instance gets a fresh 32-digit hex id with no hyphens.
        /// </summary>
        public string layerId = Guid.NewGuid().ToString("N");
        public int layerNumber;
        public string layerName = "Layer";
        public bool isEnabled = true;
        public bool ghostEnabled;
        public bool isSelected;
        public bool vstLoaded;
        public string vstPath = string.Empty;
        public string vstName = string.Empty;
        /// <summary>
        /// Excluded from serialization, so the runtime plugin handle is not saved while vstLoaded,
        /// vstPath and vstName are.
        /// </summary>
        [NonSerialized]
        public object vstInstanceReference;
        public float volume = 1f;
        public float pan;
        public bool mute;
        public bool solo;
        public Color layerColor = Color.white;
        public float samplerAttack;
        public float samplerDecay;
        public float samplerSustain = 1f;
        public float samplerRelease = 0.03f;
        public List<LayerMidiNoteData> notes = new List<LayerMidiNoteData>();
    }
}
