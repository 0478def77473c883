/*
 * Sets the required Text component to m_KeyID's translation for the system language, leaving it
 * unchanged when the lookup fails or returns blank text.
 */
using UnityEngine;
using UnityEngine.UI;

namespace ElroMex.Localization {
  [RequireComponent(typeof(Text))]
  public class TranslateText : MonoBehaviour
  {
    [SerializeField]
    string m_KeyID;

    /// <summary>
    /// Runs on every enable, not only the first, so each reactivation repeats the lookup.
    /// </summary>
    void OnEnable()
    {
      var table = TranslationTableData.Instance;
      if (table.Get(m_KeyID, Application.systemLanguage, out var localized) && !string.IsNullOrWhiteSpace(localized))
      {
        GetComponent<Text>().text = localized;
        return;
      }
    }
  }
}
