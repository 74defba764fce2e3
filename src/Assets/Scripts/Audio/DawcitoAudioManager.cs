/*
 * Wraps the static NativeBridge calls in one scene-wide component that owns the native engine's
 * lifetime and drives it from Unity's main thread. Awake claims the static Instance, optionally
 * initializes the engine, which then pushes the stored settings, and optionally starts audio.
 * Update refreshes cached status and meter JSON on a timer and raises the two events, and
 * OnDestroy stops transport and audio and then shuts the engine down. Most calls that create, load
 * or schedule go through EnsureInitialized first, so they bring the engine up on demand, while
 * stop, mix and query calls go straight to NativeBridge. Several values, such as velocity, volume,
 * pan, envelope times and master gain, are clamped here before they cross into native code.
 */
using System;
using UnityEngine;

namespace DAWCito.Audio
{
    /// <summary>
    /// Main C# bridge. Attach to a persistent GameObject in the scene.
    /// It initializes and polls the native DAW engine on Unity's main thread.
    /// Never call these methods from ASIO/WASAPI render threads.
    /// </summary>
    public sealed class DawcitoAudioManager : MonoBehaviour
    {
        /// <summary>
        /// Set by the first instance to reach Awake and cleared in OnDestroy only by that same
        /// instance; other components fall back to it when their own reference is unassigned.
        /// </summary>
        public static DawcitoAudioManager Instance { get; private set; }

        /// <summary>
        /// Held by reference: ApplyAudioSettings stores the caller's object, and SetBpm and
        /// SetMasterGain write back into it.
        /// </summary>
        public AudioSettingsData settings = new AudioSettingsData();
        public bool initializeOnAwake = true;
        public bool startAudioOnAwake = false;
        /// <summary>
        /// Polling interval in unscaled seconds; Update never polls more often than every 0.02 s,
        /// whatever this value is.
        /// </summary>
        public float statusPollSeconds = 0.1f;

        /// <summary>
        /// Cached results of the most recent poll; both stay "{}" until the first Update after
        /// initialization.
        /// </summary>
        public string LastStatusJson { get; private set; } = "{}";
        public string LastMetersJson { get; private set; } = "{}";
        /// <summary>
        /// True once TryInitEngine has succeeded; it gates polling in Update and makes repeat
        /// InitializeEngine calls return early.
        /// </summary>
        public bool IsInitialized { get; private set; }
        /// <summary>
        /// Holds the result of the last StartAudio attempt and is cleared by StopAudio;
        /// PlayTransport and PlayTestTone read it to decide whether to start audio first.
        /// </summary>
        public bool IsAudioStarted { get; private set; }

        /// <summary>
        /// Raised from Update on the main thread after each poll, status first and then meters,
        /// with the same strings that were just cached.
        /// </summary>
        public event Action<string> StatusChanged;
        public event Action<string> MetersChanged;

        /// <summary>
        /// Unscaled time at which the next poll is due; because it starts at 0, the first Update
        /// after initialization polls at once.
        /// </summary>
        private float nextStatusPoll;

        void Awake()
        {
            // A second manager destroys its whole GameObject and returns before touching the
            // engine, so only one component drives the native side.
            if (Instance != null && Instance != this)
            {
                Destroy(gameObject);
                return;
            }
            Instance = this;

            // Initialization runs before audio start; with initializeOnAwake off, StartAudio still
            // initializes through EnsureInitialized.
            if (initializeOnAwake)
            {
                InitializeEngine();
            }

            if (startAudioOnAwake)
            {
                StartAudio();
            }
        }

        void Update()
        {
            // Skipped entirely until the engine is initialized; unscaled time keeps polling going
            // when Time.timeScale is 0.
            if (!IsInitialized || Time.unscaledTime < nextStatusPoll) return;
            // With statusPollSeconds 0.1 and unscaledTime 5.0, the next poll is due at 5.1; a
            // value of 0 or less is raised to 0.02, so at most about 50 polls a second.
            nextStatusPoll = Time.unscaledTime + Mathf.Max(0.02f, statusPollSeconds);

            LastStatusJson = NativeBridge.GetEngineStatusJsonString();
            LastMetersJson = NativeBridge.GetMixerMetersJsonString();

            // Both events fire on every poll, even when the JSON is unchanged.
            StatusChanged?.Invoke(LastStatusJson);
            MetersChanged?.Invoke(LastMetersJson);
        }

        void OnDestroy()
        {
            // Only the registered instance tears down the engine, so destroying a rejected
            // duplicate leaves the running engine alone.
            if (Instance == this)
            {
                // Teardown order is transport first, then the audio stream, then the engine
                // itself.
                StopTransport();
                StopAudio();
                NativeBridge.TryShutdownEngine();
                Instance = null;
            }
        }

