/*
 * Drives the main menu and its settings controls. Start frees the cursor, sets the menu music
 * parameters and clears progression selections. It reapplies each stored volume by calling its
 * switch with zero change, then saves PlayerPrefs. Only once per run, it then starts a coroutine
 * that reapplies stored vsync, screen mode and resolution. The nested Settings class maps each
 * option to a PlayerPrefs key, and most of its setters also push the value to Unity. Each Switch
 * callback takes a direction where 0 only refreshes the label and a nonzero value changes and
 * stores the setting. Most changes then reselect the control after a short delay.
 */
using UnityEngine;
using UnityEngine.Analytics;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using UnityEngine.EventSystems;
using System.Collections;
using ElroMex;
using FMOD.Studio;
using UnityEngine.Rendering;
using Unity.Mathematics;
using System.Collections.Generic;
using System.Linq;

public class MainMenu : MonoBehaviour
{

    public int GameScene; //Inspector set
    /// <summary>
    /// One shared delay object, reused by every SwitchSelection coroutine.
    /// </summary>
    static WaitForSeconds m_Wait = new WaitForSeconds(0.11F);

    [SerializeField] private HorizontalControl m_Fullscreen = default;
    [SerializeField] private HorizontalControl m_Resolution = default;
    [SerializeField] private HorizontalControl m_Vsync = default;
    [SerializeField] private HorizontalControl m_AdvancedLighting = default;

    [SerializeField] private HorizontalControl m_Master = default;
    [SerializeField] private HorizontalControl m_Music = default;
    [SerializeField] private HorizontalControl m_SFX = default;
    [SerializeField] private HorizontalControl m_Speech = default;

    /// <summary>
    /// Index into the filtered resolution list built in SwitchResolution. It is only updated when
    /// the stored size is found there or a step is taken, so otherwise it keeps its last value.
    /// </summary>
    private int m_CurrentResolution = 0;

