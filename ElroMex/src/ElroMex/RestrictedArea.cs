/*
 * At Start, gives each listed guard a RestrictArea entity record. The record holds the warning and
 * restricted bounds, moved into world space by this object's position, plus the permitted ranks.
 */
using ElroMex.Components;
using UnityEngine;

namespace ElroMex
{
    public class RestrictedArea : MonoBehaviour
    {
        [SerializeField] private Bounds m_RestrictedArea;
        [SerializeField] private Bounds m_IssueWarningArea;
        [SerializeField] private CharacterID[] m_PermittedRanks;
        [SerializeField] private Enemy[] m_Guards;

        private void Start()
        {
            foreach (var guard in m_Guards)
            {
                var area1 = m_IssueWarningArea;
                var area2 = m_RestrictedArea;
                var pos = transform.position;
                // Bounds is a struct, so only the copies move, and the serialized local-space
                // fields stay unchanged for the next guard.
                area1.center += pos;
                area2.center += pos;

                guard.AddEntityData(new RestrictArea(new Area(area1), new Area(area2), m_PermittedRanks));
            }
        }
    }
}
