/*
 * Serializable save record of continue flag, skill selections, human and monster bindings, scene
 * and skill points; arrays are null in a default instance.
 */
using UnityEngine;

namespace ElroMex
{
  [System.Serializable]
  public struct SaveData
  {
    [SerializeField]
    public bool CanContinueSave;
    [SerializeField]
    public int[] SkillSelections;
    [SerializeField]
    public int[] HumanBinds;
    [SerializeField]
    public int[] MonsterBinds;
    [SerializeField]
    public int Scene;
    [SerializeField]
    public int SkillPoints;
  }
}
