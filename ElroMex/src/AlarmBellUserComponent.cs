/*
 * Lets a GameObject supply AlarmBellUser component data to its entity.
 */
using Unity.Entities;
using ElroMex.Components;

public class AlarmBellUserComponent : ComponentDataWrapper<AlarmBellUser> { }
