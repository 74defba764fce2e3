/*
 * Defines the project document that the store reads from and writes to JSON. ProjectData is the
 * root object. It holds identity and timestamp strings plus sections for tempo, audio settings,
 * transport, asset roots, tracks, MIDI, piano-roll layers, the channel rack, track-area layers,
 * audio clips, plugins, mixer, routing and automation. Every type is a [Serializable] class with
 * public fields, and ids such as trackId, channelId, pluginId and layerNumber link entries across
 * sections. Load and Save hand off to DawcitoProjectStore. EnsureDefaults repairs blank or null
 * top-level fields after deserialization, and every store path that loads, saves or applies a
 * project calls it first.
 */
using System;
using System.Collections.Generic;
using DAWCito.Audio;

namespace DAWCito.Data
{
    [Serializable]
    public sealed class ProjectData
    {
        /// <summary>
        /// Written into every new project. EnsureDefaults also puts it back when a loaded value is
        /// zero or negative; a larger loaded value is kept as it is.
        /// </summary>
        public const int CurrentSchemaVersion = 6;

        /// <summary>
        /// Marker string for the file type. EnsureDefaults restores this exact value whenever the
        /// field is blank.
        /// </summary>
        public string fileType = "DAWCITO_PROJECT";
        public int schemaVersion = CurrentSchemaVersion;
        /// <summary>
        /// Each new instance gets a fresh GUID in "N" format: 32 hex digits with no hyphens.
        /// </summary>
        public string projectId = Guid.NewGuid().ToString("N");
        public string projectName = "Untitled DAWCito Project";
        /// <summary>
        /// Both timestamps are UTC round-trip ("o") strings. createdUtc is only filled when blank,
        /// but modifiedUtc is replaced on each call to EnsureDefaults that touches it.
        /// </summary>
        public string createdUtc = DateTime.UtcNow.ToString("o");
        public string modifiedUtc = DateTime.UtcNow.ToString("o");
        public string dawcitoVersion = "MotorStableV1";

        /// <summary>
        /// Sections are created eagerly, so a freshly constructed project has no null sections.
        /// After deserialization, EnsureDefaults replaces any that came back null.
        /// </summary>
        public ProjectTempoData tempo = new ProjectTempoData();
        public AudioSettingsData audioSettings = new AudioSettingsData();
        public ProjectTransportData transport = new ProjectTransportData();
        public ProjectAssetPathData assetPaths = new ProjectAssetPathData();

        /// <summary>
        /// ApplyToEngine reads tracks for sampler setup, while ScheduleMidi reads midiTracks and
        /// midiLayers. An entry in midiTracks reaches its engine track through its own trackId.
        /// </summary>
        public List<TrackData> tracks = new List<TrackData>();
        public List<MidiData> midiTracks = new List<MidiData>();
        public List<MidiLayerProjectData> midiLayers = new List<MidiLayerProjectData>();
        public List<ChannelRackProjectData> channelRack = new List<ChannelRackProjectData>();
        public List<TrackAreaLayerProjectData> trackAreaLayers = new List<TrackAreaLayerProjectData>();
        public List<AudioClipData> audioClips = new List<AudioClipData>();
        public List<PluginData> plugins = new List<PluginData>();
        public MixerData mixer = new MixerData();
        public RoutingData routing = new RoutingData();
        public List<AutomationLaneData> automation = new List<AutomationLaneData>();
        public string notes = string.Empty;

        /// <summary>
        /// Besides parsing, the store sets assetPaths.projectRoot to the file's folder and repairs
        /// defaults without changing modifiedUtc.
        /// </summary>
        public static ProjectData Load(string path)
        {
            return DawcitoProjectStore.Load(path);
        }

        /// <summary>
        /// Saving mutates this instance: modifiedUtc is stamped and assetPaths.projectRoot is set
        /// to the target folder before the JSON is written.
        /// </summary>
        public void Save(string path)
        {
            DawcitoProjectStore.Save(this, path);
        }

