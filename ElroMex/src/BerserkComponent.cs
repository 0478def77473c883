/*
 * Lets a GameObject supply Berserk component data to its entity.
 */
using ElroMex;
using Unity.Entities;

public class BerserkComponent : ComponentDataWrapper<Berserk> { }
