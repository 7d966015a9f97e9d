/*
 * Entry point that picks a mode from the arguments: render the window to an image, run the offline
 * or live checks, publish, stage and hand over a launcher update, or apply one as the helper
 * process. Each mode returns right after its work, reporting through Environment.ExitCode where it
 * sets one. With no recognised mode, the normal window runs, one instance at a time.
 */
using System;
using System.Drawing;
using System.IO;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Windows.Forms;

namespace ChroniclesLauncher
{
    internal static class Program
    {
        [STAThread]
        private static void Main(string[] args)
        {
            if (args.Length == 2 && args[0] == "--render-launcher")
            {
                Application.EnableVisualStyles();
                Application.SetCompatibleTextRenderingDefault(false);
                // The window is shown far off-screen with no taskbar button. DoEvents lets it lay
                // out and paint once before DrawToBitmap copies it into the image saved to
                // args[1].
                using (LauncherWindow window = new LauncherWindow(true))
                using (Bitmap bitmap = new Bitmap(window.Width, window.Height))
                {
                    window.ShowInTaskbar = false; window.StartPosition = FormStartPosition.Manual;
                    window.Location = new Point(-30000, -30000); window.Show(); Application.DoEvents();
                    window.DrawToBitmap(bitmap, new Rectangle(Point.Empty, window.Size));
                    bitmap.Save(args[1]); window.Close();
                }
                return;
            }
            else if (args.Length != 0 && args[0] == "--self-test")
            {
                // The report path is optional and defaults to launcher-tests.txt in the working
                // directory.
                Environment.ExitCode = LauncherChecks.Run(args.Length > 1 ? args[1] : "launcher-tests.txt");
                return;
            }
            else if (args.Length == 4 && args[0] == "--install-test")
            {
                Environment.ExitCode = LauncherChecks.Install(new Uri(args[1]), args[2], args[3]);
                return;
            }
            else if (args.Length != 0 && args[0] == "--publish")
            {
                Environment.ExitCode = Publisher.Run(args);
                return;
            }
            else if (args.Length == 3 && args[0] == "--launcher-update-test")
            {
                // Checks the server, stages the newer launcher and starts the helper. It throws if
                // the manifest offers no newer launcher.
                UpdateCore core = new UpdateCore(args[2]);
                Manifest manifest = core.Check(new Uri(args[1]), SigningKey.PublicXml, System.Threading.CancellationToken.None).GetAwaiter().GetResult();
                if (!LauncherUpdate.Prepare(new Uri(args[1]), manifest, core.SignedEnvelope, args[2], System.Threading.CancellationToken.None).GetAwaiter().GetResult())
                    throw new IOException("Expected newer launcher");
                LauncherUpdate.StartHelper(args[2]);
                return;
            }
            else if (args.Length == 3 && args[0] == "--apply-launcher-update")
            {
                // Errors are written beside the helper executable, which StartHelper places in
                // .updates, because this mode shows no window.
                try { LauncherUpdate.Apply(args[1], int.Parse(args[2])); }
                catch (Exception error) { File.WriteAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "launcher-update-error.txt"), error.ToString()); Environment.ExitCode = 1; }
                return;
            }
            // The named mutex is requested as initially owned. owned is false when another process
            // already holds it, and this instance then exits without opening a window.
            using (Mutex mutex = new Mutex(true, "PokemonChroniclesLauncher", out bool owned))
            {
                if (!owned) return;
                Application.EnableVisualStyles();
                Application.SetCompatibleTextRenderingDefault(false);
                Application.Run(new LauncherWindow(false));
            }
        }
    }
}