        /// <summary>
        /// A null, empty or whitespace name such as "  " falls back to "Untitled DAWCito Project".
        /// On a fresh instance, EnsureDefaults mostly just refreshes modifiedUtc.
        /// </summary>
        public static ProjectData CreateDefault(string name = "Untitled DAWCito Project")
        {
            ProjectData project = new ProjectData { projectName = string.IsNullOrWhiteSpace(name) ? "Untitled DAWCito Project" : name };
            project.EnsureDefaults();
            return project;
        }

        /// <summary>
        /// Safe to call repeatedly. It fills blank strings, corrects a non-positive schema version
        /// and swaps null sections for empty ones. Pass false to keep a loaded modifiedUtc.
        /// </summary>
        public void EnsureDefaults(bool touchModifiedUtc = true)
        {
            if (string.IsNullOrWhiteSpace(fileType))
            {
                fileType = "DAWCITO_PROJECT";
            }

            if (schemaVersion <= 0)
            {
                schemaVersion = CurrentSchemaVersion;
            }

            if (string.IsNullOrWhiteSpace(projectId))
            {
                projectId = Guid.NewGuid().ToString("N");
            }

            if (string.IsNullOrWhiteSpace(projectName))
            {
                projectName = "Untitled DAWCito Project";
            }

            if (string.IsNullOrWhiteSpace(createdUtc))
            {
                createdUtc = DateTime.UtcNow.ToString("o");
            }

            if (touchModifiedUtc)
            {
                modifiedUtc = DateTime.UtcNow.ToString("o");
            }

            // Only the references on this object are repaired. Lists inside nested sections, such
            // as mixer.channels, are not checked, and null entries inside lists stay in place, so
            // the loops in the store skip them one by one.
            tempo = tempo ?? new ProjectTempoData();
            audioSettings = audioSettings ?? new AudioSettingsData();
            transport = transport ?? new ProjectTransportData();
            assetPaths = assetPaths ?? new ProjectAssetPathData();
            tracks = tracks ?? new List<TrackData>();
            midiTracks = midiTracks ?? new List<MidiData>();
            midiLayers = midiLayers ?? new List<MidiLayerProjectData>();
            channelRack = channelRack ?? new List<ChannelRackProjectData>();
            trackAreaLayers = trackAreaLayers ?? new List<TrackAreaLayerProjectData>();
            audioClips = audioClips ?? new List<AudioClipData>();
            plugins = plugins ?? new List<PluginData>();
            mixer = mixer ?? new MixerData();
            routing = routing ?? new RoutingData();
            automation = automation ?? new List<AutomationLaneData>();
        }
    }

    /// <summary>
    /// Tempo defaults to 120 BPM in 4/4. ppq defaults to 960.0 and is stored as a double.
    /// ApplyToEngine sends this bpm to the engine, not audioSettings.bpm.
    /// </summary>
    [Serializable]
    public sealed class ProjectTempoData
    {
        public double bpm = 120.0;
        public int timeSignatureNumerator = 4;
        public int timeSignatureDenominator = 4;
        public double ppq = 960.0;
    }

    /// <summary>
    /// All positions are sample counts. ApplyToEngine seeks the engine to positionSamples when a
    /// project is applied.
    /// </summary>
    [Serializable]
    public sealed class ProjectTransportData
    {
        public long positionSamples;
        public bool loopEnabled;
        public long loopStartSample;
        public long loopEndSample;
    }

    /// <summary>
    /// projectRoot is overwritten on every load and save. ResolveAssetPath uses the other roots as
    /// preferred bases for relative paths, and a blank root falls back to projectRoot. vst3Root
    /// defaults to the standard system VST3 folder on Windows.
    /// </summary>
    [Serializable]
    public sealed class ProjectAssetPathData
    {
        public string projectRoot = string.Empty;
        public string samplesRoot = string.Empty;
        public string recordingsRoot = string.Empty;
        public string vst3Root = @"C:\Program Files\Common Files\VST3";
        public List<ExternalFileReferenceData> externalFiles = new List<ExternalFileReferenceData>();
    }

