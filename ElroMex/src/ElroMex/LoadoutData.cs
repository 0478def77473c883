/*
 * Describes one loadout as an asset. It holds the animator override and alternate run clip, the
 * projectiles, and the weapon it drops as both a sprite and an object. It also holds body and
 * capsule dimensions, the basic combo length, movement and defence options, a ranged hint for the
 * AI, and the normal and emission atlases. The asset only holds data: nothing is checked or
 * derived here.
 */
using UnityEngine;

namespace ElroMex
{
    [CreateAssetMenu(fileName = "NewLoadout")]
    public class LoadoutData : ScriptableObject
    {
        public AnimatorOverrideController       AnimatorOverride;
        public AnimationClip                    AltRunAnimation;
        public Projectile[]                     Projectiles;
        public Sprite                           DropWeaponSprite;
        public GameObject                       DropWeaponObject;
        public Vector2                          BodySize;
        public Vector2                          CapsuleOffset;
        public int                              BasicComboLength;

        public float                            CombatSize;
        public float                            FallingGravityMultiplier;
        public bool                             CanBlock;
        public bool                             CanSlide;
        public bool                             ResetBasics;
        [Tooltip("Signal the AI that this is a largely ranged loadout, so it will care about line of sight and distance over whether or not it is on the same platform  when chasing")]
        public bool                             Ranged;
        public DODGETYPE                        DodgeType;

        public Texture2D                        NormalMapAtlas;
        public Texture2D                        EmissionMapAtlas;
    }
}
