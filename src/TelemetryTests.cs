/*
 * Writes the monitoring block file itself, in the layout the reader expects. It then checks three
 * users of that file: MainForm's telemetry tick, AfterburnerHardwareMonitor.TryReadGpu0 and the
 * overlay form's labels. The block is written again before each case and deleted in finally, so no
 * reading survives into another test.
 */
using System;
using System.Drawing;
using System.IO;
using System.Reflection;
using System.Text;
using System.Windows.Forms;

namespace LorreTec
{
    internal sealed partial class MainForm
    {
        /// <summary>
        /// The shared memory named MAHMSharedMemory, as Linux keeps it; the tests write the block
        /// themselves, so no monitoring program runs.
        /// </summary>
        private const string MonitoringBlockFile = "/dev/shm/MAHMSharedMemory";
        /// <summary>
        /// This is the signature the reader checks first; a block written with any other value
        /// reads as no data.
        /// </summary>
        private const uint MonitoringSignature = 0x4D41484D;

        /// <summary>
        /// Lays the block out as MSI Afterburner does: the 32-byte header, then one 1324-byte entry
        /// per reading.
        /// </summary>
        private static void WriteMonitoringBlock(uint signature, params (uint Source, uint Gpu, float Value, string Name, string Units)[] readings)
        {
            // File.Create truncates an existing block, so each call replaces all earlier readings.
            using (BinaryWriter writer = new BinaryWriter(File.Create(MonitoringBlockFile)))
            {
                // Eight uint fields make the 32-byte header; the count goes fourth, and the values
                // 32 and 1324 equal the header and entry sizes written here.
                foreach (uint field in new uint[] { signature, 0x20000, 32, (uint)readings.Length, 1324, 1000, 0, 0 }) writer.Write(field);
                foreach (var reading in readings)
                {
                    // Name, units and three empty texts each go in a zero-padded 260-byte slot; a
                    // text longer than 260 ASCII bytes makes GetBytes throw.
                    foreach (string text in new[] { reading.Name, reading.Units, "", "", "" })
                    {
                        byte[] fixedText = new byte[260];
                        Encoding.ASCII.GetBytes(text, 0, text.Length, fixedText, 0);
                        writer.Write(fixedText);
                    }
                    // The value is followed by two zero floats and then three uints: zero, GPU
                    // index, source id. Worked size: 5 × 260 + 3 × 4 + 3 × 4 = 1324.
                    writer.Write(reading.Value);
                    writer.Write(0f);
                    writer.Write(0f);
                    foreach (uint field in new uint[] { 0, reading.Gpu, reading.Source }) writer.Write(field);
                }
            }
        }

        internal static void VerifyLiveTelemetry()
        {
            using (MainForm form = new MainForm(true))
            {
                try
                {
                    WriteMonitoringBlock(MonitoringSignature, (0, 0, 76, "GPU temperature", "C"), (32, 0, 1830, "Core clock", "MHz"));
                    // Called directly, so each call is exactly one tick.
                    form.TelemetryTick(null, EventArgs.Empty);
                    // Readings absent from the block show as --; 76 °C is where the warning colour
                    // begins, and while isRunning is false no sample is stored.
                    GpuEditionTests.Require(form.telemetryLive.Text == "TEMP 76 °C   |   CORE 1830 MHz   |   MEM -- MHz   |   GPU -- %   |   FAN -- %   |   POWER -- %" &&
                        form.telemetryLive.ForeColor == Warning && form.telemetrySamples.Count == 0,
                        "Live text of the sample, warning colour from 76 °C, nothing stored while idle");
                    form.isRunning = true;
                    form.TelemetryTick(null, EventArgs.Empty);
                    form.TelemetryTick(null, EventArgs.Empty);
                    // Splitting on the connection message gives exactly 2 parts when it occurs
                    // once, so the second tick must not log it again.
                    GpuEditionTests.Require(form.telemetrySamples.Count == 2 &&
                        form.liveLog.Text.Split(new[] { "[MONITOR] MSI Afterburner conectado" }, StringSplitOptions.None).Length == 2,
                        "Samples stored during a run, connection logged once");
                    File.Delete(MonitoringBlockFile);
                    // Deleting the file in the middle of a run checks that a missing block stores
                    // nothing, rather than an empty sample.
                    form.TelemetryTick(null, EventArgs.Empty);
                    GpuEditionTests.Require(form.telemetryLive.Text == "MSI AFTERBURNER: AGUARDANDO DADOS DOS SENSORES" &&
                        form.telemetrySamples.Count == 2, "Without the block the line waits and nothing is stored");
                }
                finally
                {
                    form.isRunning = false;
                    File.Delete(MonitoringBlockFile);
                }
            }
        }

