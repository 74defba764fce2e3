/*
 * Wraps the native audio engine's C exports in static methods that turn a missing or unloadable
 * library into fallback values instead of exceptions. Each public Try or Get method passes its
 * P/Invoke call as a delegate to one of five Invoke helpers. A helper runs the call, and if a
 * library-loading exception occurs it records the failure through MarkUnavailable and returns
 * false, an empty string or zero. The two static properties are the state shared by all calls, and
 * any other exception passes through to the caller unchanged.
 */
using System;
using System.Runtime.InteropServices;
using UnityEngine;

namespace DAWCito.NativeSampler.Native
{
    public static class DawcitoNativeSamplerBridge
    {
        /// <summary>
        /// Starts true and is only ever cleared by MarkUnavailable, with nothing here setting it
        /// back. No call checks it first, so later calls still try the native library and fail
        /// again.
        /// </summary>
        public static bool IsNativeAvailable { get; private set; } = true;
        /// <summary>
        /// Stays empty until the first load failure, and each later failure overwrites it with its
        /// own message.
        /// </summary>
        public static string LastManagedError { get; private set; } = string.Empty;

        private const string DllName = "DawcitoAudioEngine";

        /// <summary>
        /// Every import uses Cdecl to match plain C exports. The I1 return marshals a one-byte
        /// native bool, where default bool marshalling would read a four-byte value.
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
        /// LPStr passes the managed string as a null-terminated ANSI copy that lasts only for the
        /// duration of the call.
        /// </summary>
        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
        [return: MarshalAs(UnmanagedType.I1)]
        private static extern bool SetDriverType([MarshalAs(UnmanagedType.LPStr)] string driverType);

        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
        [return: MarshalAs(UnmanagedType.I1)]
        private static extern bool SetSampleRate(double sampleRate);

        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
        [return: MarshalAs(UnmanagedType.I1)]
        private static extern bool SetBufferSize(int bufferSize);

        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
        private static extern double GetCurrentSampleRate();

        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
        private static extern int GetCurrentBufferSize();

        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
        private static extern double GetCurrentLatencyMs();

        /// <summary>
        /// Declared as IntPtr because a string return type would make the marshaller free the
        /// engine's buffer. InvokeString copies the text instead and leaves the buffer alone.
        /// </summary>
        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
        private static extern IntPtr GetCurrentDriverType();

        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
        private static extern IntPtr GetCurrentOutputDeviceName();

        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
        [return: MarshalAs(UnmanagedType.I1)]
        private static extern bool CreateSamplerInstrument(int instrumentId);

        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
        [return: MarshalAs(UnmanagedType.I1)]
        private static extern bool LoadSampleToInstrument(
            int instrumentId,
            [MarshalAs(UnmanagedType.LPStr)] string path,
            int rootNote);

        /// <summary>
        /// The first argument is a track id, and TrySendMidiNoteOn forwards its instrumentId
        /// parameter into this slot.
        /// </summary>
        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
        private static extern void SendMidiNoteOn(int trackId, int channel, int note, float velocity);

        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
        private static extern void SendMidiNoteOff(int trackId, int channel, int note);

        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
        private static extern void SetTrackVolume(int trackId, float volume);

        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
        private static extern void SetTrackPan(int trackId, float pan);

        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
        [return: MarshalAs(UnmanagedType.I1)]
        private static extern bool PlayTestTone(float frequency, float gain);

        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
        private static extern void StopTestTone();

        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
        private static extern IntPtr GetLastAudioEngineError();

        /// <summary>
        /// A false result can mean either that the engine refused or that the library could not be
        /// loaded. IsNativeAvailable or GetLastError tells the two cases apart.
        /// </summary>
        public static bool TryInitAudioEngine()
        {
            return InvokeBool(InitAudioEngine, nameof(InitAudioEngine));
        }

        public static void TryShutdownAudioEngine()
        {
            InvokeVoid(ShutdownAudioEngine, nameof(ShutdownAudioEngine));
        }

        public static bool TryStartAudio()
        {
            return InvokeBool(StartAudio, nameof(StartAudio));
        }

        public static void TryStopAudio()
        {
            InvokeVoid(StopAudio, nameof(StopAudio));
        }

        public static bool TrySetDriverType(string driverType)
        {
            // The lambda captures the argument so the parameterless delegate helpers can wrap
            // calls that take parameters.
            return InvokeBool(() => SetDriverType(driverType), nameof(SetDriverType));
        }

        public static bool TrySetSampleRate(double sampleRate)
        {
            return InvokeBool(() => SetSampleRate(sampleRate), nameof(SetSampleRate));
        }

        public static bool TrySetBufferSize(int bufferSize)
        {
            return InvokeBool(() => SetBufferSize(bufferSize), nameof(SetBufferSize));
        }

        public static bool TryCreateSamplerInstrument(int instrumentId)
        {
            return InvokeBool(() => CreateSamplerInstrument(instrumentId), nameof(CreateSamplerInstrument));
        }

