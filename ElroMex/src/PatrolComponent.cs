/*
 * Supplies PatrolData and records the object's position as origin whenever it is enabled,
 * including in edit mode.
 */
using ElroMex;
using Unity.Entities;
using UnityEngine;

[ExecuteInEditMode]
public class PatrolComponent : ComponentDataWrapper<PatrolData>
{
	private Vector3 origin = new Vector3();
	private void OnEnable()
	{
		origin = transform.position;
	}
}
