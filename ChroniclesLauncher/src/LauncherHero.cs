/*
 * A Windows Forms control that paints the launcher header. It stretches an embedded image over the
 * control, or falls back to a solid dark green when the resource is missing, then lays two
 * translucent gradients and fixed text on top. The image is loaded once in the constructor and
 * released in Dispose. All drawing happens in OnPaint at absolute pixel positions, so the layout
 * assumes a fixed control size.
 */
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace ChroniclesLauncher
{
    internal sealed class LauncherHero : Control
    {
        private readonly Image art;

        public LauncherHero()
        {
            DoubleBuffered = true;
            // Image.FromStream needs its stream to stay open for the image's lifetime, so the
            // image is copied into a new Bitmap and the stream and temporary image are disposed.
            // The art field stays null if the resource is absent.
            using (System.IO.Stream stream = typeof(LauncherHero).Assembly.GetManifestResourceStream("LauncherHero.png"))
                if (stream != null) using (Image image = Image.FromStream(stream)) art = new Bitmap(image);
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics graphics = e.Graphics;
            graphics.SmoothingMode = SmoothingMode.AntiAlias;
            if (art != null) graphics.DrawImage(art, new Rectangle(0, 0, Width, Height));
            else graphics.Clear(Color.FromArgb(24, 61, 52));
            // Angle 0 runs the gradient left to right, from alpha 130 at the left edge to fully
            // transparent at the right, darkening the side where the text sits.
            using (LinearGradientBrush overlay = new LinearGradientBrush(ClientRectangle, Color.FromArgb(130, 8, 26, 23), Color.FromArgb(0, 8, 26, 23), 0f))
                graphics.FillRectangle(overlay, ClientRectangle);
            // Angle 90 runs top to bottom across the 100-pixel band from y 345 to 445, blending
            // the image into an opaque dark colour at the bottom.
            using (LinearGradientBrush fade = new LinearGradientBrush(new Rectangle(0, 345, Width, 100), Color.Transparent, Color.FromArgb(255, 14, 27, 30), 90))
                graphics.FillRectangle(fade, 0, 345, Width, 100);
            using (SolidBrush gold = new SolidBrush(Color.FromArgb(235, 205, 136)))
            using (Font eyebrow = new Font("Segoe UI", 10f, FontStyle.Bold))
                graphics.DrawString("SEIS COMPAÑEROS · UNA AVENTURA", eyebrow, gold, 35f, 29f);
            using (SolidBrush cream = new SolidBrush(Color.FromArgb(246, 242, 217)))
            using (Font title = new Font("Georgia", 35f, FontStyle.Bold))
                graphics.DrawString("Pokémon\nChronicles", title, cream, new RectangleF(31f, 59f, 415f, 126f));
            using (SolidBrush mint = new SolidBrush(Color.FromArgb(214, 233, 218)))
            using (Font tagline = new Font("Segoe UI", 12f))
                graphics.DrawString("Explora. Evoluciona. Combate en compañía.", tagline, mint, 36f, 199f);
            using (Pen divider = new Pen(Color.FromArgb(202, 166, 91), 2f))
                graphics.DrawLine(divider, 36, 244, 105, 244);
            // At y 401 the region line sits inside the faded band, over the darkened part of the
            // image.
            using (SolidBrush regionalInk = new SolidBrush(Color.FromArgb(235, 242, 229)))
            using (Font region = new Font("Segoe UI", 10f))
                graphics.DrawString("VALLE AURORA   /   KARAKORAM   /   TAKLAMAKAN", region, regionalInk, 36f, 401f);
        }

        protected override void Dispose(bool disposing)
        {
            // Only the copied bitmap is owned here. The base class disposes the control itself.
            if (disposing && art != null) art.Dispose();
            base.Dispose(disposing);
        }
    }
}
