/*
 * Drives MainForm instances off screen to check several things: card detection from a card file,
 * the telemetry report, and the file names of reports and logs. It also checks the benchmark count
 * taken from the settings and the location of every bundled component. Tests that change
 * environment variables or create files save the old values first, then restore them or delete the
 * files in finally. Later tests in the same run therefore see the original state.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Threading;
using System.Windows.Forms;

namespace LorreTec
{
    internal sealed partial class MainForm
    {
        /// <summary>
        /// The GPU-Z stand-in reports the card that the test describes in its own card file.
        /// </summary>
        internal static void VerifyGpuDetection()
        {
            // GetTempFileName creates the empty file; its path reaches the card reader through
            // GPUZ_CARD_FILE.
            string card = Path.GetTempFileName();
            string manifest = Environment.GetEnvironmentVariable(AutoUpdateClient.ManifestSetting);
            try
            {
                Environment.SetEnvironmentVariable("GPUZ_CARD_FILE", card);
                // The started program's automatic update check goes to a closed local port.
                Environment.SetEnvironmentVariable(AutoUpdateClient.ManifestSetting, "http://127.0.0.1:9/");
                // Key=value lines; the shader count is written with a thousands separator to check
                // that it still parses as 1024.
                File.WriteAllText(card, "cardname=Placa de teste\nmemorysize=8192 MB\nmemorytype=GDDR6\n" +
                    "driverversion=31.0.15\nbiosversion=94.02\nnumshadersunified=1,024\n");
                using (MainForm form = new MainForm(false))
                {
                    form.ShowInTaskbar = false;
                    form.StartPosition = FormStartPosition.Manual;
                    form.Location = new Point(-20000, -20000);
                    // Shown starts the detection, as at every start of the program.
                    form.Show();
                    DateTime until = DateTime.Now.AddSeconds(30);
                    // Waits until the default name changes or 30 seconds pass, pumping messages so
                    // the startup detection can finish.
                    while (form.gpuNameValue.Text == "Nao detectada" && DateTime.Now < until) { Application.DoEvents(); Thread.Sleep(10); }
                    GpuEditionTests.Require(form.gpuNameValue.Text == "Placa de teste" && form.gpuMemoryValue.Text == "8192 MB GDDR6" &&
                        form.gpuDriverValue.Text == "31.0.15" && form.gpuInfo.Bios == "94.02" && form.gpuInfo.Shaders == 1024 &&
                        form.gpuProfileValue.Text == "HIGH" && form.gpuInfo.IsDetected, "Startup detection fills the card; 1,024 reads as 1024");
                    form.Hide();

                    // ReadGpuInfo reads the file again on each call, so rewriting the file sets up
                    // the next case; 256 shaders is the lowest count that still gives HIGH.
                    File.WriteAllText(card, "cardname=Placa de teste\nnumshadersunified=256\n");
                    GpuEditionTests.Require(form.ReadGpuInfo().Profile == "HIGH", "HIGH from 256 shaders");
                    // There is no cardname here, so the card is not detected even with a BIOS
                    // version, and absent memory and driver fields read as Nao informado; 255
                    // shaders gives LOW.
                    File.WriteAllText(card, "biosversion=94.02\nnumshadersunified=255\n");
                    GpuInfo blank = form.ReadGpuInfo();
                    GpuEditionTests.Require(blank.Profile == "LOW" && blank.Name == "GPU desconhecida" && !blank.IsDetected &&
                        blank.Memory == "Nao informado" && blank.Driver == "Nao informado", "LOW below 256; blank card fields read as unknown");
                }
            }
            finally
            {
                // Setting null removes the variable for the rest of the run.
                Environment.SetEnvironmentVariable("GPUZ_CARD_FILE", null);
                Environment.SetEnvironmentVariable(AutoUpdateClient.ManifestSetting, manifest);
                File.Delete(card);
            }
        }

        internal static void VerifyReport()
        {
            using (MainForm form = new MainForm(true))
            {
                GpuEditionTests.Require(form.BuildTelemetryReportHtml().Contains("Nao houve amostras de sensores"), "Note when there is no sample");
                // Of the three samples, only the first has watts, and the third's NaN temperature
                // must be left out of the averages.
                form.telemetrySamples.Add(new TelemetrySample { Temperature = 60, PowerWatts = 100, PowerPercent = 80 });
                form.telemetrySamples.Add(new TelemetrySample { Temperature = 70, PowerPercent = 90 });
                form.telemetrySamples.Add(new TelemetrySample { Temperature = float.NaN });
                string telemetry = form.BuildTelemetryReportHtml();
                // All 3 samples are counted, yet the average temperature is (60 + 70) / 2 = 65.0
                // and the maximum is 70.0; 100 W is the highest watts, and with watts present no
                // power limit row appears. Expected numbers use the current culture's format.
                GpuEditionTests.Require(telemetry.Contains("Amostras registradas</td><td>3<") &&
                    telemetry.Contains("Temperatura media</td><td>" + 65.0.ToString("0.0") + " °C") &&
                    telemetry.Contains("Temperatura maxima</td><td>" + 70.0.ToString("0.0") + " °C") &&
                    telemetry.Contains("Consumo maxima</td><td>" + 100.0.ToString("0.0") + " W") &&
                    !telemetry.Contains("Limite de potencia"), "Averages and maxima of valid samples, no power limit beside watts");
                // Removing the only sample with watts makes the report show the power limit row
                // instead, whose average is the single remaining 90 %.
                form.telemetrySamples.RemoveAt(0);
                GpuEditionTests.Require(form.BuildTelemetryReportHtml().Contains("Limite de potencia utilizado media</td><td>" + 90.0.ToString("0.0") + " %"),
                    "Power limit row without watts");

                DateTime started = DateTime.Now;
                // The file names take their timestamp from suiteStarted, so fixing it lets the
                // test predict them.
                form.suiteStarted = started;
                SuiteConfig config = form.ReadConfig();
                // Worked name: "OS/" plus 50 nines has its slash replaced by an underscore and is
                // cut to 40 characters, giving "OS_" plus 37 nines, which is joined to the stamp
                // with an underscore.
                string order = "OS/" + new string('9', 50), cut = "_OS_" + new string('9', 37);
                // A blank order, even a lone space, gives the _SEM_OS suffix.
                config.ServiceOrder = " ";
                string blankReport = form.SaveHtmlReport(config, "CONCLUIDO");
                config.ServiceOrder = order;
                string orderReport = form.SaveHtmlReport(config, "CONCLUIDO");
                try
                {
                    string stamp = started.ToString("yyyyMMdd_HHmmss");
                    GpuEditionTests.Require(Path.GetFileName(blankReport) == stamp + "_SEM_OS.html" &&
                        Path.GetFileName(orderReport) == stamp + cut + ".html" &&
                        File.ReadAllText(orderReport).Contains("CONCLUIDO"), "Report named by start and cleaned order, cut to 40");
                    // CreateLogFile reads the order from the serviceOrder box, not from config, so
                    // the box is set for each case.
                    form.serviceOrder.Text = "";
                    string blankLog = form.CreateLogFile();
                    form.serviceOrder.Text = order;
                    GpuEditionTests.Require(blankLog.EndsWith("_SEM_OS.log") && form.CreateLogFile().EndsWith(cut + ".log") &&
                        Path.GetDirectoryName(blankLog) == Path.GetDirectoryName(blankReport), "Log named as the report, in the same folder");
                }
                finally
                {
                    File.Delete(blankReport);
                    File.Delete(orderReport);
                }
            }

            string preview = Path.GetTempFileName();
            try
            {
                // Runs this executable again as a separate process with --report-preview and the
                // temp path, quoted in case the path holds spaces.
                using (Process process = Process.Start(new ProcessStartInfo(Application.ExecutablePath, "--report-preview \"" + preview + "\"") { UseShellExecute = false }))
                {
                    // Gives the child 60 seconds; if it is killed, its exit code is not 0, so the
                    // check below fails.
                    if (!process.WaitForExit(60000)) process.Kill();
                    string report = File.ReadAllText(preview);
                    GpuEditionTests.Require(process.ExitCode == 0 && report.Contains("DADOS DEMONSTRATIVOS") &&
                        report.Contains("NVIDIA GeForce RTX 3070"), "--report-preview writes the demonstration report");
                }
            }
            finally
            {
                File.Delete(preview);
            }
        }

        internal static void VerifySuiteSettings()
        {
            using (MainForm form = new MainForm(true))
            {
                form.superpositionLicense.Checked = false;
                // The Superposition box stays checked, yet ReadConfig leaves Superposition out
                // while the licence box is unchecked.
                GpuEditionTests.Require(form.useSuperposition.Checked && !form.ReadConfig().UseSuperposition, "Superposition left out without its licence");
                form.superpositionLicense.Checked = true;
                form.useHeaven.Checked = false;
                form.useValley.Checked = false;
                form.loopCount.Value = 4;
                SuiteConfig config = form.ReadConfig();
                // With Heaven and Valley off, three selected benchmarks remain, and 3 × 4 cycles =
                // 12 steps.
                GpuEditionTests.Require(config.UseSuperposition && config.TotalSteps == 12, "Three benchmarks times four cycles make 12 steps");
            }
        }

        internal static void VerifyComponentPaths()
        {
            string components = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Components");
            using (MainForm form = new MainForm(true))
            {
                SuiteConfig config = form.ReadConfig();
                // Two GetDirectoryName calls climb from the executable past its own folder to
                // Components, and the file name must equal ProcessName ignoring case.
                foreach (BenchmarkDefinition definition in new[] { form.BuildHeaven(config), form.BuildValley(config),
                    form.BuildSuperposition(config), form.BuildFurmark2(config), form.BuildGravityMark(config) })
                    GpuEditionTests.Require(Path.GetDirectoryName(Path.GetDirectoryName(definition.Path)) == components && File.Exists(definition.Path) &&
                        string.Equals(Path.GetFileNameWithoutExtension(definition.Path), definition.ProcessName, StringComparison.OrdinalIgnoreCase),
                        definition.Name + " in Components under its process name");
                string[] tools = { form.gpuzPath, form.afterburnerPath, form.rtssPath }, names = { "GPU-Z", "MSIAfterburner", "RTSS" };
                // Tool names are compared exactly, case included, against the parallel names
                // array.
                for (int i = 0; i < tools.Length; i++)
                    GpuEditionTests.Require(Path.GetDirectoryName(Path.GetDirectoryName(tools[i])) == components && File.Exists(tools[i]) &&
                        Path.GetFileNameWithoutExtension(tools[i]) == names[i], names[i] + " in Components under its process name");
            }
        }
    }
}
