/*
 * A small borderless overlay window that stays above other windows, never takes focus and lets
 * mouse input pass through. It shows the latest telemetry values and the current stage, timer and
 * cycle. The constructor builds fixed-position labels once. UpdateTelemetry and UpdateStage then
 * only replace their text and the temperature colour.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using System.Runtime.InteropServices;

namespace LorreTec
{
    internal sealed class TelemetryOverlayForm : Form
    {
        /// <summary>
        /// Temperature text switches between the success, warning and danger colours by threshold
        /// in UpdateTelemetry.
        /// </summary>
        private static readonly Color OverlayBack = Color.FromArgb(5, 5, 5);
        private static readonly Color OverlaySurface = Color.FromArgb(17, 17, 17);
        private static readonly Color OverlayAccent = Color.FromArgb(255, 112, 22);
        private static readonly Color OverlayText = Color.FromArgb(245, 245, 245);
        private static readonly Color OverlayMuted = Color.FromArgb(166, 166, 166);
        private static readonly Color OverlaySuccess = Color.FromArgb(39, 204, 150);
        private static readonly Color OverlayWarning = Color.FromArgb(251, 188, 65);
        private static readonly Color OverlayDanger = Color.FromArgb(241, 93, 97);

        private Label temperatureValue;
        private Label coreValue;
        private Label memoryValue;
        private Label usageValue;
        private Label fanValue;
        private Label powerValue;
        private Label stageValue;
        private Label cycleValue;
        private Label timerValue;

        [DllImport("user32.dll", SetLastError = true)]
        private static extern bool SetWindowPos(IntPtr handle, IntPtr insertAfter, int x, int y, int width, int height, uint flags);

        public TelemetryOverlayForm()
        {
            Text = "MIDETRO LAB | MONITOR COMPACTO";
            FormBorderStyle = FormBorderStyle.None;
            ClientSize = new Size(610, 126);
            BackColor = OverlayBack;
            ForeColor = OverlayText;
            ShowInTaskbar = false;
            StartPosition = FormStartPosition.Manual;
            TopMost = true;
            Opacity = 0.96;
            Font = new Font("Segoe UI", 8F, FontStyle.Regular, GraphicsUnit.Point);
            BuildOverlay();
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
                // These are the Win32 extended styles WS_EX_NOACTIVATE, WS_EX_TOOLWINDOW and
                // WS_EX_TRANSPARENT. The window is not activated on click, stays out of the task
                // switcher, and passes mouse input to windows below.
                parameters.ExStyle |= 0x08000000 | 0x00000080 | 0x00000020;
                return parameters;
            }
        }

        protected override void OnShown(EventArgs e)
        {
            base.OnShown(e);
            // -1 is HWND_TOPMOST, and the flags are SWP_NOACTIVATE | SWP_SHOWWINDOW. The current
            // bounds are passed, so the window is re-raised without moving or taking focus.
            SetWindowPos(Handle, new IntPtr(-1), Left, Top, Width, Height, 0x0010 | 0x0040);
        }

        /// <summary>
        /// The same topmost call, for callers to repeat once other topmost windows have covered the
        /// overlay; reading Handle creates the window handle if it does not exist yet.
        /// </summary>
        public void KeepAbove()
        {
            SetWindowPos(Handle, new IntPtr(-1), Left, Top, Width, Height, 0x0010 | 0x0040);
        }

        private void BuildOverlay()
        {
            Panel accent = new Panel();
            accent.BackColor = OverlayAccent;
            accent.Dock = DockStyle.Left;
            accent.Width = 5;
            Controls.Add(accent);

            Label brand = MakeLabel("MIDETRO LAB", 9F, FontStyle.Bold, OverlayAccent);
            brand.Location = new Point(18, 10);
            brand.AutoSize = true;
            Controls.Add(brand);

            Label title = MakeLabel("MONITOR DE GPU", 7F, FontStyle.Bold, OverlayMuted);
            title.Location = new Point(86, 13);
            title.AutoSize = true;
            Controls.Add(title);

            // Right-aligned in a 126 px box ending at x = 592, the same right edge as the divider
            // (18 + 574).
            cycleValue = MakeLabel("CICLO 00 / 00", 7F, FontStyle.Bold, OverlayMuted);
            cycleValue.Location = new Point(466, 12);
            cycleValue.Size = new Size(126, 17);
            cycleValue.TextAlign = ContentAlignment.TopRight;
            Controls.Add(cycleValue);

            Panel divider = new Panel();
            divider.BackColor = Color.FromArgb(42, 42, 42);
            divider.Location = new Point(18, 34);
            divider.Size = new Size(574, 1);
            Controls.Add(divider);

            // Columns start 88 to 109 px apart and each value label is 88 px wide, so longer text
            // ends in an ellipsis instead of spilling over.
            AddMetric("TEMP", out temperatureValue, 18);
            AddMetric("CORE", out coreValue, 112);
            AddMetric("MEM", out memoryValue, 213);
            AddMetric("GPU", out usageValue, 322);
            AddMetric("FAN", out fanValue, 410);
            AddMetric("POWER", out powerValue, 498);

            // The stage strip starts at y = 88, below the metric values that end at 58 + 23 = 81.
            Panel stagePanel = new Panel();
            stagePanel.BackColor = OverlaySurface;
            stagePanel.Location = new Point(12, 88);
            stagePanel.Size = new Size(586, 28);
            Controls.Add(stagePanel);

            stageValue = MakeLabel("PREPARANDO AMBIENTE", 7.5F, FontStyle.Bold, OverlayText);
            stageValue.Location = new Point(10, 6);
            stageValue.Size = new Size(420, 17);
            stageValue.AutoEllipsis = true;
            stagePanel.Controls.Add(stageValue);

            timerValue = MakeLabel("00:00:00", 8F, FontStyle.Bold, OverlayAccent);
            timerValue.Location = new Point(474, 5);
            timerValue.Size = new Size(100, 18);
            timerValue.TextAlign = ContentAlignment.TopRight;
            stagePanel.Controls.Add(timerValue);
        }

        /// <summary>
        /// Each metric is a small title at y = 43 over a value label at y = 58; the out parameter
        /// stores the value label in the caller's field.
        /// </summary>
        private void AddMetric(string title, out Label value, int x)
        {
            Label metricTitle = MakeLabel(title, 6.5F, FontStyle.Bold, OverlayMuted);
            metricTitle.Location = new Point(x, 43);
            metricTitle.AutoSize = true;
            Controls.Add(metricTitle);

            value = MakeLabel("--", 10F, FontStyle.Bold, OverlayText);
            value.Location = new Point(x, 58);
            value.Size = new Size(88, 23);
            value.AutoEllipsis = true;
            Controls.Add(value);
        }

        /// <summary>
        /// Each label gets its own Font, and the transparent background lets the form or panel
        /// colour show through.
        /// </summary>
        private Label MakeLabel(string text, float size, FontStyle style, Color color)
        {
            return new Label {
                Text = text,
                Font = new Font("Segoe UI", size, style, GraphicsUnit.Point),
                ForeColor = color,
                BackColor = Color.Transparent
            };
        }

        /// <summary>
        /// Touches controls directly, so it must run on the thread that owns the form. A null
        /// sample leaves the previous values, and a missing reading shows "--".
        /// </summary>
        public void UpdateTelemetry(TelemetrySample sample)
        {
            if (sample == null || IsDisposed) return;
            temperatureValue.Text = Value(sample.Temperature, "0", "°C");
            coreValue.Text = Value(sample.CoreClock, "0", " MHz");
            memoryValue.Text = Value(sample.MemoryClock, "0", " MHz");
            usageValue.Text = Value(sample.GpuUsage, "0", "%");
            fanValue.Text = Value(sample.FanPercent, "0", "%");
            powerValue.Text = sample.PowerWatts.HasValue ? Value(sample.PowerWatts, "0", " W") : Value(sample.PowerPercent, "0", "%");
            // The colour changes only when a temperature is present, so a missing reading keeps
            // the last colour. Below 76 it is success, 76 up to under 86 is warning, and 86 or
            // more is danger; for example, 80 shows as warning.
            if (sample.Temperature.HasValue)
            {
                float temp = sample.Temperature.Value;
                temperatureValue.ForeColor = temp >= 86F ? OverlayDanger : (temp >= 76F ? OverlayWarning : OverlaySuccess);
            }
        }

        /// <summary>
        /// A null or whitespace argument falls back to the same default text the labels start with.
        /// </summary>
        public void UpdateStage(string stage, string timer, string cycle)
        {
            if (IsDisposed) return;
            stageValue.Text = string.IsNullOrWhiteSpace(stage) ? "AGUARDANDO" : stage;
            timerValue.Text = string.IsNullOrWhiteSpace(timer) ? "00:00:00" : timer;
            cycleValue.Text = string.IsNullOrWhiteSpace(cycle) ? "CICLO 00 / 00" : cycle;
        }

        /// <summary>
        /// Unlike TelemetrySample.Live, a missing value shows "--" with no unit, and each suffix
        /// carries its own spacing.
        /// </summary>
        private static string Value(float? value, string format, string suffix)
        {
            if (!value.HasValue) return "--";
            return value.Value.ToString(format) + suffix;
        }
    }
}
