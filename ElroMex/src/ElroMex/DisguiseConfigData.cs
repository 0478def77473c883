/*
 * Configures one disguise: its loadouts, morph animation, palette, character ID and team.
 */
using ElroMex.DataManagement;
using UnityEngine;

namespace ElroMex
{
    [CreateAssetMenu(fileName = "NewDisguiseConfig", menuName = "Disguise Configuration")]
    public class DisguiseConfigData : ScriptableObject
    {
        public LoadoutData[]                Loadout;
        public AnimationClip[]              RunAnimation { get; set; }
        public AnimationClip                MorphAnimation;
        public SpritePalette                Palette;
        public CharacterID                  CharacterID;
        public TEAM                         Team;

        public void Awake()
        {
            if(Loadout != null)
            {
                // RunAnimation is a property and isn't serialized, so it is built here with one
                // null slot per loadout; if there are no loadouts it stays null.
                RunAnimation = new AnimationClip[Loadout.Length];
            }
        }
    }
}
