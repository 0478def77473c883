/*
 * Lets a GameObject supply JoystickData component data to its entity.
 */
using Unity.Entities;
using ElroMex;

public class JoystickComponent : ComponentDataWrapper<JoystickData> { }