        public bool InitializeEngine()
        {
            if (IsInitialized) return true;
            if (!NativeBridge.TryInitEngine())
            {
                // IsInitialized stays false on failure, so the next EnsureInitialized call tries
                // again.
                Debug.LogError("[DAWCITO] InitEngine failed: " + NativeBridge.GetLastError());
                return false;
            }

            // Must be set before ApplyAudioSettings, whose EnsureInitialized call would otherwise
            // re-enter InitializeEngine and call TryInitEngine again.
            IsInitialized = true;
            ApplyAudioSettings(settings);
            Debug.Log("[DAWCITO] Native DAW engine initialized.");
            return true;
        }

        public void ApplyAudioSettings(AudioSettingsData data)
        {
            // A null argument resets to fresh defaults; any other object becomes the manager's
            // settings by reference.
            settings = data ?? new AudioSettingsData();
            // Called directly, this brings the engine up first; when called from InitializeEngine
            // it does nothing.
            EnsureInitialized();

            // Settings go out in order: driver, device, stream format, tempo, gain. None of the
            // Try results is checked.
            NativeBridge.TrySetDriverType(settings.preferredDriver);
            // A blank or whitespace device name skips the device call entirely.
            if (!string.IsNullOrWhiteSpace(settings.outputDevice))
            {
                NativeBridge.TrySetOutputDevice(settings.outputDevice);
            }
            NativeBridge.TrySetSampleRate(settings.sampleRate);
            NativeBridge.TrySetBufferSize(settings.bufferSize);
            NativeBridge.TrySetBpm(settings.bpm);
            // Range only limits the Inspector slider, so masterGain is sent here as stored;
            // SetMasterGain is the path that clamps it.
            NativeBridge.TrySetMasterGain(settings.masterGain);
        }

        public bool StartAudio()
        {
            EnsureInitialized();
            IsAudioStarted = NativeBridge.TryStartAudio();
            if (!IsAudioStarted)
            {
                Debug.LogError("[DAWCITO] StartAudio failed: " + NativeBridge.GetLastError());
            }
            return IsAudioStarted;
        }

        public void StopAudio()
        {
            // No initialization check, so stopping never brings the engine up; IsAudioStarted is
            // cleared whatever TryStopAudio does.
            NativeBridge.TryStopAudio();
            IsAudioStarted = false;
        }

        public void PlayTransport()
        {
            EnsureInitialized();
            // Starts audio on demand; TryPlayTransport is still called if that start fails.
            if (!IsAudioStarted)
            {
                StartAudio();
            }
            NativeBridge.TryPlayTransport();
        }

        public void StopTransport()
        {
            // No initialization check, which lets OnDestroy call it without one.
            NativeBridge.TryStopTransport();
        }

        public bool IsTransportPlaying()
        {
            EnsureInitialized();
            return NativeBridge.TryIsTransportPlaying();
        }

        public void SetBpm(double bpm)
        {
            // Also written into settings, so a later ApplyAudioSettings(settings) re-sends this
            // tempo.
            settings.bpm = bpm;
            NativeBridge.TrySetBpm(bpm);
        }

        public void SeekSamples(long samplePosition)
        {
            // Negative positions are clamped to the start, e.g. -480 becomes 0.
            NativeBridge.TrySetTimelinePositionSamples(Math.Max(0L, samplePosition));
        }

        public void SendMidiNote(int trackId, int channel, int note, float velocity)
        {
            EnsureInitialized();
            // Velocity is a 0..1 float: 1.3 is sent as 1 and -0.2 as 0.
            NativeBridge.TrySendMidiNoteOn(trackId, channel, note, Mathf.Clamp01(velocity));
        }

        public void StopMidiNote(int trackId, int channel, int note)
        {
            // No initialization check, so a note-off never starts the engine.
            NativeBridge.TrySendMidiNoteOff(trackId, channel, note);
        }

        public void ScheduleMidiNoteSamples(int trackId, int channel, int note, float velocity, long startSample, long durationSamples)
        {
            EnsureInitialized();
            // Only velocity is clamped; start and duration samples pass through unchanged.
            NativeBridge.TryScheduleMidiNoteSamples(trackId, channel, note, Mathf.Clamp01(velocity), startSample, durationSamples);
        }

        public void ScheduleMidiNoteBeats(int trackId, int channel, int note, float velocity, double startBeat, double durationBeats)
        {
            EnsureInitialized();
            // Same as the sample version, but start and duration are given in beats.
            NativeBridge.TryScheduleMidiNoteBeats(trackId, channel, note, Mathf.Clamp01(velocity), startBeat, durationBeats);
        }

        public bool CreateSamplerInstrument(int instrumentId)
        {
            EnsureInitialized();
            return NativeBridge.TryCreateSamplerInstrument(instrumentId);
        }

        public bool LoadSample(int instrumentId, string wavPath, int rootNote)
        {
            EnsureInitialized();
            return NativeBridge.TryLoadSample(instrumentId, wavPath, rootNote);
        }

        public bool LoadInstrumentToTrack(int trackId, string instrumentPath, int rootNote)
        {
            EnsureInitialized();
            return NativeBridge.TryLoadInstrumentToTrack(trackId, instrumentPath, rootNote);
        }

        public bool ClearTrackInstrument(int trackId)
        {
            EnsureInitialized();
            return NativeBridge.TryClearTrackInstrument(trackId);
        }

