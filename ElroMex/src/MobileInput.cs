/*
 * Turns presses on a UI element into button down and up calls to InputHistory for the
 * inspector-chosen flag. IsHeld makes sure each down is paired with exactly one up.
 */
using UnityEngine;
using UnityEngine.EventSystems;

//---------------------------------------------------------------------------

public class MobileInput : MonoBehaviour, IUpdateSelectedHandler, IEventSystemHandler, IPointerDownHandler, IPointerUpHandler
{

  [SerializeField] INPUTFLAG m_InputDown = INPUTFLAG.MOBILE_B;

  bool IsHeld { get; set; }

  //---------------------------------------------------------------------------

  public void OnPointerDown(PointerEventData eventData)
  {

    // A repeated press while already held is ignored, so no second down is sent.
    if (IsHeld == true)
    {
      return;
    }
        
    IsHeld = true;

    InputHistory.MobileButtonDown(m_InputDown);
  }

  //---------------------------------------------------------------------------

  public void OnPointerUp(PointerEventData eventData)
  {
    if (IsHeld == false)
    {
      return;
    }

    IsHeld = false;

    InputHistory.MobileButtonUp(m_InputDown);
  }

  //---------------------------------------------------------------------------

  private void OnDisable()
  {
    // Releases the button if the element is disabled mid-press. OnPointerUp never reads its
    // argument, so passing null is harmless.
    OnPointerUp(null);
  }

  //---------------------------------------------------------------------------

  public void OnUpdateSelected(BaseEventData eventData)
  {
  }
}
