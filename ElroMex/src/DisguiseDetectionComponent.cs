/*
 * Lets a GameObject supply DisguiseDetection component data to its entity.
 */
using ElroMex;
using Unity.Entities;

public class DisguiseDetectionComponent : ComponentDataWrapper<DisguiseDetection> { }
