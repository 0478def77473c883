/*
 * Finds which navigation platform and tile contain a 2D position, and turns a location back into
 * its tile. Both read the platform list from the NavChild buffer on the navigation singleton
 * entity. NavGetLocation tries a remembered platform first and then scans the rest, testing each
 * with GetLocation's bounding-box and per-tile checks. NavGetTile reports failure through its
 * return value; its one-argument overload returns a default tile instead.
 */
using ElroMex.Components;
using Unity.Burst;
using Unity.Collections;
using Unity.Entities;
using Unity.Mathematics;

namespace ElroMex.Extensions
{
    public static class ComponentSystemExtensions
    {
        public static Location NavGetLocation(this ComponentSystem system, float2 position) =>
            NavGetLocation(system, position, Location.Null);
        
        
        public static Location NavGetLocation(this ComponentSystem system, float2 position, Location originalLocation)
        {
            if (NavigationSystem.Singleton == Entity.Null) return Location.Null;
            
            var manager = system.EntityManager;
            
            var buffer = manager.GetBuffer<NavChild>(NavigationSystem.Singleton);
            // A temporary copy lets the already-tried platform be dropped without touching the
            // entity's buffer. It is disposed on every return path below.
            var allChildren = new NativeList<NavChild>(buffer.Length, Allocator.Temp);
            allChildren.AddRange(buffer.AsNativeArray());

            // Tries the caller's previous platform first, so a position that has not left it is
            // found without scanning the others. An out-of-range id skips this step.
            if (originalLocation.platformId >= 0 && buffer.Length > originalLocation.platformId)
            {
                Location result;
                if ((result = GetLocation(manager, buffer[originalLocation.platformId].Value, position)) != Location.Null)
                {
                    allChildren.Dispose();
                    return result;
                }
                
                // The copy keeps the buffer's order, so the same index removes that platform and
                // the scan below does not test it twice.
                allChildren.RemoveAt(originalLocation.platformId);
            }

            for (int i = 0, length = allChildren.Length; i < length; i++)
            {
                Location result;
                if ((result = GetLocation(manager, allChildren[i].Value, position)) != Location.Null)
                {
                    allChildren.Dispose();
                    return result;
                }
            }

            allChildren.Dispose();
            return Location.Null;
        }

        public static bool NavGetTile(this ComponentSystem system, Location location, out NavTile tile)
        {
            if (location == Location.Null || NavigationSystem.Singleton == Entity.Null)
            {
                tile = default;
                return false;
            }
            
            var manager = system.EntityManager;
            
            var buffer = manager.GetBuffer<NavChild>(NavigationSystem.Singleton);
            // platformId is used as a position in the NavChild buffer, while GetLocation fills it
            // from NavPlatform.Index. The two must agree for a found location to resolve here.
            if (location.platformId >= buffer.Length)
            {
                tile = default;
                return false;
            }
            
            var tiles = manager.GetBuffer<NavTile>(buffer[location.platformId].Value);
            if (location.tileId >= tiles.Length)
            {
                tile = default;
                return false;
            }

            tile = tiles[location.tileId];
            return true;
        }
        
        public static NavTile NavGetTile(this ComponentSystem system, Location location)
        {
            NavGetTile(system, location, out var tile);
            return tile;
        }

        [BurstCompile(FloatPrecision.Medium, FloatMode.Fast)]
        private static Location GetLocation(EntityManager manager, Entity entity, float2 position)
        {
            var platform = manager.GetComponentData<NavPlatform>(entity);
            var bounds = platform.Bounds;
            if (position.x < bounds.x || position.x > bounds.z || position.y < bounds.y || position.y > bounds.w)
                return Location.Null;

            var tiles = manager.GetBuffer<NavTile>(entity);
            for (int t = 0, tLength = tiles.Length; t < tLength; t++)
            {
                // A tile matches when the position is within half a unit of its x and lies between
                // its y and y plus the smaller of TILE_HEIGHT and its own height. For example, a
                // tall enough tile at (3, 2) takes (3.4, 2.5). The first match in buffer order
                // wins.
                if (math.abs(position.x - tiles[t].Position.x) > 0.5f || position.y < tiles[t].Position.y || 
                    position.y > tiles[t].Position.y + math.min(NavigationDataGenerator.TILE_HEIGHT, tiles[t].Height))
                    continue;
                
                return new Location
                {
                    platformId = platform.Index,
                    tileId = tiles[t].Index
                };
            }

            return Location.Null;
        }
    }
}
