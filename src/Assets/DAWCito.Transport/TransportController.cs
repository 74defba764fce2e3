/*
 * Forwards play, stop and tempo commands to a DawcitoAudioManager, using the assigned one or else
 * the shared Instance.
 */
using UnityEngine;
using DAWCito.Audio;

namespace DAWCito.Transport
{
    public sealed class TransportController : MonoBehaviour
    {
        public DawcitoAudioManager audioManager;

        private void Awake()
        {
            audioManager = audioManager != null ? audioManager : DawcitoAudioManager.Instance;
        }

        public void Play()
        {
            // Play looks up Instance again in case none existed at Awake; Stop and SetBpm do not,
            // so they do nothing until a manager has been found.
            audioManager = audioManager != null ? audioManager : DawcitoAudioManager.Instance;
            audioManager?.PlayTransport();
        }

        public void Stop()
        {
            audioManager?.StopTransport();
        }

        public void SetBpm(float bpm)
        {
            audioManager?.SetBpm(bpm);
        }
    }
}
