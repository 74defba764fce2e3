/*
 * Forwards a clip data object's fields to the audio manager's AddAudioClip, returning false when
 * there is no manager or no clip.
 */
using UnityEngine;
using DAWCito.Audio;
using DAWCito.Data;

namespace DAWCito.AudioEditor
{
    public sealed class AudioEditorController : MonoBehaviour
    {
        public DawcitoAudioManager audioManager;

        private void Awake()
        {
            audioManager = audioManager != null ? audioManager : DawcitoAudioManager.Instance;
        }

        public bool AddClipToTimeline(AudioClipData clip)
        {
            // Resolved again here in case Instance was still null during this component's Awake.
            audioManager = audioManager != null ? audioManager : DawcitoAudioManager.Instance;
            if (audioManager == null || clip == null)
            {
                return false;
            }

            return audioManager.AddAudioClip(
                clip.clipId,
                clip.trackId,
                clip.filePath,
                clip.timelineStartSample,
                clip.sourceStartSample,
                clip.lengthSamples);
        }
    }
}
