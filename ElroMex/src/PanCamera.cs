/*
 * Moves this object at a constant 2D velocity, in units per second, on each physics step.
 */
using UnityEngine;

public class PanCamera : MonoBehaviour
{
    public Vector2 Velocity;

    private void FixedUpdate()
    {
        transform.position += (Vector3)(Velocity * Time.fixedDeltaTime);
    }
}