        public static bool TryLoadSampleToInstrument(int instrumentId, string path, int rootNote)
        {
            return InvokeBool(() => LoadSampleToInstrument(instrumentId, path, rootNote), nameof(LoadSampleToInstrument));
        }

        public static bool TryPlayTestTone(float frequency, float gain)
        {
            return InvokeBool(() => PlayTestTone(frequency, gain), nameof(PlayTestTone));
        }

        public static void TryStopTestTone()
        {
            InvokeVoid(StopTestTone, nameof(StopTestTone));
        }

        /// <summary>
        /// Passes instrumentId as the native trackId, so note events are addressed by the same id
        /// used for CreateSamplerInstrument.
        /// </summary>
        public static void TrySendMidiNoteOn(int instrumentId, int channel, int note, float velocity)
        {
            InvokeVoid(() => SendMidiNoteOn(instrumentId, channel, note, velocity), nameof(SendMidiNoteOn));
        }

        public static void TrySendMidiNoteOff(int instrumentId, int channel, int note)
        {
            InvokeVoid(() => SendMidiNoteOff(instrumentId, channel, note), nameof(SendMidiNoteOff));
        }

        public static void TrySetTrackVolume(int trackId, float volume)
        {
            InvokeVoid(() => SetTrackVolume(trackId, volume), nameof(SetTrackVolume));
        }

        public static void TrySetTrackPan(int trackId, float pan)
        {
            InvokeVoid(() => SetTrackPan(trackId, pan), nameof(SetTrackPan));
        }

        public static string GetDriverType()
        {
            return InvokeString(GetCurrentDriverType, nameof(GetCurrentDriverType));
        }

        public static string GetOutputDeviceName()
        {
            return InvokeString(GetCurrentOutputDeviceName, nameof(GetCurrentOutputDeviceName));
        }

        /// <summary>
        /// When the library is unavailable this returns the 0.0 fallback rather than throwing.
        /// </summary>
        public static double GetSampleRate()
        {
            return InvokeDouble(GetCurrentSampleRate, 0.0, nameof(GetCurrentSampleRate));
        }

        public static int GetBufferSize()
        {
            return InvokeInt(GetCurrentBufferSize, 0, nameof(GetCurrentBufferSize));
        }

        public static double GetLatencyMs()
        {
            return InvokeDouble(GetCurrentLatencyMs, 0.0, nameof(GetCurrentLatencyMs));
        }

        /// <summary>
        /// Prefers the engine's own error text and falls back to the managed load-failure message.
        /// </summary>
        public static string GetLastError()
        {
            // Reads the managed message before the native call on purpose. If that call also
            // fails, MarkUnavailable overwrites LastManagedError, but the earlier message is still
            // returned. Example: InitAudioEngine failed first, so the caller sees that failure and
            // not the one from GetLastAudioEngineError.
            string managedError = LastManagedError;
            string nativeError = InvokeString(GetLastAudioEngineError, nameof(GetLastAudioEngineError));
            // An engine message that is only whitespace counts as no message.
            if (!string.IsNullOrWhiteSpace(nativeError))
            {
                return nativeError;
            }

            return managedError;
        }

        /// <summary>
        /// The exception filter catches only load failures, so engine or marshalling exceptions of
        /// other types still reach the caller.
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

        private static string InvokeString(Func<IntPtr> call, string functionName)
        {
            try
            {
                IntPtr pointer = call();
                // A zero pointer becomes an empty string, never null. Otherwise the bytes up to
                // the null terminator are copied into a new managed string.
                return pointer == IntPtr.Zero ? string.Empty : Marshal.PtrToStringAnsi(pointer);
            }
            catch (Exception exception) when (IsNativeException(exception))
            {
                MarkUnavailable(functionName, exception);
                return string.Empty;
            }
        }

        /// <summary>
        /// The caller picks the value returned on load failure, and both current callers pass 0.0.
        /// </summary>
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

        /// <summary>
        /// Behaves like InvokeDouble: GetBufferSize passes 0, so it returns 0 when the library is
        /// unavailable.
        /// </summary>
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
        /// Catches three cases: the library file is missing, the named export is missing from it,
        /// or the binary is for a different architecture or format.
        /// </summary>
        private static bool IsNativeException(Exception exception)
        {
            return exception is DllNotFoundException
                || exception is EntryPointNotFoundException
                || exception is BadImageFormatException;
        }

        /// <summary>
        /// Runs on every failed call, so a missing library logs a warning and rewrites the message
        /// each time any method is used.
        /// </summary>
        private static void MarkUnavailable(string functionName, Exception exception)
        {
            IsNativeAvailable = false;
            // Produces a message such as "DawcitoAudioEngine.dll unavailable during StartAudio: "
            // followed by the runtime's exception text.
            LastManagedError = "DawcitoAudioEngine.dll unavailable during " + functionName + ": " + exception.Message;
            Debug.LogWarning(LastManagedError);
        }
    }
}
