// Stand-in for UnityEngine Renderer, SpriteRenderer, LineRenderer, Canvas, Rendering.SortingGroup and their enums (plain: hold values).
using System.Collections.Generic;

namespace UnityEngine
{
    public enum MotionVectorGenerationMode { Camera, Object, ForceNoMotion }
    public enum LineAlignment { View, TransformZ }
    public enum LineTextureMode { Stretch, Tile, DistributePerSegment, RepeatPerSegment }

    public class Renderer : Component
    {
        readonly Dictionary<int, object> m_Properties = new Dictionary<int, object>();
        Material m_Material;
        [System.NonSerialized] bool m_OwnsMaterial;

        public bool enabled { get; set; } = true;
        public int sortingOrder { get; set; }
        public bool receiveShadows { get; set; } = true;
        public bool allowOcclusionWhenDynamic { get; set; } = true;
        public Rendering.ShadowCastingMode shadowCastingMode { get; set; }
        public MotionVectorGenerationMode motionVectorGenerationMode { get; set; }

        public Material sharedMaterial { get => m_Material; set { m_Material = value; m_OwnsMaterial = false; } }

        // Like Unity: the first read of `material` gives this renderer its own copy of the shared one.
        public Material material
        {
            get
            {
                if (!m_OwnsMaterial && m_Material != null) { m_Material = new Material(m_Material); m_OwnsMaterial = true; }
                return m_Material;
            }
            set { m_Material = value; m_OwnsMaterial = true; }
        }

        /// <summary>
        /// A null block throws here; Unity accepts null and clears the renderer's block.
        /// </summary>
        public void SetPropertyBlock(MaterialPropertyBlock properties) => MaterialPropertyBlock.Copy(properties.values, m_Properties);
        public void GetPropertyBlock(MaterialPropertyBlock dest) => MaterialPropertyBlock.Copy(m_Properties, dest.values);

        // World box: the local box (none for a plain renderer) scaled and moved by the transform.
        public Bounds bounds
        {
            // The transform's rotation is ignored here; Unity's bounds is the world-aligned box
            // around the rotated renderer.
            get
            {
                Bounds local = LocalBounds;
                Vector3 s = transform.lossyScale;
                Vector3 size = Vector3.Scale(local.size, new Vector3(System.Math.Abs(s.x), System.Math.Abs(s.y), System.Math.Abs(s.z)));
                return new Bounds(transform.position + Vector3.Scale(local.center, s), size);
            }
        }

        internal virtual Bounds LocalBounds => default;
    }

    // Only added to UI roots; it holds nothing the game reads.
    public class Canvas : Behaviour
    {
    }

    public class SpriteRenderer : Renderer
    {
        public Sprite sprite { get; set; }
        public Color color { get; set; } = Color.white;
        public bool flipX { get; set; }

        internal override Bounds LocalBounds => sprite != null ? sprite.LocalBounds : default;
    }

    public class LineRenderer : Renderer
    {
        readonly List<Vector3> m_Positions = new List<Vector3>();

        public int positionCount
        {
            get => m_Positions.Count;
            set
            {
                while (m_Positions.Count > value) m_Positions.RemoveAt(m_Positions.Count - 1);
                while (m_Positions.Count < value) m_Positions.Add(Vector3.zero);
            }
        }

        /// <summary>
        /// An index outside positionCount throws here; Unity logs an error instead.
        /// </summary>
        public void SetPosition(int index, Vector3 position) => m_Positions[index] = position;
        public Vector3 GetPosition(int index) => m_Positions[index];

        public void SetPositions(Vector3[] positions)
        {
            for (int i = 0; i < positions.Length && i < m_Positions.Count; i++) m_Positions[i] = positions[i];
        }

        public bool useWorldSpace { get; set; } = true;
        public bool loop { get; set; }
        public bool generateLightingData { get; set; }
        public int numCapVertices { get; set; }
        public LineAlignment alignment { get; set; }
        public LineTextureMode textureMode { get; set; }
        public Color startColor { get; set; } = Color.white;
        public Color endColor { get; set; } = Color.white;
        public float startWidth { get; set; } = 1f;
        public float endWidth { get; set; } = 1f;
        public float widthMultiplier { get; set; } = 1f;
        public AnimationCurve widthCurve { get; set; } = new AnimationCurve(new Keyframe(0f, 1f));
    }
}

namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode { Off, On, TwoSided, ShadowsOnly }

    public class SortingGroup : Behaviour
    {
        public int sortingOrder { get; set; }
    }
}
