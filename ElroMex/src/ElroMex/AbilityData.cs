using UnityEngine;
using Unity.Entities;
using System;
using System.Collections.Generic;
using ElroMex.Localization;

namespace ElroMex
{
    /// <summary>
    /// One asset can be referenced by many characters; LastCast and the spawn lists live on the
    /// asset, so those users share them.
    /// </summary>
    [CreateAssetMenu(fileName = "NewAbility")]
    public class AbilityData : ScriptableObject
    {
        /// <summary>
        /// Bit flags that can be combined; STANDARD (0) means no condition. Setting GROUND_ONLY and
        /// AIR_ONLY together makes CanCast always false.
        /// </summary>
        [Flags] public enum CONDITIONS
        {
            STANDARD        = 0,
            NEED_DISGUISE   = 0x1,
            GROUND_ONLY     = 0x2,
            AIR_ONLY        = 0x4,
        }

        public enum DISGUISEBEHAVIOR
        {
            STANDARD,           // No Changes made
            NO_ABILITY,         // Ability will be removed while usin gthis disguise
            NO_CAST,            // Ability cannot be cast while using this disguise.
            KEEP_DISGUISE       // Cast this ability will stop disguising
        }

        public enum ABILITYTYPE
        {
            STANDARD,               // Cast on button press. NO state.
            VELOCITY,               // Defines a direction and magnitude velocity and animations respond to determine which animation to play
            HOLD,                   // Hold a button to maintain an effect or movement. Release button to end the ability.
            CHARGE,                 // Charge this ability to get a more powerful effect.
            TIMED,                  // Spawns live for TimeToLive seconds.

        }

        public string               DisplayName;
        public string               Description;
        public int                  APCost;
        public ABILITYTYPE          Type;
        public CONDITIONS           CastConditions;
        public DISGUISEBEHAVIOR     DisguiseBehavior;

        [Tooltip("Turn this on if the user will want a reticle to aim this ability with.")]
        public bool                 WantReticleForAiming;

        [Tooltip("Turn this on if you are manually entering the SPEND_AP event into the animation.")]
        public bool                 DontInjectAnimation;

        public AnimationClip        Animation;
        public AnimationClip        AirAnimation;
        public AnimationClip        IntroAnimation;
        public AnimationClip        OutroAnimation;
        public string               CastMethod;
        public System.Object        CastValue;
        public int                  CastCooldown;

        [Tooltip("Game object that this ability will spawn")]
        public GameObject           SpawnObject;
        [Tooltip("How many spawns can be active at one time?")]
        public int                  MaxActiveSpawns;
        [Tooltip("Spawn this game object on cast instead of waiting for an animation event.")]
        public bool                 SpawnOnCast;
        [Tooltip("The maximum random distance that this object can be spawned.")]
        public float                SpawnDistance;
        [Tooltip("Minimum amount to spawn")]
        public int                  MinSpawnCount;
        [Tooltip("Maximum amount to spawn")]
        public int                  MaxSpawnCount;
        [Tooltip("How long a TIMED ability's spawns live, in seconds.")]
        public float                TimeToLive;

        // One spawn object, rolled between MinSpawnCount and MaxSpawnCount on each read.
        public int[]                MinionAmounts => new[] { UnityEngine.Random.Range(MinSpawnCount, MaxSpawnCount + 1) };
        public GameObject           GetSpawnObject(int index) => SpawnObject;
        public Entity               GetTarget(Character caster) => caster.TryGetEntityData(out Components.TargetData t) ? t.Value : Entity.Null;

        // Incase the ability asset is referenced more than once, we give the instance a unique ID
        public int                  HashCode { get; private set; }
        /// <summary>
        /// Whole seconds left, rounded up and never negative. Example: CastCooldown 5, last cast at
        /// 10.0, now 12.3 gives 2.7, shown as 3; at 15.5 it is 0.
        /// </summary>
        public int                  CooldownRemaining {
            get {
                var e = CastCooldown - (Time.time - LastCast);
                return Mathf.CeilToInt(Mathf.Max(0, e));
            }
        }

        /// <summary>
        /// Spawn tracking exists only at runtime and is never written into the asset.
        /// </summary>
        [System.NonSerialized] private List<int>                          Spawns;
        [System.NonSerialized] private Dictionary<int, Character>         SpawnedCharacters;

        /// <summary>
        /// Runs once at startup. Loading is asynchronous, so until the callback fires GetName and
        /// GetDescription return DisplayName and Description.
        /// </summary>
        [RuntimeInitializeOnLoadMethod]
        private static void LoadLocalizations()
        {
            if(Translations == null)
            {
                TranslationTableData.LoadAsync("Abilities", data => Translations = data);
            }
        }

        private static TranslationTableData     Translations { get; set; }

