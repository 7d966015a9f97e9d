// Stand-in for the Unity engine's player loop (the part of the Unity player that runs frames), with Time,
// Application and the attributes the loop and the scripts read.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;

namespace UnityEngine
{
    public enum RuntimePlatform { OSXPlayer = 1, WindowsPlayer = 2, LinuxPlayer = 13 }
    public enum RuntimeInitializeLoadType { AfterSceneLoad = 0, BeforeSceneLoad = 1 }

    [AttributeUsage(AttributeTargets.Method)]
    public sealed class RuntimeInitializeOnLoadMethodAttribute : Attribute
    {
        public RuntimeInitializeLoadType loadType { get; }
        public RuntimeInitializeOnLoadMethodAttribute() { }
        public RuntimeInitializeOnLoadMethodAttribute(RuntimeInitializeLoadType loadType) { this.loadType = loadType; }
    }
    [AttributeUsage(AttributeTargets.Field)] public sealed class SerializeField : Attribute { }
    [AttributeUsage(AttributeTargets.Field)]
    public sealed class RangeAttribute : Attribute { public readonly float min, max; public RangeAttribute(float min, float max) { this.min = min; this.max = max; } }
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class CreateAssetMenuAttribute : Attribute { public string menuName { get; set; } public string fileName { get; set; } public int order { get; set; } }
    [AttributeUsage(AttributeTargets.Class)] public sealed class ExecuteAlways : Attribute { }

    public static class Time
    {
        internal static readonly Stopwatch clock = Stopwatch.StartNew();
        internal const float maximumDeltaTime = 1f / 3;
        public static float time { get; internal set; }
        public static float deltaTime { get; internal set; }
        public static float unscaledTime { get; internal set; }
        public static float unscaledDeltaTime { get; internal set; }
        public static float realtimeSinceStartup => (float)clock.Elapsed.TotalSeconds;
        public static int frameCount { get; internal set; }
    }

    public static class Application
    {
        static volatile bool quitRequested;
        static volatile int quitCode;
        internal static bool QuitRequested => quitRequested;
        internal static int ExitCode => quitCode;
        internal static void ResetQuit() { quitRequested = false; quitCode = 0; }

        public static int targetFrameRate { get; set; } = -1;
        public static bool runInBackground { get; set; }
        public static bool isPlaying => true;
        public static bool isEditor => false;
        public static bool isBatchMode { get; } =
            Environment.GetCommandLineArgs().Any(a => string.Equals(a, "-batchmode", StringComparison.OrdinalIgnoreCase));
        public static RuntimePlatform platform =>
            OperatingSystem.IsWindows() ? RuntimePlatform.WindowsPlayer : OperatingSystem.IsMacOS() ? RuntimePlatform.OSXPlayer : RuntimePlatform.LinuxPlayer;

