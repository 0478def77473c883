/*
 * Disables the object's Animator when EndOfAnim runs, which stops further animation updates.
 */
using UnityEngine;

public class DisableOnAnimEnd : MonoBehaviour
{
	private void EndOfAnim()
    {
		GetComponent<Animator>().enabled = false;
    }
}
