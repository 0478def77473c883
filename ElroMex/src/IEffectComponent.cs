/*
 * Contract for effects tied to an anchor transform and renderer, spawned on demand.
 */
using UnityEngine;

public interface IEffectComponent
{
  Transform Anchor {get; set;}
  Renderer Renderer {get; set;}
  void SpawnEffect();
}
