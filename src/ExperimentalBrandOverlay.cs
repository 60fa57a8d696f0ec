using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace LorreTec
{
    /// <summary>
    /// The animated logo in a small borderless window at the top-right corner of a running
    /// benchmark. It stays on top, never takes focus and lets clicks through to the benchmark.
    /// </summary>
    internal sealed class ExperimentalBrandOverlay : Form
    {
        private readonly Process process;
        private Stream logoStream;
        private Image logo;

        [StructLayout(LayoutKind.Sequential)]
        private struct WindowRect
        {
            public int Left;
            public int Top;
            public int Right;
            public int Bottom;
        }

        [DllImport("user32.dll")]
        private static extern bool GetWindowRect(IntPtr handle, out WindowRect rect);

        public ExperimentalBrandOverlay(Process process)
        {
            this.process = process;
            FormBorderStyle = FormBorderStyle.None;
            ShowInTaskbar = false;
            StartPosition = FormStartPosition.Manual;
            TopMost = true;
            // Below 1 the window becomes layered, which click-through needs.
            Opacity = 0.92;
            BackColor = Color.FromArgb(5, 5, 5);
            ClientSize = new Size(96, 96);
        }

        protected override bool ShowWithoutActivation
        {
            get { return true; }
        }

        protected override CreateParams CreateParams
        {
            get
            {
                CreateParams parameters = base.CreateParams;
                // WS_EX_NOACTIVATE, WS_EX_TOOLWINDOW and WS_EX_TRANSPARENT, as in the telemetry
                // overlay.
                parameters.ExStyle |= 0x08000000 | 0x00000080 | 0x00000020;
                return parameters;
            }
        }

        /// <summary>
        /// Throws InvalidOperationException when the benchmark has no window to sit on.
        /// </summary>
        public void Start()
        {
            process.Refresh();
            IntPtr handle = process.MainWindowHandle;
            WindowRect bounds;
            if (handle == IntPtr.Zero || !GetWindowRect(handle, out bounds))
                throw new InvalidOperationException("A janela do benchmark não foi encontrada.");
            logoStream = Assembly.GetExecutingAssembly().GetManifestResourceStream("MIDETROLogo.gif");
            logo = Image.FromStream(logoStream);
            // A PictureBox animates a GIF by itself.
            Controls.Add(new PictureBox { Dock = DockStyle.Fill, SizeMode = PictureBoxSizeMode.Zoom, Image = logo });
            // 16 px inside the benchmark's top-right corner.
            Location = new Point(bounds.Right - Width - 16, bounds.Top + 16);
            Show();
        }

        protected override void Dispose(bool disposing)
        {
            // The window and its PictureBox go first, so the animation stops before the image.
            base.Dispose(disposing);
            if (disposing && logo != null) logo.Dispose();
            if (disposing && logoStream != null) logoStream.Dispose();
        }
    }
}
