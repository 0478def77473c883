/*
 * Exposes WantShield data through ComponentDataWrapper so it can be set on a GameObject.
 */
using UnityEngine;
using Unity.Entities;
using Unity.Mathematics;
using ElroMex.Components;
using interop = ObsidianInterop;
using ElroMex.Managers;
using ElroMex.Scriptable;

namespace ElroMex
{
    public class WantShieldComponent : ComponentDataWrapper<WantShield>
	{}
}