    /// <summary>
    /// Describes one file that the project refers to, under both an absolute and a relative path,
    /// with a missing flag and a hash string.
    /// </summary>
    [Serializable]
    public sealed class ExternalFileReferenceData
    {
        public string role = string.Empty;
        public string absolutePath = string.Empty;
        public string relativePath = string.Empty;
        public bool missing;
        public string hash = string.Empty;
    }

    /// <summary>
    /// A samplerInstrumentId above zero makes ApplyToEngine create that sampler and load samplePath
    /// into it at note 60. A relative samplePath is resolved against the project root.
    /// </summary>
    [Serializable]
    public sealed class TrackData
    {
        public int trackId = 1;
        public string name = "Track";
        public TrackKind kind;
        public bool armed;
        public bool mute;
        public bool solo;
        public float gain = 1.0f;
        public float pan;
        public int midiChannel;
        public int outputBusId;
        public string color = "#F4A62A";
        public string samplePath = string.Empty;
        public int samplerInstrumentId;
        public List<int> clipIds = new List<int>();
        public List<int> pluginIds = new List<int>();
        public List<TrackSendData> sends = new List<TrackSendData>();
    }

    /// <summary>
    /// A send from a track to a bus, picked by destinationBusId. Sends default to enabled and
    /// post-fader.
    /// </summary>
    [Serializable]
    public sealed class TrackSendData
    {
        public int sendId;
        public int destinationBusId;
        public float gain = 1.0f;
        public bool postFader = true;
        public bool enabled = true;
    }

    /// <summary>
    /// Notes here are scheduled on the engine track given by trackId, as written, with no lower
    /// clamp.
    /// </summary>
    [Serializable]
    public sealed class MidiData
    {
        public int trackId = 1;
        public string name = "MIDI Track";
        public List<MidiNoteData> notes = new List<MidiNoteData>();
        public bool mute;
        public bool solo;
        public int defaultChannel;
    }

    /// <summary>
    /// Holds two timings. ScheduleMidi uses startSample and durationSamples when durationSamples is
    /// above zero, and otherwise uses startBeat and durationBeats. velocity is a float passed
    /// straight to the engine; the template uses 0.9.
    /// </summary>
    [Serializable]
    public sealed class MidiNoteData
    {
        public int note = 60;
        public float velocity = 1.0f;
        public int channel;
        public double startBeat;
        public long startSample;
        public double durationBeats = 1.0;
        public long durationSamples;
        public bool selected;
    }

    /// <summary>
    /// filePath wins over relativePath when both are set. A relative filePath is resolved under the
    /// project root, while relativePath is resolved under recordingsRoot. Sample fields are passed
    /// to the engine as they are.
    /// </summary>
    [Serializable]
    public sealed class AudioClipData
    {
        public int clipId;
        public int trackId;
        public string name = "Audio Clip";
        public string filePath = string.Empty;
        public string relativePath = string.Empty;
        public long timelineStartSample;
        public long sourceStartSample;
        public long lengthSamples;
        public double timelineStartBeat;
        public double lengthBeats;
        public int sourceSampleRate;
        public int channels = 2;
        public float gain = 1.0f;
        public float fadeInSeconds;
        public float fadeOutSeconds;
        public bool muted;
        public bool loop;
    }

    /// <summary>
    /// Plugins with bypass set are skipped entirely at apply time. The path is taken from vst3Path
    /// first, then from relativePath under vst3Root. Parameters are sent only if the engine reports
    /// a successful load.
    /// </summary>
    [Serializable]
    public sealed class PluginData
    {
        public int pluginId;
        public int trackId;
        public string name = "VST3 Plugin";
        public string manufacturer = string.Empty;
        public string vst3Path = string.Empty;
        public string relativePath = string.Empty;
        public bool bypass;
        public bool editorOpen;
        public int latencySamples;
        public string presetName = string.Empty;
        public string stateFilePath = string.Empty;
        public List<PluginParameterData> parameters = new List<PluginParameterData>();
    }

