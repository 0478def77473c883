/*
 * Contract for a character: its transform, settable health, a first-in first-out queue of physics
 * actions, and hit, guard and ladder callbacks.
 */
using UnityEngine.Events;

using UnityEngine;
using System.Collections;
using System.Collections.Generic;
using ElroMex;

public interface CharacterInterface
{
  Transform Transform {get;}
  int Health {get; set;}
  Queue<UnityAction> PhysicsActionStack {get;}
  void OnHitReceived(int dmg);
  void OnGuardReceived(Vector3 attackerPosition);
  void OnAttackHit();
  void OnAttackGuarded();
  void LadderEnter(float x);
  void LadderExit();
}
