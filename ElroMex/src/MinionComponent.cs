/*
 * Supplies MinionData, and on Start lowers the static Enemy.AliveCount by one.
 */
using Unity.Entities;
using ElroMex;
using UnityEngine;

public class MinionComponent : ComponentDataWrapper<MinionData>
{
    private void Start()
    {
        Enemy.AliveCount--;
    }
}
