using UnityEngine;

/// <summary>
/// Spins the sun in degrees per second about its local X and Y axes.
/// </summary>
public class SunControl : MonoBehaviour
{
    [Range(-10, 10)]
    public float sunRotationSpeed_x;

    [Range(-10, 10)]
    public float sunRotationSpeed_y;

    void Update() 
    {
        // Rotates the sun object around its own X, Y axis.
        gameObject.transform.Rotate(sunRotationSpeed_x * Time.deltaTime, sunRotationSpeed_y * Time.deltaTime, 0);
    }
}
