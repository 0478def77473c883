/*
 * Lets a GameObject supply PatrolLoadout component data to its entity.
 */
using Unity.Entities;
using ElroMex.Components;

public class PatrolLoadoutComponent : ComponentDataWrapper<PatrolLoadout> { }
