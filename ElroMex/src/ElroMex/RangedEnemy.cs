/*
 * A ranged enemy type that adds nothing to Enemy.
 */
using UnityEngine;

namespace ElroMex
{
    public class RangedEnemy : Enemy
    {
    }
}
