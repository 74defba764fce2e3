/*
 * Holds timeline audio data and layer bookkeeping for a track area: layers own audio tracks and
 * tracks own clip items. TrackAreaLayerSystem creates layers, keeps each layer's selected flag in
 * step with selectedLayerId, and hands out a layer's first track. TrackAreaTimeline turns BPM and
 * grid settings into snapped times and asks the layer system for the layer that may be edited.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace DAWCito.TrackArea
{
    [Serializable]
    public sealed class AudioClipTimelineItem
    {
        public string itemId = Guid.NewGuid().ToString("N");
        public int audioTrackId;
        public string layerId = string.Empty;
        public string filePath = string.Empty;
        public string fileName = "Audio Clip";
        public float startTimeSeconds;
        public float durationSeconds = 1f;
        public float sourceOffsetSeconds;
        public int sampleRate = 44100;
        public int channels = 2;
        public bool muted;
        /// <summary>
        /// The loaded clip and waveform peaks exist only at runtime and are not serialized.
        /// </summary>
        [NonSerialized]
        public AudioClip unityAudioClip;
        [NonSerialized]
        public float[] leftPeaks;
        [NonSerialized]
        public float[] rightPeaks;
    }

    public sealed class TrackAreaLayerSystem : MonoBehaviour
    {
        [Serializable]
        public sealed class AudioTrack
        {
            public int trackId;
            public string name = "Audio Track 1";
            public float volume = 1f;
            public bool muted;
            public bool solo;
            public float pan;
            public List<AudioClipTimelineItem> clips = new List<AudioClipTimelineItem>();
        }

        [Serializable]
        public sealed class AudioLayer
        {
            public string layerId = Guid.NewGuid().ToString("N");
            public int creationOrder;
            public string name = "Audio Layer";
            public bool enabled = true;
            public bool selected;
            public bool locked;
            public bool muted;
            public bool solo;
            public string stereoEditMode = "L+R";
            public Color color = Color.cyan;
            public List<AudioTrack> tracks = new List<AudioTrack>();
        }

        public List<AudioLayer> layers = new List<AudioLayer>();
        public string selectedLayerId = string.Empty;

        /// <summary>
        /// Counters for layer names, hues and track ids. Track ids come from one counter shared by
        /// all layers, so each track this instance creates has a distinct id.
        /// </summary>
        private int nextLayerNumber = 1;
        private int nextAudioTrackId = 1;

        /// <summary>
        /// Names and colors the layer from the counter. Hue is (n * 0.13) mod 1, so layer 1 gets
        /// 0.13 and layer 8 gets 0.04. The new layer gets one track and becomes the only selected
        /// layer.
        /// </summary>
        public AudioLayer CreateLayer()
        {
            AudioLayer layer = new AudioLayer
            {
                creationOrder = nextLayerNumber,
                name = "Audio Layer " + nextLayerNumber,
                enabled = true,
                selected = true,
                color = Color.HSVToRGB((nextLayerNumber * 0.13f) % 1f, 0.58f, 0.95f)
            };
            nextLayerNumber++;
            layer.tracks.Add(CreateAudioTrack("Audio Track 1"));
            layers.Add(layer);
            SelectLayer(layer.layerId);
            return layer;
        }

        /// <summary>
        /// Prefers the selected layer while it is still enabled. Otherwise it selects and returns
        /// the first enabled layer, so calling it can change the selection. When no layer is
        /// enabled it returns null and leaves the selection unchanged.
        /// </summary>
        public AudioLayer GetSelectedEnabledLayer()
        {
            AudioLayer selected = layers.Find(item => item != null && item.layerId == selectedLayerId && item.enabled);
            if (selected != null)
            {
                return selected;
            }

            selected = layers.Find(item => item != null && item.enabled);
            if (selected != null)
            {
                SelectLayer(selected.layerId);
            }
            return selected;
        }

        /// <summary>
        /// Stores the id even if no layer has it, in which case every layer ends up unselected.
        /// </summary>
        public void SelectLayer(string layerId)
        {
            selectedLayerId = layerId;
            foreach (AudioLayer layer in layers)
            {
                if (layer != null)
                {
                    layer.selected = layer.layerId == layerId;
                }
            }
        }

        /// <summary>
        /// Repairs a null or empty track list with a fresh track, then returns the first track; a
        /// null layer gives null.
        /// </summary>
        public AudioTrack EnsureTrack(AudioLayer layer)
        {
            if (layer == null)
            {
                return null;
            }

            if (layer.tracks == null)
            {
                layer.tracks = new List<AudioTrack>();
            }

            if (layer.tracks.Count == 0)
            {
                layer.tracks.Add(CreateAudioTrack("Audio Track 1"));
            }

            return layer.tracks[0];
        }

        private AudioTrack CreateAudioTrack(string name)
        {
            return new AudioTrack
            {
                trackId = nextAudioTrackId++,
                name = name,
                volume = 1f
            };
        }
    }

    public sealed class TrackAreaTimeline : MonoBehaviour
    {
        public TrackAreaLayerSystem layerSystem;
        public double bpm = 120.0;
        public bool snapEnabled = true;
        public float gridSubdivisionBeats = 0.25f;
        public bool playOnlySelectedLayer;

        /// <summary>
        /// BPM below 1 counts as 1; at 120 BPM a beat lasts 0.5 s.
        /// </summary>
        public float SecondsPerBeat => 60f / Mathf.Max(1f, (float)bpm);

        /// <summary>
        /// Rounds to the nearest grid line, with the subdivision clamped to 1/32..4 beats, and
        /// never returns a negative time. At 120 BPM and 0.25 beats the grid is 0.125 s, so 0.3 s
        /// gives 0.3 / 0.125 = 2.4, which rounds to 2, or 0.25 s.
        /// </summary>
        public float SnapSecondsToGrid(float seconds)
        {
            if (!snapEnabled)
            {
                return Mathf.Max(0f, seconds);
            }

            float gridSeconds = SecondsPerBeat * Mathf.Clamp(gridSubdivisionBeats, 0.03125f, 4f);
            if (gridSeconds <= 0f)
            {
                return Mathf.Max(0f, seconds);
            }
            return Mathf.Max(0f, Mathf.Round(seconds / gridSeconds) * gridSeconds);
        }

        /// <summary>
        /// Null when there is no layer system or no enabled layer, or when the chosen layer is
        /// locked. The call may change the selection through GetSelectedEnabledLayer.
        /// </summary>
        public TrackAreaLayerSystem.AudioLayer GetEditableLayer()
        {
            if (layerSystem == null)
            {
                return null;
            }

            TrackAreaLayerSystem.AudioLayer layer = layerSystem.GetSelectedEnabledLayer();
            if (layer == null || layer.locked)
            {
                return null;
            }

            return layer;
        }
    }
}
