namespace ElroMex
{
    // Value of the int ActiveReticle.RaycastHitTriggers that means raycasts hit triggers (an int
    // keeps the component blittable).
    public static class RaycastHitTriggers
    {
        public const int Yes = 1;
    }
}
