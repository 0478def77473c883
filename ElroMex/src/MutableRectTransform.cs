/*
 * Exposes this object's RectTransform anchored position as a read-write property.
 */
using UnityEngine;

public class MutableRectTransform : MonoBehaviour
{
  public Vector2 Position
  { 
    get { return (transform as RectTransform).anchoredPosition; } 
    set { (transform as RectTransform).anchoredPosition = value; }
  }
}
