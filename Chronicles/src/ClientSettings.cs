/*
 * Keeps display and audio preferences in static properties backed by PlayerPrefs. Load reads and
 * clamps stored values, then applies the display ones. Each setter updates its property, applies
 * display changes and saves at once. Volumes are only stored here, not applied.
 */
using UnityEngine;

namespace Chronicles;

public static class ClientSettings
{
    private const string FullscreenKey = "Chronicles.Fullscreen";
    private const string FrameLimitKey = "Chronicles.FrameLimit";

    public static bool Fullscreen { get; private set; } = true;
    public static int FrameLimit { get; private set; } = 60;
    public static float MusicVolume { get; private set; } = .35f;
    public static float EffectsVolume { get; private set; } = .8f;

    public static void Load()
    {
        Fullscreen = PlayerPrefs.GetInt(FullscreenKey, 1) != 0;
        // Any stored value other than 30 becomes 60.
        FrameLimit = PlayerPrefs.GetInt(FrameLimitKey, 60) == 30 ? 30 : 60;
        MusicVolume = Mathf.Clamp01(PlayerPrefs.GetFloat("Chronicles.MusicVolume", .35f));
        EffectsVolume = Mathf.Clamp01(PlayerPrefs.GetFloat("Chronicles.EffectsVolume", .8f));
        Apply();
    }

    public static void SetFullscreen(bool value) { Fullscreen = value; Apply(); PlayerPrefs.SetInt(FullscreenKey, value ? 1 : 0); PlayerPrefs.Save(); }
    public static void SetFrameLimit(int value) { FrameLimit = value == 30 ? 30 : 60; Apply(); PlayerPrefs.SetInt(FrameLimitKey, FrameLimit); PlayerPrefs.Save(); }
    /// <summary>
    /// Clamps both volumes to 0 to 1 before storing them.
    /// </summary>
    public static void SetVolumes(float music, float effects)
    {
        MusicVolume = Mathf.Clamp01(music); EffectsVolume = Mathf.Clamp01(effects);
        PlayerPrefs.SetFloat("Chronicles.MusicVolume", MusicVolume); PlayerPrefs.SetFloat("Chronicles.EffectsVolume", EffectsVolume); PlayerPrefs.Save();
    }

    /// <summary>
    /// Sets the frame cap, then outside the Editor uses the native resolution in fullscreen, or
    /// caps a window at 1280 by 720, or at the screen size if that is smaller.
    /// </summary>
    private static void Apply()
    {
        Application.targetFrameRate = FrameLimit;
        // En el Editor, cambiar la resolución del Game View deja una ventana difícil de
        // recuperar, por eso basta con fijar el refresco objetivo.
        if (Application.isEditor) return;
        var resolution = Screen.currentResolution;
        Screen.SetResolution(Fullscreen ? resolution.width : Mathf.Min(1280, resolution.width),
            Fullscreen ? resolution.height : Mathf.Min(720, resolution.height),
            Fullscreen ? FullScreenMode.FullScreenWindow : FullScreenMode.Windowed);
    }
}
