using System.Collections;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

namespace ElroMex
{
    // Scene changes behind a full-screen black fader: fade out, load, fade back in. The fader and
    // the object that runs the transition are made on first use and survive scene loads. Fades run
    // on unscaled time, so they also work while the game is paused.
    public static class ScenePreviewer
    {
        const float LOAD_FADE_DURATION = 0.25f;

        static Image m_Fader;
        static Runner m_Runner;

        public static void LoadScene(int buildIndex)
        {
            GetRunner().StartCoroutine(LoadRoutine(() => SceneManager.LoadScene(buildIndex)));
        }

        public static void LoadScene(string sceneName)
        {
            GetRunner().StartCoroutine(LoadRoutine(() => SceneManager.LoadScene(sceneName)));
        }

        // Fades the screen to black (1) or back to clear (0) over the duration.
        public static IEnumerator Fade(float target, float duration)
        {
            GetRunner();
            float start = m_Fader.color.a;
            for (float time = 0f; time < duration; time += Time.unscaledDeltaTime)
            {
                SetAlpha(Mathf.Lerp(start, target, time / duration));
                yield return null;
            }
            SetAlpha(target);
        }

        static IEnumerator LoadRoutine(System.Action load)
        {
            yield return Fade(1f, LOAD_FADE_DURATION);
            load();
            // The new scene is in place from the next frame on.
            yield return null;
            yield return Fade(0f, LOAD_FADE_DURATION);
        }

        static void SetAlpha(float alpha)
        {
            GetRunner();
            m_Fader.color = new Color(0f, 0f, 0f, alpha);
        }

        static Runner GetRunner()
        {
            if (m_Runner == null || m_Fader == null)
            {
                var go = new GameObject("ScenePreviewer", typeof(RectTransform), typeof(Image));
                Object.DontDestroyOnLoad(go);
                m_Fader = go.GetComponent<Image>();
                m_Fader.color = new Color(0f, 0f, 0f, 0f);
                m_Fader.raycastTarget = false;
                m_Runner = go.AddComponent<Runner>();
            }
            return m_Runner;
        }

        class Runner : MonoBehaviour { }
    }
}
