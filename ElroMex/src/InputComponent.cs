using Unity.Entities;
using ElroMex;

// Give to any entity that should react to input
public class InputComponent : ComponentDataWrapper<InputData> { }
