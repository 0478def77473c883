/*
 * Holds the object's y position inside a fixed range every frame and leaves x and z unchanged.
 */
using UnityEngine;

public class CameraLock : MonoBehaviour
{
    public float MaximumYPosition = 0.0f;
    public float MinimumYPosition = 0.0f;

    // Update is called once per frame
    void Update()
    {
        // Max is applied last, so if MinimumYPosition exceeds MaximumYPosition the maximum wins.
        transform.position = new Vector3(transform.position.x, Mathf.Min(MaximumYPosition, Mathf.Max(MinimumYPosition, transform.position.y)), transform.position.z);
    }
}
