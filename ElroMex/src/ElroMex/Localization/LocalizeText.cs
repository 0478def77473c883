/*
 * Replaces a UI Text's authored content with the entry matching the player's system language each
 * time the component is enabled. The authored text stays when the language is English or when
 * there is no non-blank match. In the editor, OnValidate copies the Text's current content into
 * the list as an English entry, so the authored string is kept beside the translations.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;

namespace ElroMex.Localization {
  [RequireComponent(typeof(Text))]
  public class LocalizeText : MonoBehaviour
  {
    [System.Serializable]
    public struct Translation
    {
      public SystemLanguage Language;
      [Multiline]
      public string Content;
    }

    Text m_TextField;

    [SerializeField] List<Translation> m_Translations;
    public List<Translation> Translations => m_Translations;
    public string Text => GetComponent<Text>().text;

    void Awake()
    {
      m_TextField = GetComponent<Text>();
    }

    void OnValidate()
    {
      // Any English entry stops the seeding, so editing the Text afterwards neither updates nor
      // duplicates it.
      if (Application.isPlaying || m_Translations == null || m_Translations.Any(translation => translation.Language == SystemLanguage.English))
        return;

      m_TextField = GetComponent<Text>();
      m_Translations.Add(new Translation { Content = m_TextField.text, Language = SystemLanguage.English });
    }

    void OnEnable()
    {
      var systemLanguage = Application.systemLanguage;

      if (systemLanguage == SystemLanguage.English)
        return;

      // Every entry is visited, so if one language has several non-blank entries the last one
      // wins.
      foreach(var translation in Translations)
      {
        if (translation.Language == systemLanguage)
        {
          //Do not immediately set the value as an empty translation could then be called.
          //If there is an empty translation, leave the English translation alone.
          if(!string.IsNullOrWhiteSpace(translation.Content))
            m_TextField.text = translation.Content;
        }
      }
    }
  }
}
