/*
 * Lets a GameObject supply Indigestible component data to its entity.
 */
using Unity.Entities;
using ElroMex.Components;

public class IndigestibleComponent : ComponentDataWrapper<Indigestible> { }
