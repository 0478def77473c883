/*
 * A ScriptableObject that holds a list of sprite variants for each environment and returns a
 * random variant for the environment it is asked for.
 */
using UnityEngine;
using System;

namespace ElroMex
{
    public class ThemeTileConfig : ScriptableObject
    {
        [SerializeField, Header("Auto-generated")]
        private EnvironmentConfig[] m_Environments;

        public enum ENVIRONMENT
        {
            DEFAULT,
            PRISON,
            QUEENSWOOD,
            CATHEDRAL,
            CUSTOM1,
            CUSTOM2,
            CUSTOM3,
            CUSTOM4,
            CUSTOM5,
            CUSTOM6,
            CUSTOM7,
            CUSTOM8
        }

        [Serializable]
        private struct EnvironmentConfig
        {
            public ENVIRONMENT Environment;
            public Sprite[] Variants;
        }

        public Sprite GetSprite(ENVIRONMENT environment)
        {
            // The array is indexed by the enum's integer value, so entry order must match the
            // enum; an environment past the array's end throws.
            var variants = m_Environments[(int)environment].Variants;
            // A null or empty variant list gives null. Random.Range on ints excludes the upper
            // bound, so 3 variants give index 0, 1 or 2.
            return variants?.Length > 0 ? variants[UnityEngine.Random.Range(0, variants.Length)] : null;
        }
    }
}
