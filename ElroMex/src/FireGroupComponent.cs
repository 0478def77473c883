/*
 * Lets a GameObject supply FireGroup shared component data to its entity.
 */
using Unity.Entities;
using ElroMex;

public class FireGroupComponent : SharedComponentDataWrapper<FireGroup> { }
