/*
 * Window that checks for updates once it is shown. It may replace the launcher itself, downloads
 * and installs a newer client, and lets the player start the game. The Shown handler creates the
 * UpdateCore and runs Check. Check first compares the launcher version from the manifest, then the
 * client version. The working flag and one shared cancellation source link Check, the cancel
 * button and closing the window. Once that source is cancelled, every later Check refuses to run.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace ChroniclesLauncher;

sealed class LauncherWindow : Form
{
    /// <summary>
    /// Stays null until the Shown handler builds it, and in preview mode it is never built.
    /// </summary>
    UpdateCore? core;
    /// <summary>
    /// Set while Check runs. It blocks a second Check and decides whether the cancel button cancels
    /// or closes.
    /// </summary>
    bool working;
    readonly Label status = new Label(), version = new Label();
    readonly ProgressBar progress = new ProgressBar();
    readonly Button retry = new Button(), play = new Button(), cancel = new Button();
    /// <summary>
    /// Created once and never replaced, so a cancel lasts for the rest of the window's life.
    /// </summary>
    readonly System.Threading.CancellationTokenSource cancellation = new System.Threading.CancellationTokenSource();
    /// <summary>
    /// The environment variable, when set, replaces the built-in server address.
    /// </summary>
    readonly Uri server = new Uri(Environment.GetEnvironmentVariable("CHRONICLES_UPDATE_SERVER") ?? "http://203.0.113.10:8088/");
    public LauncherWindow(bool preview = false)
    {
        Text = "Pokémon Chronicles"; ClientSize = new Size(1000, 680); DoubleBuffered = true;
        FormBorderStyle = FormBorderStyle.FixedSingle; MaximizeBox = false;
        StartPosition = FormStartPosition.CenterScreen;
        BackColor = Color.FromArgb(14, 27, 30); ForeColor = Color.FromArgb(225, 237, 228);
        Font = new Font("Segoe UI", 11F);
        LauncherHero hero = new LauncherHero { Bounds = new Rectangle(0, 0, 1000, 445) };
        version.SetBounds(36, 468, 925, 24); version.ForeColor = Color.FromArgb(131, 191, 171);
        status.SetBounds(36, 507, 925, 55); status.Font = new Font("Segoe UI", 11F);
        progress.SetBounds(36, 570, 925, 6);
        retry.Text = "Comprobar versión"; retry.SetBounds(36, 605, 205, 44);
        play.Text = "ENTRAR AL VALLE  →"; play.SetBounds(660, 600, 301, 54);
        cancel.Text = "Cancelar"; cancel.SetBounds(257, 605, 140, 44);
        foreach (Button button in new[] { retry, play, cancel })
        {
            button.FlatStyle = FlatStyle.Flat; button.FlatAppearance.BorderColor = Color.FromArgb(49, 76, 72);
            button.BackColor = Color.FromArgb(21, 43, 42); button.ForeColor = ForeColor; button.Cursor = Cursors.Hand;
        }
        play.BackColor = Color.FromArgb(229, 190, 105); play.ForeColor = Color.FromArgb(24, 35, 29);
        play.Font = new Font("Segoe UI", 12F, FontStyle.Bold); play.FlatAppearance.BorderSize = 0;
        Controls.AddRange(new Control[] { hero, version, status, progress, retry, play, cancel });
        retry.Click += async delegate { await Check(); };
        play.Click += delegate { try { core!.Launch(); Close(); } catch (Exception exception) { status.Text = exception.Message; } };
        // During an update this only requests cancellation and leaves the window open. Otherwise
        // it closes the window.
        cancel.Click += delegate { if (working) cancellation.Cancel(); else Close(); };
        FormClosing += delegate { cancellation.Cancel(); };
        // UpdateCore is built here rather than in the constructor, so the window is already
        // visible while the first check runs. If construction fails, Play stays disabled.
        if (!preview) Shown += async delegate { try { core = new UpdateCore(AppDomain.CurrentDomain.BaseDirectory); await Check(); } catch (Exception exception) { status.Text = exception.Message; play.Enabled = false; } };
        else { version.Text = "Versión disponible: Santuario y apoyo · Protocolo 14"; status.Text = "El cliente y el launcher están actualizados. Puedes iniciar la aventura."; progress.Value = 100; cancel.Text = "Cerrar"; }
    }
    async System.Threading.Tasks.Task Check()
    {
        if (working) return;
        // A cancelled token source cannot be reset, so retrying needs a new launcher process.
        if (cancellation.IsCancellationRequested) { status.Text = "Cierra y vuelve a abrir el launcher para reanudar la actualización."; return; }
        working = true; retry.Enabled = play.Enabled = false; status.Text = "Comprobando actualizaciones…"; cancel.Text = "Cancelar";
        try
        {
            Manifest manifest = await core!.Check(server, SigningKey.PublicXml, cancellation.Token);
            // A launcher update only happens when the manifest has a newer launcher. If Prepare
            // returns false, the code goes on to the client check.
            if (manifest.launcher != null && manifest.launcher.version > LauncherUpdate.Version)
            {
                status.Text = "Actualizando el launcher…";
                // On success the helper is started and the window closes, so the client is not
                // updated in this run.
                if (await LauncherUpdate.Prepare(server, manifest, core.SignedEnvelope, AppDomain.CurrentDomain.BaseDirectory, cancellation.Token)) { LauncherUpdate.StartHelper(AppDomain.CurrentDomain.BaseDirectory); Close(); return; }
            }
            version.Text = "Versión disponible: " + manifest.name + " · Protocolo " + manifest.protocol;
            if (manifest.version > core.InstalledVersion())
                await core.DownloadAndInstall(server, manifest, delegate(string text, int value) { status.Text = text; progress.Value = Math.Max(0, Math.Min(100, value)); }, cancellation.Token);
            // Reached only without an exception. Whatever the outcome, the finally block enables
            // Play only if the game executable exists in the client directory.
            status.Text = "El cliente está actualizado. Puedes iniciar la aventura.";
        }
        catch (OperationCanceledException) { status.Text = "Actualización cancelada. La versión instalada se conserva y la descarga podrá reanudarse."; }
        catch (Exception exception) { status.Text = "No se ha podido actualizar: " + exception.Message; }
        finally { working = false; retry.Enabled = true; play.Enabled = core != null && System.IO.File.Exists(System.IO.Path.Combine(core.ClientDirectory, UpdateCore.GameExe)); cancel.Text = "Cerrar"; }
    }
}
