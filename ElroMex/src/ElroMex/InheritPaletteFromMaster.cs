/*
 * When a minion character starts, copies its master's active palette onto it.
 */
using UnityEngine;
using Unity.Entities;

namespace ElroMex
{
    [RequireComponent(typeof(Character))]
    public class InheritPaletteFromMaster : MonoBehaviour
    {
        private void Start()
        {
            var character = GetComponent<Character>();
            // The palette stays unchanged for characters without MinionData, for masters whose
            // entity no longer exists, and for masters that are neither a PlayerController nor an
            // Enemy.
            if(character.HasEntityData<MinionData>() == false)      return;

            var data = character.GetEntityData<MinionData>();
            character.GetEntity(out Entity entity, out EntityManager manager);

            Character masterChar = null;
            if(manager.Exists(data.Master) == false)    return;

            // A master that carries both components is read as a PlayerController.
            if(manager.HasComponent<PlayerController>(data.Master))
            {
                masterChar = manager.GetComponentObject<PlayerController>(data.Master);
            }
            else if(manager.HasComponent<Enemy>(data.Master))
            {
                masterChar = manager.GetComponentObject<Enemy>(data.Master);
            }

            if(masterChar == null)  return;
            character.SetPalette(masterChar.ActivePalette);
        }
    }
}
