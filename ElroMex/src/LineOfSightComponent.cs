/*
 * Supplies LineOfSightData to the entity, and on Start also adds the RaycastLoSData field as a
 * component. OnDestroy disposes that field's vertex, uv, command and hit collections.
 */
using UnityEngine;
using Unity.Entities;
using ElroMex;

public class LineOfSightComponent : ComponentDataWrapper<LineOfSightData> {
	private RaycastLoSData raycastData;

	private void Start()
	{
		GameObjectEntity entity = GetComponent<GameObjectEntity>();
		EntityManager em = entity.EntityManager;
		Entity ent = entity.Entity;

		em.AddComponentData(ent, raycastData);
	}

	private void OnDestroy()
    {
		raycastData.vertices.Dispose();
		raycastData.uv.Dispose();
		raycastData.commands.Dispose();
		raycastData.hits.Dispose();
    }
}
