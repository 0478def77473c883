// Stand-in for UnityEngine.LayerMask (working): a bit mask over 32 layers named by a table the host may change.
namespace UnityEngine
{
    public struct LayerMask
    {
        // Host API (not Unity's): the project's layer names by index; the host or a test may overwrite entries.
        // Numbered layers the game uses without naming them: 11, 14, 17 (a character passing through platforms), 24 (footstep zones).
        // The passable platforms are 15 and 16: Character's passable filter is the mask 98304.
        public static readonly string[] LayerNames =
        {
            "Default", "TransparentFX", "Ignore Raycast", "", "Water", "UI", "", "",
            "Monster", "Hunter", "Guard", "", "Neutral", "NoCollide", "", "Passable_Terrain",
            "Passable_Foreground", "", "Monster_Hitbox", "Hunter_Hitbox", "Guard_Hitbox", "Foreground", "Neutral_Hitbox", "",
            "", "Ladder", "Path", "BuildingApex", "", "", "", "",
        };

        int m_Mask;

        public int value { get => m_Mask; set => m_Mask = value; }

        public static implicit operator int(LayerMask mask) => mask.m_Mask;
        public static implicit operator LayerMask(int mask) => new LayerMask { m_Mask = mask };

        public static int NameToLayer(string layerName)
        {
            if (string.IsNullOrEmpty(layerName)) return -1;
            for (int i = 0; i < LayerNames.Length; i++)
                if (LayerNames[i] == layerName) return i;
            return -1;
        }

        public static int GetMask(params string[] layerNames)
        {
            int mask = 0;
            foreach (string n in layerNames)
            {
                int layer = NameToLayer(n);
                if (layer != -1) mask |= 1 << layer;
            }
            return mask;
        }
    }
}
