using UnityEngine;

/// <summary>
/// Moves this object each frame by its speed fields; speeds are per second, so 5 on X covers 5
/// units in one second at any frame rate.
/// </summary>
public class CameraControl : MonoBehaviour
{
    [Range(-25, 25)]
    public float cameraMoveSpeed_x;

    [Range(-25, 25)]
    public float cameraMoveSpeed_y;

    [Range(-25, 25)]
    public float cameraMoveSpeed_z;

    /// <summary>
    /// Translate uses local space by default, so a rotated camera drifts along its own axes, not
    /// world axes.
    /// </summary>
    void Update()
    {
        // Allows the camera to be moved at user-specifiable speeds on each axis of the X,Y,Z coordinate plane.
        gameObject.transform.Translate(cameraMoveSpeed_x * Time.deltaTime, cameraMoveSpeed_y * Time.deltaTime, cameraMoveSpeed_z * Time.deltaTime);
    }
}
