/*
 * Every sorted update while enabled, copies the orthographic size of the parent object's camera
 * onto this camera, so the two always frame the same area.
 */
using UnityEngine;

[RequireComponent(typeof(Camera))]
public class ChildCamera : MonoBehaviour, SortedUpdateInterface
{
    private Camera m_Camera;
    private Camera m_Parent;

    public int SortedUpdatePriority { get { return 0; } }

    private void OnEnable()
    {
        UpdateManager.AddItem(this);
    }

    private void OnDisable()
    {
        UpdateManager.RemoveItem(this);
    }

    private void Awake()
    {
        m_Camera = GetComponent<Camera>();
        // The parent object must exist and have a Camera, or Awake or SortedUpdate will throw.
        m_Parent = transform.parent.GetComponent<Camera>();
    }

    public void SortedUpdate()
    {
        m_Camera.orthographicSize = m_Parent.orthographicSize;
    }
}
