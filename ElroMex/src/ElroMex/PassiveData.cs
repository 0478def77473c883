/*
 * Holds a passive's text and tuning values and localizes its name and description. A hook at load
 * time starts loading the shared Passives translation table once. Until the table arrives, lookups
 * fall back to the serialized text.
 */
using UnityEngine;

using ElroMex.Localization;

namespace ElroMex
{
    [CreateAssetMenu(fileName = "NewPassive")]
    public class PassiveData : ScriptableObject
    {
        public string                   DisplayName;
        [Multiline]
        public string                   Description;

        /// <summary>
        /// Free-form parameter slots with no meaning assigned here; the code that reads a passive
        /// decides what each index stands for.
        /// </summary>
        public float[]                  FloatParameters;
        public Object[]                 ObjectParameters;
        
        [RuntimeInitializeOnLoadMethod]
        private static void LoadLocalizations()
        {
            if(Translations == null)
            {
                TranslationTableData.LoadAsync("Passives", data => Translations = data);
            }
        }

        private static TranslationTableData     Translations { get; set; }

        public string GetName()
        {
            if(Translations == null || Translations.Get($"{name}_name", Application.systemLanguage, out var result) == false || string.IsNullOrWhiteSpace(result))
            {
                return DisplayName;
            }

            return result;
        }
        
        public string GetDescription()
        {
            // Uses the "_desc" suffix with the same fallbacks as GetName and returns Description
            // when the lookup yields nothing usable.
            if(Translations == null || Translations.Get($"{name}_desc", Application.systemLanguage, out var result) == false || string.IsNullOrWhiteSpace(result))
            {
                return Description;
            }

            return result;
        }
    }
}
