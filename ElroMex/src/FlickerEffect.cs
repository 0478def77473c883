/*
 * Makes a set of renderers flicker by scaling each one's own "_Strength" shader value with a
 * shared, randomly wandering level. Awake sizes the wrapper array from the serialized renderers,
 * Start fills it using the SharedLightMaterial found in a parent, and each LateUpdateMe call eases
 * the level toward a fresh random target and writes it to every wrapper. OnEnable and OnDisable
 * add and remove the component from UpdateManager.
 */
using ElroMex;
using UnityEngine;
using Unity.Mathematics;
using Random = UnityEngine.Random;

public class FlickerEffect : MonoBehaviour, UpdaterInterface
{
    private class Light
    {
        private readonly Material m_Material;
        private readonly float m_BaseBrightness;

        public Light(SharedLightMaterial materials, Renderer renderer)
        {
            // A null renderer leaves m_Material null, so Update on this wrapper does nothing.
            if (renderer == null) { return;}
            
            materials.GetInstancedMaterial(renderer, out m_Material);
            // The base value is read once, so later writes scale it: base 2 at level 0.5 writes 1.
            m_BaseBrightness = m_Material.GetFloat(ShaderVarID);
        }

        public void Update(float normalizedBrightness)
        {
            if (m_Material != null) { m_Material.SetFloat(ShaderVarID, normalizedBrightness * m_BaseBrightness); }
        }

        private static readonly int ShaderVarID = Shader.PropertyToID("_Strength");
    }

    public bool m_UseUpdate => false;
    public bool m_UseFixedUpdate => false;
    public bool m_UseLateUpdate => true;

    [SerializeField] private Renderer[] m_LightRenderer;

    private SharedLightMaterial m_SharedMaterials;
    private Light m_AddLight;
    private Light m_MulLight;
    private Light[] m_Light;
    
    private float m_FlickerSpeed = 6f;
    
    private float m_A = 1f;

    public void FixedUpdateMe()
    { }

    public void UpdateMe()
    { }

    private void Awake()
    {
        m_SharedMaterials = GetComponentInParent<SharedLightMaterial>();

        m_Light = new Light[m_LightRenderer.Length];
    }
    
    private void Start()
    {
        for (int i = 0; i < m_Light.Length; i++)
        {
            m_Light[i] = new Light(m_SharedMaterials, m_LightRenderer[i]);
        }
    }

    public void LateUpdateMe()
    {
        float targetA = Random.Range(0f, 1f);
        // At 60 fps the factor is about 0.0167 × 6 ≈ 0.1, so the level moves about a tenth of the
        // way toward each new random target, which smooths the noise into a flicker.
        m_A = math.lerp(m_A, targetA, Time.deltaTime * m_FlickerSpeed);
            
        for (int i = 0; i < m_Light.Length; i++)
        { m_Light[i]?.Update(m_A); }
    }

    public void OnEnable()
    { UpdateManager.AddItem(this); }

    public void OnDisable()
    { UpdateManager.RemoveItem(this); }
}
