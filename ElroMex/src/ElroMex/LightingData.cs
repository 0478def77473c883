using UnityEngine;

namespace ElroMex
{
    // The normal and emission maps of a sprite sheet, handed to Character.UpdateLightingData by
    // animation events.
    public class LightingData : ScriptableObject
    {
        public Texture2D NormalMap;
        public Texture2D EmissionMap;
    }
}
