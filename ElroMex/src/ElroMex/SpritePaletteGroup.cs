/*
 * Groups the palettes that share a set of indexed sprite sheets, together with the indexed colors
 * and the named byte index groups kept alongside them.
 */
using System;
using UnityEngine;

namespace ElroMex
{
    [CreateAssetMenu] public class SpritePaletteGroup : ScriptableObject
    {
        [Serializable] public class Index
        {
            public string           name;
            public byte[]           index;
        }

        public Sprite               PreviewSprite;
        public Texture2D[]          SheetsToIndex;
        [HideInInspector]
        public string[]             SheetIndexPaths;
        public SpritePalette[]      Palettes;

        public  Color[]             IndexedColors;
        public  Index[]             ColorGroup;
    }
}
