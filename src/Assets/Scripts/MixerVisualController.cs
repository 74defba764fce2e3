/*
 * Pushes stored per-channel mixer settings to the audio manager when the component is enabled, and
 * keeps the latest meter payload the manager reports. The manager comes from the inspector field
 * or, when that is unset, the static Instance. The meter subscription made on enable is removed on
 * disable.
 */
namespace DAWCito.Mixer
{
    using DAWCito.Audio;
    using DAWCito.Data;
    using UnityEngine;

    public sealed class MixerVisualController : MonoBehaviour
    {
        public DawcitoAudioManager audioManager;
        public MixerData mixerData = new MixerData();
        /// <summary>
        /// Starts as an empty JSON object and is replaced, unparsed, by each meter update.
        /// </summary>
        public string lastMetersJson = "{}";

        private void OnEnable()
        {
            audioManager = audioManager != null ? audioManager : DawcitoAudioManager.Instance;
            if (audioManager != null)
            {
                audioManager.MetersChanged += OnMetersChanged;
                ApplyMixerData();
            }
        }

        private void OnDisable()
        {
            if (audioManager != null) audioManager.MetersChanged -= OnMetersChanged;
        }

        public void ApplyMixerData()
        {
            // Does nothing without a manager; each channel's gain, pan, mute and solo are sent in
            // list order.
            if (audioManager == null || mixerData == null) return;
            foreach (var channel in mixerData.channels)
            {
                audioManager.SetMixerChannel(channel.channelId, channel.gain, channel.pan, channel.mute, channel.solo);
            }
        }

        private void OnMetersChanged(string metersJson)
        {
            lastMetersJson = metersJson;
        }
    }
}
