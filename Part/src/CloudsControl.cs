using UnityEngine;

/// <summary>
/// Drifts the clouds in their local X and Z only; Y is held at zero so the layer keeps its height.
/// </summary>
public class CloudsControl : MonoBehaviour
{
    [Range(-10, 10)]
    public float cloudsMoveSpeed_x;

    [Range(-10, 10)]
    public float cloudsMoveSpeed_z;

    void Update()
    {
        // Allows the clouds to be moved at user-specifiable speeds on each axis of the X,Z coordinate plane.
        gameObject.transform.Translate(cloudsMoveSpeed_x * Time.deltaTime, 0, cloudsMoveSpeed_z * Time.deltaTime);
    }
}