        public bool UnloadVST3ForTrack(int trackId)
        {
            EnsureInitialized();
            return NativeBridge.TryUnloadVST3ForTrack(trackId);
        }

        public void SetTrackVolume(int trackId, float volume)
        {
            // Clamped to 0..1, e.g. 1.5 becomes 1; no initialization check.
            NativeBridge.TrySetTrackVolume(trackId, Mathf.Clamp01(volume));
        }

        public void SetTrackPan(int trackId, float pan)
        {
            // Clamped to -1..1, e.g. -3 becomes -1.
            NativeBridge.TrySetTrackPan(trackId, Mathf.Clamp(pan, -1f, 1f));
        }

        public bool SetSamplerEnvelope(int trackId, float attackSeconds, float decaySeconds, float sustainLevel, float releaseSeconds)
        {
            EnsureInitialized();
            // Times are clamped to 0..10 seconds and sustain to 0..1, so a 12 s attack is sent as
            // 10.
            return NativeBridge.TrySetSamplerEnvelope(
                trackId,
                Mathf.Clamp(attackSeconds, 0f, 10f),
                Mathf.Clamp(decaySeconds, 0f, 10f),
                Mathf.Clamp01(sustainLevel),
                Mathf.Clamp(releaseSeconds, 0f, 10f));
        }

        public bool PlayTestTone(float frequency = 440f, float gain = 0.10f)
        {
            EnsureInitialized();
            // Like PlayTransport, this starts audio on demand and still requests the tone if that
            // fails; frequency is not clamped.
            if (!IsAudioStarted)
            {
                StartAudio();
            }
            return NativeBridge.TryPlayTestTone(frequency, Mathf.Clamp01(gain));
        }

        public void StopTestTone()
        {
            NativeBridge.TryStopTestTone();
        }

        public bool AddAudioClip(int clipId, int trackId, string filePath, long timelineStartSample, long sourceStartSample = 0, long lengthSamples = 0)
        {
            EnsureInitialized();
            // The optional source offset and length default to 0 and are forwarded as given.
            return NativeBridge.TryAddAudioClip(clipId, trackId, filePath, timelineStartSample, sourceStartSample, lengthSamples);
        }

        public bool RemoveAudioClip(int clipId)
        {
            EnsureInitialized();
            return NativeBridge.TryRemoveAudioClip(clipId);
        }

        public bool LoadVST3(int pluginId, string vst3Path, int trackId)
        {
            EnsureInitialized();
            return NativeBridge.TryLoadVST3(pluginId, vst3Path, trackId);
        }

        public bool ScanVST3Path(string vst3Path)
        {
            EnsureInitialized();
            return NativeBridge.TryScanVST3Path(vst3Path);
        }

        public string GetVST3PluginsJson()
        {
            return NativeBridge.GetVST3PluginsJsonString();
        }

        public bool SetVST3Parameter(int pluginId, int parameterIndex, float normalizedValue)
        {
            // Normalized values are clamped to 0..1; no initialization check.
            return NativeBridge.TrySetVST3Parameter(pluginId, parameterIndex, Mathf.Clamp01(normalizedValue));
        }

        public bool OpenVST3Editor(int pluginId)
        {
            EnsureInitialized();
            return NativeBridge.TryOpenVST3Editor(pluginId);
        }

        public void SetMixerChannel(int channelId, float gain, float pan, bool mute, bool solo)
        {
            // Unlike SetTrackVolume and SetTrackPan, gain and pan here are forwarded unclamped.
            NativeBridge.TrySetMixerChannel(channelId, gain, pan, mute, solo);
        }

        public void SetMasterGain(float gain)
        {
            // Clamped to 0..2 and stored, e.g. 2.5 becomes 2.
            settings.masterGain = Mathf.Clamp(gain, 0f, 2f);
            NativeBridge.TrySetMasterGain(settings.masterGain);
        }

        public string GetDriverType()
        {
            // This getter and the ones below query the native side directly, with no
            // initialization check.
            return NativeBridge.GetCurrentDriverTypeString();
        }

        public string GetOutputDeviceName()
        {
            return NativeBridge.GetCurrentOutputDeviceNameString();
        }

        public double GetSampleRate()
        {
            return NativeBridge.TryGetCurrentSampleRate();
        }

        public int GetBufferSize()
        {
            return NativeBridge.TryGetCurrentBufferSize();
        }

        public double GetLatencyMs()
        {
            return NativeBridge.TryGetCurrentLatencyMs();
        }

        public string GetStatusJson()
        {
            // A fresh native query on each call, unlike LastStatusJson, which changes only on
            // Update's poll.
            return NativeBridge.GetEngineStatusJsonString();
        }

        public string GetMetersJson()
        {
            return NativeBridge.GetMixerMetersJsonString();
        }

        public long GetTimelinePositionSamples()
        {
            return NativeBridge.TryGetTimelinePositionSamples();
        }

        private void EnsureInitialized()
        {
            // A failed initialization is only logged, and the caller goes on to its native call
            // anyway.
            if (!IsInitialized) InitializeEngine();
        }
    }
}
