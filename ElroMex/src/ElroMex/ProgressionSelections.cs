/*
 * Tracks the player's progression: purchased abilities, passives, skill points, the current scene
 * and two eight-slot ability bind lists, indexed 0 for the human and 1 for the monster. Ability
 * and passive assets are looked up by the stable hash of their asset name, and that hash is what
 * the save stores. SaveChanges writes this state through SaveSystem, and LoadSaveData rebuilds it
 * from the save, starting from the defaults that Clear sets. ApplyPassives turns each owned
 * passive into a runtime object and applies it to a player.
 */
using System.Collections.Generic;
using ElroMex.Extensions;
using UnityEngine;

namespace ElroMex
{
    public static class ProgressionSelections
    {
        public static int Scene { get; set; } = 8;
        public static List<AbilityData> PurchasedAbilities { get; } = new List<AbilityData>(32);
        /// <summary>
        /// Each list always holds 8 entries, and a null entry means an empty slot; Clear and Bind
        /// depend on that length.
        /// </summary>
        public static List<AbilityData>[] Abilities { get; } = new List<AbilityData>[2]
        {
            new List<AbilityData> { null, null, null, null, null, null, null, null },
            new List<AbilityData> { null, null, null, null, null, null, null, null }
        };
        public static List<PassiveData> Passives { get; } = new List<PassiveData>();
        public static int Points { get; set; } = 0;
        static Dictionary<int, AbilityData> AbilityDict { get; } = new Dictionary<int, AbilityData>();
        static Dictionary<int, PassiveData> PassiveDict { get; } = new Dictionary<int, PassiveData>();
        static bool Init { get; set; }

        /// <summary>
        /// The Init flag makes this call and the runtime-load call below run the load only once
        /// between them.
        /// </summary>
        static ProgressionSelections() => LoadDicts();

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterAssembliesLoaded)]
        static void LoadDicts()
        {
            if (Init) return;

            AbilityData[] loadedAbilities = Resources.LoadAll<AbilityData>("Abilities");
            PassiveData[] loadedPassives = Resources.LoadAll<PassiveData>("Passives");

            foreach (AbilityData item in loadedAbilities)
            {
                // If two assets have the same name, they get the same key, so the first one loaded
                // stays in the dictionary and each later one is only logged.
                int hash = item.name.GetStableHashCode();
                if (!AbilityDict.ContainsKey(hash)) AbilityDict.Add(hash, item);
                else Debug.LogError($"{item.name} has already been added to the ability dictionary!");

            }

            foreach (PassiveData item in loadedPassives)
            {
                int hash = item.name.GetStableHashCode();
                if (!PassiveDict.ContainsKey(hash)) PassiveDict.Add(hash, item);
                else Debug.LogError($"{item.name} has already been added to the passive dictionary!");
            }

            Init = true;
        }

        public static void SaveChanges()
        {
            // Purchased ability hashes come first, then passive hashes, and binds are saved as
            // positions in this list, not as hashes.
            List<int> purchases = new List<int>();
            List<List<int>> binds = new List<List<int>>(2)
            {
                new List<int>(8),
                new List<int>(8)
            };

            foreach (AbilityData item in PurchasedAbilities)
            {
                purchases.Add(item.name.GetStableHashCode());
            }

            foreach (PassiveData item in Passives)
            {
                purchases.Add(item.name.GetStableHashCode());
            }

            // These calls must come after purchases is filled. For example, with purchases
            // [Impale, Shove, passive], a slot holding Shove is saved as 1. A slot holding an
            // ability that is not in purchases gets -1 from IndexOf, the same value an empty slot
            // gets.
            AddBinds(0);
            AddBinds(1);

            SaveData save = SaveSystem.Data;
            save.SkillPoints = Points;
            save.Scene = Scene;
            save.SkillSelections = purchases.ToArray();
            save.HumanBinds = binds[0].ToArray();
            save.MonsterBinds = binds[1].ToArray();
            save.CanContinueSave = true;
            SaveSystem.Save(save);

            void AddBinds(int index)
            {
                foreach (AbilityData item in Abilities[index])
                {
                    if (item == null) binds[index].Add(-1);
                    else
                    {
                        int hash = item.name.GetStableHashCode();
                        binds[index].Add(purchases.IndexOf(hash));
                    }
                }
            }
        }

        public static void LoadSaveData()
        {
            // Clear runs first, so when no save can be loaded, the defaults stay in place.
            Clear();
            if (!SaveSystem.Load(out SaveData data)) return;

            for (int i = 0, count = data.SkillSelections.Length; i < count; i++)
            {
                // Each saved hash is checked against both dictionaries, so the order of abilities
                // and passives in the array does not matter when reading it back.
                if (AbilityDict.TryGetValue(data.SkillSelections[i], out AbilityData ability)) PurchasedAbilities.TryUniqueAdd(ability);
                if (PassiveDict.TryGetValue(data.SkillSelections[i], out PassiveData passive)) Passives.Add(passive);
            };

            Bind(0, data.HumanBinds);
            Bind(1, data.MonsterBinds);
            Scene = data.Scene;
            Points = data.SkillPoints;

            void Bind(int index, int[] binds)
            {
                // Only the first 8 entries are read, so they fit the slot lists. If the array is
                // shorter, the remaining slots keep what Clear put there.
                for (int i = 0, count = binds.Length; i < count && i < 8; i++)
                {
                    int index2 = binds[i];
                    if (index2 < 0)
                    {
                        Abilities[index][i] = null;
                        continue;
                    }

                    // The value is a position in SkillSelections, so it is turned back into a hash
                    // first. If that hash is no longer a known ability, the slot is left empty.
                    if (AbilityDict.TryGetValue(data.SkillSelections[index2], out AbilityData ability)) Abilities[index][i] = ability;
                    else Abilities[index][i] = null;
                }
                    
            }
        }

        public static void Clear()
        {
            // The lists are refilled with 8 nulls, not just cleared, because the code indexes the
            // slots directly.
            foreach (List<AbilityData> item in Abilities)
            {
                item.Clear();
                for (int i = 0; i < 8; i++)
                {
                    item.Add(null);
                }
            }
            PurchasedAbilities.Clear();
            Passives.Clear();
            Points = 0;
            Scene = 8;

            // The starting kit: human slots 0, 1 and 3 and monster slot 0 are each bound to an
            // ability, and that ability is also marked as purchased.
            PurchasedAbilities.Add(Abilities[0][0] = Resources.Load<AbilityData>("Abilities/Prisoner/Prisoner_Impale"));
            PurchasedAbilities.Add(Abilities[0][1] = Resources.Load<AbilityData>("Abilities/Prisoner/Prisoner_Assimilate"));
            PurchasedAbilities.Add(Abilities[0][3] = Resources.Load<AbilityData>("Abilities/Prisoner/Prisoner_Disguise"));
            PurchasedAbilities.Add(Abilities[1][0] = Resources.Load<AbilityData>("Abilities/Monster/Monster_Shove"));
        }

        public static void ApplyPassives(PlayerController player)
        {
            foreach (PassiveData item in Passives)
            {
                // A passive runs only if a class in ElroMex.Passives has exactly the asset's
                // name; otherwise it is skipped.
                System.Type passiveType = System.Type.GetType($"ElroMex.Passives.{item.name}");
                if (passiveType == null) continue;

                // A type that does not implement IPassiveAbility is created and then dropped. Init
                // has to run before Apply.
                if (System.Activator.CreateInstance(passiveType) is ElroMex.Passives.IPassiveAbility passive)
                {
                    passive.Init(item);
                    passive.Apply(player);
                }
            }
        }
    }
}
