// Stand-in for UnityEngine.Camera, Graphics, Gizmos, RaycastCommand/RaycastHit (plain: hold values; drawing and casting do nothing).
namespace UnityEngine
{
    public class Camera : Behaviour
    {
        // The first enabled camera tagged "MainCamera".
        public static Camera main
        {
            get
            {
                foreach (var c in FindObjectsOfType<Camera>())
                    if (c != null && c.isActiveAndEnabled && c.gameObject.tag == "MainCamera") return c;
                return null;
            }
        }

        public float orthographicSize { get; set; } = 5f;
        public int cullingMask { get; set; } = -1;
        public Color backgroundColor { get; set; } = new Color(0.19f, 0.3f, 0.47f, 0f);
        public RenderTexture targetTexture { get; set; }

        public void Render() { }
        public void RenderWithShader(Shader shader, string replacementTag) { }

        // Orthographic mapping: the camera's position is the middle of the target, which is 2 * orthographicSize units high.
        public Vector3 WorldToScreenPoint(Vector3 position)
        {
            float w = targetTexture != null ? targetTexture.width : Screen.width;
            float h = targetTexture != null ? targetTexture.height : Screen.height;
            float pixelsPerUnit = h / (2f * orthographicSize);
            Vector3 c = transform.position;
            return new Vector3((position.x - c.x) * pixelsPerUnit + w * 0.5f, (position.y - c.y) * pixelsPerUnit + h * 0.5f, position.z - c.z);
        }
    }

    public static class Graphics
    {
        public static void DrawMesh(Mesh mesh, Matrix4x4 matrix, Material material, int layer, Camera camera, int submeshIndex,
            MaterialPropertyBlock properties, bool castShadows, bool receiveShadows, bool useLightProbes) { }
    }

    public static class Gizmos
    {
        public static Color color { get; set; } = Color.white;
        public static void DrawSphere(Vector3 center, float radius) { }
    }

    // Only named by the game (arrays for batched 3D ray casts); nothing is ever cast.
    public struct RaycastCommand { }
    public struct RaycastHit { }
}
