/*
 * Enum of three formation sizes, implicitly numbered zero to two.
 */
using UnityEngine;
using Unity.Entities;
using Unity.Mathematics;
using ElroMex;

namespace ElroMex
{
  public enum RankFormation
  {
    ThreeByThree,
    ThreeByTwo,
    TwoByTwo
  }
}