    /// <summary>
    /// On apply, parameterIndex and normalizedValue are sent to the engine for each entry.
    /// </summary>
    [Serializable]
    public sealed class PluginParameterData
    {
        public int parameterIndex;
        public string parameterId = string.Empty;
        public string name = string.Empty;
        public float normalizedValue;
        public bool automated;
    }

    /// <summary>
    /// ApplyToEngine sends masterGain and each channel's gain, pan, mute and solo to the engine.
    /// </summary>
    [Serializable]
    public sealed class MixerData
    {
        public float masterGain = 1.0f;
        public List<MixerChannelData> channels = new List<MixerChannelData>();
        public List<MixerBusData> buses = new List<MixerBusData>();
    }

    /// <summary>
    /// channelId is matched against AudioClipData.trackId. A clip whose track has no channel with
    /// that id gets a default channel when it is applied.
    /// </summary>
    [Serializable]
    public sealed class MixerChannelData
    {
        public int channelId;
        public float gain = 1.0f;
        public float pan;
        public bool mute;
        public bool solo;
        public int outputBusId;
        public List<int> insertPluginIds = new List<int>();
        public List<MixerSendData> sends = new List<MixerSendData>();
    }

    /// <summary>
    /// A mixer bus identified by busId. The template creates bus 0 named "Master".
    /// </summary>
    [Serializable]
    public sealed class MixerBusData
    {
        public int busId;
        public string name = "Bus";
        public float gain = 1.0f;
        public float pan;
        public bool mute;
        public bool solo;
        public int outputBusId;
    }

    [Serializable]
    public sealed class MixerSendData
    {
        public int sendId;
        public int destinationBusId;
        public float gain = 1.0f;
        public bool postFader = true;
        public bool enabled = true;
    }

    /// <summary>
    /// The template uses bus 0 as master, with one connection from each track to it.
    /// </summary>
    [Serializable]
    public sealed class RoutingData
    {
        public int masterBusId;
        public List<RouteConnectionData> connections = new List<RouteConnectionData>();
    }

    /// <summary>
    /// Connects a source track to a destination bus, with its own gain. Connections default to
    /// enabled and post-fader.
    /// </summary>
    [Serializable]
    public sealed class RouteConnectionData
    {
        public int sourceTrackId;
        public int destinationBusId;
        public float gain = 1.0f;
        public bool postFader = true;
        public bool enabled = true;
    }

    /// <summary>
    /// By default a lane targets a plugin parameter through trackId, pluginId and parameterIndex.
    /// </summary>
    [Serializable]
    public sealed class AutomationLaneData
    {
        public int laneId;
        public string name = "Automation";
        public AutomationTargetKind targetKind = AutomationTargetKind.PluginParameter;
        public int trackId;
        public int pluginId;
        public int parameterIndex;
        public string parameterName = string.Empty;
        public bool enabled = true;
        public List<AutomationPointData> points = new List<AutomationPointData>();
    }

    /// <summary>
    /// A point carries both a beat and a sample position. The curve is a free string, with "linear"
    /// as the default.
    /// </summary>
    [Serializable]
    public sealed class AutomationPointData
    {
        public double beat;
        public long samplePosition;
        public float value;
        public string curve = "linear";
    }

    /// <summary>
    /// layerNumber becomes the engine track id, clamped to at least 1. enabled, mute and solo
    /// decide whether the layer's notes are scheduled at all.
    /// </summary>
    [Serializable]
    public sealed class MidiLayerProjectData
    {
        public int layerNumber;
        public string layerId = string.Empty;
        public string layerName = string.Empty;
        public bool enabled = true;
        public bool ghostEnabled;
        public string color = "#FFFFFFFF";
        public List<MidiLayerNoteProjectData> notes = new List<MidiLayerNoteProjectData>();
        public string vstPath = string.Empty;
        public string vstName = string.Empty;
        public float volume = 1.0f;
        public float pan;
        public bool mute;
        public bool solo;
        public float samplerAttack;
        public float samplerDecay;
        public float samplerSustain = 1.0f;
        public float samplerRelease = 0.03f;
    }

