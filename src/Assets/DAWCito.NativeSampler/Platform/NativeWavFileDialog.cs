using DAWCito.Diagnostics;
using UnityEngine;

namespace DAWCito.NativeSampler.Platform
{
    /// <summary>The WAV open dialog of the native sampler test, through the runtime file dialog.</summary>
    public static class NativeWavFileDialog
    {
        /// <summary>
        /// Any non-empty LastError is logged as a warning, and the dialog's path is returned either
        /// way.
        /// </summary>
        public static string OpenWav()
        {
            string path = RuntimeFileDialog.OpenAudioFile("Load WAV", string.Empty);
            if (!string.IsNullOrEmpty(RuntimeFileDialog.LastError))
            {
                Debug.LogWarning("[DAWCITO SAMPLER] " + RuntimeFileDialog.LastError);
            }

            return path;
        }
    }
}
