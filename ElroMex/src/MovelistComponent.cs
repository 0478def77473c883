using Unity.Entities;
using ElroMex;
using UnityEngine;

// Add this to an entity if you want to give AI opponents a movelist!

[RequireComponent(typeof(GameObjectEntity))]
public class MovelistComponent : MonoBehaviour
{
    public MovelistData Movelist;

    void Awake()
    {
        // takes the movelist attached on the raw data
        // and gives this to your entity on it's buffer.

        GameObjectEntity entity = GetComponent<GameObjectEntity>();

        // A null or empty movelist adds no AttackData buffer at all, so the entity may have none.
        if (Movelist.Values != null && Movelist.Values.Length != 0)
        {
            DynamicBuffer<AttackData> value = entity.EntityManager.AddBuffer<AttackData>(entity.Entity);

            // Attacks enter the buffer in the same order as the movelist.
            for (int i = 0; i < Movelist.Values.Length; i++)
            {
                value.Add(Movelist.Values[i]);
            }
        }
    }
}
