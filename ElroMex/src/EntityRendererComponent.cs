/*
 * Lets a GameObject supply EntityInstanceRenderer shared component data to its entity.
 */
using Unity.Entities;
using ElroMex;

public class EntityRendererComponent : SharedComponentDataWrapper<EntityInstanceRenderer> { }