        /// <summary>
        /// LastCast = -CastCooldown treats the cooldown as already elapsed: with cooldown 5,
        /// LastCast is -5 and CooldownRemaining at time 0 is 0.
        /// </summary>
        public void Awake()
        {
            LastCast = -CastCooldown;
            // Assets with the same DisplayName share an id, and an unnamed asset gets a random
            // one. OnSummonCreated matches minions by this id.
            HashCode = String.IsNullOrEmpty(DisplayName) ? UnityEngine.Random.Range(Int32.MinValue, Int32.MaxValue) : DisplayName.GetHashCode();
        }
        
        /// <summary>
        /// With MaxActiveSpawns 0 nothing is tracked. At the limit the oldest tracked spawn, if it
        /// was tracked with a character, takes 9999 damage and is consumed after a delay. It stays
        /// in the lists until RemoveTrackedSpawn. Tracking the same object twice throws, since
        /// Dictionary.Add rejects duplicate keys.
        /// </summary>
        public void AddTrackedSpawn(GameObject gameObject, Character character = null)
        {
            if(MaxActiveSpawns == 0)    return;
            if(Spawns == null)                  Spawns = new List<int>(16);
            if(SpawnedCharacters == null)       SpawnedCharacters = new Dictionary<int, Character>(16);

            if(Spawns.Count >= MaxActiveSpawns && SpawnedCharacters.TryGetValue(Spawns[0], out var c) && c != null)
            {
                c.OnHitReceived(9999, 0, Vector2.zero, c);
                c.StartDelayedConsumption(1);
            }

            var id = gameObject.GetInstanceID();
            Spawns.Add(id);
            SpawnedCharacters.Add(id, character);
        }
        /// <summary>
        /// Matching minions are counted in list order. Each one whose running count has reached
        /// MaxActiveSpawns is killed: with a limit of 2 and three matches, the second and third go.
        /// </summary>
        public void OnSummonCreated(Character owner, int templateID)
        {
            if(MaxActiveSpawns == 0 || !owner || owner.Minions == null)            return;

            var count = 0;
            var minions = owner.Minions;
            for (var i = 0; i < minions.Count; i++)
            {
                if(minions[i].Source == Character.Minion.SOURCE.ABILITY &&
                   minions[i].SourceID == HashCode && minions[i].ID == templateID)
                {
                    count += 1;
                    if(count >= MaxActiveSpawns && minions[i].Character != null)
                    {
                        minions[i].Character.OnHitReceived(9999, 0, Vector2.zero, owner);
                        minions[i].Character.StartDelayedConsumption(1);
                    }
                }
            }
        }
        
        /// <summary>
        /// Unknown ids, and lists never created, are ignored.
        /// </summary>
        public void RemoveTrackedSpawn(GameObject gameObject)
        {
            if (MaxActiveSpawns == 0)                       return;
            var id = gameObject.GetInstanceID();
            Spawns?.Remove(id);
            SpawnedCharacters?.Remove(id);
        }

        /// <summary>
        /// Stamina must exceed APCost strictly, so 10 stamina cannot pay a cost of 10. The cooldown
        /// check is strict too: a cast exactly CastCooldown seconds later fails.
        /// </summary>
        public bool CanCast(Character character)
        {   
            var can = character.Stamina > APCost;
            if(CastConditions.HasFlag(CONDITIONS.GROUND_ONLY))      can &= character.Grounded;
            if(CastConditions.HasFlag(CONDITIONS.AIR_ONLY))         can &= !character.Grounded;
            if(CastConditions.HasFlag(CONDITIONS.NEED_DISGUISE))    can &= character.m_Identity != null;
            if(DisguiseBehavior == DISGUISEBEHAVIOR.NO_CAST)        can &= !character.IsDisguised;
            if(CastCooldown > 0)    can &= Time.time - LastCast > CastCooldown;
            return can;
        }
        /// <summary>
        /// This default holds only until Awake sets it from CastCooldown.
        /// </summary>
        public float LastCast { get; set; } = -999f;

        /// <summary>
        /// The key is the asset name plus "_name", looked up for the system language. DisplayName
        /// is the fallback when the table isn't loaded, lacks the key or holds a blank entry.
        /// </summary>
        public string GetName()
        {
            if(Translations == null || Translations.Get($"{name}_name", Application.systemLanguage, out var result) == false || string.IsNullOrWhiteSpace(result))
            {
                return DisplayName;
            }

            return result;
        }
        
        /// <summary>
        /// Same lookup with "_desc", falling back to Description.
        /// </summary>
        public string GetDescription()
        {
            if(Translations == null || Translations.Get($"{name}_desc", Application.systemLanguage, out var result) == false || string.IsNullOrWhiteSpace(result))
            {
                return Description;
            }

            return result;
        }

    }
}
