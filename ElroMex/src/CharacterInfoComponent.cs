using Unity.Entities;
using ElroMex;

// Attach to a character GameObject to initialize their CharacterData
public class CharacterInfoComponent : ComponentDataWrapper<CharacterData> { }
