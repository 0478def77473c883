/*
 * Passes the pixel-perfect camera's zoom to the material's _MaskZoom property as m_ZoomPerLevel
 * divided by zoom.
 */
using UnityEngine;
using Com.LuisPedroFonseca.ProCamera2D;

public class ZoomMaterialWithCamera : MonoBehaviour {
	[SerializeField] private ProCamera2DPixelPerfect m_Camera = null;
	[SerializeField] private Material m_Material = null;

	/// <summary>
	/// Starts at 0, so the first frame with a nonzero zoom always writes the property.
	/// </summary>
	private int m_CurrentZoom = 0;
	[SerializeField] private float m_ZoomPerLevel = 4f;
	private readonly int m_ShaderVarID = Shader.PropertyToID("_MaskZoom");

	// Update is called once per frame
	void Update () {
		if (m_CurrentZoom != m_Camera.Zoom)
        {
			m_CurrentZoom = m_Camera.Zoom;
			// Written only when the zoom changes; for example, zoom 2 with 4 per level sets 2.
			m_Material.SetFloat(m_ShaderVarID, m_ZoomPerLevel / m_CurrentZoom);
        }
	}
}
