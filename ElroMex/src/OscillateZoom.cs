/*
 * On Awake, sizes a render texture to the screen; then each frame pulses a transform's uniform
 * scale with sin(time/4).
 */
using UnityEngine;

public class OscillateZoom : MonoBehaviour
{
	public RenderTexture m_Texture;
	public Transform m_Transform;

	float time;

	private void Awake()
	{
		m_Texture.width = Screen.width;
		m_Texture.height = Screen.height;
	}

	void Update()
    {
		// |sin| keeps x between 1 and 2, repeating every 4π (about 12.6) seconds.
		float x = Mathf.Abs(Mathf.Sin(time / 4f)) + 1f;
		time += Time.deltaTime;
		m_Transform.localScale = new Vector3(x, x, x);
    }
}
