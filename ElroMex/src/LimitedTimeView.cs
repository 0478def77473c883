/*
 * Runs one of two inspector events once, on Awake, to allow or restrict a view by a limit rule.
 * The rule is once per session, kept in a static list of name hashes, or once ever, kept as a
 * PlayerPrefs flag, or whether a continue save is available. Allow and restrict are mutually
 * exclusive for each object; a null event is simply skipped.
 */
using UnityEngine;
using UnityEngine.Events;
using ElroMex;
using System.Collections.Generic;

//------------------------------------------------------------------------

public class LimitedTimeView : MonoBehaviour
{
    [SerializeField] private TYPE m_LimitType;
    [SerializeField] private UnityEvent2 m_OnAllowView = default;
    [SerializeField] private UnityEvent2 m_OnRestrictView = default;
    /// <summary>
    /// Static, so it is shared by every instance and outlives scene loads. It holds one hash per
    /// GameObject name that has already been allowed this session.
    /// </summary>
    private static List<int> m_SessionViews = new List<int>(8);


    //------------------------------------------------------------------------

    private void Awake()
    {
      // The key comes from the GameObject name, so two objects with the same name share one limit,
      // both in the session list and in PlayerPrefs.
      var viewName = Animator.StringToHash(name);

      if (m_LimitType == TYPE.ONCE_PER_SESSION)
      {
        // The first object with a given name to reach this takes the allow path; later objects
        // with that name take the restrict path.
        if (m_SessionViews.TryUniqueAdd(viewName))
        { if (m_OnAllowView != null) { m_OnAllowView.Invoke(); } }
        else
        { if (m_OnRestrictView != null) { m_OnRestrictView.Invoke(); } }
      }
      else if (m_LimitType == TYPE.ONCE_EVER)
      {
        if (PlayerPrefs.GetInt("View_" + viewName, 0) == 0)
        { 
          if (m_OnAllowView != null) { m_OnAllowView.Invoke(); }
          // The flag is written after the allow event and is not saved to disk here, so it
          // persists only when PlayerPrefs is later saved.
          PlayerPrefs.SetInt("View_" + viewName, 1);
        }
        else
        { if (m_OnRestrictView != null) { m_OnRestrictView.Invoke(); } }
      }
      else if (m_LimitType == TYPE.SAVE_GAME_AVAILABLE)
      {
        if (ElroMex.SaveSystem.ContinueAvailable)
        { if (m_OnAllowView != null) { m_OnAllowView.Invoke(); } }
        else
        { if (m_OnRestrictView != null) { m_OnRestrictView.Invoke(); } }
      }
    }


    //------------------------------------------------------------------------

    private enum TYPE
    {
        ONCE_PER_SESSION, ONCE_EVER, SAVE_GAME_AVAILABLE
    }
}
