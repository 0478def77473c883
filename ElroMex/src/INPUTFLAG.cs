/*
 * Bit-flag set of player, stick, menu, d-pad and AI inputs, with composite values naming
 * shift-modified abilities.
 */
using Unity.Entities;
using Unity.Mathematics;
using Unity.Properties;
using UnityEngine;
using UnityEngine.Serialization;
using UnityEngine.UI;

[System.Flags]
public enum INPUTFLAG
{
  NONE = 0,
  // Standard
  UP = 1,
  DOWN = 2,
  RIGHT = 4,
  LEFT = 8,
  JUMP = 16,
  BASICATTACK = 32,
  HEAVYATTACK = 64,
  DODGE = 128,
  SPECIAL = 256,
  GUARD = 512,

  // Shift Keys
  LSHIFT = 1024,
  RSHIFT = 2048,

  // Hold Keys for Directions
  UP_ALT = 4096,
  DOWN_ALT = 8192,
  RIGHT_ALT = 16384,
  LEFT_ALT = 32768,

  // Stick
  LSTICK_X = 65536,
  LSTICK_Y = 131072,
  RSTICK_X = 262144,
  RSTICK_Y = 524288,
  /// <summary>
  /// LOOK equals RSTICK_X | RSTICK_Y: 262144 + 524288 = 786432.
  /// </summary>
  LOOK = 786432,

  // Menus
  OPTIONS = 1048576,

  // DPAD
  DPAD_X = 2097152,
  DPAD_Y = 4194304,
  DPAD_UP = 8388608,
  DPAD_DOWN = 16777216,
  DPAD_RIGHT = 33554432,
  DPAD_LEFT = 67108864,

  // AI and mobile
  THINK = 134217728,
  MOBILE_B = 268435456,

  // Negative Inputs
  NEGATIVE = int.MinValue,

  // Composite Groups
  TRANSFORM = LSHIFT | RSHIFT,
  /// <summary>
  /// Each ability joins one action bit with a shift bit, e.g. ABILITY1 = 32 | 1024 = 1056; a flags
  /// value contains it only when both bits are set.
  /// </summary>
  ABILITY1 = BASICATTACK | LSHIFT,
  ABILITY2 = HEAVYATTACK | LSHIFT,
  ABILITY3 = JUMP | LSHIFT,
  ABILITY4 = DODGE | LSHIFT,
  ABILITY5 = BASICATTACK | RSHIFT,
  ABILITY6 = HEAVYATTACK | RSHIFT,
  ABILITY7 = JUMP | RSHIFT,
  ABILITY8 = DODGE | RSHIFT,
}
