/*
 * Two ECS components holding per-entity input: a 2D joystick vector and a set of input flags.
 */
using UnityEngine;
using UnityEngine.UI;

using Unity.Entities;
using Unity.Mathematics;
using Unity.Properties;
using UnityEngine.Serialization;

namespace ElroMex
{
  [System.Serializable]
  public struct JoystickData : IComponentData
  {
    public float2 Value;
  }

  [System.Serializable]
  public struct InputData : IComponentData
  {
    public INPUTFLAG Value;
  }
}
