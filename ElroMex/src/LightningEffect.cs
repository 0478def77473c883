/*
 * Now and then plays a scripted flash sequence on two renderers by writing "_Lightning" to their
 * shared materials. Each LateUpdateMe call rolls a random number and starts the Strike coroutine
 * only when none is running. Strike steps the brightness one frame at a time, uses empty yields as
 * dark pauses, ends at zero and clears routine. That field is what keeps strikes from overlapping.
 * OnDisable stops a running strike and sets both materials back to zero.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using Random = UnityEngine.Random;

public class LightningEffect : MonoBehaviour, UpdaterInterface
{
    private class Light
    {
        private readonly Material m_Material;

        public Light(Renderer renderer)
        {
            if (renderer != null)
            { m_Material = renderer.sharedMaterial; }
        }

        public void Update(float normalizedBrightness)
        {
            if (m_Material != null) { m_Material.SetFloat(ShaderVarID, normalizedBrightness); }
        }

        private static readonly int ShaderVarID = Shader.PropertyToID("_Lightning");
    }

    public bool m_UseUpdate => false;
    public bool m_UseFixedUpdate => false;
    public bool m_UseLateUpdate => true;

    [SerializeField] private Renderer m_MultiplyLightRenderer;
    [SerializeField] private Renderer m_AdditiveLightRenderer;
    
    private Light m_AddLight;
    private Light m_MulLight;

    [SerializeField] private float m_FadeSpeed = 6f;
    
    private float m_A = 1f;

    private Coroutine routine;

    public void FixedUpdateMe()
    { }

    public void UpdateMe()
    { }

    private void Awake()
    {
        // A null serialized renderer gives a wrapper whose Update does nothing.
        m_AddLight = new Light(m_AdditiveLightRenderer);
        m_MulLight = new Light(m_MultiplyLightRenderer);
    }

    public void LateUpdateMe()
    {
        // A roll of at least 0.995 has about a 0.5% chance per call. At 60 fps that averages one
        // strike every 200 frames, or about 3.3 seconds.
        if (routine == null && Random.Range(0f, 1f) >= 0.995f)
        { routine = StartCoroutine(Strike()); }
    }

    private IEnumerator Strike()
    {
        m_AddLight.Update(0.75f);
        m_MulLight.Update(0.75f);
        // Each yield return null holds the current level for one frame.
        yield return null;
        
        m_AddLight.Update(0f);
        m_MulLight.Update(0f);
        yield return null;
        
        m_AddLight.Update(0.25f);
        m_MulLight.Update(0.25f);
        yield return null;
        
        m_AddLight.Update(0f);
        m_MulLight.Update(0f);
        yield return null;
        
        m_AddLight.Update(0.25f);
        m_MulLight.Update(0.25f);
        yield return null;

        m_AddLight.Update(0f);
        m_MulLight.Update(0f);
        yield return null;
        
        // These five empty frames keep the light dark before the second flash.
        yield return null;
        yield return null;
        yield return null;
        yield return null;
        yield return null;
        
        m_AddLight.Update(0.5f);
        m_MulLight.Update(0.5f);
        yield return null;
        
        m_AddLight.Update(0.25f);
        m_MulLight.Update(0.25f);
        yield return null;

        m_AddLight.Update(0f);
        m_MulLight.Update(0f);
        yield return null;
        
        yield return null;
        yield return null;
        yield return null;
        yield return null;
        
        m_AddLight.Update(0.25f);
        m_MulLight.Update(0.25f);
        yield return null;

        // The final zero is written without a yield, so routine is cleared in the same frame.
        m_AddLight.Update(0f);
        m_MulLight.Update(0f);

        // Cleared before exit so a new strike can start; if disabled mid-strike OnDisable clears
        // it instead.
        routine = null;
        yield break;
    }
    
    public void OnEnable()
    { UpdateManager.AddItem(this); }

    public void OnDisable()
    {
        UpdateManager.RemoveItem(this);
        if (routine != null)
        {
            StopCoroutine(routine);
            routine = null;
            // A stopped strike never reaches its final zero step, so the level is reset here to
            // avoid leaving a lit material.
            m_AddLight.Update(0f);
            m_MulLight.Update(0f);
        }
    }
}
