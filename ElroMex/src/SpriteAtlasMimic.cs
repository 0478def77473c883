using UnityEngine;

// An atlas-like sprite collection that AtlasMimicComponent lists for baking.
public class SpriteAtlasMimic : ScriptableObject
{
}
