/*
 * Bridges an animation event to code: InvokeAction runs the assigned delegate and then the
 * Inspector UnityEvent.
 */
using System;
using UnityEngine;
using UnityEngine.Events;

public class ScriptableAnimationAction : MonoBehaviour
{
	public Action Action { get; set; }

	[SerializeField] private UnityEvent m_Event = null;

	private void InvokeAction() 
	{
		Action?.Invoke();
		m_Event?.Invoke();
	}

	public void DestroyGameObject() { Destroy(gameObject); }
}
