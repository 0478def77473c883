/*
 * When woken, stores the serialized environment as the static current environment that themed
 * tiles read. It then refreshes every child tilemap so the tiles pick their sprites, and rebuilds
 * the composite collider geometry. ExecuteAlways makes this run in the editor as well.
 */
using UnityEngine;
using UnityEngine.Tilemaps;

namespace ElroMex
{
    [ExecuteAlways]
    public class RefreshTilemapsOnAwake : MonoBehaviour
    {
        [SerializeField]
        private ThemeTileConfig.ENVIRONMENT m_Environment = 0;
        public static ThemeTileConfig.ENVIRONMENT CurrentEnvironment;

        private void Awake()
        {
            CurrentEnvironment = m_Environment;

            foreach (var tilemap in GetComponentsInChildren<Tilemap>())
            {
                tilemap.RefreshAllTiles();
            }

            foreach(var composite in GetComponentsInChildren<CompositeCollider2D>())
            {
                composite.GenerateGeometry();
            }
        }
    }
}
