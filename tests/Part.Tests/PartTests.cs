// The scene scripts in Part/, each driven by the engine stand-in's frame loop (EngineLoop.Run).
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Xunit;

// The engine's state is static: one scene at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>
/// Each test builds GameObjects inside Play's build callback and lets EngineLoop.Run step frames
/// until Probe quits. It then asserts on values that the end or each callbacks captured while the
/// scene was still alive.
/// </summary>
public class PartTests
{
    /// <summary>Quits once game time reaches the given seconds; calls each after the scripts' Update, end after the last frame.</summary>
    class Probe : MonoBehaviour
    {
        public float seconds;
        public Action each, end;
        /// <summary>
        /// The quit happens on the first frame at or past the threshold, so the captured Time.time
        /// can exceed seconds; that is why the tests read the time at the end instead of assuming
        /// it.
        /// </summary>
        void Update() { each?.Invoke(); if (Time.time >= seconds) Application.Quit(3); }
        void OnApplicationQuit() => end?.Invoke();
    }

    static void Play(float seconds, Action build, Action end, Action each = null)
    {
        int code = EngineLoop.Run(() =>
        {
            build();
            var p = new GameObject("probe").AddComponent<Probe>();
            (p.seconds, p.each, p.end) = (seconds, each, end);
        });
        // Exit code 3 shows that the run ended through Probe's quit and not some other way.
        Assert.Equal(3, code);
    }

    /// <summary>
    /// The 1e-3 tolerance absorbs float rounding accumulated over many frames.
    /// </summary>
    static void Near(Vector3 expected, Vector3 actual, float tolerance = 1e-3f) =>
        Assert.True((expected - actual).magnitude < tolerance, $"expected {expected}, got {actual}");

    /// <summary>
    /// Compares two rotations by where they send forward and up, which also treats q and -q, the
    /// same rotation, as equal.
    /// </summary>
    static void Same(Quaternion expected, Quaternion actual)
    {
        Near(expected * Vector3.forward, actual * Vector3.forward);
        Near(expected * Vector3.up, actual * Vector3.up);
    }

    [Fact]
    public void CameraAndCloudsMoveByTheirSpeedsPerSecondAlongTheirOwnAxes()
    {
        CameraControl camera = null, turned = null;
        CloudsControl clouds = null;
        // The expectations are scaled by the elapsed game time captured at the end, not by the
        // nominal 0.5 seconds.
        float time = 0;
        Vector3 cameraAt = default, turnedAt = default, cloudsAt = default;
        Play(0.5f, () =>
        {
            camera = new GameObject("camera").AddComponent<CameraControl>();
            (camera.cameraMoveSpeed_x, camera.cameraMoveSpeed_y, camera.cameraMoveSpeed_z) = (5, -2, 1);
            turned = new GameObject("turned").AddComponent<CameraControl>();
            turned.transform.rotation = Quaternion.Euler(0, 90, 0);   // its own X is the world's -Z
            turned.cameraMoveSpeed_x = 4;
            clouds = new GameObject("clouds").AddComponent<CloudsControl>();
            clouds.transform.position = new Vector3(0, 30, 0);
            (clouds.cloudsMoveSpeed_x, clouds.cloudsMoveSpeed_z) = (2, -3);
        }, () => (time, cameraAt, turnedAt, cloudsAt) = (Time.time, camera.transform.position, turned.transform.position, clouds.transform.position));

        Assert.InRange(time, 0.5f, 1f);
        // Velocity times elapsed time; at t = 0.5 the camera would be at (2.5, -1, 0.5).
        Near(new Vector3(5, -2, 1) * time, cameraAt);
        Near(new Vector3(0, 0, -4) * time, turnedAt);
        // No Y speed is set, so the clouds keep their starting height of 30.
        Near(new Vector3(2 * time, 30, -3 * time), cloudsAt);
    }

    [Fact]
    public void SunTurnsByItsDegreesPerSecondAboutItsLocalAxes()
    {
        SunControl aboutY = null, aboutX = null;
        float time = 0;
        Quaternion y = default, x = default;
        var tilt = Quaternion.Euler(50, 0, 0);
        Play(0.5f, () =>
        {
            aboutY = new GameObject("sun").AddComponent<SunControl>();
            aboutY.transform.rotation = tilt;
            aboutY.sunRotationSpeed_y = 10;
            aboutX = new GameObject("sun2").AddComponent<SunControl>();
            aboutX.sunRotationSpeed_x = -8;
        }, () => (time, y, x) = (Time.time, aboutY.transform.rotation, aboutX.transform.rotation));

        // The Y turn is multiplied on the right of the tilt, which makes it a turn about the sun's
        // own tilted Y axis; at t = 0.5 that is 5 degrees.
        Same(tilt * Quaternion.Euler(0, 10 * time, 0), y);
        Same(Quaternion.Euler(-8 * time, 0, 0), x);
    }

