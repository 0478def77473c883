/*
 * On awake, checks whether today falls inside a window given by day and month. If it does, it
 * turns on one set of objects and turns off another. Outside the window, nothing is changed.
 */
using System;
using UnityEngine;

public class HolidayToggle : MonoBehaviour
{
    /// <summary>
    /// Only a day and a month are stored; the year is always taken from today.
    /// </summary>
    [Serializable]
    private struct Date
    {
        [Range(1, 31)]
        public int Day;
        [Range(1, 12)]
        public int Month;
    }

    [SerializeField]
    private Date m_Start;
    [SerializeField]
    private Date m_End;

    [SerializeField]
    private GameObject[] m_EnableIfTrue;
    [SerializeField]
    private GameObject[] m_DisableIfTrue;

    private void Awake()
    {
        DateTime today = DateTime.Today;
        int currentYear = today.Year;
        DateTime start = new DateTime(currentYear, m_Start.Month, m_Start.Day);
        DateTime end = new DateTime(currentYear, m_End.Month, m_End.Day);
        // Both ends count, because DateTime.Today has a midnight time. For example, with a start
        // of 1 Dec and an end of 26 Dec, both of those days match.
        if (today >= start && today <= end)
        {
            // Null arrays and empty slots are skipped, so unused Inspector entries do no harm.
            if (m_EnableIfTrue != null)
            {
                for (int i = 0; i < m_EnableIfTrue.Length; ++i)
                {
                    if(m_EnableIfTrue[i]!=null)
                        m_EnableIfTrue[i].SetActive(true);
                }
            }

            if(m_DisableIfTrue != null)
            {
                for(int i=0;i<m_DisableIfTrue.Length;++i)
                {
                    if(m_DisableIfTrue[i] != null)
                        m_DisableIfTrue[i].SetActive(false);
                }
            }
        }
    }
}
