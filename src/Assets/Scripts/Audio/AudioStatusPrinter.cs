using UnityEngine;
using UnityEngine.UI;

namespace DAWCito.Audio
{
    /// <summary>
    /// Small glue component that prints manager JSON into a UI Text field.
    /// Keep it simple: logic lives in DawcitoAudioManager, this is only display glue.
    /// </summary>
    public sealed class AudioStatusPrinter : MonoBehaviour
    {
        public DawcitoAudioManager manager;
        public Text statusText;
        public Text metersText;

        void OnEnable()
        {
            manager = manager != null ? manager : DawcitoAudioManager.Instance;
            if (manager == null) return;
            manager.StatusChanged += OnStatusChanged;
            manager.MetersChanged += OnMetersChanged;
        }

        void OnDisable()
        {
            if (manager == null) return;
            manager.StatusChanged -= OnStatusChanged;
            manager.MetersChanged -= OnMetersChanged;
        }

        void OnStatusChanged(string json)
        {
            if (statusText != null) statusText.text = json;
        }

        void OnMetersChanged(string json)
        {
            if (metersText != null) metersText.text = json;
        }
    }
}
