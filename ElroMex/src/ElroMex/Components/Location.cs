/*
 * Identifies a place by a platform index and a tile index. Null is (−1, −1), but IsNull counts any
 * negative field as null, so (−1, 3) is null yet not equal to Null. Equality compares both fields.
 * The hash multiplies platformId by 397 in unchecked arithmetic, so overflow wraps; for example,
 * (2, 5) gives 794 ^ 5 = 799.
 */
using System;
using Unity.Entities;
using Unity.Mathematics;
using UnityEngine;

namespace ElroMex.Components
{
    [Serializable]
    public struct Location : IComponentData, IEquatable<Location>
    {
        public int platformId;
        
        public int tileId;

        public static Location Null => new Location(-1, -1);

        public Location(int PlatformID, int TileID)
        {
            platformId = PlatformID;
            tileId = TileID;
        }

        public bool IsNull()
        {
            return platformId < 0 || tileId < 0;
        }
        
        public static bool operator ==(Location a, Location b)
        {
            return a.platformId == b.platformId && a.tileId == b.tileId;
        }
        public static bool operator !=(Location a, Location b)
        {
            return a.platformId != b.platformId || a.tileId != b.tileId;
        }

        public bool Equals(Location other)
        {
            return platformId == other.platformId && tileId == other.tileId;
        }

        public override bool Equals(object obj)
        {
            return obj is Location other && Equals(other);
        }

        public override int GetHashCode()
        {
            unchecked
            {
                return (platformId * 397) ^ tileId;
            }
        }
    }
}
