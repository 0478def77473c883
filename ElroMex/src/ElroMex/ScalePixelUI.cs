using UnityEngine;

namespace ElroMex
{
    // Pixel-art UI scaling; Lifebar.ChangeScale takes its layout mode.
    public class ScalePixelUI : MonoBehaviour
    {
        public enum UIMODE
        {
            NORMAL,
            COMPACT,
        }
    }
}