    [Fact]
    public void FireLightFlickersBetweenItsBoundsEvenWhenTheyAreSwapped()
    {
        Light normal = null, swapped = null, other = null;
        var seen = new List<(float normal, float swapped, float other)>();
        Play(1f, () =>
        {
            normal = Fire(1.5f, 2.5f);
            // The minimum is above the maximum; the flicker must still stay between 2 and 2.2.
            swapped = Fire(2.2f, 2f);
            other = Fire(1.5f, 2.5f);
        }, () => { }, () => seen.Add((normal.intensity, swapped.intensity, other.intensity)));

        Assert.All(seen, s => { Assert.InRange(s.normal, 1.5f, 2.5f); Assert.InRange(s.swapped, 2f, 2.2f); });
        // More than one distinct value shows the intensity changes over time rather than being set
        // once.
        Assert.True(seen.Select(s => s.normal).Distinct().Count() > 1, "the light should change over time");
        Assert.NotEqual(seen[^1].normal, seen[^1].other);   // each fire has its own seed, so they don't flicker in step
    }

    static Light Fire(float min, float max)
    {
        var go = new GameObject("fire");
        var light = go.AddComponent<Light>();
        var control = go.AddComponent<FireLightControl>();
        (control.minIntensity, control.maxIntensity) = (min, max);
        return light;
    }

    [Fact]
    public void BillboardFacesEachCameraAndMatchesTheSourcesSize()
    {
        Vector3 at = new Vector3(1, 0, 3), sourceAt = new Vector3(1, 2, 3), position = default, localScale = default, lossyScale = default;
        var cameras = new[] { new Vector3(0, 5, -10), new Vector3(8, 1, 3) };
        Transform facing = null, upright = null;
        var seen = new Dictionary<Vector3, (Vector3 facing, Vector3 upright, Vector3 uprightUp)>();
        // onPreCull fires once per camera, so results are keyed by camera position and the last
        // frame's values remain.
        Camera.CameraCallback record = c => seen[c.transform.position] = (facing.forward, upright.forward, upright.up);
        try
        {
            Play(0.2f, () =>
            {
                foreach (var c in cameras) new GameObject("camera").AddComponent<Camera>().transform.position = c;
                var source = new GameObject("source").transform;
                source.position = sourceAt;
                // The proxy's parent is scaled by 2, so a proxy local scale of (2, 3, 1) gives the
                // source's world scale (4, 6, 2).
                source.localScale = new Vector3(4, 6, 2);
                var parent = new GameObject("parent").transform;
                parent.localScale = new Vector3(2, 2, 2);
                facing = NewChild(parent);
                upright = NewChild(parent);
                var billboards = new GameObject("billboards").AddComponent<PsmdBillboards>();
                billboards.transform.position = at;
                billboards.bindings = new[]
                {
                    new PsmdBillboards.Binding { source = source, proxy = facing, mode = "Viewpoint" },
                    new PsmdBillboards.Binding { source = source, proxy = upright, mode = "YAxialViewpoint" },
                };
                Camera.onPreCull += record;   // after the billboards' own hook, so it sees their result
            }, () => (position, localScale, lossyScale) = (facing.position, facing.localScale, facing.lossyScale));
        }
        finally { Camera.onPreCull -= record; }

        foreach (var camera in cameras)
        {
            Vector3 toCamera = camera - at;
            Near(toCamera.normalized, seen[camera].facing);
            // The upright proxy looks along the horizontal part of the direction; for the camera
            // at (8, 1, 3), toCamera is (7, 1, 0), which projects to (1, 0, 0).
            Near(Vector3.ProjectOnPlane(toCamera, Vector3.up).normalized, seen[camera].upright);
            Near(Vector3.up, seen[camera].uprightUp);
        }
        // The proxy is moved to the source's position, not to the billboards' own position at.
        Near(sourceAt, position);
        Near(new Vector3(2, 3, 1), localScale);
        Near(new Vector3(4, 6, 2), lossyScale);
    }

    static Transform NewChild(Transform parent)
    {
        var child = new GameObject("proxy").transform;
        // false keeps the child's local values, so the parent's scale of 2 applies to it until the
        // billboards set its scale.
        child.SetParent(parent, false);
        return child;
    }
}
