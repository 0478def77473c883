/*
 * Lets a GameObject supply NonLethalAttack component data to its entity.
 */
using Unity.Entities;
using ElroMex.Components;

public class NonLethalResponseComponent : ComponentDataWrapper<NonLethalAttack> { }
