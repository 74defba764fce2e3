/*
 * Holds the settings and session state of the piano-roll test scene, and the shared helpers that
 * the rest of the partial class calls: a size-capped log, tempo conversions between beats, samples
 * and seconds, and the mapping from each block to its native track and plug-in id. Engine work
 * goes through audioManager. The mixer, note-off, envelope and BPM helpers return quietly or skip
 * the engine when it is not initialized, while the instrument loaders first try InitEngine once.
 * Mixer state is pushed for every channel at once, and tracks missing from the current views are
 * reset. Sampler envelope times are clamped to a seconds range and mapped to and from a 0..1
 * slider.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using DAWCito.Audio;
using DAWCito.PianoRoll;
using UnityEngine;

namespace DAWCito.Diagnostics
{
    /// <summary>
    /// The core of basicpianoroll2: inspector settings, session state, the log, tempo and time, the native track and
    /// plug-in ids of every block and the glue to the engine through DawcitoAudioManager.
    /// Native ids: MIDI layer n plays on track trackId + n - 1; rack channel c on trackId + 1000 + c - 1; audio layer n
    /// on trackId + 2000 + n - 1 (master is 0). Each track has its own plug-in id, vstPluginId + (track - trackId).
    /// </summary>
    public sealed partial class BasicPianoRollController : MonoBehaviour
    {
        /// <summary>
        /// With trackId 1, MIDI layer 3 plays on track 3, rack channel 3 on track 1003, and audio
        /// layer 3 on track 2003.
        /// </summary>
        private const int ChannelRackTrackOffset = 1000;
        private const int TrackAreaTrackOffset = 2000;

        [Header("basicpianoroll2 Audio")]
        public string preferredDriver = "WASAPI Shared";
        public int sampleRate = 48000;
        /// <summary>
        /// 480 samples at 48000 Hz makes each buffer 10 ms.
        /// </summary>
        public int bufferSize = 480;
        public double bpm = 120.0;
        public int trackId = 1;

        [Header("Instruments and MIDI")]
        public string defaultInstrumentPath = string.Empty;
        public int defaultInstrumentRootNote = 60;
        public string defaultMidiPath = string.Empty;
        public string instrumentsRootPath = string.Empty;
        public string vst3ScanPath = "C:\\Program Files\\Common Files\\VST3";
        public string defaultVst3Path = "C:\\Program Files\\Common Files\\VST3\\Podolski(x64).vst3";
        /// <summary>
        /// With trackId 1, rack channel 2 is on track 1002 and gets plug-in id 4404 + 1001 = 5405,
        /// while MIDI layer 1 gets 4404 itself.
        /// </summary>
        public int vstPluginId = 4404;

        [Header("Piano Roll View")]
        public int lowestMidiNote = 24;
        public int highestMidiNote = 108;
        public float horizontalZoom = 1f;
        public float verticalZoom = 1f;
        public float snapBeats = 0.25f;
        public bool snapEnabled = true;
        public bool ghostNotesVisible = true;
        public bool visibleLogPanelEnabled = true;

        private readonly MidiLayerManager midiLayerManager = new MidiLayerManager();
        private readonly Queue<string> logLines = new Queue<string>();
        private readonly HashSet<int> selectedNoteIds = new HashSet<int>();
        private readonly List<LayerMidiNoteData> clipboardNotes = new List<LayerMidiNoteData>();
        private readonly Stack<List<LayerMidiNoteData>> undoStack = new Stack<List<LayerMidiNoteData>>();
        private readonly Stack<List<LayerMidiNoteData>> redoStack = new Stack<List<LayerMidiNoteData>>();
        private readonly Dictionary<int, PendingMidiNote> pendingMidi = new Dictionary<int, PendingMidiNote>();
        private readonly List<ChannelRackChannelData> channelRackChannels = new List<ChannelRackChannelData>();
        private readonly List<TrackAreaLayerData> trackAreaLayers = new List<TrackAreaLayerData>();
        private readonly List<Vst3Entry> scannedVst3 = new List<Vst3Entry>();
        private readonly HashSet<int> nativeAudioClipIds = new HashSet<int>();
        /// <summary>
        /// This set is not readonly because ApplyMixerChannelsToNative replaces it with the tracks
        /// it has just sent, and the next call uses it to find tracks that have gone.
        /// </summary>
        private HashSet<int> nativeMixerChannelIds = new HashSet<int>();
        private readonly HashSet<string> expandedVst3BrowserCategories = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        private readonly object vst3BrowserScanLock = new object();
        private readonly List<Vst3Entry> pendingVst3BrowserResults = new List<Vst3Entry>();
        private readonly Queue<string> pendingVst3BrowserLogs = new Queue<string>();
        private int nextNoteId = 1;
        private int nextChannelRackChannelId = 1;
        private int nextTrackAreaLayerNumber = 1;
        private int nextTrackAreaClipId = 1;
        private int nextTrackAreaAudioTrackId = 1;
        private int selectedChannelRackChannelId;
        private int selectedTrackAreaClipId;
        private string selectedTrackAreaLayerId = string.Empty;
        private float trackAreaLayersScrollValue = 1f;
        private bool velocityEditorActive;
        private long lastEnginePosition = -1;
        private string activeInstrument = "none";
        private string activeInstrumentFormat = "none";
        private string selectedVst3Path = string.Empty;
        private string selectedVst3Name = string.Empty;
        private string loadedVst3Path = string.Empty;
        private string loadedVst3Name = string.Empty;
        private string vst3BrowserStatus = "Not scanned yet.";
        private float vst3BrowserScrollValue = 1f;
        private string lastVstScanJson = string.Empty;
        private string currentProjectPath = string.Empty;
        private string currentProjectName = "Untitled DAWCito Project";

        private void AppendLog(string message)
        {
            // Each line is stamped with local time, written in an invariant format.
            string line = DateTime.Now.ToString("HH:mm:ss.fff", CultureInfo.InvariantCulture) + "  " + message;
            logLines.Enqueue(line);
            // The oldest lines are dropped so the queue never holds more than MaxLogLines. The
            // Unity log gets the message without the timestamp, and the visible log is refreshed
            // on every append.
            while (logLines.Count > MaxLogLines)
            {
                logLines.Dequeue();
            }
            Debug.Log("[DAWCITO BASICPIANOROLL] " + message);
            RefreshLog();
        }

        private string BpmText()
        {
            // '0.##' keeps at most two decimals and drops trailing zeros, so 120 shows as '120'
            // and 97.5 as '97.5'.
            return bpm.ToString("0.##", CultureInfo.InvariantCulture);
        }

        private static bool TryParseBpm(string value, out double parsedBpm)
        {
            if (!double.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out parsedBpm))
            {
                return false;
            }
            // Only invariant numbers from 20 to 300 inclusive are accepted. When the range check
            // fails, parsedBpm still holds the parsed number even though the result is false.
            return parsedBpm >= 20.0 && parsedBpm <= 300.0;
        }

        private void ApplyBpm(double value, string reason)
        {
            // ApplyBpm clamps instead of rejecting, so 500 becomes 300 and 5 becomes 20. The
            // engine is told only when it is initialized, but the field, log and status are
            // updated either way.
            bpm = Math.Max(20.0, Math.Min(300.0, value));
            if (audioManager != null && audioManager.IsInitialized)
            {
                audioManager.SetBpm(bpm);
            }
            if (bpmInputField != null)
            {
                bpmInputField.text = BpmText();
            }
            AppendLog(reason + ": " + BpmText() + " BPM.");
            RefreshStatus();
        }

        private long BeatToSample(float beat)
        {
            // At 120 BPM a beat lasts 0.5 s, so at 48000 Hz beat 1.5 is 1.5 * 0.5 * 48000 = 36000
            // samples. A tempo below 1 is treated as 1, which avoids dividing by zero.
            double secondsPerBeat = 60.0 / Math.Max(1.0, bpm);
            return (long)Math.Round(beat * secondsPerBeat * sampleRate);
        }

        private float SampleToBeat(long samplePosition)
        {
            double secondsPerBeat = 60.0 / Math.Max(1.0, bpm);
            // This is the inverse of BeatToSample: 36000 / 48000 / 0.5 = 1.5 beats. Both the rate
            // and the tempo are floored at 1.
            double rate = Math.Max(1.0, sampleRate);
            return (float)(samplePosition / rate / secondsPerBeat);
        }

        private float BeatToSeconds(float beat)
        {
            return (float)(beat * 60.0 / Math.Max(1.0, bpm));
        }

        /// <summary>The end of the last note of any MIDI layer or of the last track-area clip, in beats.</summary>
        private float SongLengthBeats()
        {
            // The length is 0 when there are no notes and no clips.
            float length = 0f;
            foreach (MidiLayerData layer in midiLayerManager.Layers)
            {
                foreach (LayerMidiNoteData note in layer.notes)
                {
                    length = Mathf.Max(length, note.EndBeat);
                }
            }
            foreach (TrackAreaLayerData layer in trackAreaLayers)
            {
                foreach (TrackAreaClipData clip in layer.clips)
                {
                    length = Mathf.Max(length, clip.startBeat + clip.durationBeats);
                }
            }
            return length;
        }

        private int TrackIdForLayer(MidiLayerData layer)
        {
            // Layer number 1 maps to trackId itself.
            return trackId + layer.layerNumber - 1;
        }

        private int PluginIdForLayer(MidiLayerData layer)
        {
            // The plug-in id moves by the same amount as the track, so the first MIDI layer uses
            // vstPluginId.
            return vstPluginId + TrackIdForLayer(layer) - trackId;
        }

        private int ChannelRackTrackId(ChannelRackChannelData channel)
        {
            return trackId + ChannelRackTrackOffset + channel.channelId - 1;
        }

        private int ChannelRackPluginId(ChannelRackChannelData channel)
        {
            return vstPluginId + ChannelRackTrackId(channel) - trackId;
        }

        private int TrackAreaTrackId(TrackAreaLayerData layer)
        {
            return trackId + TrackAreaTrackOffset + layer.layerNumber - 1;
        }

        private int TrackAreaPluginId(TrackAreaLayerData layer)
        {
            return vstPluginId + TrackAreaTrackId(layer) - trackId;
        }

        /// <summary>Volume, pan, mute and solo of every rack channel, MIDI layer and audio layer to its native track.</summary>
        private void ApplyMixerChannelsToNative()
        {
            // When the engine is not running, the set of sent tracks is left unchanged for the
            // next call.
            if (audioManager == null || !audioManager.IsInitialized)
            {
                return;
            }

            HashSet<int> sent = new HashSet<int>();
            foreach (MixerChannelViewData view in BuildMixerChannelViews())
            {
                // Views without a target are not sent. If an earlier call did send them, they
                // count as gone below.
                if (view.target != null)
                {
                    audioManager.SetMixerChannel(view.nativeTrackId, view.volume, view.pan, view.mute, view.solo);
                    sent.Add(view.nativeTrackId);
                }
            }

            // A channel that is gone (deleted, or left by New/Open Project) keeps no mute or solo in the engine.
            foreach (int gone in nativeMixerChannelIds)
            {
                if (!sent.Contains(gone))
                {
                    // A gone track is reset to volume 1 and pan 0, with mute and solo off.
                    audioManager.SetMixerChannel(gone, 1f, 0f, false, false);
                }
            }

            // Because the set is replaced, a track that was reset once is not reset again on the
            // next call.
            nativeMixerChannelIds = sent;
        }

        /// <summary>Note off for every pitch and channel the MIDI layers use.</summary>
        private void StopAllLayerMidiNotes()
        {
            foreach (MidiLayerData layer in midiLayerManager.Layers)
            {
                StopLayerMidiNotes(layer);
            }
        }

        private void StopLayerMidiNotes(MidiLayerData layer)
        {
            if (audioManager == null || !audioManager.IsInitialized || layer == null)
            {
                return;
            }

            HashSet<int> stopped = new HashSet<int>();
            foreach (LayerMidiNoteData note in layer.notes)
            {
                // The key packs the channel above the pitch, so each channel and pitch pair gets
                // one note off however many notes share it. Channel 1, pitch 60 gives 256 + 60 =
                // 316.
                if (stopped.Add((note.channel << 8) | note.pitch))
                {
                    audioManager.StopMidiNote(TrackIdForLayer(layer), note.channel, note.pitch);
                }
            }
        }

        /// <summary>Silences the layer and removes its sampler instrument and VST3 from its native track.</summary>
        private void StopAndUnloadLayer(MidiLayerData layer)
        {
            if (layer == null)
            {
                return;
            }

            if (audioManager != null && audioManager.IsInitialized)
            {
                // Notes are stopped while the instrument is still loaded, and only then are the
                // instrument and the VST3 removed from the track.
                StopLayerMidiNotes(layer);
                audioManager.ClearTrackInstrument(TrackIdForLayer(layer));
                audioManager.UnloadVST3ForTrack(TrackIdForLayer(layer));
            }
            // The layer's VST record is cleared even when the engine is not running.
            midiLayerManager.UnloadVSTFromLayer(layer.layerId);
        }

        /// <summary>Loads a WAV, SF2, SFZ or PAT file as the instrument of a native track (in place of its VST3), with the sampler fallback for WAV.</summary>
        private bool LoadInstrumentToNativeTrack(int nativeTrackId, string path, int rootNote)
        {
            // A blank or missing path fails without starting the engine.
            if (string.IsNullOrWhiteSpace(path) || !File.Exists(path))
            {
                return false;
            }

            if (audioManager == null || !audioManager.IsInitialized)
                InitEngine();
            if (audioManager == null || !audioManager.IsInitialized)
            {
                return false;
            }

            // Any VST3 on the track is unloaded first, so the file instrument takes its place.
            audioManager.UnloadVST3ForTrack(nativeTrackId);
            bool ok = audioManager.LoadInstrumentToTrack(nativeTrackId, path, rootNote);
            // Only for WAV: when the general loader fails, a sampler instrument is created on the
            // track and the file is loaded as its sample at rootNote.
            if (!ok && Path.GetExtension(path).Equals(".wav", StringComparison.OrdinalIgnoreCase))
            {
                audioManager.CreateSamplerInstrument(nativeTrackId);
                ok = audioManager.LoadSample(nativeTrackId, path, rootNote);
            }
            return ok;
        }

        private void EnsureChannelRackInstrumentLoaded(ChannelRackChannelData channel)
        {
            if (channel == null || channel.instrumentLoaded || string.IsNullOrWhiteSpace(channel.instrumentPath))
            {
                return;
            }

            // The instrumentLoaded flag makes a successful load happen once per channel. A failure
            // leaves it false, so the next call tries again and logs again.
            channel.instrumentLoaded = LoadBlockInstrument(ChannelRackPluginId(channel), ChannelRackTrackId(channel), channel.instrumentPath, channel.rootNote);
            if (!channel.instrumentLoaded)
            {
                AppendLog("[Channel Rack] Instrument not loaded: " + channel.name + " -> " + channel.instrumentPath);
            }
        }

        private void EnsureTrackAreaInstrumentLoaded(TrackAreaLayerData layer)
        {
            if (layer == null || layer.instrumentLoaded || string.IsNullOrWhiteSpace(layer.instrumentPath))
            {
                return;
            }

            // This follows the same once-on-success, retry-on-failure rule as the rack channels.
            layer.instrumentLoaded = LoadBlockInstrument(TrackAreaPluginId(layer), TrackAreaTrackId(layer), layer.instrumentPath, layer.rootNote);
            if (!layer.instrumentLoaded)
            {
                AppendLog("[Track Area] Instrument not loaded: " + layer.name + " -> " + layer.instrumentPath);
            }
        }

        /// <summary>A rack channel's or audio layer's instrument: a VST3 plug-in, or an instrument file.</summary>
        private bool LoadBlockInstrument(int pluginId, int nativeTrackId, string path, int rootNote)
        {
            // A VST3 path loads under the block's own plug-in id. Other supported files go to
            // LoadInstrumentToNativeTrack, and anything else returns false without touching the
            // engine.
            if (IsVst3Path(path))
            {
                if (audioManager == null || !audioManager.IsInitialized)
                    InitEngine();
                return audioManager != null && audioManager.IsInitialized && audioManager.LoadVST3(pluginId, path, nativeTrackId);
            }

            return IsSupportedInstrumentPath(path) && LoadInstrumentToNativeTrack(nativeTrackId, path, rootNote);
        }

        private void ApplySamplerEnvelopeToLayer(MidiLayerData layer, bool log)
        {
            if (layer == null || audioManager == null || !audioManager.IsInitialized)
            {
                return;
            }

            // No clamping happens here; the values are sent exactly as the layer holds them.
            bool ok = audioManager.SetSamplerEnvelope(TrackIdForLayer(layer), layer.samplerAttack, layer.samplerDecay, layer.samplerSustain, layer.samplerRelease);
            if (log)
            {
                // The result is logged only when asked, and a failure shows the last error from
                // NativeBridge.
                AppendLog(ok
                    ? "[Sampler] Envelope " + layer.layerName + ": " + FormatSamplerEnvelope(layer)
                    : "[Sampler] Envelope FAIL: " + NativeBridge.GetLastError());
            }
        }

        private void NormalizeSamplerEnvelope(MidiLayerData layer)
        {
            if (layer == null)
            {
                return;
            }

            // The times are clamped to 0..SamplerEnvelopeMaxSeconds, and sustain, being a level,
            // is clamped to 0..1.
            layer.samplerAttack = ClampSamplerEnvelopeSeconds(layer.samplerAttack);
            layer.samplerDecay = ClampSamplerEnvelopeSeconds(layer.samplerDecay);
            layer.samplerSustain = Mathf.Clamp01(layer.samplerSustain);
            layer.samplerRelease = ClampSamplerEnvelopeSeconds(layer.samplerRelease);
        }

        private string FormatSamplerEnvelope(MidiLayerData layer)
        {
            // Sustain is shown as a percentage, so 0.7 gives 70%.
            return "Attack " + layer.samplerAttack.ToString("0.###", CultureInfo.InvariantCulture) + " s | Decay " +
                   layer.samplerDecay.ToString("0.###", CultureInfo.InvariantCulture) + " s | Sustain " +
                   Mathf.RoundToInt(layer.samplerSustain * 100f) + "% | Release " +
                   layer.samplerRelease.ToString("0.###", CultureInfo.InvariantCulture) + " s";
        }

        private static float ClampSamplerEnvelopeSeconds(float seconds)
        {
            return Mathf.Clamp(seconds, 0f, SamplerEnvelopeMaxSeconds);
        }

        private static float SamplerSliderToSeconds(float value)
        {
            // The mapping is linear: slider 0.25 gives a quarter of SamplerEnvelopeMaxSeconds.
            return Mathf.Clamp01(value) * SamplerEnvelopeMaxSeconds;
        }

        private static float SamplerSecondsToSlider(float seconds)
        {
            // This is the inverse of SamplerSliderToSeconds, and any time above the maximum comes
            // back as 1.
            return ClampSamplerEnvelopeSeconds(seconds) / SamplerEnvelopeMaxSeconds;
        }
    }
}
