/*
 * Exposes the native audio engine library to Unity scripts as static wrappers that return
 * fallbacks instead of throwing when the library cannot be used. Each public method forwards its
 * arguments to a private extern through one of the Invoke helpers. Those helpers catch a missing
 * library, a missing export or a wrong-architecture image, log a warning and return false, zero or
 * an empty string. Such a failure sets IsAvailable to false and writes LastManagedError, state
 * shared by every wrapper. Exports routed through InvokeOptionalBool may be absent without
 * clearing IsAvailable, and GetLastError merges the engine's own error text with the managed
 * message.
 */
using System;
using System.Runtime.InteropServices;
using UnityEngine;

namespace DAWCito.Audio
{
public static class NativeBridge
{
    /// <summary>
    /// Base name shared by every DllImport; the runtime loader supplies the platform file
    /// extension, while the log messages below spell out the .dll form.
    /// </summary>
    private const string DllName = "DawcitoAudioEngine";

    /// <summary>
    /// Starts true and is set false only by MarkUnavailable. Nothing in this class sets it back, so
    /// after the first load or bind failure it stays false for the rest of the session, even if
    /// later calls to other exports succeed.
    /// </summary>
    public static bool IsAvailable { get; private set; } = true;
    /// <summary>
    /// Empty until the first managed-side failure, then holds only the latest message. Each failure
    /// overwrites it and nothing clears it, so it can describe a failure older than the last
    /// successful call.
    /// </summary>
    public static string LastManagedError { get; private set; } = string.Empty;

