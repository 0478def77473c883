/*
 * Switches this camera between high- and low-quality rendering based on the advanced lighting menu
 * setting. It sets the culling mask, turns the child camera objects off or on, and sets the
 * PACK_DATA_ON shader keyword. It runs on enable, including in the editor, and UpdateSetting can
 * be called again when the setting changes.
 */
using UnityEngine;

[ExecuteInEditMode]
public class CameraQualitySettings : MonoBehaviour
{
    public LayerMask HighQualityLayers;
    public LayerMask LowQualityLayers;
    public GameObject[] ChildCameras;

    private void OnEnable()
    {
        UpdateSetting();
    }

    public void UpdateSetting()
    {
        if (!MainMenu.Settings.AdvancedLighting)
        {
            for (int i = 0; i < ChildCameras.Length; ++i)
            {
                ChildCameras[i].SetActive(false);
            }

            GetComponent<Camera>().cullingMask = LowQualityLayers.value;
            Shader.DisableKeyword("PACK_DATA_ON");
        }
        else
        {
            GetComponent<Camera>().cullingMask = HighQualityLayers.value;

            for (int i = 0; i < ChildCameras.Length; ++i)
            {
                if (!ChildCameras[i].activeSelf)
                {
                    ChildCameras[i].SetActive(true);
                }
            }

            // The keyword is global, so it switches shader variants for the whole scene and not
            // only for this camera.
            Shader.EnableKeyword("PACK_DATA_ON");
        }
    }
}
