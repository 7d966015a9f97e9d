using UnityEngine;

/// <summary>
/// Flickers a Light's intensity between two bounds using Perlin noise over time.
/// </summary>
public class FireLightControl : MonoBehaviour
{
    [Range(0f, 8f)]
    public float minIntensity = 1.5f;

    /// <summary>
    /// If min exceeds max, Lerp runs the other way and the light still stays between them.
    /// </summary>
    [Range(0, 8)]
    public float maxIntensity = 2.5f;

    private Light fireLight;

    private float randomValue;
    
    /// <summary>
    /// Needs a Light on the same object, or Update fails on the null reference.
    /// </summary>
    void Start()
    {
        // Finds the object's Light component.
        fireLight = GetComponent<Light>();

        // For the Perlin Noise function, we need a seed value.
        // This pseudorandom number generator generates a random float between the range below.
        randomValue = Random.Range(0, 65000f);
    }

    /// <summary>
    /// Each light gets its own seed, so several fires don't flicker in step; noise near 0.5 gives
    /// about 2.0 with the defaults.
    /// </summary>
    void Update()
    {
        // Generates a random value from the coherent (smooth) noise function called Perlin Noise. The value changes smoothly over time.
        float noise = Mathf.PerlinNoise(randomValue, Time.time);

        // Linearly interpolates between min and max intensity based on Perlin Noise value.
        fireLight.intensity = Mathf.Lerp(minIntensity, maxIntensity, noise);
    }
}
