/*
 * Builds a black full-screen overlay with a centered logo at runtime, fades it in, holds it, fades
 * it out, then loads the next scene by name. Start builds the UI before starting the coroutine,
 * because FadeTo reads and writes the CanvasGroup that BuildUi creates. All timing uses unscaled
 * time, so the sequence runs even with Time.timeScale at 0.
 */
using System.Collections;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.SceneManagement;

namespace DAWCito.Boot
{
    public sealed class BootSceneController : MonoBehaviour
    {
        public Texture2D logoTexture;
        public string nextSceneName = "basicpianoroll";
        public float fadeInSeconds = 1.0f;
        public float holdSeconds = 2.0f;
        public float fadeOutSeconds = 0.5f;

        /// <summary>
        /// Added to the canvas root, so its alpha fades the background and logo together.
        /// </summary>
        private CanvasGroup canvasGroup;

        void Start()
        {
            BuildUi();
            StartCoroutine(RunBootSequence());
        }

        private void BuildUi()
        {
            GameObject canvasObject = new GameObject("Boot Canvas", typeof(RectTransform), typeof(Canvas), typeof(CanvasScaler), typeof(GraphicRaycaster));
            Canvas canvas = canvasObject.GetComponent<Canvas>();
            canvas.renderMode = RenderMode.ScreenSpaceOverlay;

            CanvasScaler scaler = canvasObject.GetComponent<CanvasScaler>();
            scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
            // Layout is authored at 1600x900 and scaled to the real screen.
            scaler.referenceResolution = new Vector2(1600f, 900f);

            canvasGroup = canvasObject.AddComponent<CanvasGroup>();
            // Starts fully transparent, so the first fade runs from 0 to 1.
            canvasGroup.alpha = 0f;

            // CreateRect anchors top-left; the lines below re-anchor the background to stretch
            // over the whole canvas with zero offsets.
            RectTransform root = CreateRect(canvasObject.transform, "Background", Vector2.zero, new Vector2(1600f, 900f));
            root.anchorMin = Vector2.zero;
            root.anchorMax = Vector2.one;
            root.offsetMin = Vector2.zero;
            root.offsetMax = Vector2.zero;
            root.gameObject.AddComponent<Image>().color = Color.black;

            // Re-anchored to the center; FitInParent below then sizes the logo to the largest box
            // of the texture's aspect that fits inside the background.
            RectTransform logo = CreateRect(root, "Logo", Vector2.zero, new Vector2(620f, 620f));
            logo.anchorMin = new Vector2(0.5f, 0.5f);
            logo.anchorMax = new Vector2(0.5f, 0.5f);
            logo.pivot = new Vector2(0.5f, 0.5f);

            RawImage image = logo.gameObject.AddComponent<RawImage>();
            image.texture = logoTexture;
            image.color = Color.white;

            AspectRatioFitter fitter = logo.gameObject.AddComponent<AspectRatioFitter>();
            fitter.aspectMode = AspectRatioFitter.AspectMode.FitInParent;
            // A 1024x512 texture gives 2.0; with no texture or a zero height it falls back to 1
            // and avoids dividing by zero.
            fitter.aspectRatio = logoTexture != null && logoTexture.height > 0
                ? (float)logoTexture.width / logoTexture.height
                : 1f;
        }

        private IEnumerator RunBootSequence()
        {
            // With the defaults (1 s in, 2 s hold, 0.5 s out), the scene loads after about 3.5 s.
            yield return FadeTo(1f, fadeInSeconds);
            yield return new WaitForSecondsRealtime(holdSeconds);
            yield return FadeTo(0f, fadeOutSeconds);
            // The name must match a scene included in the build.
            SceneManager.LoadScene(nextSceneName);
        }

        private IEnumerator FadeTo(float target, float seconds)
        {
            // Starting from the current alpha lets a fade continue from wherever the group is;
            // without a group, start equals target.
            float start = canvasGroup != null ? canvasGroup.alpha : target;
            float elapsed = 0f;
            // The floor prevents dividing by zero, so a zero-length fade still takes at least one
            // frame.
            seconds = Mathf.Max(0.01f, seconds);

            while (elapsed < seconds)
            {
                elapsed += Time.unscaledDeltaTime;
                if (canvasGroup != null)
                {
                    // Lerp clamps its factor, so last-frame overshoot stays at target; after 0.25
                    // s of a 1 s fade-in, alpha is 0.25.
                    canvasGroup.alpha = Mathf.Lerp(start, target, elapsed / seconds);
                }
                yield return null;
            }

            if (canvasGroup != null)
            {
                // Snaps to the exact target once time runs out.
                canvasGroup.alpha = target;
            }
        }

        /// <summary>
        /// Top-left anchor and pivot make position an offset from the parent's top-left corner, and
        /// size sets width and height directly.
        /// </summary>
        private static RectTransform CreateRect(Transform parent, string name, Vector2 position, Vector2 size)
        {
            GameObject obj = new GameObject(name, typeof(RectTransform));
            obj.transform.SetParent(parent, false);

            RectTransform rect = obj.GetComponent<RectTransform>();
            rect.anchorMin = new Vector2(0f, 1f);
            rect.anchorMax = new Vector2(0f, 1f);
            rect.pivot = new Vector2(0f, 1f);
            rect.anchoredPosition = position;
            rect.sizeDelta = size;
            return rect;
        }

        private static Color HexColor(byte r, byte g, byte b, byte a)
        {
            return new Color32(r, g, b, a);
        }
    }
}