    /// <summary>
    /// velocity is an int that ScheduleMidi divides by 127, so the default 96 becomes about 0.756.
    /// Notes marked muted are skipped. pitch, channel, startBeat and durationBeats are the only
    /// other fields the store reads.
    /// </summary>
    [Serializable]
    public sealed class MidiLayerNoteProjectData
    {
        public int noteId;
        public int pitch = 60;
        public int velocity = 96;
        public double startBeat;
        public double durationBeats = 1.0;
        public int channel;
        public bool muted;
        public bool selected;
        public float probability = 1.0f;
        public float volume = 1.0f;
        public float pan;
        public float pitchBend;
        public float fineTune;
        public float modulation;
        public float expression = 1.0f;
        public float release = 0.5f;
    }

    /// <summary>
    /// A step-sequencer channel with 16 steps by default. Each pattern entry names its step through
    /// stepIndex, not by its place in the list.
    /// </summary>
    [Serializable]
    public sealed class ChannelRackProjectData
    {
        public int channelId;
        public string name = "Channel";
        public bool enabled = true;
        public bool mute;
        public bool solo;
        public string color = "#F4A62A";
        public float volume = 1.0f;
        public float pan;
        public string instrumentPath = string.Empty;
        public string instrumentName = string.Empty;
        public int rootNote = 60;
        public int midiNote = 60;
        public int steps = 16;
        public List<ChannelRackStepProjectData> pattern = new List<ChannelRackStepProjectData>();
    }

    [Serializable]
    public sealed class ChannelRackStepProjectData
    {
        public int stepIndex;
        public bool active;
        public int velocity = 96;
    }

    /// <summary>
    /// A layer in the track area holding its own audio tracks and clips. stereoEditMode is a free
    /// string that defaults to "L+R".
    /// </summary>
    [Serializable]
    public sealed class TrackAreaLayerProjectData
    {
        public int layerNumber;
        public string layerId = string.Empty;
        public string name = "Track";
        public bool enabled = true;
        public bool selected;
        public string stereoEditMode = "L+R";
        public bool locked;
        public bool mute;
        public bool solo;
        public bool ghostEnabled = true;
        public string color = "#63D3F2";
        public float volume = 1.0f;
        public float pan;
        public string instrumentPath = string.Empty;
        public string instrumentName = string.Empty;
        public int rootNote = 60;
        public List<TrackAreaAudioTrackProjectData> audioTracks = new List<TrackAreaAudioTrackProjectData>();
        public List<TrackAreaClipProjectData> clips = new List<TrackAreaClipProjectData>();
    }

    /// <summary>
    /// Lists the clips on this audio track by clipIds.
    /// </summary>
    [Serializable]
    public sealed class TrackAreaAudioTrackProjectData
    {
        public int trackId;
        public string name = "Audio Track";
        public bool muted;
        public bool solo;
        public float volume = 1.0f;
        public float pan;
        public List<int> clipIds = new List<int>();
    }

    /// <summary>
    /// kind is a string that defaults to "PianoRollLayer". Timing is stored as floats in both beats
    /// and seconds, with audio fields for clips that come from a file.
    /// </summary>
    [Serializable]
    public sealed class TrackAreaClipProjectData
    {
        public int clipId;
        public int audioTrackId;
        public string name = "Clip";
        public string kind = "PianoRollLayer";
        public string layerId = string.Empty;
        public float startBeat;
        public float durationBeats = 4.0f;
        public float sourceStartBeat;
        public float startTimeSeconds;
        public float durationSeconds;
        public float sourceOffsetSeconds;
        public string sourceLayerId = string.Empty;
        public string audioFilePath = string.Empty;
        public string audioRelativePath = string.Empty;
        public int audioChannels = 2;
        public int sourceChannelId;
        public long audioLengthSamples;
        public int audioSourceSampleRate;
        public bool muted;
    }
}
