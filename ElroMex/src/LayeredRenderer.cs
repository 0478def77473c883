/*
 * Renders one camera several times per SortedUpdate, once for each configured layer. Each pass
 * sets its own culling mask, target texture and background colour, and can use a replacement
 * shader. UpdateManager schedules the call by SortedUpdatePriority.
 */
using System;
using UnityEngine;

[RequireComponent(typeof(Camera))]
public class LayeredRenderer : MonoBehaviour, SortedUpdateInterface
{
    public LayerRender[] Layers;

    [Serializable]
    public struct LayerRender
    {
        public LayerMask LayerMask;
        public RenderTexture RenderTexture;
        public Color BackgroundColor;
        public Shader Shader;
    }
    
    private Camera m_Camera;

    [SerializeField] private int m_UpdateSortOrder;
    public int SortedUpdatePriority => m_UpdateSortOrder;

    private void Awake()
    {
        m_Camera = GetComponent<Camera>();
        // The camera is disabled so Unity does not render it on its own; it then draws only
        // through the manual Render calls below.
        m_Camera.enabled = false;
    }

    private void OnEnable()
    { UpdateManager.AddItem(this); }

    private void OnDisable()
    { UpdateManager.RemoveItem(this); }
    
    public void SortedUpdate()
    {
        for (int i = 0; i < Layers.Length; i++)
        {
            // No settings are restored after the loop, so the camera keeps the last layer's
            // values.
            m_Camera.cullingMask = Layers[i].LayerMask;
            m_Camera.targetTexture = Layers[i].RenderTexture;
            m_Camera.backgroundColor = Layers[i].BackgroundColor;
            
            // When Shader is null, objects are drawn with their own materials.
            if (Layers[i].Shader == null)
            {
                m_Camera.Render();
            }
            else
            {
                m_Camera.RenderWithShader(Layers[i].Shader, null);
            }
        }
    }
}