    /// <summary>
    /// Every extern uses the C calling convention. Bool results and parameters are marshalled as
    /// one byte (I1) to match a C++ bool, because the default four-byte BOOL marshalling could read
    /// leftover upper bits as true.
    /// </summary>
    [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
    [return: MarshalAs(UnmanagedType.I1)]
    private static extern bool InitAudioEngine();

    [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
    private static extern void ShutdownAudioEngine();

    [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
    [return: MarshalAs(UnmanagedType.I1)]
    private static extern bool StartAudio();

    [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
    private static extern void StopAudio();

    /// <summary>
    /// LPStr passes a temporary null-terminated ANSI copy of the string, so characters outside the
    /// system code page do not reach the engine intact. The same applies to the device name and
    /// every path argument below.
    /// </summary>
    [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
    [return: MarshalAs(UnmanagedType.I1)]
    private static extern bool SetDriverType([MarshalAs(UnmanagedType.LPStr)] string driverType);

    [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
    [return: MarshalAs(UnmanagedType.I1)]
    private static extern bool SetOutputDevice([MarshalAs(UnmanagedType.LPStr)] string deviceName);

    [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
    [return: MarshalAs(UnmanagedType.I1)]
    private static extern bool SetSampleRate(double sampleRate);

    [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
    [return: MarshalAs(UnmanagedType.I1)]
    private static extern bool SetBufferSize(Int32 bufferSize);

    [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
    private static extern double GetCurrentSampleRate();

    [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
    private static extern Int32 GetCurrentBufferSize();

    [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
    private static extern double GetCurrentLatencyMs();

    /// <summary>
    /// String-producing exports return IntPtr rather than string so the marshaller neither copies
    /// nor frees the native buffer; the buffer stays owned by the engine and InvokeString copies it
    /// at once.
    /// </summary>
    [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
    private static extern IntPtr GetCurrentDriverType();

    [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
    private static extern IntPtr GetCurrentOutputDeviceName();

    [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
    private static extern void PlayTransport();

    [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
    private static extern void StopTransport();

    [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
    private static extern void SetBpm(double bpm);

    /// <summary>
    /// Timeline positions are 64-bit sample counts. At 48000 samples per second, a signed 32-bit
    /// count would overflow after 2147483647 / 48000 ≈ 44739 seconds, about 12.4 hours.
    /// </summary>
    [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
    private static extern void SetTimelinePositionSamples(Int64 samplePosition);

    [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
    private static extern Int64 GetTimelinePositionSamples();

    [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
    private static extern double GetBpm();

    [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
    [return: MarshalAs(UnmanagedType.I1)]
    private static extern bool IsTransportPlaying();

    [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
    private static extern void SendMidiNoteOn(Int32 trackId, Int32 channel, Int32 note, float velocity);

    [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
    private static extern void SendMidiNoteOff(Int32 trackId, Int32 channel, Int32 note);

    [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
    private static extern void ScheduleMidiNoteSamples(Int32 trackId, Int32 channel, Int32 note, float velocity, Int64 startSample, Int64 durationSamples);

    /// <summary>
    /// No beat-to-sample conversion happens on the managed side; start and duration go to the
    /// engine as raw beat values.
    /// </summary>
    [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
    private static extern void ScheduleMidiNoteBeats(Int32 trackId, Int32 channel, Int32 note, float velocity, double startBeat, double durationBeats);

    [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
    [return: MarshalAs(UnmanagedType.I1)]
    private static extern bool CreateSamplerInstrument(Int32 instrumentId);

    [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
    [return: MarshalAs(UnmanagedType.I1)]
    private static extern bool LoadSampleToInstrument(Int32 instrumentId, [MarshalAs(UnmanagedType.LPStr)] string path, Int32 rootNote);

    [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
    [return: MarshalAs(UnmanagedType.I1)]
    private static extern bool LoadInstrumentToTrack(Int32 trackId, [MarshalAs(UnmanagedType.LPStr)] string path, Int32 rootNote);

    [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
    [return: MarshalAs(UnmanagedType.I1)]
    private static extern bool ClearTrackInstrument(Int32 trackId);

    [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
    [return: MarshalAs(UnmanagedType.I1)]
    private static extern bool UnloadVST3ForTrack(Int32 trackId);

    [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
    private static extern void SetTrackVolume(Int32 trackId, float volume);

    [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
    private static extern void SetTrackPan(Int32 trackId, float pan);

    [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
    [return: MarshalAs(UnmanagedType.I1)]
    private static extern bool SetSamplerEnvelope(Int32 trackId, float attackSeconds, float decaySeconds, float sustainLevel, float releaseSeconds);

    [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
    [return: MarshalAs(UnmanagedType.I1)]
    private static extern bool PlayTestTone(float frequency, float gain);

    [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
    private static extern void StopTestTone();

    [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
    [return: MarshalAs(UnmanagedType.I1)]
    private static extern bool AddAudioClip(Int32 clipId, Int32 trackId, [MarshalAs(UnmanagedType.LPStr)] string filePath, Int64 timelineStartSample, Int64 sourceStartSample, Int64 lengthSamples);

    [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
    [return: MarshalAs(UnmanagedType.I1)]
    private static extern bool RemoveAudioClip(Int32 clipId);

    [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
    [return: MarshalAs(UnmanagedType.I1)]
    private static extern bool SetAudioClipGain(Int32 clipId, float gain);

    [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
    [return: MarshalAs(UnmanagedType.I1)]
    private static extern bool ScanVST3Path([MarshalAs(UnmanagedType.LPStr)] string path);

    [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
    [return: MarshalAs(UnmanagedType.I1)]
    private static extern bool LoadVST3(Int32 pluginId, [MarshalAs(UnmanagedType.LPStr)] string path, Int32 trackId);

    [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
    [return: MarshalAs(UnmanagedType.I1)]
    private static extern bool SetVST3Parameter(Int32 pluginId, Int32 parameterIndex, float normalizedValue);

    [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
    [return: MarshalAs(UnmanagedType.I1)]
    private static extern bool OpenVST3Editor(Int32 pluginId);

    [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
    private static extern void SetMixerChannel(Int32 channelId, float gain, float pan, [MarshalAs(UnmanagedType.I1)] bool mute, [MarshalAs(UnmanagedType.I1)] bool solo);

    [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
    private static extern void SetMasterGain(float gain);

    [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
    private static extern IntPtr GetMixerMetersJson();

    [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
    private static extern IntPtr GetEngineStatusJson();

    [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
    private static extern IntPtr GetVST3PluginsJson();

    [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
    private static extern IntPtr GetLastAudioEngineError();

    /// <summary>
    /// Returns false both when the engine reports an init failure and when the library cannot be
    /// loaded; IsAvailable and GetLastError tell the two apart.
    /// </summary>
    public static bool TryInitEngine()
    {
        return InvokeBool(() => InitAudioEngine(), nameof(InitAudioEngine));
    }

    public static void TryShutdownEngine()
    {
        InvokeVoid(() => ShutdownAudioEngine(), nameof(ShutdownAudioEngine));
    }

    public static bool TryStartAudio()
    {
        return InvokeBool(() => StartAudio(), nameof(StartAudio));
    }

    public static void TryStopAudio()
    {
        InvokeVoid(() => StopAudio(), nameof(StopAudio));
    }

    public static bool TrySetDriverType(string driverType)
    {
        return InvokeBool(() => SetDriverType(driverType), nameof(SetDriverType));
    }

    public static bool TrySetOutputDevice(string deviceName)
    {
        return InvokeBool(() => SetOutputDevice(deviceName), nameof(SetOutputDevice));
    }

    public static bool TrySetSampleRate(double sampleRate)
    {
        return InvokeBool(() => SetSampleRate(sampleRate), nameof(SetSampleRate));
    }

    public static bool TrySetBufferSize(int bufferSize)
    {
        return InvokeBool(() => SetBufferSize(bufferSize), nameof(SetBufferSize));
    }

    /// <summary>
    /// Falls back to 0.0 when the library is unavailable, so any caller dividing by the sample
    /// rate, for example to turn samples into seconds, has to guard against zero.
    /// </summary>
    public static double TryGetCurrentSampleRate()
    {
        return InvokeDouble(() => GetCurrentSampleRate(), 0.0, nameof(GetCurrentSampleRate));
    }

    public static int TryGetCurrentBufferSize()
    {
        // Returns 0 on a load failure, so IsAvailable should be checked before treating zero as a
        // real buffer size.
        return InvokeInt(() => GetCurrentBufferSize(), 0, nameof(GetCurrentBufferSize));
    }

    public static double TryGetCurrentLatencyMs()
    {
        return InvokeDouble(() => GetCurrentLatencyMs(), 0.0, nameof(GetCurrentLatencyMs));
    }

    /// <summary>
    /// Yields an empty string, never null, both when the engine returns a null pointer and when the
    /// library is unavailable.
    /// </summary>
    public static string GetCurrentDriverTypeString()
    {
        return InvokeString(() => GetCurrentDriverType(), nameof(GetCurrentDriverType));
    }

    public static string GetCurrentOutputDeviceNameString()
    {
        return InvokeString(() => GetCurrentOutputDeviceName(), nameof(GetCurrentOutputDeviceName));
    }

    /// <summary>
    /// Has no return value, so a load failure shows up only afterwards through IsAvailable or
    /// LastManagedError.
    /// </summary>
    public static void TryPlayTransport()
    {
        InvokeVoid(() => PlayTransport(), nameof(PlayTransport));
    }

    public static void TryStopTransport()
    {
        InvokeVoid(() => StopTransport(), nameof(StopTransport));
    }

    public static void TrySetBpm(double bpm)
    {
        InvokeVoid(() => SetBpm(bpm), nameof(SetBpm));
    }

    public static void TrySetTimelinePositionSamples(long samplePosition)
    {
        InvokeVoid(() => SetTimelinePositionSamples(samplePosition), nameof(SetTimelinePositionSamples));
    }

    public static long TryGetTimelinePositionSamples()
    {
        // The 0 fallback looks the same as a playhead at the very start, so only IsAvailable tells
        // a missing engine from position zero.
        return InvokeLong(() => GetTimelinePositionSamples(), 0L, nameof(GetTimelinePositionSamples));
    }

    public static double TryGetBpm()
    {
        return InvokeDouble(() => GetBpm(), 0.0, nameof(GetBpm));
    }

    /// <summary>
    /// A missing library reports false, the same as a stopped transport.
    /// </summary>
    public static bool TryIsTransportPlaying()
    {
        return InvokeBool(() => IsTransportPlaying(), nameof(IsTransportPlaying));
    }

    public static void TrySendMidiNoteOn(int trackId, int channel, int note, float velocity)
    {
        InvokeVoid(() => SendMidiNoteOn(trackId, channel, note, velocity), nameof(SendMidiNoteOn));
    }

    public static void TrySendMidiNoteOff(int trackId, int channel, int note)
    {
        InvokeVoid(() => SendMidiNoteOff(trackId, channel, note), nameof(SendMidiNoteOff));
    }

    public static void TryScheduleMidiNoteSamples(int trackId, int channel, int note, float velocity, long startSample, long durationSamples)
    {
        InvokeVoid(() => ScheduleMidiNoteSamples(trackId, channel, note, velocity, startSample, durationSamples), nameof(ScheduleMidiNoteSamples));
    }

    public static void TryScheduleMidiNoteBeats(int trackId, int channel, int note, float velocity, double startBeat, double durationBeats)
    {
        InvokeVoid(() => ScheduleMidiNoteBeats(trackId, channel, note, velocity, startBeat, durationBeats), nameof(ScheduleMidiNoteBeats));
    }

    /// <summary>
    /// Goes through InvokeBool, so unlike the track-level loaders below, a missing export here
    /// marks the whole engine unavailable.
    /// </summary>
    public static bool TryCreateSamplerInstrument(int instrumentId)
    {
        return InvokeBool(() => CreateSamplerInstrument(instrumentId), nameof(CreateSamplerInstrument));
    }

    public static bool TryLoadSample(int instrumentId, string path, int rootNote)
    {
        return InvokeBool(() => LoadSampleToInstrument(instrumentId, path, rootNote), nameof(LoadSampleToInstrument));
    }

    public static bool TryLoadInstrumentToTrack(int trackId, string path, int rootNote)
    {
        // Optional export: if the library lacks it, the call returns false and warns while
        // IsAvailable stays true. A missing or wrong-architecture library still clears
        // IsAvailable.
        return InvokeOptionalBool(() => LoadInstrumentToTrack(trackId, path, rootNote), nameof(LoadInstrumentToTrack));
    }

    public static bool TryClearTrackInstrument(int trackId)
    {
        return InvokeOptionalBool(() => ClearTrackInstrument(trackId), nameof(ClearTrackInstrument));
    }

    public static bool TryUnloadVST3ForTrack(int trackId)
    {
        return InvokeOptionalBool(() => UnloadVST3ForTrack(trackId), nameof(UnloadVST3ForTrack));
    }

    public static void TrySetTrackVolume(int trackId, float volume)
    {
        InvokeVoid(() => SetTrackVolume(trackId, volume), nameof(SetTrackVolume));
    }

    public static void TrySetTrackPan(int trackId, float pan)
    {
        InvokeVoid(() => SetTrackPan(trackId, pan), nameof(SetTrackPan));
    }

    public static bool TrySetSamplerEnvelope(int trackId, float attackSeconds, float decaySeconds, float sustainLevel, float releaseSeconds)
    {
        // Also optional, so envelope support can be absent while the rest of the engine keeps
        // working. Here false covers both an engine rejection and a missing export.
        return InvokeOptionalBool(() => SetSamplerEnvelope(trackId, attackSeconds, decaySeconds, sustainLevel, releaseSeconds), nameof(SetSamplerEnvelope));
    }

    public static bool TryPlayTestTone(float frequency, float gain)
    {
        return InvokeBool(() => PlayTestTone(frequency, gain), nameof(PlayTestTone));
    }

    public static void TryStopTestTone()
    {
        InvokeVoid(() => StopTestTone(), nameof(StopTestTone));
    }

    public static bool TryAddAudioClip(int clipId, int trackId, string filePath, long timelineStartSample, long sourceStartSample, long lengthSamples)
    {
        return InvokeBool(() => AddAudioClip(clipId, trackId, filePath, timelineStartSample, sourceStartSample, lengthSamples), nameof(AddAudioClip));
    }

    public static bool TryRemoveAudioClip(int clipId)
    {
        return InvokeBool(() => RemoveAudioClip(clipId), nameof(RemoveAudioClip));
    }

    public static bool TrySetAudioClipGain(int clipId, float gain)
    {
        return InvokeBool(() => SetAudioClipGain(clipId, gain), nameof(SetAudioClipGain));
    }

    public static bool TryScanVST3Path(string path)
    {
        return InvokeBool(() => ScanVST3Path(path), nameof(ScanVST3Path));
    }

    public static bool TryLoadVST3(int pluginId, string path, int trackId)
    {
        return InvokeBool(() => LoadVST3(pluginId, path, trackId), nameof(LoadVST3));
    }

    public static bool TrySetVST3Parameter(int pluginId, int parameterIndex, float normalizedValue)
    {
        return InvokeBool(() => SetVST3Parameter(pluginId, parameterIndex, normalizedValue), nameof(SetVST3Parameter));
    }

    public static bool TryOpenVST3Editor(int pluginId)
    {
        // The editor call is optional, while the other VST3 calls above go through InvokeBool and
        // clear IsAvailable when their export is missing.
        return InvokeOptionalBool(() => OpenVST3Editor(pluginId), nameof(OpenVST3Editor));
    }

    public static void TrySetMixerChannel(int channelId, float gain, float pan, bool mute, bool solo)
    {
        InvokeVoid(() => SetMixerChannel(channelId, gain, pan, mute, solo), nameof(SetMixerChannel));
    }

    public static void TrySetMasterGain(float gain)
    {
        InvokeVoid(() => SetMasterGain(gain), nameof(SetMasterGain));
    }

    /// <summary>
    /// Returns the JSON text copied from the engine, or an empty string on a null pointer or load
    /// failure; parsing is left to the caller.
    /// </summary>
    public static string GetMixerMetersJsonString()
    {
        return InvokeString(() => GetMixerMetersJson(), nameof(GetMixerMetersJson));
    }

    public static string GetEngineStatusJsonString()
    {
        return InvokeString(() => GetEngineStatusJson(), nameof(GetEngineStatusJson));
    }

    public static string GetVST3PluginsJsonString()
    {
        return InvokeString(() => GetVST3PluginsJson(), nameof(GetVST3PluginsJson));
    }

    /// <summary>
    /// Reads LastManagedError before calling the engine. That call goes through InvokeString and,
    /// if the library is missing, overwrites LastManagedError with a message about
    /// GetLastAudioEngineError itself. Example: after InitAudioEngine fails to load, the saved text
    /// still names InitAudioEngine, the native text comes back empty, and the saved text is
    /// returned.
    /// </summary>
    public static string GetLastError()
    {
        string managedError = LastManagedError;
        string nativeError = InvokeString(() => GetLastAudioEngineError(), nameof(GetLastAudioEngineError));
        // Whitespace-only engine text counts as no error, so the managed message is returned then;
        // any non-blank native text takes priority.
        return string.IsNullOrWhiteSpace(nativeError)
            ? managedError
            : nativeError;
    }

    /// <summary>
    /// The when filter limits handling to load and bind failures, and any other exception
    /// propagates to the caller unchanged. A false returned by the engine itself passes through as
    /// is, so false alone does not mean the engine is unavailable.
    /// </summary>
    private static bool InvokeBool(Func<bool> call, string functionName)
    {
        try
        {
            return call();
        }
        catch (Exception exception) when (IsNativeException(exception))
        {
            MarkUnavailable(functionName, exception);
            return false;
        }
    }

    /// <summary>
    /// The EntryPointNotFoundException clause comes first so a missing export is handled here
    /// without touching IsAvailable. DllNotFoundException and BadImageFormatException fall through
    /// to the second clause.
    /// </summary>
    private static bool InvokeOptionalBool(Func<bool> call, string functionName)
    {
        try
        {
            return call();
        }
        catch (EntryPointNotFoundException exception)
        {
            LastManagedError = "DawcitoAudioEngine.dll does not export optional " + functionName + ": " + exception.Message;
            Debug.LogWarning(LastManagedError);
            return false;
        }
        catch (Exception exception) when (IsNativeException(exception))
        {
            MarkUnavailable(functionName, exception);
            return false;
        }
    }

    private static void InvokeVoid(Action call, string functionName)
    {
        try
        {
            call();
        }
        catch (Exception exception) when (IsNativeException(exception))
        {
            MarkUnavailable(functionName, exception);
        }
    }

    /// <summary>
    /// PtrToStringAnsi copies bytes up to the first null into a new managed string, so the result
    /// stays valid after the engine reuses or frees its buffer.
    /// </summary>
    private static string InvokeString(Func<IntPtr> call, string functionName)
    {
        try
        {
            IntPtr ptr = call();
            // A null pointer maps to string.Empty, so callers never receive null from the string
            // getters.
            return ptr != IntPtr.Zero ? Marshal.PtrToStringAnsi(ptr) : string.Empty;
        }
        catch (Exception exception) when (IsNativeException(exception))
        {
            MarkUnavailable(functionName, exception);
            return string.Empty;
        }
    }

    /// <summary>
    /// The typed helpers differ only in return type. Each getter passes its own fallback, which is
    /// returned only on a load or bind failure and never in place of an error value the engine
    /// reports.
    /// </summary>
    private static long InvokeLong(Func<long> call, long fallback, string functionName)
    {
        try
        {
            return call();
        }
        catch (Exception exception) when (IsNativeException(exception))
        {
            MarkUnavailable(functionName, exception);
            return fallback;
        }
    }

    private static double InvokeDouble(Func<double> call, double fallback, string functionName)
    {
        try
        {
            return call();
        }
        catch (Exception exception) when (IsNativeException(exception))
        {
            MarkUnavailable(functionName, exception);
            return fallback;
        }
    }

    private static int InvokeInt(Func<int> call, int fallback, string functionName)
    {
        try
        {
            return call();
        }
        catch (Exception exception) when (IsNativeException(exception))
        {
            MarkUnavailable(functionName, exception);
            return fallback;
        }
    }

    /// <summary>
    /// Matches the three ways a P/Invoke call fails before reaching native code: the library cannot
    /// be found or loaded, the named export does not exist, or the library has the wrong format,
    /// such as a 32-bit build in a 64-bit process.
    /// </summary>
    private static bool IsNativeException(Exception exception)
    {
        return exception is DllNotFoundException
            || exception is EntryPointNotFoundException
            || exception is BadImageFormatException;
    }

    /// <summary>
    /// Logs on every call, so with the library missing, each wrapper call emits its own warning.
    /// The message names the failing export so the warning can be traced to its call.
    /// </summary>
    private static void MarkUnavailable(string functionName, Exception exception)
    {
        IsAvailable = false;
        LastManagedError = "DawcitoAudioEngine.dll unavailable during " + functionName + ": " + exception.Message;
        Debug.LogWarning(LastManagedError);
    }
}
}