        /// <summary>
        /// The name comes from the entry assembly here. Unity takes it from the player settings,
        /// and its persistent data path also holds the company name, which this one leaves out.
        /// </summary>
        static string ProductName => Assembly.GetEntryAssembly()?.GetName().Name ?? "Player";
        /// <summary>The player's data folder, "&lt;program&gt;_Data" beside the program.</summary>
        public static string dataPath => Path.Combine(AppContext.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar), ProductName + "_Data");
        /// <summary>Where PlayerPrefs live: UNITY_PERSISTENT_DATA_PATH, else ~/.config/unity3d/&lt;program&gt;.</summary>
        internal static string persistentDataPath =>
            Environment.GetEnvironmentVariable("UNITY_PERSISTENT_DATA_PATH") is { Length: > 0 } p ? p :
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "unity3d", ProductName);

        /// <summary>Ends the frame loop after the current frame; the process exit code is the given one.</summary>
        public static void Quit() => Quit(0);
        public static void Quit(int exitCode) { quitCode = exitCode; quitRequested = true; }
    }

    /// <summary>The frame loop of the player: builds the scene, then runs frames until Application.Quit.</summary>
    public static class EngineLoop
    {
        /// <summary>Raised at the start of each frame, after Time is advanced, before Start and Update.</summary>
        public static event Action FrameStarted;
        static LoopContext context;

        /// <summary>Builds the scene with buildScene, calls the [RuntimeInitializeOnLoadMethod(AfterSceneLoad)] methods
        /// once, runs frames paced by Application.targetFrameRate (60 when not above 0) until Application.Quit,
        /// then sends OnApplicationQuit and destroys every object; returns the exit code given to Quit.</summary>
        public static int Run(Action buildScene)
        {
            var previous = SynchronizationContext.Current;
            context = new LoopContext(Thread.CurrentThread);
            SynchronizationContext.SetSynchronizationContext(context);
            Application.ResetQuit();
            Time.time = Time.deltaTime = Time.unscaledTime = Time.unscaledDeltaTime = 0;
            Time.frameCount = 0;
            try
            {
                try { buildScene?.Invoke(); } catch (Exception e) { Debug.LogException(e); }
                RunInitializers();
                double last = Time.clock.Elapsed.TotalSeconds, next = last;
                do
                {
                    double now = Time.clock.Elapsed.TotalSeconds;
                    Frame((float)(now - last));
                    last = now;
                    // A targetFrameRate of 0 or less paces frames at 60 here, while a Unity
                    // standalone player then runs as fast as it can unless vsync limits it.
                    int fps = Application.targetFrameRate > 0 ? Application.targetFrameRate : 60;
                    next += 1.0 / fps;
                    double wait = next - Time.clock.Elapsed.TotalSeconds;
                    if (wait > 0) Thread.Sleep(TimeSpan.FromSeconds(wait));
                    else if (wait < -0.25) next = Time.clock.Elapsed.TotalSeconds;
                } while (!Application.QuitRequested);

                // Unity sends OnApplicationQuit to every behaviour. Here only scripts that were
                // awakened and are not destroyed get it. PlayerPrefs are saved before any object
                // is destroyed.
                foreach (var m in SceneRegistry.behaviours.ToArray())
                    if (!m.destroyed && m.awakened) m.Send(m.Messages.OnApplicationQuit);
                PlayerPrefs.Save();
                foreach (var g in SceneRegistry.objects.ToArray()) if (g.transform.parent == null) SceneRegistry.DestroyNow(g);
                foreach (var g in SceneRegistry.objects.ToArray()) SceneRegistry.DestroyNow(g);
                SceneRegistry.pendingDestroy.Clear();
                SceneRegistry.coroutines.Clear();
                context.Drain();
                return Application.ExitCode;
            }
            finally { SynchronizationContext.SetSynchronizationContext(previous); }
        }

        static void RunInitializers()
        {
            foreach (var asm in AppDomain.CurrentDomain.GetAssemblies())
            {
                string n = asm.GetName().Name;
                if (asm.IsDynamic || n.StartsWith("System") || n.StartsWith("Microsoft") || n == "mscorlib" || n == "netstandard") continue;
                Type[] types;
                try { types = asm.GetTypes(); } catch (ReflectionTypeLoadException e) { types = e.Types.Where(t => t != null).ToArray(); }
                // Only static methods with no parameters and marked AfterSceneLoad run, once,
                // after buildScene. BeforeSceneLoad methods are never called here, while Unity
                // runs them before the first scene loads.
                foreach (var t in types)
                    foreach (var m in t.GetMethods(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                        if (m.GetCustomAttribute<RuntimeInitializeOnLoadMethodAttribute>() is { loadType: RuntimeInitializeLoadType.AfterSceneLoad } && m.GetParameters().Length == 0)
                            try { m.Invoke(null, BindingFlags.DoNotWrapExceptions, null, null, null); } catch (Exception e) { Debug.LogException(e); }
            }
        }

        static void Frame(float raw)
        {
            Time.frameCount++;
            Time.unscaledDeltaTime = raw;
            Time.unscaledTime += raw;
            Time.deltaTime = Math.Min(raw, Time.maximumDeltaTime);
            Time.time += Time.deltaTime;
            try { FrameStarted?.Invoke(); } catch (Exception e) { Debug.LogException(e); }
            context.Drain();

            // Scripts added during this frame's Start or Update calls wait for the next frame,
            // because the array is copied first. OnGUI takes a fresh copy and can reach them
            // sooner.
            var scripts = SceneRegistry.behaviours.ToArray();
            foreach (var m in scripts)
                if (!m.started && !m.destroyed && m.live) { m.started = true; m.Send(m.Messages.Start); }
            foreach (var m in scripts)
                if (m.started && m.live && !m.destroyed && m.Messages.Update != null) m.Send(m.Messages.Update);
            StepCoroutines(false);
            foreach (var m in scripts)
                if (m.started && m.live && !m.destroyed && m.Messages.LateUpdate != null) m.Send(m.Messages.LateUpdate);

            foreach (var c in SceneRegistry.cameras.ToArray())
                if (!c.destroyed && c.isActiveAndEnabled) Camera.PreCull(c);

            try
            {
                IMGUI.RunPasses(() =>
                {
                    foreach (var m in SceneRegistry.behaviours.ToArray())
                        if (m.live && !m.destroyed && m.Messages.OnGUI != null) m.Send(m.Messages.OnGUI);
                });
            }
            catch (Exception e) { Debug.LogException(e); }
            StepCoroutines(true);
            SceneRegistry.ProcessDestroys(false);
            SceneRegistry.coroutines.RemoveAll(c => c.done);
        }

        static void StepCoroutines(bool endOfFrame)
        {
            foreach (var c in SceneRegistry.coroutines.Where(c => c.Ready(endOfFrame)).ToArray())
                if (!c.done) c.Step();
        }

        /// <summary>Runs posted continuations (e.g. after an await) on the loop thread, once per frame.</summary>
        sealed class LoopContext : SynchronizationContext
        {
            readonly ConcurrentQueue<(SendOrPostCallback d, object state)> queue = new ConcurrentQueue<(SendOrPostCallback, object)>();
            readonly Thread thread;
            public LoopContext(Thread thread) { this.thread = thread; }
            public override SynchronizationContext CreateCopy() => this;
            public override void Post(SendOrPostCallback d, object state) => queue.Enqueue((d, state));
            public override void Send(SendOrPostCallback d, object state)
            {
                if (Thread.CurrentThread == thread) { d(state); return; }
                using var done = new ManualResetEventSlim();
                Exception error = null;
                queue.Enqueue((s => { try { d(s); } catch (Exception e) { error = e; } finally { done.Set(); } }, state));
                done.Wait();
                if (error != null) throw error;
            }
            public void Drain()
            {
                for (int n = queue.Count; n > 0 && queue.TryDequeue(out var w); n--)
                    try { w.d(w.state); } catch (Exception e) { Debug.LogException(e); }
            }
        }
    }
}