        internal static void VerifyMonitorReading()
        {
            try
            {
                // GPU 0 readings are matched by source id, except VRAM, which is matched by the
                // name Memory usage; the GPU 1 entries, 99 and 999, must not override them.
                WriteMonitoringBlock(MonitoringSignature,
                    (0, 0, 64, "GPU temperature", "C"), (16, 0, 48, "Fan speed", "%"), (17, 0, 1450, "Fan tachometer", "RPM"),
                    (32, 0, 1830, "Core clock", "MHz"), (34, 0, 7000, "Memory clock", "MHz"), (48, 0, 97, "GPU usage", "%"),
                    (96, 0, 87, "Power percent", "%"), (97, 0, 118, "Power", "W"), (81, 0, 3412, "Memory usage", "MB"),
                    (0, 1, 99, "GPU temperature", "C"), (81, 1, 999, "Memory usage", "MB"));
                TelemetrySample sample = AfterburnerHardwareMonitor.TryReadGpu0();
                GpuEditionTests.Require(sample != null && sample.Temperature == 64 && sample.FanPercent == 48 && sample.FanRpm == 1450 &&
                    sample.CoreClock == 1830 && sample.MemoryClock == 7000 && sample.GpuUsage == 97 && sample.PowerPercent == 87 &&
                    sample.PowerWatts == 118 && sample.VramUsageMb == 3412, "Values by source id, VRAM by name in MB, GPU 1 ignored");

                // The out-of-range 3e38 and the NaN must read as missing, and Memory usage in GB
                // is ignored rather than converted; usage 50 keeps the sample non-null.
                WriteMonitoringBlock(MonitoringSignature, (0, 0, 3e38f, "GPU temperature", "C"), (32, 0, float.NaN, "Core clock", "MHz"),
                    (48, 0, 50, "GPU usage", "%"), (81, 0, 2048, "Memory usage", "GB"));
                sample = AfterburnerHardwareMonitor.TryReadGpu0();
                GpuEditionTests.Require(sample != null && !sample.Temperature.HasValue && !sample.CoreClock.HasValue &&
                    sample.GpuUsage == 50 && !sample.VramUsageMb.HasValue, "3e38 and NaN left null, VRAM only in MB");

                WriteMonitoringBlock(MonitoringSignature, (16, 0, 48, "Fan speed", "%"), (97, 0, 118, "Power", "W"));
                // Fan and power readings alone are not enough for TryReadGpu0 to return a sample.
                GpuEditionTests.Require(AfterburnerHardwareMonitor.TryReadGpu0() == null, "Fan and power alone make no sample");

                WriteMonitoringBlock(0xDEAD, (0, 0, 64, "GPU temperature", "C"), (32, 0, 1830, "Core clock", "MHz"));
                GpuEditionTests.Require(AfterburnerHardwareMonitor.TryReadGpu0() == null, "Dead block read as no data");
            }
            finally
            {
                File.Delete(MonitoringBlockFile);
            }
        }

        internal static void VerifyTelemetryOverlay()
        {
            using (TelemetryOverlayForm overlay = new TelemetryOverlayForm())
            {
                // The labels are private, so they are read by field name through reflection;
                // renaming those fields breaks this test at run time.
                Func<string, Label> label = name => (Label)typeof(TelemetryOverlayForm)
                    .GetField(name, BindingFlags.Instance | BindingFlags.NonPublic).GetValue(overlay);
                Color[] colours = new Color[3];
                // Boundary values: 75.9 is just below the warning level, 76 reaches it and 86
                // reaches danger.
                float[] temperatures = { 75.9f, 76f, 86f };
                for (int i = 0; i < temperatures.Length; i++)
                {
                    overlay.UpdateTelemetry(new TelemetrySample { Temperature = temperatures[i], PowerWatts = 118, PowerPercent = 87 });
                    colours[i] = label("temperatureValue").ForeColor;
                }
                GpuEditionTests.Require(colours[0] == Success && colours[1] == Warning && colours[2] == Danger,
                    "Temperature colours: 75.9 success, 76 warning, 86 danger");
                GpuEditionTests.Require(label("powerValue").Text == "118 W", "Watts shown before percent");
                // Without watts the percent is shown, rounded: 87.4 becomes 87%.
                overlay.UpdateTelemetry(new TelemetrySample { Temperature = 70, PowerPercent = 87.4f });
                GpuEditionTests.Require(label("powerValue").Text == "87%", "Percent when there are no watts");

                overlay.UpdateStage("HEAVEN", "00:01:00", "CICLO 01 / 02");
                // A lone space, null and an empty string all count as blank for their fields.
                overlay.UpdateStage(" ", null, "");
                GpuEditionTests.Require(label("stageValue").Text == "AGUARDANDO" && label("timerValue").Text == "00:00:00" &&
                    label("cycleValue").Text == "CICLO 00 / 00", "Blank stage values show their placeholders");
            }
        }
    }
}
