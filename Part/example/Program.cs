// The host's part for the scene scripts in Part/: builds a small scene (camera, clouds, sun, fire light,
// billboard binding), runs a few seconds of frames through the engine stand-in's frame loop and prints where
// each object ended. Usage: PartExample [seconds]   (default 3)
using System;
using System.Globalization;
using UnityEngine;

static class Program
{
    static int Main(string[] args)
    {
        float seconds = args.Length > 0 ? float.Parse(args[0], CultureInfo.InvariantCulture) : 3f;
        return EngineLoop.Run(() =>
        {
            var camera = new GameObject("Main Camera") { tag = "MainCamera" };
            camera.AddComponent<Camera>();
            camera.transform.position = new Vector3(0, 2, -10);
            var cameraControl = camera.AddComponent<CameraControl>();
            cameraControl.cameraMoveSpeed_x = 1;
            cameraControl.cameraMoveSpeed_z = 2;

            var clouds = new GameObject("Clouds").AddComponent<CloudsControl>();
            clouds.transform.position = new Vector3(0, 30, 0);
            clouds.cloudsMoveSpeed_x = 2;
            clouds.cloudsMoveSpeed_z = -1;

            var sun = new GameObject("Sun");
            sun.AddComponent<Light>().type = LightType.Directional;
            sun.transform.rotation = Quaternion.Euler(50, -30, 0);
            var sunControl = sun.AddComponent<SunControl>();
            sunControl.sunRotationSpeed_x = 5;
            sunControl.sunRotationSpeed_y = 10;

            var fire = new GameObject("Fire Light");
            fire.transform.position = new Vector3(3, 0.5f, 2);
            fire.AddComponent<Light>();
            fire.AddComponent<FireLightControl>();   // flickers between 1.5 and 2.5

            // A tree drawn by a sprite proxy under a half-size parent; the proxy turns about Y to the camera.
            var tree = new GameObject("Tree").transform;
            tree.position = new Vector3(-4, 0, 6);
            tree.localScale = new Vector3(2, 4, 2);
            var sprites = new GameObject("Sprites").transform;
            sprites.localScale = new Vector3(0.5f, 0.5f, 0.5f);
            var proxy = new GameObject("Tree Sprite").transform;
            proxy.SetParent(sprites, false);
            var billboards = new GameObject("Billboards").AddComponent<PsmdBillboards>();
            billboards.transform.position = tree.position;
            billboards.bindings = new[] { new PsmdBillboards.Binding { source = tree, proxy = proxy, mode = "YAxialViewpoint" } };

            var host = new GameObject("Host").AddComponent<Host>();
            host.seconds = seconds;
            host.report = () =>
            {
                Console.WriteLine($"After {Time.frameCount} frames, {Time.time:F2} s:");
                Console.WriteLine($"  camera      position {camera.transform.position}");
                Console.WriteLine($"  clouds      position {clouds.transform.position}");
                Console.WriteLine($"  sun         rotation {sun.transform.rotation.eulerAngles}");
                Console.WriteLine($"  fire light  intensity {fire.GetComponent<Light>().intensity:F3}");
                Console.WriteLine($"  tree sprite position {proxy.position} rotation {proxy.rotation.eulerAngles} " +
                                  $"localScale {proxy.localScale} lossyScale {proxy.lossyScale}");
            };
        });
    }
}

/// <summary>Ends the run after the given seconds of game time; reports once the last frame is drawn.</summary>
class Host : MonoBehaviour
{
    public float seconds;
    public Action report;

    void Update()
    {
        if (Time.time >= seconds) Application.Quit(0);
    }

    void OnApplicationQuit() => report();
}
