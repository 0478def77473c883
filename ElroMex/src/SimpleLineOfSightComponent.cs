/*
 * Lets a GameObject supply SimpleLineOfSightData component data to its entity.
 */
using UnityEngine;
using Unity.Entities;
using ElroMex;

public class SimpleLineOfSightComponent : ComponentDataWrapper<SimpleLineOfSightData> { }
