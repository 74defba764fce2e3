/*
 * Declares the enums and serializable data classes behind the DAW state, plus small structs for
 * WAV format and MIDI note values. A Track Area layer owns its audio tracks and its clips, and an
 * audio track refers to clips only through ids that match TrackAreaClipData.clipId. A rack channel
 * owns its steps. Several enums give one value two names, so each alias and its partner compare
 * equal.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace DAWCito.Diagnostics
{
    /// <summary>What a Play button schedules. Song is the whole song, the same as Full.</summary>
    public enum DawPlaybackScope
    {
        Full,
        /// <summary>
        /// Song has the same value as Full, so the two can't be told apart once stored or switched
        /// on.
        /// </summary>
        Song = Full,
        PianoRoll,
        ChannelRack,
        TrackArea,
        TrackAreaSelectedLayer
    }

    /// <summary>Piano-roll tools. Draw, the starting tool, is the Pencil.</summary>
    public enum BasicTool
    {
        Select,
        Pencil,
        /// <summary>
        /// Draw has Pencil's value 1, and Erase continues from there at 2, so the alias doesn't
        /// shift the later tools.
        /// </summary>
        Draw = Pencil,
        Erase,
        Slice,
        Move,
        Resize,
        Mute,
        Paint,
        Zoom,
        Velocity
    }

    /// <summary>Which side of a stereo audio layer an edit affects. Both is the linked "L+R" mode.</summary>
    public enum TrackAreaStereoEditMode
    {
        Left,
        Right,
        Linked,
        /// <summary>
        /// Both has the value of Linked, so either name behaves as the linked L+R mode.
        /// </summary>
        Both = Linked
    }

    /// <summary>What a track-area clip plays. The names are saved in projects; a Piano Roll range is a Piano Roll layer clip.</summary>
    public enum TrackAreaClipKind
    {
        PianoRollLayer,
        /// <summary>
        /// Because PianoRollRange shares the value of PianoRollLayer, parsing either saved name
        /// yields the same kind.
        /// </summary>
        PianoRollRange = PianoRollLayer,
        ChannelRackPattern,
        Audio
    }

    [Serializable]
    public sealed class TrackAreaLayerData
    {
        public int layerNumber;
        public string layerId = string.Empty;
        public string name = "Track";
        public bool enabled = true;
        public bool locked;
        /// <summary>
        /// New layers start linked, and StereoEditModeToProjectString writes this mode as "L+R".
        /// </summary>
        public TrackAreaStereoEditMode stereoEditMode = TrackAreaStereoEditMode.Linked;
        public bool mute;
        public bool solo;
        public bool ghostEnabled = true;
        public Color color = Color.white;
        public float volume = 1f;
        public float pan;
        public string instrumentPath = string.Empty;
        public string instrumentName = string.Empty;
        /// <summary>
        /// 60 is middle C in MIDI note numbering.
        /// </summary>
        public int rootNote = 60;
        public bool instrumentLoaded;
        public List<TrackAreaAudioTrackData> audioTracks = new List<TrackAreaAudioTrackData>();
        public List<TrackAreaClipData> clips = new List<TrackAreaClipData>();
    }

    [Serializable]
    public sealed class TrackAreaAudioTrackData
    {
        public int trackId;
        public string name = "Audio Track";
        public bool muted;
        public bool solo;
        public float volume = 1f;
        public float pan;
        /// <summary>
        /// Holds ids of entries in the owning layer's clips list rather than the clips themselves;
        /// AddClipToAudioTrack keeps them unique.
        /// </summary>
        public List<int> clipIds = new List<int>();
    }

    [Serializable]
    public sealed class TrackAreaClipData
    {
        public int clipId;
        /// <summary>
        /// Should match a trackId in the same layer; GetAudioTrackRowIndex draws an unknown id on
        /// row 0.
        /// </summary>
        public int audioTrackId;
        public string name = "Clip";
        public TrackAreaClipKind kind = TrackAreaClipKind.PianoRollLayer;
        public float startBeat;
        public float durationBeats = 4f;
        public float sourceStartBeat;
        public float sourceOffsetSeconds;
        public string sourceLayerId = string.Empty;
        public int sourceChannelId;
        public string audioFilePath = string.Empty;
        public string audioRelativePath = string.Empty;
        public int audioChannels = 2;
        public long audioLengthSamples;
        public int audioSourceSampleRate;
        public bool muted;
        /// <summary>
        /// These peaks are not saved with the clip, so after loading they are null until rebuilt,
        /// for example by BuildFallbackWaveformPreview.
        /// </summary>
        [NonSerialized]
        public float[] leftWaveformPeaks;
        [NonSerialized]
        public float[] rightWaveformPeaks;
    }

    [Serializable]
    public sealed class ChannelRackChannelData
    {
        public int channelId;
        public string name = "Channel";
        public bool enabled = true;
        public bool mute;
        public bool solo;
        public Color color = Color.white;
        public float volume = 1f;
        public float pan;
        public string instrumentPath = string.Empty;
        public string instrumentName = string.Empty;
        public bool instrumentLoaded;
        public int rootNote = 60;
        public int midiNote = 60;
        public List<ChannelRackStepData> steps = new List<ChannelRackStepData>();
    }

    [Serializable]
    public sealed class ChannelRackStepData
    {
        public int stepIndex;
        public bool active;
        /// <summary>
        /// The default step velocity, within MIDI's 0 to 127 range.
        /// </summary>
        public int velocity = 96;
    }

    /// <summary>One mixer strip: a rack channel, a MIDI layer, an audio layer or the master (target null).</summary>
    public sealed class MixerChannelViewData
    {
        public string key = string.Empty;
        public string name = string.Empty;
        public string type = string.Empty;
        /// <summary>
        /// Typed as object so that one strip class can point at a channel or a layer; callers have
        /// to type-test it before use.
        /// </summary>
        public object target;
        public int nativeTrackId;
        public float volume = 1f;
        public float pan;
        public bool mute;
        public bool solo;
        public Color color = Color.white;
    }

    public sealed class Vst3Entry
    {
        public string name = string.Empty;
        public string path = string.Empty;
        public string category = string.Empty;
    }

    public struct WavFileInfo
    {
        public int sampleRate;
        public int channels;
        /// <summary>
        /// Counts frames, one sample per channel, so durationSeconds is sampleFrames divided by
        /// sampleRate.
        /// </summary>
        public long sampleFrames;
        public double durationSeconds;
    }

    public struct PendingMidiNote
    {
        public int startTick;
        public int velocity;
        public int channel;
        public int pitch;
    }

    public struct MidiWriteEvent
    {
        public int tick;
        public bool on;
        public int channel;
        public int pitch;
        public int velocity;
    }
}
