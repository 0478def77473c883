/*
 * Lets a GameObject supply HideOutOfCombat component data to its entity.
 */
using Unity.Entities;
using ElroMex.Components;

public class HideOutOfCombatComponent : ComponentDataWrapper<HideOutOfCombat> { }
