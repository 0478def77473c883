/*
 * Contract for things a character interacts with, labelled, iconed and positioned.
 */
using UnityEngine;
using Unity.Mathematics;

namespace ElroMex.Interactables
{
  public interface IInteractable
  {
    string Label {get;}
    Sprite Icon {get;}
    void Interact(Character character);
    float2 Position {get;}
  }
}
