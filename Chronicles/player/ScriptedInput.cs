// Scripted input for the client, in place of a person at a display: commands read from standard input,
// one a line, run in order on the frame loop, feeding the engine stand-in's screen and devices.
//   list               the controls drawn in the last frame, one a line
//   click TEXT         clicks the button (or other control) with that text or label, or "#N" from list
//   type TEXT          types TEXT into the field with focus (else the first field), replacing its text
//   type FIELD = TEXT  the same into the field with that label or text
//   key NAME [S]       holds a key (w, a, s, d, e, space, shift, escape, 1, ...) for S seconds (0.1);
//                      NAME+NAME... holds several (shift+w runs) and releases them together
//   mouse X Y          moves the mouse; mouseclick X Y clicks there (screen pixels from the top left)
//   scroll X Y N       turns the mouse wheel N notches over X Y (N > 0 away from the user)
//   wait S             waits S seconds
//   quit               ends the program
// Lines starting with # are skipped. click and type wait up to 10 s (and 60 frames) for their control to be on screen.
// At the end of the input the client keeps running.
using System;
using System.Collections.Concurrent;
using System.Globalization;
using System.Threading;
using UnityEngine;
using UnityEngine.InputSystem;

namespace PokemonChronicles
{
    static class ScriptedInput
    {
        static readonly ConcurrentQueue<string> lines = new ConcurrentQueue<string>();
        static string current;
        static float since, resume;
        static int nextFrame, startFrame;
        static Action release;

        public static void Start()
        {
            new Thread(() => { for (string line; (line = Console.ReadLine()) != null;) lines.Enqueue(line.Trim()); })
            { IsBackground = true, Name = "Scripted input" }.Start();
            EngineLoop.FrameStarted += Step;
        }

        /// <summary>Runs on the loop thread at the start of each frame: the next command, once the last has settled.</summary>
        static void Step()
        {
            // Each command waits for the screen to show the previous one's effect (a frame to apply it,
            // one to draw it).
            while (Time.frameCount >= nextFrame && Time.realtimeSinceStartup >= resume)
            {
                if (release != null) { release(); release = null; nextFrame = Time.frameCount + 2; continue; }
                if (current == null)
                {
                    if (!lines.TryDequeue(out current)) return;
                    if (current.Length == 0 || current.StartsWith("#")) { current = null; continue; }
                    since = Time.realtimeSinceStartup; startFrame = Time.frameCount;
                    Console.WriteLine("> " + current);
                }
                if (!Run(current))
                {
                    if (Time.realtimeSinceStartup - since < 10 || Time.frameCount - startFrame < 60) return;
                    Console.WriteLine("not on screen: " + current);
                }
                current = null;
                nextFrame = Time.frameCount + 2;
            }
        }

        /// <summary>Runs one command; false while the control it names is not on screen.</summary>
        static bool Run(string line)
        {
            int space = line.IndexOf(' ');
            string verb = (space < 0 ? line : line.Substring(0, space)).ToLowerInvariant(), rest = space < 0 ? "" : line.Substring(space + 1).Trim();
            string[] words = rest.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            float Number(int i, float fallback) => i < words.Length && float.TryParse(words[i], NumberStyles.Float, CultureInfo.InvariantCulture, out float v) ? v : fallback;
            switch (verb)
            {
                case "list":
                    Console.WriteLine(ScriptedScreen.Describe());
                    return true;
                case "click":
                    return ScriptedScreen.Click(rest) != null;
                case "type":
                    int equals = rest.IndexOf(" = ", StringComparison.Ordinal);
                    return equals < 0 ? ScriptedScreen.Type(null, rest) != null : ScriptedScreen.Type(rest.Substring(0, equals).Trim(), rest.Substring(equals + 3)) != null;
                case "key":
                    string[] keys = (words.Length > 0 ? words[0] : "").Split('+');
                    string unknown = Array.Find(keys, k => Keyboard.current.Find(k) == null);
                    if (unknown != null) { Console.WriteLine("unknown key: " + unknown + " (keys: " + string.Join(", ", Keyboard.current.KeyNames) + ")"); return true; }
                    foreach (string key in keys) Keyboard.current.Press(key);
                    resume = Time.realtimeSinceStartup + Math.Max(0.05f, Number(1, 0.1f));
                    release = () => { foreach (string key in keys) Keyboard.current.Release(key); };
                    return true;
                case "mouse":
                    ScriptedScreen.MoveMouse(Number(0, 0), Number(1, 0));
                    return true;
                case "mouseclick":
                    ScriptedScreen.ClickAt(Number(0, 0), Number(1, 0));
                    return true;
                case "scroll":
                    ScriptedScreen.ScrollAt(Number(0, 0), Number(1, 0), Number(2, 1));
                    return true;
                case "wait":
                    resume = Time.realtimeSinceStartup + Number(0, 1);
                    return true;
                case "quit":
                    Application.Quit();
                    return true;
                default:
                    Console.WriteLine("unknown command: " + line);
                    return true;
            }
        }
    }
}
