/*
 * Wraps VisibilityModifierData for a GameObject. The data is written onto the entity when the
 * component is enabled and removed when it is disabled. The three visibility radii are drawn as
 * gizmos while the object is selected.
 */
using UnityEngine;
using Unity.Entities;
using Unity.Mathematics;
using ElroMex.Components;
using interop = ObsidianInterop;
using ElroMex.Managers;

namespace ElroMex
{
    public class VisibilityModifierComponent : ComponentDataWrapper<VisibilityModifierData>
    {
		/// <summary>
		/// Spheres shade from red-orange for the near range to yellow-orange for the far range, at
		/// 25% alpha so overlapping ranges stay visible.
		/// </summary>
		void OnDrawGizmosSelected()
		{
			Gizmos.color = new Color(1f, 0.25f, 0.0f, 0.25f);
			Gizmos.DrawSphere(transform.position, Value.NearVisibilityDistance);

			Gizmos.color = new Color(1f, 0.5f, 0.0f, 0.25f);
			Gizmos.DrawSphere(transform.position, Value.NormalVisibilityDistance);

			Gizmos.color = new Color(1f, 0.75f, 0.0f, 0.25f);
			Gizmos.DrawSphere(transform.position, Value.FarVisiblityDistance);

		}
       
        void OnEnable()
        {
			GameObjectEntity gameEntity = GetComponent<GameObjectEntity>();

            // Re-enabling writes Value back to the entity after OnDisable removed it.
            UpdateComponentData(gameEntity.EntityManager, gameEntity.Entity);
        }

		void OnDisable()
		{
			// Nothing is removed once the scene is no longer loaded, for example while it unloads.
			if(!gameObject.scene.isLoaded)
				return;

			// Any exception during removal is logged as a warning instead of leaving OnDisable.
			try
			{
				GameObjectEntity gameEntity = GetComponent<GameObjectEntity>();

				if(gameEntity != null)
				{
					if(gameEntity.EntityManager.Exists(gameEntity.Entity))
					{
						if(gameEntity.EntityManager.HasComponent<VisibilityModifierData>(gameEntity.Entity))
						{
							gameEntity.EntityManager.RemoveComponent<VisibilityModifierData>(gameEntity.Entity);
						}
					}
				}
			}
			catch(System.Exception ex)
			{
				Debug.LogWarning(ex.Message + "\r\n" + ex.StackTrace);
			}
		}
    }
}
