/*
 * Builds and queries a navigation graph for a 2D side-view level. Walkable ground is sampled into
 * tiles, either by downward raycasts over a grid or from tilemap cells, and the tiles are grouped
 * into platforms. Platforms are then linked by fall, jump and ladder entries. RegenerateTileData
 * runs the build in a fixed order: create tiles, split platforms at gaps and steps, merge
 * platforms whose ends meet, mark ledges, measure headroom, apply marker children, find entries,
 * precompute routes, then set visibility. The platform list is a serialized field, and at runtime
 * Awake only rebuilds the route table and registers a single static instance. The query methods
 * turn world positions into platform/tile Locations through cached platform bounds, tile headroom
 * and tile indices.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Tilemaps;
using Unity.Mathematics;
using ElroMex.Components;
using ElroMex.Extensions;
using ElroMex.Interactables;

namespace ElroMex
{
    /// <summary>
    /// ExecuteInEditMode makes Unity run the lifecycle methods below (Awake, OnEnable, OnDestroy)
    /// in the editor as well, so the generator can be driven without entering play mode.
    /// </summary>
    [ExecuteInEditMode]
    public class NavigationDataGenerator : MonoBehaviour
    {
        //---------------------------------------
        // finals
        public static readonly float TILE_WIDTH = 1f;
        /// <summary>
        /// Tiles are one unit wide. This height is used three ways: as the row step and ray length
        /// when sampling ground, as the upward probe length for headroom, and as the default height
        /// of a tile.
        /// </summary>
        public static readonly float TILE_HEIGHT = TILE_WIDTH * 4.55f;
        public static readonly float HALF_TILE_WIDTH = TILE_WIDTH / 2f;
        public static readonly float HALF_TILE_HEIGHT = TILE_HEIGHT / 2f;
        //---------------------------------------
        // Singletonness
        public static NavigationDataGenerator instance;
        //---------------------------------------
        // data generation config
        public float startX;
        /// <summary>
        /// startX and startY are offset by this object's position, but endX and endY are compared
        /// as absolute world coordinates. Moving the object therefore shifts where the scan starts
        /// but not where it stops.
        /// </summary>
        public float startY;
        public float endX;
        public float endY;
        // UI settings
        public Location Highlight { get; set; }
        public Location Selection { get; set; }
        //---------------------------------------
        private void OnSceneGUI()
        {
        }
        //---------------------------------------
        // data
        [SerializeField]
        private List<Platform> m_Platforms = new List<Platform>();
        /// <summary>
        /// Returns the live list, so callers that add, remove or reorder platforms change the
        /// generator's own data and every platform index stored in entries.
        /// </summary>
        public List<Platform> Platforms
        {
            get { return m_Platforms; }
        }
        /// <summary>
        /// Keyed by an ordered (from, to) pair of locations. The value is the distance between eye
        /// points, or -1 when solid terrain blocks the view. Pairs 30 or more units apart get no
        /// key at all.
        /// </summary>
        private Dictionary<Location2, float> SightLines { get; } = new Dictionary<Location2, float>();
        /// <summary>
        /// Shared buffer for the non-allocating casts. Only slot 0 is read, and it is reset before
        /// each cast so a stale hit from an earlier query is never taken for a new one.
        /// </summary>
        private RaycastHit2D[] m_RaycastResults = new RaycastHit2D[2];
        /// <summary>
        /// Chooses the tile source for a rebuild: tilemap cells when true, a raycast scan of the
        /// grid bounded by startX/startY/endX/endY when false.
        /// </summary>
        public bool m_TilemapMode = false;
        /// <summary>
        /// Tiles with open sky above get this value. Tiles with anything overhead get the enum
        /// value one below it.
        /// </summary>
        public VISIBILITY m_AmbientVisibility;
        public int m_DebugOrigin;
        public int m_DebugDestination;
        // layerMask Caching
        int m_GroundExcludePassableLayer;
        /// <summary>
        /// m_GroundLayer adds the passable layers to the solid ones and is used to find standing
        /// surfaces and headroom. m_GroundExcludePassableLayer holds the solid layers only and is
        /// used for sight and link obstruction, so one-way terrain never blocks a view or a jump.
        /// </summary>
        int m_GroundLayer;
        //---------------------------------------

        private void OnValidate()
        {
            // The masks are rebuilt here, in OnEnable and at the start of a rebuild, so every
            // raycast sees the same layer set even if this component was never enabled.
            m_GroundExcludePassableLayer = LayerMask.GetMask("Default", "Foreground");
            m_GroundLayer = m_GroundExcludePassableLayer | LayerMask.GetMask("Passable_Terrain", "Passable_Foreground");

            // Gives every tile whose height is zero or negative the default height. Such tiles
            // include those created by the add_tile markers, which are built without a height.
            // Bounds are then recomputed because they are sized from tile heights.
            bool shouldRecalculate = false;
            // Any exception thrown while scanning the serialized data is logged so that validation
            // finishes instead of aborting.
            try
            {
                foreach (var platform in m_Platforms)
                {
                    foreach (var tile in platform.tiles)
                    {
                        if (tile.height <= 0f)
                        {
                            tile.height = TILE_HEIGHT;
                            shouldRecalculate = true;
                        }
                    }
                }
            }
            catch (System.Exception e)
            {
                Debug.LogException(e);
            }
            if (shouldRecalculate)
                CalculateBounds();
        }
        //---------------------------------------
        public void RegenerateTileData(bool newTiles, bool newEntries)
        {
            m_GroundExcludePassableLayer = LayerMask.GetMask("Default", "Foreground");
            m_GroundLayer = m_GroundExcludePassableLayer | LayerMask.GetMask("Passable_Terrain", "Passable_Foreground");

            if (newTiles)
            {
                if (m_TilemapMode)
                    CreateTiledPlatforms();
                else
                    CreatePlatforms();
            }
            // The split and merge passes also drop empty platforms. DetectLedges relies on that,
            // because it reads the first and last tile of every platform and would throw on an
            // empty one.
            SeperateBrokenPlatforms();
            MergeAdjoined();
            DetectLedges();

            if (newTiles)
            {
                // Must run before PerformEditorChanges: it also rebuilds platform bounds, and
                // GetLocation needs those bounds to find the tile under each marker child.
                CalculateTileHeight();
                PerformEditorChanges();
            }

            if (newEntries)
            {
                FindEntryTiles();
                PerformOtherEditorChanges();
            }
            else
            {
                // Tile objects keep their identity here, but entries are re-pointed through their
                // stored platform and tile indices so they follow the current index layout.
                UpdateEntryTiles();
            }
            // Routes depend on the entries built or re-resolved above. Heights are measured again
            // because the marker pass may have added tiles that still have no height.
            CalculateAllPaths();
            CalculateTileHeight();
            CalculateVisibility();
        }
        //---------------------------------------
        void CreateTiledPlatforms()
        {
            m_Platforms.Clear();
            Platform platform = new Platform() { adjacent = new List<Entry>(), pathTo = new Entry[0], tiles = new List<Tile>() };
            m_Platforms.Add(platform);

            Tilemap[] maps = FindObjectsOfType<Tilemap>();
            foreach (var map in maps)
            {
                // Shrinks each map's bounds to the cells actually in use before its tiles are
                // read.
                map.CompressBounds();
                Grid grid = map.GetComponentInParent<Grid>();

                CacheTiles(map, grid, map.GetTiles<ThemedTile>(), ref platform);
            }
        }
        //---------------------------------------
        public void CalculateTileHeight()
        {
            List<BoxCollider2D> disabledColliders = new List<BoxCollider2D>();
            AppendDisabledCollider<Door>(ref disabledColliders);
            AppendDisabledCollider<Breakable>(ref disabledColliders);
            try
            {
                foreach (var platform in m_Platforms)
                {
                    foreach (var tile in platform.tiles)
                    {
                        m_RaycastResults[0] = default;
                        // The probe starts one unit above the surface and points up, and one is
                        // added back to the hit distance so the height is measured from the
                        // surface. Example: a ceiling 2 units above the probe start gives a height
                        // of 3; no hit gives 4.55.
                        int results = Physics2D.RaycastNonAlloc(tile.point + new Vector2(0f, 1f), Vector2.up, m_RaycastResults, TILE_HEIGHT, m_GroundLayer);
                        
                        tile.height = results == 0 ? TILE_HEIGHT : m_RaycastResults[0].distance + 1f;
                    }
                }
            }
            catch (System.Exception e)
            {
                Debug.LogException(e);
            }
            foreach (var c in disabledColliders)
            {
                c.enabled = true;
            }
            // Bounds are recomputed last because each platform's box is sized from the heights
            // just measured.
            CalculateBounds();
        }
        //---------------------------------------
        // override old changes and delete old stuff
        void PerformEditorChanges()
        {
            for (int c = transform.childCount, i = 0; i < c; i++)
            {
                Transform child = transform.GetChild(i);
                Location location = GetLocation((Vector2)child.position, Location.Null);
                Tile tile = GetTile(location);
                switch (child.name)
                {
                    case "delete_platform": // remove a platform and its tiles
                        if (tile == null) continue;
                        // Removing a platform shifts the index of every later platform down by
                        // one.
                        m_Platforms.RemoveAt(location.platformId);
                        break;
                    case "delete_tile": // remove a single tile and shift remaining tiles
                        if (tile == null) continue;
                        // Tile indices must match list positions because entries and Locations
                        // address tiles by index, so the remaining tiles are renumbered.
                        m_Platforms[location.platformId].tiles.RemoveAt(location.tileId);
                        for (int ii = 0; ii < m_Platforms[location.platformId].tiles.Count; ii++)
                        {
                            m_Platforms[location.platformId].tiles[ii].index = ii;
                        }
                        break;
                    case "add_tile_right": // insert a new tile to the right of a single tile and shift accordingly
                        if (tile == null) continue;
                        // The new tile sits one unit right of the marked one and has no height.
                        // The x sort and renumbering keep tiles in left-to-right order, and
                        // CalculateTileHeight fills in the height later in the rebuild.
                        m_Platforms[location.platformId].tiles.Add(new Tile() { origin = tile.origin + Vector2.right, point = tile.point + Vector2.right });
                        m_Platforms[location.platformId].tiles.Sort((Tile a, Tile b) => { return Mathf.RoundToInt(a.point.x - b.point.x); });
                        for (int ii = 0; ii < m_Platforms[location.platformId].tiles.Count; ii++)
                        {
                            m_Platforms[location.platformId].tiles[ii].index = ii;
                        }
                        break;
                    case "add_tile_left": // insert a new tile to the left of a single tile and shift accordingly
                        if (tile == null) continue;
                        // Mirror of add_tile_right: one unit left, then sort by x and renumber so
                        // indices stay positional.
                        m_Platforms[location.platformId].tiles.Add(new Tile() { origin = tile.origin + Vector2.left, point = tile.point + Vector2.left });
                        m_Platforms[location.platformId].tiles.Sort((Tile a, Tile b) => { return Mathf.RoundToInt(a.point.x - b.point.x); });
                        for (int ii = 0; ii < m_Platforms[location.platformId].tiles.Count; ii++)
                        {
                            m_Platforms[location.platformId].tiles[ii].index = ii;
                        }
                        break;
                    default: break;
                };
            }
        }
        //---------------------------------------
        void PerformOtherEditorChanges()
        {
            for (int c = transform.childCount, i = 0; i < c; i++)
            {
                Transform child = transform.GetChild(i);
                Location location = GetLocation((Vector2)child.position, Location.Null);
                Tile tile = GetTile(location);
                switch (child.name)
                {
                    case "create_link": // generate a passable link between two tiles
                        if (tile == null) continue;
                        try
                        {
                            Transform endPoint = child.GetChild(0);
                            Location otherLocation = GetLocation((Vector2)endPoint.position, Location.Null);
                            Tile otherTile = GetTile(otherLocation);
                            AddEntryToPlatform(Platforms[location.platformId], tile, otherTile, otherLocation.platformId);
                        }
                        catch (System.Exception e) { Debug.LogException(e); }
                        break;
                    case "clear_links":
                        // Strips every entry that starts or ends on the marked tile, on any
                        // platform.
                        if (tile != null)
                            ClearEntries(location);
                        break;
                    default: break;
                };
            }
        }
        //---------------------------------------
        // Removes all links to and from the particular tile
        public void ClearEntries(Location tile)
        {
            foreach (var platform in m_Platforms)
            {
                for (int i = 0; i < platform.adjacent.Count; i++)
                {
                    Entry entry = platform.adjacent[i];
                    if (new Location(entry.originIdx, entry.origin.index) == tile || new Location(entry.platformIdx, entry.destination.index) == tile)
                    {
                        platform.adjacent.RemoveAt(i);
                        // Stepping back after RemoveAt keeps the element that slid into slot i
                        // from being skipped.
                        i--;
                    }
                }
            }
        }
        //---------------------------------------
        void UpdateEntryTiles()
        {
            foreach (var platform in m_Platforms)
            {
                for (int i = 0; i < platform.adjacent.Count; i++)
                {
                    Entry entry = platform.adjacent[i];
                    entry.origin = GetTile(new Location(entry.originIdx, entry.origin.index));
                    entry.destination = GetTile(new Location(entry.platformIdx, entry.destination.index));
                }
            }
        }
        //---------------------------------------
        public Tile GetTile(Location data)
        {
            return GetTile(data.platformId, data.tileId);
        }
        public Tile GetTile(int platformIndex, int tileIndex)
        {
            if (platformIndex < 0 || tileIndex < 0 || platformIndex >= m_Platforms.Count || tileIndex >= m_Platforms[platformIndex].tiles.Count)
                return null;
            return m_Platforms[platformIndex].tiles[tileIndex];
        }
        /// <summary>
        /// Returns -1 when the platform index is invalid or no tile on that platform contains the
        /// point. A tile contains points from half a width left of its surface point to half a
        /// width right, and from the surface up through its height. Example: a tile at (3, 2) with
        /// height 4.55 contains (3.2, 5) but not (3.6, 5).
        /// </summary>
        public int GetTileIndex(float2 position, int platformIdx = -1, int tileIdx = -1)
        {
            if (platformIdx < 0 || platformIdx >= m_Platforms.Count)
                return -1;

            // skip searching if we have not moved
            if (tileIdx != -1 && tileIdx < m_Platforms[platformIdx].tiles.Count && m_Platforms[platformIdx].tiles[tileIdx].Contains(position))
                return tileIdx;

            // search only the bounds we are on
            for (int ii = 0; ii < m_Platforms[platformIdx].tiles.Count; ii++)
            {
                if (m_Platforms[platformIdx].tiles[ii].Contains(position))
                    return ii;
            }
            return -1;
        }
        /// <summary>
        /// The incoming Location is a hint from the previous query. Only when the hinted platform
        /// has no matching tile are all platforms searched, and each platform is filtered by its
        /// bounds first. On a miss, tileId comes back as -1 while platformId keeps the hint's
        /// value.
        /// </summary>
        public Location GetLocation(float2 position, Location data)
        {
            int platformId = data.platformId;
            int tileId = GetTileIndex(position, platformId, data.tileId);
            // search the entire platform array
            if (tileId == -1)
            {
                for (int ii = 0; ii < m_Platforms.Count; ii++)
                {
                    if (m_Platforms[ii].Contains(position))
                    {
                        tileId = GetTileIndex(position, ii);
                        if (tileId != -1)
                        {
                            platformId = ii;
                            break;
                        }
                    }
                }
            }

            data.platformId = platformId;
            data.tileId = tileId;
            return data;
        }
        //---------------------------------------
        public Vector2 GetPositionFromLocation(Location location)
        {
            // positiveInfinity stands for "no position", both for a null Location and for indices
            // the lookup rejects.
            if (location.IsNull())
                return Vector2.positiveInfinity;
            try
            {
                return m_Platforms[location.platformId].tiles[location.tileId].point;
            }
            catch (System.Exception) { }
            return Vector2.positiveInfinity;
        }
        //---------------------------------------
        public bool WalkTiles(ref float2 position, ref Location location, float distance)
        {
            if (location.platformId < 0 || location.platformId >= m_Platforms.Count)
                return false;
            location.tileId += Mathf.RoundToInt(distance);
            if (location.tileId < 0 || location.tileId >= m_Platforms[location.platformId].tiles.Count)
                return false;
            position.x += distance;
            position.y = m_Platforms[location.platformId].tiles[location.tileId].point.y + 1f;
            return true;
        }

        bool LayerIsPassable(int layer)
        {
            // Looks up both layer names on every call and compares the given layer with each.
            return layer == LayerMask.NameToLayer("Passable_Terrain") || layer == LayerMask.NameToLayer("Passable_Foreground");
        }

        /// <summary>
        /// Casts 100 units straight up from one unit above each tile. Any hit on solid or passable
        /// ground counts as covered. Example: if the ambient enum value is 3, covered tiles get
        /// value 2.
        /// </summary>
        void CalculateVisibility()
        {
            bool query = Physics2D.queriesStartInColliders;
            for (int p = 0; p < m_Platforms.Count; p++)
            {
                for (int i = 0; i < m_Platforms[p].tiles.Count; i++)
                {
                    // if we detect a passable tile above us, calculate our light level to be smaller by one step
                    if (Physics2D.Raycast(m_Platforms[p].tiles[i].point + Vector2.up, Vector2.up, 100f, m_GroundLayer).collider == null) // extended check to the sky
                        m_Platforms[p].tiles[i].visibility = m_AmbientVisibility;
                    else
                        m_Platforms[p].tiles[i].visibility = (VISIBILITY)((int)m_AmbientVisibility - 1);
                }
            }
            Physics2D.queriesStartInColliders = query;
        }

        public bool LocationHasSight(Location a, Location b, out float distance)
        {
            distance = -1f;
            return false;
        }
        /// <summary>
        /// Linecasts against solid layers only, so passable terrain never blocks sight. The
        /// distance is the straight-line length on success and -1 otherwise.
        /// </summary>
        public bool PositionHasSight(float2 a, float2 b, out float distance)
        {
            m_RaycastResults[0] = default;
            bool hasLineOfSight = Physics2D.LinecastNonAlloc(a, b, m_RaycastResults, m_GroundExcludePassableLayer) == 0;
            distance = hasLineOfSight ? math.distance(a, b) : -1f;
            return hasLineOfSight;
        }
        /// <summary>
        /// Tests every ordered pair of tiles, including reversed pairs, from eye points two units
        /// above each surface. The dictionary is cleared first, so Add never meets an existing key.
        /// </summary>
        private void CalculateSightLines()
        {
            SightLines.Clear();

            for (int i = 0; i < m_Platforms.Count; i++)
            {
                for (int j = 0; j < m_Platforms[i].tiles.Count; j++)
                {
                    Vector2 start = m_Platforms[i].tiles[j].point + Vector2.up * 2f;
                    for (int k = 0; k < m_Platforms.Count; k++)
                    {
                        for (int l = 0; l < m_Platforms[k].tiles.Count; l++)
                        {
                            Vector2 end = m_Platforms[k].tiles[l].point + Vector2.up * 2f;
                            
                            // find distance in case we are maximum distance apart
                            Vector2 dir = (end - start).normalized;
                            float distance = math.distance(start, end);
                            // Pairs 30 or more units apart are skipped without a key, so a missing
                            // key is not the same as a blocked view, which stores -1.
                            if (distance >= 30f)
                                continue; // too far away to be lit toward each other
                            
                            RaycastHit2D hit = Physics2D.Raycast(start, dir, distance, m_GroundExcludePassableLayer);
                            SightLines.Add(new Location2(new Location(i, j), new Location(k, l)), hit.collider == null ? distance : -1f);
                        }
                    }
                }
            }
        }
        //---------------------------------------
        private void CreatePlatforms()
        {
            bool query = Physics2D.queriesStartInColliders;
            List<Tile> platform = new List<Tile>();
            List<Vector2> tilesAdded = new List<Vector2>();

            List<BoxCollider2D> disabledColliders = new List<BoxCollider2D>();

            // Door colliders are disabled during the scan so a closed door is not sampled as
            // floor.
            Door[] doors = FindObjectsOfType<Door>();
            foreach (var door in doors)
            {
                var collider = door.GetComponent<BoxCollider2D>();
                if (collider != null)
                {
                    collider.enabled = false;
                    disabledColliders.Add(collider);
                }
            }

            m_Platforms.Clear();
            // With this off, a ray that starts inside a collider ignores that collider. The
            // caller's setting is saved above and restored at the end.
            Physics2D.queriesStartInColliders = false;
            for (float y = startY + transform.position.y; y < endY; y += TILE_HEIGHT)
            {
                for (float x = startX + transform.position.x; x < endX; x += TILE_WIDTH)
                {
                    Vector2 start = new Vector2(x,y);

                    RaycastHit2D raycastTest = Physics2D.Raycast(start, Vector2.down, TILE_HEIGHT, m_GroundLayer);
                    if (raycastTest.collider == null)
                    {
                        // Check again with an offset in case we're in a one-way gap
                        raycastTest = Physics2D.Raycast(start + new Vector2(0.15f, 0f), Vector2.down, TILE_HEIGHT, m_GroundLayer);
                        if (raycastTest.collider == null)
                        {
                            raycastTest = Physics2D.Raycast(start + new Vector2(-0.15f, 0f), Vector2.down, TILE_HEIGHT, m_GroundLayer);
                            if (raycastTest.collider == null)
                            {
                                if (platform.Count > 0)
                                {
                                    m_Platforms.Add(new Platform() { tiles = platform });
                                    platform = new List<Tile>();
                                }
                                continue;
                            }
                        }
                    }
                    // When the start point lies inside the collider that was hit, the ray start is
                    // lowered one unit at a time with a shrinking length: offsets 0, 1, 2, 3, 4
                    // with lengths 4.55, 3.55, 2.55, 1.55, 0.55. The loop stops at the first hit
                    // whose collider does not contain the start. If there is none, the column is
                    // treated as empty and the run closes.
                    if (raycastTest.collider.OverlapPoint(start))
                    {
                        Vector2 point = start;
                        float remaining = TILE_HEIGHT;
                        float offset = 0f;
                        while (remaining > 0f)
                        {
                            raycastTest = Physics2D.Raycast(point = start - new Vector2(0f, offset), Vector2.down, remaining, m_GroundLayer);
                            if (raycastTest.collider != null && !raycastTest.collider.OverlapPoint(point))
                                break;
                            remaining--;
                            offset++;
                        }
                        if (raycastTest.collider == null || raycastTest.collider.OverlapPoint(point))
                        {
                            if (platform.Count > 0)
                            {
                                m_Platforms.Add(new Platform() { tiles = platform });
                                platform = new List<Tile>();
                            }
                            continue;
                        }
                        start = point;
                    }

                    Vector2 addPoint = raycastTest.point;

                    // perform a second cast to detect neighboring slopes
                    raycastTest = Physics2D.Raycast(raycastTest.point + new Vector2(0f, TILE_HEIGHT - 1f), Vector2.down, TILE_HEIGHT, m_GroundLayer);
                    
                    if (System.Math.Abs(addPoint.y - raycastTest.point.y) < 0.1f)
                    {
                        Vector2 normal = raycastTest.normal;
                        int layer = raycastTest.collider.gameObject.layer;
                        // Exact hit points are remembered, so a surface reached from two rows is
                        // added only once.
                        if (!tilesAdded.Contains(raycastTest.point))
                        {
                            tilesAdded.Add(raycastTest.point);
                            platform.Add(new Tile()
                            {
                                origin = start,
                                point = new Vector2(start.x, raycastTest.point.y),
                                slope = Vector2.Dot(new Vector2(0f, 1f), normal) <= 0.975f,
                                passable = LayerIsPassable(layer)
                            });
                        }
                    }
                }
            }

            if (platform.Count > 0)
                m_Platforms.Add(new Platform() { tiles = platform });

            Physics2D.queriesStartInColliders = query;

            // Door colliders are re-enabled only after the query setting has been restored.
            foreach (var collider in disabledColliders)
            {
                collider.enabled = true;
            }
        }
        //---------------------------------------
        void SeperateBrokenPlatforms()
        {
            for (int i = 0; i < m_Platforms.Count; i++)
            {
                Platform platform = m_Platforms[i];

                if (platform.tiles.Count <= 0)
                {
                    m_Platforms.RemoveAt(i--);
                    continue;
                }
                // The comparer rounds the x difference, so tiles less than half a unit apart
                // compare as equal.
                platform.tiles.Sort((Tile a, Tile b) => { return Mathf.RoundToInt(a.point.x - b.point.x); });

                float lineCheck = platform.tiles[0].point.y;
                float prevTileX = platform.tiles[0].point.x;
                bool lastTileSlope = platform.tiles[0].slope;
                for (int j = 0; j < platform.tiles.Count; j++)
                {
                    Tile end = platform.tiles[j];
                    float lineDelta = Mathf.Abs(end.point.y - lineCheck);
                    if (((lineDelta > 0.25f) && (!end.slope) && (!lastTileSlope)) || ((lineDelta > 2.5f) || (Mathf.Abs(end.point.x - prevTileX) > (TILE_WIDTH * 1.5f))))
                    {
                        Platform newPlat = new Platform();

                        for (int k = j; k < platform.tiles.Count; k++)
                        {
                            // The tail from the break onward becomes a new platform appended to
                            // the list. The scan then restarts so that the new platform is checked
                            // too.
                            newPlat.tiles.Add(platform.tiles[k]);
                        }
                        platform.tiles.RemoveRange(j, platform.tiles.Count - j);
                        m_Platforms.Add(newPlat);
                        i = j = 0;
                    }
                    lineCheck = end.point.y;
                    lastTileSlope = end.slope;
                    prevTileX = end.point.x;
                }
            }
        }
        //---------------------------------------
        void MergeAdjoined()
        {
            for (int i = 0; i < m_Platforms.Count; i++)
            {
                Platform platformA = m_Platforms[i];
                if (platformA.tiles.Count <= 0)
                {
                    m_Platforms.RemoveAt(i--);
                    continue;
                }
                for (int j = 0; j < m_Platforms.Count; j++)
                {
                    Platform platformB = m_Platforms[j];
                    if (platformB.tiles.Count <= 0)
                    {
                        m_Platforms.RemoveAt(j--);
                        continue;
                    }
                    if (ShouldMerge(platformA, platformB))
                    {
                        // combine the tiles of adjacent platforms
                        platformA.tiles.AddRange(platformB.tiles);
                        platformA.tiles.Sort((a, b) => { return (int)a.point.x - (int)b.point.x; });
                        m_Platforms.Remove(platformB);

                        i = j = 0;
                    }
                }
            }
        }
        //---------------------------------------
        void DetectLedges()
        {
            // we expect the tiles to already be sorted by x before this is called
            foreach (var platform in m_Platforms)
            {
                platform.tiles.Sort((Tile a, Tile b) => { return Mathf.RoundToInt(a.point.x - b.point.x); });
                for (int i = 1; i < (platform.tiles.Count - 1); i++)
                {
                    platform.tiles[i].index = i;
                    if (platform.tiles[i].passable)
                    {
                        if (!platform.tiles[i-1].passable || !platform.tiles[i+1].passable)
                        {
                            platform.tiles[i].passableEdge = true;
                        }
                    }
                }
                platform.tiles[0].index = 0;
                platform.tiles[0].ledge = true;
                platform.tiles[platform.tiles.Count - 1].index = platform.tiles.Count - 1;
                platform.tiles[platform.tiles.Count - 1].ledge = true;
            }
        }
        //---------------------------------------
        bool ShouldMerge(Platform A, Platform B)
        {
            if (A == B)
                return false;
            float startYDistance = Mathf.Abs(A.tiles[0].point.y - B.tiles[B.tiles.Count - 1].point.y);
            float endYDistance = Mathf.Abs(A.tiles[A.tiles.Count - 1].point.y - B.tiles[0].point.y);

            if (Mathf.Abs(A.tiles[0].point.x - B.tiles[B.tiles.Count - 1].point.x) <= (TILE_WIDTH + 0.2f))
            {
                if (startYDistance <= (A.tiles[0].slope || B.tiles[B.tiles.Count - 1].slope ? 2f : 0.125f))
                    return true;
            }
            if (Mathf.Abs(A.tiles[A.tiles.Count - 1].point.x - B.tiles[0].point.x) <= (TILE_WIDTH + 0.1f))
            {
                if (endYDistance <= (A.tiles[A.tiles.Count - 1].slope || B.tiles[0].slope ? 2f : 0.125f))
                    return true;
            }
            return false;
        }
        //---------------------------------------
        void FindEntryTiles()
        {
            ContactFilter2D filter = new ContactFilter2D();
            filter.layerMask = m_GroundExcludePassableLayer;
            filter.useLayerMask = true;
            filter.useTriggers = false;

            foreach (var platformA in m_Platforms)
            {
                platformA.adjacent.Clear();
                foreach (Tile T1 in platformA.tiles)
                {
                    for (int otherIdx = 0; otherIdx < m_Platforms.Count; otherIdx++)
                    {
                        var platformB = m_Platforms[otherIdx];
                        if (platformA == platformB)
                            continue;

                        foreach (Tile T2 in platformB.tiles)
                        {
                            if (T1.ledge || T1.passable || T2.ledge || T2.passable)
                            {
                                if (T1.passableEdge || T2.passableEdge) continue;

                                // dy is positive when the destination is higher, and dx is the
                                // horizontal gap.
                                float dy = T2.point.y - T1.point.y;
                                float dx = Mathf.Abs(T2.point.x - T1.point.x);
                                float dist = Vector2.Distance(T1.origin, T2.origin);
                                Vector2 dir = (T2.point - T1.point).normalized;
                                float dotUp = Vector2.Dot(dir, Vector2.up);
                                float dotDown = math.max(3, 9f * (1f - math.abs(dotUp)) - 2f);
                                
                                if (dy >= 6.5f) // check to see if we are able to make the jump        extra tile + extra height
                                    continue;

                                // Level or downward links need a horizontal gap of 1.5 up to just
                                // under 9.5, except from a passable tile, which only links almost
                                // straight down (gap under 0.5) through itself.
                                if (dy <= 0f)
                                {
                                    if (T1.passable ? (dx < 0 || dx >= 0.5f) : (dx < 1.5f || dx >= 9.5f))
                                        continue;
                                }
                                else if (dy > 0f)
                                {
                                    // Upward links need a gap over 3 and up to 7, except into a
                                    // passable tile, which is only reached almost straight up (gap
                                    // under 0.5) through its underside.
                                    if (T2.passable ? (dx < 0 || dx >= 0.5f) : (dx <= 3f || dx > 7f))
                                        continue;
                                }

                                RaycastHit2D[] results = new RaycastHit2D[8];
                                // Traced one unit above both surfaces; any solid hit discards the
                                // pair.
                                if (Physics2D.Linecast(T1.point + Vector2.up, T2.point + Vector2.up, filter, results) != 0)
                                    continue; // Paths obstructed

                                // Rises over 3 are rejected when the direction is steeper than a
                                // dot of 0.85 with up. The limit of 1 for a passable destination
                                // can never be exceeded, so steep climbs into passable tiles stay
                                // allowed.
                                if (dy > 3f && dotUp > (T2.passable ? 1f : 0.85f))
                                    continue; // Direction is against gravity
                                
                                float dotDown2 = Vector2.Dot(dir, Vector2.down);
                                
                                // A link is a FALL when the origin is higher and either the
                                // direction is at least 60 degrees below horizontal or the gap is
                                // at most 2.5; otherwise it is a JUMP. Example: from (0, 5) to (2,
                                // 0), dx 2 and dy -5 pass the gap test, and the dot with down is
                                // 0.93, so the link is a FALL.
                                platformA.adjacent.Add(new Entry()
                                {
                                    origin = T1,
                                    originIdx = m_Platforms.IndexOf(platformA),
                                    destination = T2,
                                    platformIdx = otherIdx,
                                    method = (T1.point.y > T2.point.y) && (dotDown2 >= 0.5f || dx <= 2.5f) ? Entry.Method.FALL : Entry.Method.JUMP
                                });

                            }
                        }
                    }
                }
            }
        }
        //---------------------------------------
        public void AddEntryToPlatform(Platform platform, Tile tileA, Tile tileB, int platformB)
        {
            float dirDot = Vector2.Dot((tileB.point - tileA.point).normalized, Vector2.down);
            float dx = Mathf.Abs(tileB.point.x - tileA.point.x);
            // Make sure we dont already have an entry between two locations
            foreach (var ent in platform.adjacent)
            {
                if (ent.origin == tileA && ent.destination == tileB)
                {
                    Debug.LogError("These two tiles are already connected");
                    return;
                }
            }
            platform.adjacent.Add(new Entry()
            {
                origin = tileA,
                originIdx = m_Platforms.IndexOf(platform),
                destination = tileB,
                platformIdx = platformB,
                method = (tileA.point.y > tileB.point.y) && (dirDot >= 0.5f || dx <= 2.5f) ? Entry.Method.FALL : Entry.Method.JUMP
            });
        }
        //---------------------------------------
        private void AddLaddersToPlatform()
        {
            Ladder[] ladders = FindObjectsOfType<Ladder>();
            float2 size = new float2(TILE_WIDTH, TILE_HEIGHT);
            foreach (var lad in ladders)
            {
                float2 A, B;
                Platform A_platform = null;
                Platform B_platform = null;
                Tile A_tile = null;
                Tile B_tile = null;

                float halfHeight = lad.Height / 2f;
                A = B = ((float3)lad.transform.position).xy;
                A.y += halfHeight;
                B.y -= halfHeight;
                foreach (var platform in m_Platforms)
                {
                    foreach (var tile in platform.tiles)
                    {
                        float2 vec = (float2)tile.point + new float2(0f, TILE_HEIGHT / 2f);
                        float2 a = math.abs(vec - A);
                        float2 b = math.abs(vec - B);
                        if (A_tile == null && math.all(a <= size))
                        {
                            A_tile = tile;
                            A_platform = platform;
                        }
                        else if (B_tile == null && math.all(b <= size))
                        {
                            B_tile = tile;
                            B_platform = platform;
                        }
                    }
                }
                if (A_tile != null && B_tile != null)
                {
                    A_platform.adjacent.Add(new Entry()
                    {
                        originIdx = m_Platforms.IndexOf(A_platform),
                        platformIdx = m_Platforms.IndexOf(B_platform),
                        destination = B_tile,
                        origin = A_tile,
                        method = Entry.Method.LADDER
                    });
                    B_platform.adjacent.Add(new Entry()
                    {
                        originIdx = m_Platforms.IndexOf(B_platform),
                        platformIdx = m_Platforms.IndexOf(A_platform),
                        destination = A_tile,
                        origin = B_tile,
                        method = Entry.Method.LADDER
                    });
                }
            }
        }
        //---------------------------------------
        public void CalculateAllPaths()
        {
            foreach (var platform in m_Platforms)
            {
                platform.pathTo = new Entry[m_Platforms.Count];
            }
            for (int a = 0; a < m_Platforms.Count; a++)
            {
                for (int b = 0; b < m_Platforms.Count; b++)
                {
                    m_Platforms[a].pathTo[b] = FindPlatform(null, a, b);
                }
            }
        }
        //---------------------------------------
        bool within(int index)
        {
            return index >= 0 && index < m_Platforms.Count;
        }
        /// <summary>
        /// Depth-first search. A direct link to the goal is preferred; otherwise the first
        /// neighbour whose own search reaches the goal decides the result. The history list is
        /// shared across branches, so each platform is expanded at most once per search and the
        /// route found is not necessarily the shortest. Platforms along the successful chain also
        /// get their pathTo slot for this goal written.
        /// </summary>
        Entry FindPlatform(Entry entry, int searchIdx, int goalIdx, List<Platform> history = null, List<Entry> path = null)
        {
            if (!within(searchIdx) || !within(goalIdx))
                return null;

            Platform current_platform = m_Platforms[searchIdx];
            Platform target_platform = m_Platforms[goalIdx];
            if (current_platform == target_platform)
                return entry;
            if (history == null)
                history = new List<Platform>();

            if (history.Contains(current_platform))
                return null;
            history.Add(current_platform);

            foreach (var entr in current_platform.adjacent)
            {
                if (within(entr.platformIdx) && m_Platforms[entr.platformIdx] == target_platform)
                {
                    current_platform.pathTo[goalIdx] = entr;
                    return entr;
                }
            }
            foreach (var entr in current_platform.adjacent)
            {
                Entry found = FindPlatform(entr, entr.platformIdx, goalIdx, history);
                if (found != null)
                {
                    current_platform.pathTo[goalIdx] = entr;
                    return entr;
                }
            }
            return null;
        }
        //---------------------------------------
        void CalculateBounds()
        {
            foreach (var platform in m_Platforms)
            {
                platform.bounds = new Bounds();
                foreach (var tile in platform.tiles)
                {
                    platform.bounds.Encapsulate(tile.point + new Vector2(-TILE_WIDTH / 2f, 0f));
                    platform.bounds.Encapsulate(tile.point + new Vector2(+TILE_WIDTH / 2f, 0f));

                    platform.bounds.Encapsulate(tile.point + new Vector2(-TILE_WIDTH / 2f, tile.height));
                    platform.bounds.Encapsulate(tile.point + new Vector2(+TILE_WIDTH / 2f, tile.height));
                }
                // The box is given a fixed depth of 100 along z; x and y come from the tiles.
                platform.bounds.size = new Vector3(platform.bounds.size.x, platform.bounds.size.y, 100f);
            }
        }
        //---------------------------------------
        private void Awake()
        {
            if (instance == null)
            {
                CalculateAllPaths();
                SightLines.Clear();
                instance = this;
            }
            else
            {
                Destroy(gameObject);
            }
        }
        private void OnDestroy()
        {
            // The static reference is cleared only by the instance it points to, so a destroyed
            // duplicate cannot unset it.
            if (instance == this)
            {
                instance = null;
            }
        }
        //---------------------------------------
        private void OnEnable()
        {
            m_GroundExcludePassableLayer = LayerMask.GetMask("Default", "Foreground");
            m_GroundLayer = m_GroundExcludePassableLayer | LayerMask.GetMask("Passable_Terrain", "Passable_Foreground");
        }
        //---------------------------------------
        #region Tile Fixed Size

        [System.Serializable]
        public class Tile
        {
            public Vector2 origin;
            public Vector2 point;
            public int index;
            public VISIBILITY visibility;
            public float height;
            public bool slope;
            public bool ledge;
            public bool passable;
            public bool passableEdge;

            /// <summary>
            /// Rect.Contains excludes the right and top edges, so a point on the border between two
            /// neighbouring tiles belongs to the right-hand one.
            /// </summary>
            public bool Contains(Vector2 p)
            {
                Rect r = new Rect(point.x - TILE_WIDTH / 2f, point.y, TILE_WIDTH, height);
                return r.Contains(p);
            }
        }

        /// <summary>
        /// Each navigation tile reports points relative to its cell, which are shifted to world
        /// space by the cell's world position. A point is marked as a slope when its y differs by
        /// more than 0.01 from the previous point of the same cell; the first point of each cell is
        /// compared with itself, so it is never a slope.
        /// </summary>
        private void CacheTiles<T>(Tilemap map, Grid grid, System.Tuple<T, Vector2Int>[] tileArray, ref Platform platform) where T : INavigationTile
        {
            foreach (var mapTile in tileArray)
            {
                var points = mapTile.Item1.GetNavTilePoints(map, (Vector3Int)mapTile.Item2);
                if (points == null || points.Length == 0)
                {
                    continue;
                }
                float lastPoint = points[0].y;
                foreach (var point in points)
                {
                    platform.tiles.Add(new Tile()
                    {
                        point = point + (Vector2)grid.CellToWorld((Vector3Int)mapTile.Item2),
                        height = TILE_HEIGHT,
                        origin = point + (Vector2)grid.CellToWorld((Vector3Int)mapTile.Item2) + Vector2.up,
                        slope = System.Math.Abs(lastPoint - point.y) > 0.01,
                    });
                    lastPoint = point.y;
                }
            }
        }

        /// <summary>
        /// Disables the box collider on every object of type T and records it, so the caller must
        /// re-enable everything in the list when done.
        /// </summary>
        private void AppendDisabledCollider<T>(ref List<BoxCollider2D> list) where T : MonoBehaviour
        {
            var behaviours = FindObjectsOfType<T>();
            foreach (var door in behaviours)
            {
                var collider = door.GetComponent<BoxCollider2D>();
                if (collider != null)
                {
                    collider.enabled = false;
                    list.Add(collider);
                }
            }
        }
        #endregion
        //---------------------------------------
        [System.Serializable]
        public class Platform
        {
            public List<Tile> tiles = new List<Tile>();
            public List<Entry> adjacent = new List<Entry>();
            public Bounds bounds;
            public Entry[] pathTo;

            public bool Contains(Vector2 point)
            {
                return bounds.Contains(point);
            }
        }
        //---------------------------------------
        [System.Serializable]
        public class Entry
        {
            public enum Method { FALL, JUMP, CLIMB, LADDER, NONE, WALK }
            public int platformIdx;
            public int originIdx;
            public Tile destination; 
            public Tile origin;
            public Method method;
        }
        [System.Serializable]
        public struct Location2
        {
            public Location A;
            public Location B;
            public Location2(Location a, Location b)
            {
                A = a;
                B = b;
            }

            public static bool operator ==(Location2 a, Location2 b)
            {
                return a.A == b.A && a.B == b.B;
            }
            public static bool operator != (Location2 a, Location2 b)
            {
                return a.A != b.A || a.B != b.B;
            }
        }
        //---------------------------------------
    }
}