    /// <summary>
    /// Runs before the first scene loads and turns off Unity Analytics collection and device stats.
    /// </summary>
    [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSceneLoad)]
    private static void InitAnalytics()
    {
        Analytics.enabled = false;
        Analytics.deviceStatsEnabled = false;
        Analytics.limitUserTracking = true;
    }

    /// <summary>
    /// Static so it survives menu reloads. It becomes true only when tu finishes, so if the menu is
    /// destroyed before those frames pass, the next Start tries again.
    /// </summary>
    private static bool InitConfig
    {
        get; set;
    }

    void Start()
    {
        Cursor.lockState = CursorLockMode.None;
        Cursor.visible = true;

        MusicManager.Parameters.InMenu = 1;
        MusicManager.Parameters.Track = 0;

        ProgressionSelections.Clear();

        // A change of 0 reads the stored volume, clamps it, applies it to its FMOD bus and
        // rewrites the label, which restores the mixer on each menu start.
        SwitchMasterVolume(0);
        SwitchMusicVolume(0);
        SwitchSFXVolume(0);
        SwitchSpeechVolume(0);

        PlayerPrefs.Save();

        if (InitConfig)
        {
          return;
        }

        StartCoroutine(tu());
    }

    private void OnEnable()
    {
    }

    /// <summary>
    /// Waits three frames, then assigns each setting to itself. The getter reads PlayerPrefs and
    /// the setter applies the value to Unity and stores it again. Resolution goes last, and its
    /// setter reads Fullscreen for the screen mode flag.
    /// </summary>
    static internal System.Collections.IEnumerator tu()
    {
        yield return null;
        yield return null;
        yield return null;

        Settings.Vsync = Settings.Vsync;
        // FullScreenMode and Fullscreen share the "Fullscreen" key. A stored 1 (FullScreenWindow)
        // reads as Fullscreen true, and a stored 3 (Windowed) reads as false.
        Settings.FullScreenMode = Settings.FullScreenMode;
        Settings.Resolution = Settings.Resolution;

        InitConfig = true;
    }

    public class Settings
    {
        public static bool AdvancedLighting // Enable or disable advanced lighting options in Settings here.
        {
            get
            {
                return PlayerPrefs.GetInt("AdvancedLighting", 1) == 1;
            }
            set
            {
                PlayerPrefs.SetInt("AdvancedLighting", value ? 1 : 0);
            }
        }

        public static float MasterVolume
        {
            get
            {
                return PlayerPrefs.GetFloat("MasterVolume", 1);
            }
            set
            {
                PlayerPrefs.SetFloat("MasterVolume", value);
            }
        }

        public static float MusicVolume
        {
            get
            {
                return PlayerPrefs.GetFloat("MusicVolume", 1);
            }
            set
            {
                PlayerPrefs.SetFloat("MusicVolume", value);
            }
        }

        public static float SFXVolume
        {
            get
            {
                return PlayerPrefs.GetFloat("SFXVolume", 1);
            }
            set
            {
                PlayerPrefs.SetFloat("SFXVolume", value);
            }
        }

        public static float SpeechVolume
        {
            get
            {
                return PlayerPrefs.GetFloat("SpeechVolume", 1);
            }
            set
            {
                PlayerPrefs.SetFloat("SpeechVolume", value);
            }
        }


        /// <summary>
        /// When nothing is stored, the getter uses the current display mode, raised to at least
        /// 960x540. For example, an 800x600 display gives 960x600.
        /// </summary>
        public static Resolution Resolution
        {
            get
            {
                return new Resolution()
                {
                    width = PlayerPrefs.GetInt("ResolutionX", math.max(960, Screen.currentResolution.width)),
                    height = PlayerPrefs.GetInt("ResolutionY", math.max(540, Screen.currentResolution.height)),
                    refreshRate = PlayerPrefs.GetInt("ResolutionHZ", Screen.currentResolution.refreshRate)
                };
            }
            set
            {
                // The fullscreen flag comes from the stored "Fullscreen" key, so it is true only
                // when that key holds 1.
                Screen.SetResolution(value.width, value.height, Fullscreen, value.refreshRate);
                PlayerPrefs.SetInt("ResolutionX", value.width);
                PlayerPrefs.SetInt("ResolutionY", value.height);
                PlayerPrefs.SetInt("ResolutionHZ", value.refreshRate);
            }
        }

        public static int Vsync
        {
            get
            {
                return PlayerPrefs.GetInt("Vsync", 1);
            }
            set
            {
                // The stored number goes straight to vSyncCount, so 0 turns vsync off and 1 syncs
                // every frame.
                QualitySettings.vSyncCount = value;
                PlayerPrefs.SetInt("Vsync", value);
            }
        }

        public static bool Fullscreen
        {
            get
            {
                return PlayerPrefs.GetInt("Fullscreen", 1) == 1;
            }
            set
            {
                Screen.fullScreen = value;
                PlayerPrefs.SetInt("Fullscreen", value ? 1 : 0);
            }
        }

        public static FullScreenMode FullScreenMode
        {
            get
            {
                // Defaults to 1, which casts to FullScreenWindow.
                return (FullScreenMode)PlayerPrefs.GetInt("Fullscreen", 1);
            }
            set
            {
                Screen.fullScreenMode = value;
                PlayerPrefs.SetInt("Fullscreen", (int)value);
            }
        }


    }


    public void StartGame()
    {
        ScenePreviewer.LoadScene(GameScene);
    }

    /// <summary>
    /// The enemy count is reset alongside the load request.
    /// </summary>
    public void PlayAct(int scene)
    {
        ScenePreviewer.LoadScene(scene);
        Enemy.AliveCount = 0;
    }

    public void ContinueSavedGame()
    {
        // The save data must be loaded first, because Scene is read from it on the next line.
        ElroMex.ProgressionSelections.LoadSaveData();
        ScenePreviewer.LoadScene(ElroMex.ProgressionSelections.Scene);
        Enemy.AliveCount = 0;
    }


    public void Exit()
    {
        ExitGame();
    }

    void OnApplicationQuit()
    {

        ExitGame();
    }


    public static void ExitGame()
    {
        PlayerPrefs.Save();
        // time_played is whole seconds since startup; the cast truncates, so 125.9 becomes 125.
        AnalyticsEvent.GameOver(null, new Dictionary<string, object>
      {
        { "time_played", (int)Time.realtimeSinceStartup },
      });
        UnityEngine.Analytics.Analytics.FlushEvents();
        Application.Quit();
    }

    public void ResetCameras()
    {
        // Deactivating and reactivating the main camera's object runs its disable and enable
        // callbacks again.
        var cam = Camera.main;
        if (cam != null)
        {
            cam.gameObject.SetActive(false);
            cam.gameObject.SetActive(true);
        }
    }

    public void SwitchResolution(int direction)
    {
        // Only modes of at least 960x540 are listed, the same floor the Resolution getter uses.
        // One size can appear several times at different refresh rates.
        var resolutions = Screen.resolutions.Where(resolution => resolution.width >= 960 && resolution.height >= 540).ToArray();

        if (resolutions.Length == 0)
        {
            // With no usable mode, the control is disabled and the label shows a fixed text.
            m_Resolution.Selectable.interactable = false;
            m_Resolution.Label.text = "Unavailable";
        }
        else
        {
            if (direction == 0)
            {
                var res = Settings.Resolution;
                // Matches on width and height only, so the first entry of that size wins whatever
                // its refresh rate. The label below shows the stored value, not the matched entry.
                for (int i = 0; i < resolutions.Length; i++)
                {
                    var r = resolutions[i];
                    if (r.width == res.width && r.height == res.height)
                    {
                        m_CurrentResolution = i;
                        break;
                    }
                }

                m_Resolution.Label.text = res.width + "x" + res.height + " " + res.refreshRate + "hz";
            }
            else
            {
                // Clamped, so stepping past either end stays there. For example, with 5 entries,
                // index 4 plus 1 stays at 4.
                m_CurrentResolution = math.clamp(m_CurrentResolution + direction, 0, resolutions.Length - 1);
                var res = resolutions[m_CurrentResolution];

                StartCoroutine(SwitchSelection(m_Resolution));
                m_Resolution.Label.text = res.width + "x" + res.height + " " + res.refreshRate + "hz";
                Settings.Resolution = res;
            }
        }
    }


    public void SwitchVsync(int direction)
    {
        if (direction != 0)
        {
            // Flips vSyncCount between 0 and 1, whatever the direction sign.
            int vsync = 1 - QualitySettings.vSyncCount;
            QualitySettings.vSyncCount = vsync;
            Settings.Vsync = vsync;

            StartCoroutine(SwitchSelection(m_Vsync));
        }

        // The label reads QualitySettings directly, so a direction of 0 just reflects the current
        // state.
        m_Vsync.Label.text = QualitySettings.vSyncCount == 0 ? "Vsync OFF" : "Vsync ON";
    }

    public void SwitchFullscreen(int direction)
    {
        if (direction == 0)
        {
            // Direction 0 normalizes the screen without storing anything: any mode other than
            // Windowed, such as exclusive or maximized, becomes FullScreenWindow.
            var fullScreen = Screen.fullScreenMode == FullScreenMode.Windowed ? FullScreenMode.Windowed : FullScreenMode.FullScreenWindow;

            Screen.fullScreenMode = fullScreen;
            m_Fullscreen.Label.text = fullScreen == FullScreenMode.Windowed ? "Windowed" : "Fullscreen";
        }
        else
        {
            // Any nonzero direction toggles between Windowed and FullScreenWindow.
            var fullScreen = Screen.fullScreenMode == FullScreenMode.Windowed ? FullScreenMode.FullScreenWindow : FullScreenMode.Windowed;

            // Fullscreen writes 0 or 1, and then FullScreenMode overwrites the same key with 3 or
            // 1. That final value still reads back correctly through the Fullscreen getter.
            Settings.Fullscreen = !(fullScreen == FullScreenMode.Windowed);
            Settings.FullScreenMode = fullScreen;
            m_Fullscreen.Label.text = fullScreen == FullScreenMode.Windowed ? "Windowed" : "Fullscreen";

            StartCoroutine(SwitchSelection(m_Fullscreen));
        }
    }

    public void SwitchMasterVolume(int change)
    {
        // The change is in percent. From a stored 0.5, a change of +5 gives 0.55, which is
        // clamped, applied to the bus, stored and shown as "Master Volume [55]". The "00" format
        // pads low values, so 0 shows as 00 and 100 as 100.
        m_Master.Label.text = $"Master Volume [{math.round((Settings.MasterVolume = SwitchVolume("bus:/Master", Settings.MasterVolume + change / 100F)) * 100).ToString("00")}]";
    }

    public void SwitchMusicVolume(int change)
    {
        // Same pattern as the master volume, applied to the music sub-bus.
        m_Music.Label.text = $"Music Volume [{math.round((Settings.MusicVolume = SwitchVolume("bus:/Master/Music", Settings.MusicVolume + change / 100F)) * 100).ToString("00")}]";
    }

    public void SwitchSFXVolume(int change)
    {
        m_SFX.Label.text = $"SFX Volume [{math.round((Settings.SFXVolume = SwitchVolume("bus:/Master/SFX", Settings.SFXVolume + change / 100F)) * 100).ToString("00")}]";
    }

    public void SwitchSpeechVolume(int change)
    {
        m_Speech.Label.text = $"Speech Volume [{math.round((Settings.SpeechVolume = SwitchVolume("bus:/Master/Speech", Settings.SpeechVolume + change / 100F)) * 100).ToString("00")}]";
    }

    /// <summary>
    /// Clamps to 0–1 before applying and returns the clamped value, so the stored volume stays in
    /// range.
    /// </summary>
    private float SwitchVolume(string busName, float volume)
    {
        FMOD.Studio.Bus bus = FMODUnity.RuntimeManager.GetBus(busName);
        bus.setVolume(volume = Mathf.Clamp01(volume));
        return volume;
    }

    /// <summary>
    /// Applies the volume as given, with no clamping.
    /// </summary>
    private void SetVolume(string busName, float volume)
    {
        FMOD.Studio.Bus bus = FMODUnity.RuntimeManager.GetBus(busName);
        bus.setVolume(volume);
    }

    /// <summary>
    /// A nonzero change toggles the stored flag. The label is then refreshed, and the main camera's
    /// CameraQualitySettings, if it has one, is told to update.
    /// </summary>
    public void SwitchLighting(int change)
    {
        if (change != 0)
        {
            Settings.AdvancedLighting = !Settings.AdvancedLighting;
        }

        if (Settings.AdvancedLighting)
        {
            m_AdvancedLighting.Label.text = "Advanced Lighting";
        }
        else
        {
            m_AdvancedLighting.Label.text = "No Lighting";
        }

        Camera.main?.GetComponent<CameraQualitySettings>()?.UpdateSetting();
    }

    /// <summary>
    /// After the shared delay, makes the control's Selectable the selected object in the current
    /// EventSystem.
    /// </summary>
    IEnumerator SwitchSelection(HorizontalControl control)
    {
        yield return m_Wait;
        EventSystem.current.SetSelectedGameObject(control.Selectable.gameObject);
    }

    /// <summary>
    /// Serializable so the inspector can assign each label and selectable pair.
    /// </summary>
    [System.Serializable]
    struct HorizontalControl
    {
        public Text Label;
        public Selectable Selectable;
    }
}
