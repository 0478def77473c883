// Stand-in for UnityEngine.CanvasGroup (plain): holds alpha, interactable and blocksRaycasts.
namespace UnityEngine
{
    public sealed class CanvasGroup : Behaviour
    {
        public float alpha { get; set; } = 1f;
        public bool interactable { get; set; } = true;
        public bool blocksRaycasts { get; set; } = true;
    }
}
