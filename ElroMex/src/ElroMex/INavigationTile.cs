/*
 * Internal contract for tiles supplying navigation points, both as a stored array and computed per
 * tilemap cell.
 */
using System.Runtime.CompilerServices;
using UnityEngine;
using UnityEngine.Tilemaps;
using Unity.Entities;
using ElroMex.Components;
using Unity.Mathematics;


namespace ElroMex
{
  internal interface INavigationTile
	{
    Vector2[] NavTilePoints {get;}
    Vector2[] GetNavTilePoints(Tilemap map, Vector3Int location);
	}
}
