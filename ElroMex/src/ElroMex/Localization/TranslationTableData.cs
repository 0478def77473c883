/*
 * Holds a table of keyed, per-language strings and answers lookups with fallback. Awake turns the
 * serialized rows into a dictionary keyed by the key's stable hash and the language, and every Get
 * reads only that dictionary. A shared instance is loaded from Resources at startup or on first
 * access, while Load and LoadAsync fetch other named tables without touching it.
 */
using System;
using System.Collections.Generic;
using ElroMex.Extensions;
using UnityEngine;

namespace ElroMex.Localization {
  [CreateAssetMenu]
  public class TranslationTableData : ScriptableObject
  {
    static TranslationTableData m_Instance;

    public static TranslationTableData Instance
    {
      get
      {
        // Unity's object test is false both when the field is unset and when the asset was
        // destroyed, so either case reloads.
        if (m_Instance)
          return m_Instance;

        LoadInstance();
        return m_Instance;
      }
    }

    [RuntimeInitializeOnLoadMethod]
    static void LoadInstance()
    {
      m_Instance = Resources.Load<TranslationTableData>("Localization/Translations");
      // Builds the lookup on the freshly loaded asset, so the getter never hands out an unbuilt
      // table.
      m_Instance.Awake();
    }

    public static void LoadAsync(string name, Action<TranslationTableData> onLoadComplete)
    {
      var request = Resources.LoadAsync<TranslationTableData>("Localization/" + name);
      request.completed += (operation) => {
        onLoadComplete((TranslationTableData)request.asset);
      };
    }

    public static TranslationTableData Load(string name)
    {
      return Resources.Load<TranslationTableData>("Localization/" + name);
    }

    [Serializable]
    public struct SerializedTranslation
    {
      [HideInInspector]
      public int Hash;

      public string Key;
      public SystemLanguage Language;

      [Multiline]
      public string Content;

      public SerializedTranslation(string key, SystemLanguage language, string content = "")
      {
        Key = key;
        Language = language;
        Content = content;
        // Blank keys get hash 0 instead of a hash of their text.
        Hash = string.IsNullOrWhiteSpace(key) ?  0 : key.GetStableHashCode();
      }
    }

    [SerializeField] List<SerializedTranslation> m_Translations;

    Dictionary<(int, SystemLanguage), string> m_Localizations;

    void Awake()
    {
      // Clearing lets a repeated call rebuild from scratch, dropping entries whose rows are gone.
      if (m_Localizations == null)
        m_Localizations = new Dictionary<(int, SystemLanguage), string>(m_Translations.Count + 4);
      else
        m_Localizations.Clear();

      foreach (var translation in m_Translations)
      {
        // A later row with the same key and language replaces the earlier one instead of throwing.
        m_Localizations[(translation.Hash, translation.Language)] = translation.Content;
      }
    }

    public string Get(string key)
    {
      return Get(key, Application.systemLanguage);
    }

    public string Get(string key, SystemLanguage language)
    {
      // Both Chinese variants are looked up under the single Chinese entry.
      if (language == SystemLanguage.ChineseTraditional || language == SystemLanguage.ChineseSimplified)
        language = SystemLanguage.Chinese;

      // Fallback runs from the requested language to English to the key itself, and blank content
      // counts as missing. For example, with a blank German row and English "Start", a German
      // request returns "Start".
      var hash = key.GetStableHashCode();
      if (m_Localizations.TryGetValue((hash, language), out var value))
      {
        if (!string.IsNullOrWhiteSpace(value))
          return value;
      }

      if(m_Localizations.TryGetValue((hash, SystemLanguage.English), out value))
      {
        if (!string.IsNullOrWhiteSpace(value))
          return value;
      }

      return key;
    }

    public bool Get(string key, SystemLanguage language, out string value)
    {
      if (language == SystemLanguage.ChineseTraditional || language == SystemLanguage.ChineseSimplified)
        language = SystemLanguage.Chinese;

      // Unlike the string overload, this does no English fallback and returns true even when the
      // stored content is blank.
      return m_Localizations.TryGetValue((key.GetStableHashCode(), language), out value);
    }
  }
}
