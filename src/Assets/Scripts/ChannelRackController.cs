/*
 * Routes channel-rack actions to the audio manager. Creating a sampler channel also selects its
 * instrument id. Later sample loads and note triggers go to that selected id.
 */
using DAWCito.Audio;
using UnityEngine;

namespace DAWCito.ChannelRack
{
    public sealed class ChannelRackController : MonoBehaviour
    {
        public DawcitoAudioManager audioManager;
        public int selectedInstrumentId = 1;
        public int rootNote = 60;

        private void Awake()
        {
            audioManager = audioManager != null ? audioManager : DawcitoAudioManager.Instance;
        }

        public void CreateSamplerChannel(int instrumentId)
        {
            audioManager = audioManager != null ? audioManager : DawcitoAudioManager.Instance;
            selectedInstrumentId = instrumentId;
            audioManager?.CreateSamplerInstrument(instrumentId);
        }

        public bool LoadSampleIntoSelectedChannel(string wavPath)
        {
            audioManager = audioManager != null ? audioManager : DawcitoAudioManager.Instance;
            return audioManager != null && audioManager.LoadSample(selectedInstrumentId, wavPath, rootNote);
        }

        public void TriggerSelectedChannel(int note)
        {
            // Unlike the other methods, this does not fall back to the shared instance here, so it
            // relies on Awake or an earlier call having set the manager.
            audioManager?.SendMidiNote(selectedInstrumentId, 0, note, 1.0f);
        }
    }
}
