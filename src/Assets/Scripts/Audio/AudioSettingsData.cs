/*
 * Serializable audio defaults that DawcitoAudioManager pushes to the native engine; 480 frames at
 * 48000 Hz is a 10 ms buffer.
 */
using System;
using UnityEngine;

namespace DAWCito.Audio
{
    [Serializable]
    public sealed class AudioSettingsData
    {
        public string preferredDriver = "WASAPI Shared";
        public string outputDevice = string.Empty;
        public int sampleRate = 48000;
        public int bufferSize = 480;
        public double bpm = 120.0;
        [Range(0f, 2f)] public float masterGain = 1f;
    }
}
