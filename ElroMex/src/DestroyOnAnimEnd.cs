/*
 * Destroys its GameObject whenever EndOfAnim is invoked, for example by an animation event.
 */
using UnityEngine;

public class DestroyOnAnimEnd : MonoBehaviour
{
	private void EndOfAnim()
	{
		Destroy(gameObject);
	}
}
