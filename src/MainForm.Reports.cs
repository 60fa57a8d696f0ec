/*
 * Builds the end-of-run HTML report from the shared `results` list, `gpuInfo`, the chosen display
 * and `telemetrySamples`, and writes it to a per-user documents folder. It also places benchmark
 * windows and opens folders and web pages through the shell, and it handles closing and disposal.
 * SaveHtmlReport and WriteReportPreview both go through BuildReportHtml, which builds every table
 * row through Row and Html and appends the telemetry section computed by CalculateStats.
 * PrepareBenchmarkWindowAsync polls a started process until it has a main window, then hands the
 * handle to PositionBenchmarkWindow. VerifyGpuConfiguration and VerifyRunnerDiagnostics build a
 * form and assert layouts, benchmark arguments, control states, report text, window geometry and
 * runner logging, throwing through GpuEditionTests.Require on the first failure.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace LorreTec
{
    internal sealed partial class MainForm : Form
    {
        /// <summary>
        /// Uses the invariant culture so the decimal separator is always a dot. For example, 61.25
        /// elapsed seconds gives "Executado=61.3 s". The exit code appears as decimal plus eight
        /// hex digits, so 7 becomes "7 (0x00000007)" and a negative code such as
        /// unchecked((int)0xC0000005) shows as 0xC0000005. A null code produces the "not observed"
        /// wording instead.
        /// </summary>
        private static string FormatExecutionDetails(double elapsed, int seconds, int? exitCode)
        {
            return "Executado=" + elapsed.ToString("0.0", CultureInfo.InvariantCulture) +
                " s / Programado=" + seconds + " s | Saida=" +
                (exitCode.HasValue
                    ? exitCode.Value.ToString(CultureInfo.InvariantCulture) + " (0x" + exitCode.Value.ToString("X8", CultureInfo.InvariantCulture) + ")"
                    : "nao observada antes do encerramento pela suite");
        }

        /// <summary>
        /// The file name is suiteStarted as yyyyMMdd_HHmmss, then an underscore, then the sanitized
        /// service order, with "SEM_OS" when the order is blank. Two saves in the same second for
        /// the same order write the same path, and WriteAllText overwrites the earlier file.
        /// Returns the full path that was written.
        /// </summary>
        private string SaveHtmlReport(SuiteConfig config, string finalStatus)
        {
            var directory = GetReportDirectory();
            Directory.CreateDirectory(directory);
            var safeName = string.IsNullOrWhiteSpace(config.ServiceOrder) ? "SEM_OS" : SafeFileName(config.ServiceOrder);
            var file = Path.Combine(directory, suiteStarted.ToString("yyyyMMdd_HHmmss") + "_" + safeName + ".html");
            File.WriteAllText(file, BuildReportHtml(config, finalStatus), Encoding.UTF8);
            return file;
        }

        /// <summary>
        /// Resets suiteStarted to now and adds a demo line to the shared results list. The preview
        /// therefore also contains any results and telemetry this instance already holds. The
        /// display is replaced by a sidecar layout with a 390-pixel panel, as in a normal run.
        /// </summary>
        internal void WriteReportPreview(string path)
        {
            suiteStarted = DateTime.Now;
            var config = ReadConfig();
            config.ServiceOrder = "DEMONSTRAÇÃO";
            config.Display = CreateGpuZSidecarDisplay(
                config.Display,
                GpuZDockLayout.Create(config.Display.WorkingArea, 390));
            config.GpuZSensorsOpened = true;
            results.Add("DADOS DEMONSTRATIVOS — nenhum teste de carga foi executado nesta prévia.");
            File.WriteAllText(path, BuildReportHtml(config, "DEMONSTRAÇÃO"), Encoding.UTF8);
        }

        /// <summary>
        /// Every free-text value passes through Html before insertion. The exceptions are the
        /// numeric shader count and the status span markup built here. "Fim" is the time the HTML
        /// is built, not a stored end time.
        /// </summary>
        private string BuildReportHtml(SuiteConfig config, string finalStatus)
        {
            var html = new StringBuilder();
            html.Append("<!doctype html><html lang='pt-br'><head><meta charset='utf-8'><title>Relatório de testes da GPU</title>");
            html.Append("<style>body{font-family:Segoe UI,Arial,sans-serif;background:#f4f4f4;color:#242424;margin:0;padding:40px}.card{max-width:900px;margin:auto;background:#fff;padding:36px;border:1px solid #ddd}h1{font-size:26px;margin:0}h2{font-size:13px;letter-spacing:.5px;color:#4b4b4b;margin-top:30px}table{width:100%;border-collapse:collapse}td{padding:10px 0;border-bottom:1px solid #e8e8e8;vertical-align:top}td:first-child{width:35%;padding-right:20px}.muted{color:#646464}.status{font-weight:600;color:#242424}.monitor-note{background:#f5f5f5;border-left:2px solid #999;padding:12px 14px;color:#555}.platform{font-size:11px;color:#777;border-top:1px solid #ddd;margin-top:30px;padding-top:14px}@media print{body{background:#fff;padding:0}.card{border:0;padding:0}tr{break-inside:avoid}}</style></head><body><div class='card'>");
            html.Append("<h1>Relatório de testes da GPU</h1><p class='muted'>Registro de execução e monitoramento</p>");
            html.Append("<h2>IDENTIFICACAO</h2><table>");
            html.Append(Row("Ordem de servico", Html(config.ServiceOrder)));
            html.Append(Row("Inicio", suiteStarted.ToString("dd/MM/yyyy HH:mm:ss")));
            html.Append(Row("Fim", DateTime.Now.ToString("dd/MM/yyyy HH:mm:ss")));
            html.Append(Row("Status", "<span class='status'>" + Html(finalStatus) + "</span>"));
            html.Append("</table><h2>PLACA DE VIDEO</h2><table>");
            html.Append(Row("GPU", Html(gpuInfo.Name)));
            html.Append(Row("Memoria", Html(gpuInfo.Memory)));
            html.Append(Row("Driver", Html(gpuInfo.Driver)));
            html.Append(Row("BIOS", Html(gpuInfo.Bios)));
            html.Append(Row("Shaders", gpuInfo.Shaders.ToString()));
            html.Append(Row("Perfil", Html(gpuInfo.Profile)));
            html.Append(Row("Área aplicada aos testes", Html(config.Display.Description)));
            html.Append(Row("Monitor dos testes", Html(config.Display.Monitor)));
            // The licence row reads as confirmed only when Superposition is in use and the licence
            // flag is set. Any other combination prints the not-used text.
            html.Append(Row("Licenca para Stress do Superposition", config.UseSuperposition && config.HasSuperpositionLicense ? "Confirmada pelo operador" : "Superposition nao utilizado"));
            html.Append("</table><h2>ETAPAS EXECUTADAS</h2><table>");
            // Enumerates results under a lock on the list itself. Other code that takes the same
            // lock cannot change the list while the rows are written.
            lock (results) foreach (var result in results) html.Append("<tr><td>" + Html(result) + "</td></tr>");
            html.Append("</table>");
            html.Append(BuildTelemetryReportHtml());
            html.Append("<p class='platform'>Execução e monitoramento registrados pela plataforma de testes MIDETRO LAB. Este documento não identifica a assistência executora e não constitui certificação ou garantia do hardware.</p></div></body></html>");
            return html.ToString();
        }

        /// <summary>
        /// Returns only a note when no samples exist. Otherwise it writes the sample count and an
        /// average and maximum pair for each metric that has at least one valid value.
        /// </summary>
        private string BuildTelemetryReportHtml()
        {
            var html = new StringBuilder();
            html.Append("<h2>MONITORAMENTO DA GPU</h2>");
            if (telemetrySamples.Count == 0)
            {
                html.Append("<p class='monitor-note'>Nao houve amostras de sensores. Confirme que o MSI Afterburner esta instalado e em execucao com o monitoramento de hardware ativo.</p>");
                return html.ToString();
            }

            var temperature = CalculateStats(item => item.Temperature);
            var coreClock = CalculateStats(item => item.CoreClock);
            var memoryClock = CalculateStats(item => item.MemoryClock);
            var usage = CalculateStats(item => item.GpuUsage);
            var fanPercent = CalculateStats(item => item.FanPercent);
            var fanRpm = CalculateStats(item => item.FanRpm);
            var power = CalculateStats(item => item.PowerWatts);
            var powerPercent = CalculateStats(item => item.PowerPercent);

            html.Append("<p class='monitor-note'>Leitura direta do MSI Afterburner durante o ciclo, com uma amostra por segundo. Os valores medios consideram somente amostras validas.</p><table>");
            html.Append(Row("Amostras registradas", telemetrySamples.Count.ToString()));
            AppendMetricRows(html, "Temperatura", temperature, "°C");
            AppendMetricRows(html, "Clock do nucleo", coreClock, "MHz");
            AppendMetricRows(html, "Clock da memoria", memoryClock, "MHz");
            AppendMetricRows(html, "Uso da GPU", usage, "%");
            AppendMetricRows(html, "Ventoinha", fanPercent, "%");
            AppendMetricRows(html, "Rotacao da ventoinha", fanRpm, "RPM");
            AppendMetricRows(html, "Consumo", power, "W");
            // Power percentage is a fallback. It is printed only when not a single sample had a
            // usable wattage.
            if (!power.HasData)
                AppendMetricRows(html, "Limite de potencia utilizado", powerPercent, "%");
            html.Append("</table>");
            return html.ToString();
        }

        /// <summary>
        /// Makes one pass over telemetrySamples and skips null, NaN and infinite readings. The
        /// first valid reading seeds Maximum, and the sum is kept as a double. For example,
        /// readings 60, null and 70 give Count 2, Average 65 and Maximum 70. With no valid
        /// readings, HasData stays false and Average is left at its default.
        /// </summary>
        private MetricStats CalculateStats(Func<TelemetrySample, float?> selector)
        {
            var stats = new MetricStats();
            double sum = 0;
            for (var i = 0; i < telemetrySamples.Count; i++)
            {
                var value = selector(telemetrySamples[i]);
                if (!value.HasValue || float.IsNaN(value.Value) || float.IsInfinity(value.Value)) continue;
                if (!stats.HasData || value.Value > stats.Maximum) stats.Maximum = value.Value;
                sum += value.Value;
                stats.Count++;
                stats.HasData = true;
            }
            if (stats.Count > 0) stats.Average = sum / stats.Count;
            return stats;
        }

        /// <summary>
        /// Writes nothing for a metric without data, so missing sensors simply drop out of the
        /// table. Values use "0.0" in the current culture, unlike FormatExecutionDetails.
        /// </summary>
        private void AppendMetricRows(StringBuilder html, string label, MetricStats stats, string unit)
        {
            if (!stats.HasData) return;
            html.Append(Row(label + " media", stats.Average.ToString("0.0") + " " + unit));
            html.Append(Row(label + " maxima", stats.Maximum.ToString("0.0") + " " + unit));
        }

        /// <summary>
        /// Only the label is encoded here. The value is inserted as raw HTML, so callers must pass
        /// already encoded or markup-free text.
        /// </summary>
        private string Row(string label, string value) { return "<tr><td class='muted'>" + Html(label) + "</td><td>" + value + "</td></tr>"; }

        /// <summary>
        /// Null, empty or whitespace-only input becomes the placeholder "Nao informado". Anything
        /// else is HTML-encoded with WebUtility.
        /// </summary>
        private string Html(string value)
        {
            return string.IsNullOrWhiteSpace(value) ? "Nao informado" : System.Net.WebUtility.HtmlEncode(value);
        }

        /// <summary>
        /// Resolves to a fixed folder under the user's documents directory but does not create it.
        /// SaveHtmlReport and CreateReportDirectoryStartInfo create it before use.
        /// </summary>
        private string GetReportDirectory()
        {
            return Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.Personal),
                "MIDETRO LAB GPU Test Suite",
                "Relatorios");
        }

        /// <summary>
        /// Opens the folder through the reportDirectoryOpener delegate. Any exception is logged as
        /// a warning and shown with the folder path, so the button never throws into the UI.
        /// </summary>
        private void OpenReportsClicked(object sender, EventArgs e)
        {
            var directory = GetReportDirectory();
            try { reportDirectoryOpener(directory); }
            catch (Exception ex)
            {
                AppendLog("Não foi possível abrir a pasta de relatórios: " + ex.Message, Warning, true);
                MessageBox.Show(this, "Não foi possível abrir a pasta de relatórios.\r\n\r\n" + directory + "\r\n\r\n" + ex.Message,
                    "Relatórios", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
        }

        /// <summary>
        /// Creates the folder first so that opening it works even before any report exists.
        /// UseShellExecute with the "open" verb lets the shell choose the program that shows the
        /// folder.
        /// </summary>
        private static ProcessStartInfo CreateReportDirectoryStartInfo(string directory)
        {
            Directory.CreateDirectory(directory);
            return new ProcessStartInfo(directory) { UseShellExecute = true, Verb = "open" };
        }

        /// <summary>
        /// Disposes the returned Process object at once, which releases only the handle. The opened
        /// window is neither tracked nor waited on.
        /// </summary>
        private static void OpenDirectoryInShell(string directory)
        {
            using (Process.Start(CreateReportDirectoryStartInfo(directory))) { }
        }

        /// <summary>
        /// Any failure to start the browser is shown in an information box that includes the
        /// address to type by hand.
        /// </summary>
        private void OpenInstagramClicked(object sender, EventArgs e)
        {
            try { instagramOpener(CreateInstagramStartInfo()); }
            catch (Exception ex)
            {
                MessageBox.Show(this, "Não foi possível abrir o navegador.\r\n\r\nAcesse: https://www.instagram.com/ralrevex/\r\n\r\n" + ex.Message,
                    "Instagram · @ralrevex", MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
        }

        /// <summary>
        /// Uses a shell-executed start info so the system's default handler opens the address.
        /// </summary>
        private static ProcessStartInfo CreateInstagramStartInfo()
        {
            return new ProcessStartInfo("https://www.instagram.com/ralrevex/") { UseShellExecute = true, Verb = "open" };
        }

        /// <summary>
        /// Disposes the Process wrapper straight away, as OpenDirectoryInShell does.
        /// </summary>
        private static void OpenWebPage(ProcessStartInfo info)
        {
            using (Process.Start(info)) { }
        }

        /// <summary>
        /// Replaces every character the platform forbids in file names with '_' and then keeps at
        /// most the first 40 characters. For example, "OS 12/34" becomes "OS 12_34" on Windows.
        /// </summary>
        private string SafeFileName(string value)
        {
            foreach (var c in Path.GetInvalidFileNameChars()) value = value.Replace(c, '_');
            return value.Length > 40 ? value.Substring(0, 40) : value;
        }

        /// <summary>
        /// Does nothing once the form is disposed. Off the UI thread it queues the action with
        /// BeginInvoke and returns without waiting; on the UI thread it runs inline.
        /// </summary>
        private void SafeUi(Action action)
        {
            if (IsDisposed) return;
            if (InvokeRequired) BeginInvoke(action); else action();
        }

        /// <summary>
        /// Clears the field before disposing, so a second call finds null and does nothing.
        /// </summary>
        private void CloseExperimentalLogo()
        {
            var overlay = experimentalBrandOverlay;
            experimentalBrandOverlay = null;
            if (overlay != null) overlay.Dispose();
        }

        /// <summary>
        /// Prompts only while a run is active. Any answer other than Yes cancels the close. Yes
        /// signals cancellation, closes the running process, the GpuZ companion and the overlay,
        /// and then lets the close continue.
        /// </summary>
        private void MainFormClosing(object sender, FormClosingEventArgs e)
        {
            if (!isRunning) return;
            var answer = MessageBox.Show("Existem testes em andamento. Deseja encerrar tudo e fechar?",
                "MIDETRO LAB  |  GPU TEST SUITE", MessageBoxButtons.YesNo, MessageBoxIcon.Warning);
            if (answer != DialogResult.Yes) { e.Cancel = true; return; }
            if (cancellation != null) cancellation.Cancel();
            CloseCurrentProcess();
            CloseGpuZCompanion();
            HideTelemetryOverlay();
        }

        /// <summary>
        /// Managed resources are released only when disposing is true. The telemetry timer is
        /// stopped before disposal and then nulled so later code sees it as gone. Base disposal
        /// always runs last.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing) StopUpdateChecks();
            if (disposing) CloseExperimentalLogo();
            if (disposing && telemetryTimer != null)
            {
                telemetryTimer.Stop();
                telemetryTimer.Dispose();
                telemetryTimer = null;
            }
            if (disposing) StopLogoAnimation();
            if (disposing && brandLogo != null) brandLogo.Dispose();
            if (disposing && brandLogoStream != null) brandLogoStream.Dispose();
            if (disposing && windowIcon != null) windowIcon.Dispose();
            if (disposing) CloseGpuZCompanion();
            if (disposing) HideTelemetryOverlay();
            base.Dispose(disposing);
        }

        /// <summary>
        /// Uses the screen that holds most of the form and its working area, which leaves out
        /// taskbar space. Size and area come from that same rectangle.
        /// </summary>
        private DisplaySelection ReadDisplaySelection()
        {
            var screen = Screen.FromControl(this);
            return new DisplaySelection
            {
                Id = "auto",
                Width = screen.WorkingArea.Width,
                Height = screen.WorkingArea.Height,
                FillWorkingArea = true,
                WorkingArea = screen.WorkingArea,
                Monitor = screen.DeviceName
            };
        }

        /// <summary>
        /// A width fits only if GpuZDockLayout can split the working area into a usable benchmark
        /// area and panel.
        /// </summary>
        private bool GpuZSidecarFits(DisplaySelection selection, int panelWidth)
        {
            return GpuZDockLayout.Create(selection.WorkingArea, panelWidth).IsUsable;
        }

        /// <summary>
        /// Copies the benchmark part of the layout into a new selection and keeps the original
        /// monitor name. The same rectangle supplies both the size and the working area.
        /// </summary>
        private static DisplaySelection CreateGpuZSidecarDisplay(DisplaySelection selection, GpuZDockLayout layout)
        {
            return new DisplaySelection
            {
                Id = "gpuz-sidecar",
                Width = layout.BenchmarkArea.Width,
                Height = layout.BenchmarkArea.Height,
                FillWorkingArea = true,
                GpuZSidecar = true,
                WorkingArea = layout.BenchmarkArea,
                Monitor = selection.Monitor
            };
        }

        /// <summary>
        /// Waits 450 ms, then polls up to 140 times at 125 ms, about 17.5 seconds in all, for a
        /// main window it can place. It stops early if the process exits or its handle can no
        /// longer be read. After a successful placement it watches the cursor for up to 3 seconds
        /// while the cursor stays inside the window bounds. The catch also absorbs cancellation in
        /// that phase, so the method then returns normally.
        /// </summary>
        private async Task PrepareBenchmarkWindowAsync(Process process, BenchmarkDefinition benchmark, CancellationToken token)
        {
            await Task.Delay(450, token);
            for (var attempt = 0; attempt < 140; attempt++)
            {
                token.ThrowIfCancellationRequested();
                if (process.HasExited) break;
                process.Refresh();
                IntPtr handle;
                try { handle = process.MainWindowHandle; }
                catch (InvalidOperationException) { break; }
                if (handle != IntPtr.Zero && PositionBenchmarkWindow(handle, benchmark.Display))
                {
                    RecordWindowObservation("Janela posicionada em " + benchmark.Display.X + "," +
                        benchmark.Display.Y + " · " + benchmark.Display.Width + "x" +
                        benchmark.Display.Height + " · Area útil: " +
                        benchmark.Display.WorkingArea.Width + "x" +
                        benchmark.Display.WorkingArea.Height + " · " +
                        benchmark.Display.Description, Color.FromArgb(162, 162, 162));
                    try
                    {
                        var cursor = Cursor.Position;
                        var bounds = benchmark.Display.Bounds;
                        var deadline = DateTime.UtcNow.AddSeconds(3);
                        while (DateTime.UtcNow < deadline && !process.HasExited &&
                               cursor.X >= bounds.Left && cursor.X <= bounds.Right &&
                               cursor.Y >= bounds.Top && cursor.Y <= bounds.Bottom)
                        {
                            // Only for framed windows: a cursor within 2 pixels of the top edge is
                            // moved 8 pixels in from the bottom-right corner.
                            if (!benchmark.Display.FillWorkingArea && cursor.Y <= bounds.Top + 2)
                                SetCursorPos(bounds.Right - 8, bounds.Bottom - 8);
                            await Task.Delay(150, token);
                            cursor = Cursor.Position;
                        }
                    }
                    catch { }
                    return;
                }
                await Task.Delay(125, token);
            }
            // Reached only when no attempt placed the window. This records a warning observation,
            // which is also written to the visible log.
            RecordWindowObservation("Nao foi possivel confirmar o posicionamento da janela; o FurMark seguira o monitor principal.", Warning);
        }

        /// <summary>
        /// The target client size is selected.Width by selected.Height. In fill mode the caption,
        /// frame and edge styles are removed, so the window size equals that client size. Otherwise
        /// the rectangle is grown by the frame, first with the DPI-aware API and then with
        /// AdjustWindowRectEx when that entry point is missing or returns false. The window is then
        /// centred in the working area.
        /// </summary>
        private static bool PositionBenchmarkWindow(IntPtr handle, DisplaySelection selected)
        {
            const int GWL_STYLE = -16;
            const int GWL_EXSTYLE = -20;
            const int WsCaption = 0x00C00000, WsSysMenu = 0x00080000, WsThickFrame = 0x00040000,
                WsMinimizeBox = 0x00020000, WsMaximizeBox = 0x00010000;
            const int WsExWindowEdge = 0x00000100, WsExClientEdge = 0x00000200, WsExStaticEdge = 0x00020000;
            const uint SwpNoActivate = 0x0010, SwpFrameChanged = 0x0020, SwpShowWindow = 0x0040;

            var style = GetWindowLong(handle, GWL_STYLE);
            var exStyle = GetWindowLong(handle, GWL_EXSTYLE);
            var clientRect = new NativeRect { Right = selected.Width, Bottom = selected.Height };

            if (selected.FillWorkingArea)
            {
                style &= ~(WsCaption | WsSysMenu | WsThickFrame | WsMinimizeBox | WsMaximizeBox);
                SetWindowLong(handle, GWL_STYLE, style);
                exStyle &= ~(WsExWindowEdge | WsExClientEdge | WsExStaticEdge);
                SetWindowLong(handle, GWL_EXSTYLE, exStyle);
            }
            else
            {
                bool adjusted = false;
                try { adjusted = AdjustWindowRectExForDpi(ref clientRect, style, false, exStyle, GetDpiForWindow(handle)); }
                catch (EntryPointNotFoundException) { }
                if (!adjusted) AdjustWindowRectEx(ref clientRect, style, false, exStyle);
            }
            // After adjustment, Left and Top can be negative, so the size is taken as the
            // difference between the edges rather than from Right and Bottom alone.
            var surfaceWidth = clientRect.Right - clientRect.Left;
            var surfaceHeight = clientRect.Bottom - clientRect.Top;
            // Centring is clamped at the area's left and top edges. For example, a 1530-wide
            // surface in a 1920-wide area starting at 0 gives x = 195, while a surface wider than
            // the area starts at its left edge.
            var x = selected.WorkingArea.Left + Math.Max(0, (selected.WorkingArea.Width - surfaceWidth) / 2);
            var y = selected.WorkingArea.Top + Math.Max(0, (selected.WorkingArea.Height - surfaceHeight) / 2);
            // SwpFrameChanged makes the earlier style changes take effect. The call returns
            // SetWindowPos's success flag, which the caller uses to decide whether to keep
            // polling.
            return SetWindowPos(handle, IntPtr.Zero, x, y, surfaceWidth, surfaceHeight,
                SwpNoActivate | SwpFrameChanged | SwpShowWindow);
        }

        /// <summary>
        /// Every observation goes to the window list and the diagnostic log. Only those passed with
        /// the Warning colour also reach the visible log.
        /// </summary>
        private void RecordWindowObservation(string text, Color color)
        {
            windowObservations.Add(text);
            AppendDiagnostic("JANELA | " + text);
            if (color == Warning) AppendLog("[JANELA] " + text, color, false);
        }

        /// <summary>
        /// Counts one check per benchmark definition. That is 3 areas × 2 panel widths × 2 profiles
        /// × 5 definitions, so 60 configurations, which the final console line reports.
        /// </summary>
        internal static void VerifyGpuConfiguration()
        {
            var checks = 0;
            using (var form = new MainForm(true))
            {
                // The first area starts at negative coordinates, like a monitor placed left of or
                // above the primary one.
                var areas = new[]
                {
                    new Rectangle(-1920, -100, 1920, 1040),
                    new Rectangle(0, 0, 2560, 1400),
                    new Rectangle(3840, 0, 3840, 2120)
                };
                var panelWidths = new[] { 390, 520 };
                var profiles = new[] { "LOW", "HIGH" };
                for (var area = 0; area < areas.Length; area++)
                {
                    var workingArea = areas[area];
                    foreach (var panelWidth in panelWidths)
                        foreach (var profile in profiles)
                        {
                            form.gpuInfo.Profile = profile;
                            var config = form.ReadConfig();
                            // Whatever the profile, ReadConfig must enable the GpuZ sensors and
                            // set the Vulkan API.
                            GpuEditionTests.Require(config.UseGpuZSensors && config.Furmark2Api == "Vulkan", "Fixed mode always GPU-Z + Vulkan");
                            var screen = new DisplaySelection
                            {
                                Width = workingArea.Width,
                                Height = workingArea.Height,
                                WorkingArea = workingArea,
                                FillWorkingArea = true,
                                Monitor = "Synthetic monitor"
                            };
                            var layout = GpuZDockLayout.Create(workingArea, panelWidth);
                            config.Display = CreateGpuZSidecarDisplay(screen, layout);
                            // The benchmark area and panel must meet edge to edge and their widths
                            // must add up to the full working area.
                            GpuEditionTests.Require(layout.IsUsable &&
                                layout.BenchmarkArea.Right == layout.GpuZArea.Left,
                                "No planned gap, including negative monitor origin");
                            GpuEditionTests.Require(layout.BenchmarkArea.Width + layout.GpuZArea.Width == workingArea.Width,
                                "Complete working area covered");
                            GpuEditionTests.Require(config.Display.Width == workingArea.Width - panelWidth &&
                                config.Display.Height == workingArea.Height,
                                "Free area uses actual GPU-Z width");
                            var definitions = new[]
                            {
                                form.BuildHeaven(config), form.BuildValley(config), form.BuildSuperposition(config),
                                form.BuildFurmark2(config), form.BuildGravityMark(config)
                            };
                            foreach (var definition in definitions)
                            {
                                var isFurmark = definition.Name.StartsWith("FURMARK");
                                var isGravityMark = definition.Name.StartsWith("GRAVITY");
                                // Each benchmark family uses its own argument prefix: "--" for
                                // names starting with FURMARK, "-" for GRAVITY, and "-video_" for
                                // the rest. A space after each value is required, so a value
                                // cannot match as the start of a longer number.
                                var prefix = isFurmark ? "--" : isGravityMark ? "-" : "-video_";
                                GpuEditionTests.Require(definition.Arguments.Contains(prefix + "width " + config.Display.Width + " "), definition.Name + " width");
                                GpuEditionTests.Require(definition.Arguments.Contains(prefix + "height " + config.Display.Height + " "), definition.Name + " height");
                                if (isFurmark)
                                {
                                    GpuEditionTests.Require(!definition.Arguments.Contains("--fullscreen") &&
                                        definition.Arguments.Contains("--demo furmark-vk") &&
                                        definition.Arguments.Contains("--title-bar 0"), "Fixed Vulkan, borderless window");
                                    GpuEditionTests.Require(!definition.Arguments.Contains("--furmark-vram-test"),
                                        "Never send OpenGL-only VRAM test to Vulkan");
                                    // The run-time limit passed to the process must be the
                                    // scheduled seconds plus 60.
                                    GpuEditionTests.Require(definition.Arguments.Contains("--max-time " + (definition.Seconds + 60)),
                                        "Failsafe beyond requested duration");
                                    GpuEditionTests.Require(definition.Name == "FURMARK 2",
                                        "Clean benchmark name");
                                }
                                else GpuEditionTests.Require(definition.Arguments.Contains(prefix + "fullscreen 0"),
                                    definition.Name + " windowed");
                                if (!isFurmark && !isGravityMark) GpuEditionTests.Require(
                                    definition.Arguments.Contains("-video_mode -1"), definition.Name + " custom mode");
                                // All definitions must hold the very same Display object, not
                                // copies of it.
                                GpuEditionTests.Require(ReferenceEquals(config.Display, definition.Display),
                                    "All benchmarks share captured area");
                                checks++;
                            }
                        }
                }
                GpuEditionTests.Require(!GpuZDockLayout.Create(new Rectangle(0, 0, 800, 600), 390).IsUsable,
                    "Insufficient screen rejected");
                // Switching the running state on and then off checks that settings lock while
                // reports and the link button stay usable and reachable with the keyboard.
                form.SetControlsRunning(true);
                GpuEditionTests.Require(!form.startButton.Enabled && !form.serviceOrder.Enabled &&
                    !form.superpositionLicense.Enabled, "Settings locked during loop");
                GpuEditionTests.Require(form.reportsButton.Enabled && form.reportsButton.TabStop,
                    "Reports remains available during loop and supports keyboard");
                GpuEditionTests.Require(form.instagramButton.Enabled && form.instagramButton.TabStop,
                    "Instagram supports keyboard and remains available during loop");
                form.SetControlsRunning(false);
                GpuEditionTests.Require(form.startButton.Enabled && form.serviceOrder.Enabled, "Settings restored after loop");
                GpuEditionTests.Require(!ContainsControlText(form, "RESOLUÇÃO DOS TESTES") &&
                    !ContainsControlText(form, "APOIE O PROJETO") &&
                    !ContainsControlText(form, "API DO FURMARK 2"), "Removed controls absent");
                GpuEditionTests.Require(!ContainsControlText(form, "GPU-Z Sensors ao lado\r\nFurMark 2 • Vulkan") &&
                    !ContainsControlText(form, "EXIBIÇÃO AUTOMÁTICA") &&
                    !ContainsControlText(form, "TESTES EM JANELA • ÁREA LIVRE AO LADO DO GPU-Z"),
                    "Automatic-mode labels absent");
                var reportConfig = form.ReadConfig();
                var report = form.BuildReportHtml(reportConfig, "INTERROMPIDO");
                GpuEditionTests.Require(!report.Contains("<img") && !report.Contains("class='brand'") &&
                    report.Contains("plataforma de testes MIDETRO LAB") && report.Contains("INTERROMPIDO"),
                    "Neutral report with subtle platform attribution and real execution status");
                GpuEditionTests.Require(!report.Contains("GPU-Z Sensors lateral") &&
                    !report.Contains("API do FurMark 2") && !report.Contains("painel compacto MIDETRO"),
                    "Report free of redundant automatic-mode details");
                // A 24-byte header matches the notification header layout of a 64-bit process: two
                // 8-byte fields plus a 4-byte code padded to 8-byte alignment.
                GpuEditionTests.Require(Marshal.SizeOf(typeof(NativeNotifyHeader)) == 24,
                    "64-bit GPU-Z tab notification layout");
                // The probe window sits at -20000,-20000 so that it has a real handle without
                // showing on the visible desktop. DoEvents lets it process the resize before
                // GetClientRect reads the exact 1530×1032 client size.
                using (var probe = new Form())
                {
                    probe.ShowInTaskbar = false;
                    probe.StartPosition = FormStartPosition.Manual;
                    probe.Location = new Point(-20000, -20000);
                    probe.Show();
                    var selection = new DisplaySelection
                    {
                        Width = 1530, Height = 1032, WorkingArea = new Rectangle(-20000, -20000, 1530, 1032),
                        FillWorkingArea = true, GpuZSidecar = true
                    };
                    GpuEditionTests.Require(PositionBenchmarkWindow(probe.Handle, selection), "Synthetic borderless placement");
                    Application.DoEvents();
                    NativeRect client;
                    GpuEditionTests.Require(GetClientRect(probe.Handle, out client) &&
                        client.Right == 1530 && client.Bottom == 1032, "Exact free-area client pixels");
                    probe.Hide();
                }
                VerifyRunnerDiagnostics(form);
                VerifyReportsButton(form);
                VerifyInstagramButton(form);
            }
            Console.WriteLine("CONFIGURATION TESTS OK | " + checks + " benchmark configurations | Vulkan without OpenGL VRAM flag | clean interface/report | monotonic runtime | native early exit 0/7, timer, skip and cancellation diagnostics | registry paths | native window geometry");
        }

        /// <summary>
        /// Sends diagnostics to a temp file and sets cooldown to zero, then runs this executable as
        /// the benchmark with "--runner-fixture" arguments. The assertions expect "0 n" to end
        /// early with exit code n and "5000 0" to outlast a 1-second schedule.
        /// </summary>
        private static void VerifyRunnerDiagnostics(MainForm form)
        {
            var log = Path.GetTempFileName();
            try
            {
                form.activeLogFile = log;
                form.cooldownSeconds.Value = 0;
                // Both code 0 and code 7 end long before the 60 s schedule, so each must be
                // reported as an early exit with a warning.
                foreach (var code in new[] { 0, 7 })
                {
                    var definition = new BenchmarkDefinition
                    {
                        Name = "FIXTURE", Path = Application.ExecutablePath,
                        ProcessName = "MIDETRO_Nonexistent_Test_Process", Seconds = 60,
                        Display = form.ReadDisplaySelection(), Arguments = "--runner-fixture 0 " + code
                    };
                    PumpTask(form.RunBenchmarkAsync(definition, form.furmark2Status, 0, 1,
                        CancellationToken.None));
                    GpuEditionTests.Require(form.results[form.results.Count - 1].Contains("ENCERROU ANTES DO TEMPO") &&
                        form.results[form.results.Count - 1].Contains("Saida=" + code + " (0x"),
                        "Early exit observed even when code is zero");
                    GpuEditionTests.Require(form.suiteHasWarnings && form.currentProcess == null,
                        "Early exit warns and disposes process");
                }

                // Warnings are cleared so the timer case can show that reaching the scheduled time
                // raises none.
                form.suiteHasWarnings = false;
                var timed = new BenchmarkDefinition
                {
                    Name = "FIXTURE TIMER", Path = Application.ExecutablePath,
                    ProcessName = "MIDETRO_Nonexistent_Test_Process", Seconds = 1,
                    Display = form.ReadDisplaySelection(), Arguments = "--runner-fixture 5000 0"
                };
                PumpTask(form.RunBenchmarkAsync(timed, form.furmark2Status, 0, 1, CancellationToken.None));
                GpuEditionTests.Require(!form.suiteHasWarnings && form.currentProcess == null &&
                    form.results[form.results.Count - 1].Contains("CONCLUIDO") &&
                    form.results[form.results.Count - 1].Contains("Saida=nao observada"),
                    "Timer completes without falsely treating forced cleanup as a crash");

                // A thread-pool timer requests a skip after 400 ms. The run must then end as
                // skipped by the operator and raise a warning.
                using (var skipTimer = new System.Threading.Timer(delegate { form.RequestFixtureSkip(); }, null, 400, Timeout.Infinite))
                {
                    PumpTask(form.RunBenchmarkAsync(timed, form.furmark2Status, 0, 1, CancellationToken.None));
                    GpuEditionTests.Require(form.suiteHasWarnings && form.currentProcess == null &&
                        form.results[form.results.Count - 1].Contains("PULADO PELO OPERADOR"),
                        "Manual skip is distinct from an early process exit");
                }

                using (var cancellation = new CancellationTokenSource())
                {
                    var longRun = new BenchmarkDefinition
                    {
                        Name = "FIXTURE CANCEL", Path = Application.ExecutablePath,
                        ProcessName = "MIDETRO_Nonexistent_Test_Process", Seconds = 60,
                        Display = form.ReadDisplaySelection(), Arguments = "--runner-fixture 5000 0"
                    };
                    // Cancels after 500 ms. The resulting OperationCanceledException is expected
                    // and swallowed, and the assertions then check cleanup and the logged reason.
                    cancellation.CancelAfter(500);
                    try
                    {
                        PumpTask(form.RunBenchmarkAsync(longRun, form.furmark2Status, 0, 1,
                            cancellation.Token));
                    }
                    catch (OperationCanceledException) { }
                    GpuEditionTests.Require(form.currentProcess == null &&
                        form.results[form.results.Count - 1].Contains("INTERROMPIDO PELO OPERADOR"),
                        "Cancellation logged and fixture cleaned up");
                }

                // The diagnostic file must hold the arguments, the scheduled time, the hex exit
                // code and every termination reason produced above.
                var diagnostic = File.ReadAllText(log);
                GpuEditionTests.Require(diagnostic.Contains("Argumentos=--runner-fixture") &&
                    diagnostic.Contains("Programado=60 s") &&
                    diagnostic.Contains("Saida=7 (0x00000007)") &&
                    diagnostic.Contains("Motivo=INTERROMPIDO PELO OPERADOR") &&
                    diagnostic.Contains("Motivo=PULADO PELO OPERADOR") &&
                    diagnostic.Contains("Motivo=TEMPO PROGRAMADO ATINGIDO"),
                    "Diagnostic contains parameters, expected/actual runtime, exit code, termination reason");
                GpuEditionTests.Require(FormatExecutionDetails(61.25, 60, null).Contains("Executado=61.3 s") &&
                    FormatExecutionDetails(1, 60, unchecked((int)0xC0000005)).Contains("0xC0000005"),
                    "Culture-independent seconds and native crash code formatting");
            }
            finally
            {
                // Runs even when an assertion throws, so the form stops writing to the temp log
                // before the file is deleted.
                form.activeLogFile = null;
                File.Delete(log);
            }
        }

        /// <summary>
        /// Pumps the message loop instead of blocking, so continuations posted back to this
        /// thread's WinForms context can run. GetResult then rethrows any failure as its original
        /// exception, not wrapped in an AggregateException.
        /// </summary>
        private static void PumpTask(Task task)
        {
            while (!task.IsCompleted) { Application.DoEvents(); Thread.Sleep(10); }
            task.GetAwaiter().GetResult();
        }

        /// <summary>
        /// Sets the flag to 1 atomically, because the request can come from a timer thread rather
        /// than the UI thread.
        /// </summary>
        private void RequestFixtureSkip() { Interlocked.Exchange(ref skipRequested, 1); }
    }
}
