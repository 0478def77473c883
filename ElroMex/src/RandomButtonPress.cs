/*
 * While enabled, sends the chosen input flag to a child Character at random intervals of one to
 * ten seconds. Each press schedules the next one.
 */
using ElroMex;
using UnityEngine;

public class RandomButtonPress : MonoBehaviour
{
    [SerializeField]
    private INPUTFLAG m_Button;

    private Character m_Owner;

    private void OnEnable()
    {
        Invoke("Press", Random.Range(1.0f, 10f));
        // Finding the owner after scheduling works, because the first press comes at least one
        // second later.
        m_Owner = GetComponentInChildren<Character>();
    }

    private void OnDisable()
    {
        CancelInvoke("Press");
    }

    private void Press()
    {
        m_Owner.InputListener(m_Button);
        Invoke("Press", Random.Range(1.0f, 10f));
    }
}
