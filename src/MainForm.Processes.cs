/*
 * Builds the form's themed combo boxes and buttons, reads GPU details from an XML dump written by
 * the program at gpuzPath, and turns the form's controls into a SuiteConfig and into per-benchmark
 * command lines whose quality flags follow the detected HIGH or LOW profile. Helpers find, place
 * and close external processes. currentProcess is guarded by processLock, and gpuZCompanionProcess
 * is either closed or restored depending on ownsGpuZCompanion. A timer handler pulls telemetry
 * samples, colors them by temperature and stores them only while isRunning is set. Log lines go to
 * the on-screen log on the UI thread and, when asked, to activeLogFile under a lock on results, a
 * lock that AppendDiagnostic also takes.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using System.Xml;

namespace LorreTec
{
    internal sealed partial class MainForm : Form
    {
        /// <summary>
        /// Creates a drop-down list that cannot be typed into and is painted by the handler below.
        /// A non-empty values array starts at index 0, while an empty one leaves SelectedIndex at
        /// -1.
        /// </summary>
        private ComboBox MakeComboBox(string[] values, int width)
        {
            var combo = new ComboBox
            {
                BackColor = Surface2,
                ForeColor = TextPrimary,
                FlatStyle = FlatStyle.Flat,
                DropDownStyle = ComboBoxStyle.DropDownList,
                DrawMode = DrawMode.OwnerDrawFixed,
                ItemHeight = 20,
                Font = UiFont(8.5f, FontStyle.Regular),
                Width = width
            };
            combo.Items.AddRange(values);
            if (combo.Items.Count > 0) combo.SelectedIndex = 0;
            // Because DrawMode is OwnerDrawFixed, this handler is the only thing that paints the
            // items. The selected item gets a fixed dark gray background and all others get
            // Surface2.
            combo.DrawItem += (sender, e) =>
            {
                // Index is -1 when the box paints with no item, and reading Items[-1] would throw,
                // so nothing is drawn then.
                if (e.Index < 0) return;
                var selected = (e.State & DrawItemState.Selected) == DrawItemState.Selected;
                // Each brush is created and disposed per draw call through using, so no GDI brush
                // outlives the paint.
                using (var back = new SolidBrush(selected ? Color.FromArgb(45, 45, 45) : Surface2))
                    e.Graphics.FillRectangle(back, e.Bounds);
                using (var text = new SolidBrush(TextPrimary))
                    e.Graphics.DrawString(combo.Items[e.Index].ToString(), combo.Font, text, e.Bounds.X + 4, e.Bounds.Y + 2);
                e.DrawFocusRectangle();
            };
            return combo;
        }

        /// <summary>
        /// Applies the shared button look. The height is fixed at 32 whatever width is passed, and
        /// the border is a light orange only when background equals Accent, otherwise a neutral
        /// gray.
        /// </summary>
        private void ConfigureButton(FlatButton button, string text, Color background, Color foreground, int width)
        {
            button.Text = text;
            button.BackColor = background;
            button.ForeColor = foreground;
            button.Width = width;
            button.Height = 32;
            button.Font = UiFont(8.5f, FontStyle.Bold);
            button.FlatStyle = FlatStyle.Flat;
            button.FlatAppearance.BorderSize = 1;
            button.FlatAppearance.BorderColor = background == Accent ? Color.FromArgb(255, 158, 76) : Color.FromArgb(58, 58, 58);
            button.Cursor = Cursors.Hand;
        }

        /// <summary>
        /// The dump is read on a thread-pool thread so the window stays responsive, and after the
        /// await the code resumes on the UI thread, where UpdateGpuCard, SetStatus and AppendLog
        /// run. The button stays disabled for the whole detection.
        /// </summary>
        private async void DetectGpuClicked(object sender, EventArgs e)
        {
            detectButton.Enabled = false;
            SetStatus("Detectando GPU", Warning);
            try
            {
                // gpuInfo is replaced only when ReadGpuInfo returns, so on any exception the
                // previous value and card stay as they were.
                gpuInfo = await Task.Run(() => ReadGpuInfo());
                UpdateGpuCard();
                SetStatus(gpuInfo.Profile == "HIGH" ? "GPU HIGH" : "GPU LOW", Warning);
                // IsDetected only reflects whether a card name was found. The profile is still set
                // from the shader count, which is 0 and therefore LOW when that tag is missing.
                if (gpuInfo.IsDetected)
                    AppendLog("GPU detectada: " + gpuInfo.Name + " | Perfil para testes: " + gpuInfo.Profile, Success, true);
                else
                    AppendLog("GPU desconhecida. Perfil padrao com 25600 shaders.", Warning, true);
            }
            catch (Exception exception)
            {
                // Any failure ends here, including a missing executable, a dump that was never
                // written, or XML that fails to load.
                SetStatus("ERRO NA DETECCAO", Danger);
                MessageBox.Show(exception.Message, "GPU-Z nao detectado de forma confiavel", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                AppendLog("Nenhuma GPU foi preenchida automaticamente: " + exception.Message, Warning, true);
            }
            finally { detectButton.Enabled = !isRunning; }
        }

        /// <summary>
        /// Runs off the UI thread and touches no controls. It launches the program with -dump,
        /// polls for the file, then parses it. Its finally block runs on success and on every
        /// exception.
        /// </summary>
        private GpuInfo ReadGpuInfo()
        {
            if (!File.Exists(gpuzPath))
                throw new FileNotFoundException("GPU-Z nao encontrado no caminho configurado.", gpuzPath);

            // The "N" GUID format gives 32 hex digits with no dashes, so each call gets its own
            // dump path and parallel calls cannot read each other's file.
            string tempFile = Path.Combine(Path.GetTempPath(), "midetro_gpuz_" + Guid.NewGuid().ToString("N") + ".xml");
            Process process = null;
            try
            {
                // If Start throws, process stays null and the cleanup below skips the process
                // steps and only tries the file.
                process = Process.Start(new ProcessStartInfo(gpuzPath, "-dump \"" + tempFile + "\"")
                {
                    UseShellExecute = false,
                    WorkingDirectory = Path.GetDirectoryName(gpuzPath)
                });
                // The deadline is 45 s of wall-clock time, and with a 300 ms sleep per pass that
                // is roughly 150 checks before giving up.
                DateTime until = DateTime.Now.AddSeconds(45);
                while (DateTime.Now < until)
                {
                    if (File.Exists(tempFile))
                    {
                        string content;
                        // The file may still be locked or half written while the program writes
                        // it, so a read failure counts as "not ready yet".
                        try { content = File.ReadAllText(tempFile); }
                        catch { content = ""; }
                        // The shader-count tag is the sign that the dump is complete. If it never
                        // appears, the loop simply runs out and parsing goes ahead with whatever
                        // file exists.
                        if (content.IndexOf("numshadersunified", StringComparison.OrdinalIgnoreCase) >= 0) break;
                    }
                    Thread.Sleep(300);
                }
                // After the wait, only a missing file is reported here. A partial file reaches
                // Load, which can throw an XmlException to the caller.
                if (!File.Exists(tempFile))
                    throw new InvalidOperationException("O arquivo de deteccao do GPU-Z nao foi criado.");

                var document = new XmlDocument();
                document.Load(tempFile);
                var info = new GpuInfo();
                // Each call tries its tag names in the order given and takes the first one with
                // non-blank text, ignoring case.
                info.Name = FirstXmlValue(document, "cardname", "name");
                info.Memory = CombineMemory(FirstXmlValue(document, "memorysize", "memsize", "memory"), FirstXmlValue(document, "memorytype", "memtype"));
                info.Driver = FirstXmlValue(document, "driverversion", "driver");
                info.Bios = FirstXmlValue(document, "biosversion");
                int shaders;
                // Digits are stripped out before parsing, so "2,560" becomes 2560. A blank or
                // overlong value makes TryParse fail and leaves shaders at 0.
                int.TryParse(OnlyDigits(FirstXmlValue(document, "numshadersunified")), out shaders);
                info.Shaders = shaders;
                // The cutoff is inclusive: 256 shaders gives HIGH and 255 gives LOW.
                info.Profile = shaders >= 256 ? "HIGH" : "LOW";
                // IsDetected is computed before the placeholder name is filled in, so it still
                // tells whether the dump named a card.
                info.IsDetected = !string.IsNullOrWhiteSpace(info.Name);
                if (!info.IsDetected) info.Name = "GPU desconhecida";
                // Memory and Driver get a placeholder when empty, but Bios is left as an empty
                // string.
                if (string.IsNullOrWhiteSpace(info.Memory)) info.Memory = "Nao informado";
                if (string.IsNullOrWhiteSpace(info.Driver)) info.Driver = "Nao informado";
                return info;
            }
            finally
            {
                // Cleanup first asks GPU-Z to close and kills it after 1.5 s, then releases the
                // Process and deletes the dump. Errors here are swallowed so they never replace the
                // method's result or exception.
                try
                {
                    if (process != null && !process.HasExited)
                    {
                        process.CloseMainWindow();
                        if (!process.WaitForExit(1500)) process.Kill();
                    }
                }
                catch { }
                try { if (process != null) process.Dispose(); }
                catch { }
                try { if (File.Exists(tempFile)) File.Delete(tempFile); }
                catch { }
            }
        }

        /// <summary>
        /// For each candidate name, finds the first element anywhere in the document whose local
        /// name matches that name in lower case. It returns that element's trimmed text when
        /// non-blank and otherwise moves on to the next name, not to later elements of the same
        /// name. It returns "" when nothing matches, never null.
        /// </summary>
        private string FirstXmlValue(XmlDocument document, params string[] names)
        {
            foreach (string name in names)
            {
                // translate folds only A–Z to lower case, so the comparison ignores ASCII case
                // only. The name is placed inside a quoted XPath literal.
                XmlNode node = document.SelectSingleNode("//*[translate(local-name(), 'ABCDEFGHIJKLMNOPQRSTUVWXYZ', 'abcdefghijklmnopqrstuvwxyz')='" + name.ToLowerInvariant() + "']");
                if (node != null && !string.IsNullOrWhiteSpace(node.InnerText)) return node.InnerText.Trim();
            }
            return "";
        }

        /// <summary>
        /// Joins size and type with one space, so "8192 MB" and "GDDR6" give "8192 MB GDDR6". If
        /// either is blank the other is returned unchanged, which is "" when both are blank.
        /// </summary>
        private string CombineMemory(string size, string type)
        {
            if (string.IsNullOrWhiteSpace(size)) return type;
            if (string.IsNullOrWhiteSpace(type)) return size;
            return size + " " + type;
        }

        /// <summary>
        /// Keeps only characters that char.IsDigit accepts, in order. A null input is treated as
        /// empty and yields "".
        /// </summary>
        private string OnlyDigits(string text)
        {
            var builder = new StringBuilder();
            foreach (char character in text ?? "")
                if (char.IsDigit(character)) builder.Append(character);
            return builder.ToString();
        }

        /// <summary>
        /// Reads the controls, so it has to be called on the UI thread. Minute fields become
        /// seconds (15 gives 900), and decimal.ToInt32 drops any fractional part.
        /// </summary>
        private SuiteConfig ReadConfig()
        {
            return new SuiteConfig
            {
                Loops = decimal.ToInt32(loopCount.Value),
                HeavenSeconds = decimal.ToInt32(heavenMinutes.Value) * 60,
                ValleySeconds = decimal.ToInt32(valleyMinutes.Value) * 60,
                SuperpositionSeconds = decimal.ToInt32(superpositionMinutes.Value) * 60,
                Furmark2Seconds = decimal.ToInt32(furmark2Minutes.Value) * 60,
                GravityMarkSeconds = decimal.ToInt32(gravityMarkMinutes.Value) * 60,
                CooldownSeconds = decimal.ToInt32(cooldownSeconds.Value),
                UseHeaven = useHeaven.Checked,
                UseValley = useValley.Checked,
                UseSuperposition = useSuperposition.Checked && superpositionLicense.Checked,
                HasSuperpositionLicense = superpositionLicense.Checked,
                UseFurmark2 = useFurmark2.Checked,
                UseGravityMark = useGravityMark.Checked,
                Furmark2Api = "Vulkan",
                ServiceOrder = serviceOrder.Text.Trim(),
                Display = ReadDisplaySelection(),
                UseGpuZSensors = true
            };
        }

        /// <summary>
        /// Returns the first process named GPU-Z that is still running and has a main window, or
        /// null if there is none or the lookup fails. The caller owns the returned Process and must
        /// dispose it, and every other Process found is disposed here.
        /// </summary>
        private Process FindOpenGpuZWindow()
        {
            Process fallback = null;
            try
            {
                Process[] processes = Process.GetProcessesByName("GPU-Z");
                foreach (Process process in processes)
                {
                    bool keepReference = false;
                    try
                    {
                        // Refresh is needed so HasExited and MainWindowHandle reflect the current
                        // state instead of values cached when the list was taken.
                        process.Refresh();
                        if (fallback == null && !process.HasExited && process.MainWindowHandle != IntPtr.Zero)
                        {
                            fallback = process;
                            keepReference = true;
                        }
                    }
                    catch { }
                    finally
                    {
                        // Only the single kept reference survives the loop, including when
                        // checking a process throws.
                        if (!keepReference) process.Dispose();
                    }
                }
            }
            catch { }
            return fallback;
        }

        /// <summary>
        /// Looks up the first tab-control child of the given window and throws with a user-facing
        /// message if there is none.
        /// </summary>
        private static void SelectGpuZSensorsTab(IntPtr window)
        {
            IntPtr tabHandle = FindWindowEx(window, IntPtr.Zero, "SysTabControl32", null);
            if (tabHandle == IntPtr.Zero)
                throw new InvalidOperationException("Feche o GPU-Z já aberto para que a suíte o inicie diretamente em Sensors.");
            // The first message goes to the tab control with 1 as its wParam.
            SendMessage(tabHandle, 0x130C, new IntPtr(1), IntPtr.Zero);
            var selection = new NativeNotifyHeader
            {
                Window = tabHandle,
                Id = new IntPtr(GetDlgCtrlID(tabHandle)),
                Code = -551
            };
            // The header holds the tab control handle, its dialog control id and a code, and is
            // sent by reference to the parent window with the same id as wParam.
            SendMessage(window, 0x004E, selection.Id, ref selection);
        }

        /// <summary>
        /// Moves the window to the left edge of GpuZArea and the top of MonitorArea. SWP_NOSIZE
        /// makes the zero width and height ignored, so the size is kept. It does nothing if the
        /// rectangle cannot be read or its width is not positive.
        /// </summary>
        private static void PositionGpuZCompanion(IntPtr handle, GpuZDockLayout layout)
        {
            NativeRect current;
            if (!GetWindowRect(handle, out current)) return;
            int width = current.Right - current.Left;
            if (width <= 0) return;
            // Passing IntPtr.Zero without SWP_NOZORDER also places the window at the top of the
            // z-order.
            SetWindowPos(handle, IntPtr.Zero, layout.GpuZArea.Left, layout.MonitorArea.Top, 0, 0, SWP_NOSIZE | SWP_NOACTIVATE | SWP_SHOWWINDOW);
        }

        /// <summary>
        /// Docks the companion window against the right edge of the benchmark window, tops aligned
        /// and overlapping by 1 px. A benchmark rectangle with Right 1280 and Top 0 puts the
        /// companion at (1279, 0). The z-order is kept, and any failure is ignored.
        /// </summary>
        private void AlignGpuZCompanionToBenchmark(IntPtr benchmarkHandle)
        {
            // Returns early when there is no companion or it has exited, so a closed companion is
            // never moved.
            if (gpuZCompanionProcess == null || ProcessEnded(gpuZCompanionProcess)) return;
            try
            {
                gpuZCompanionProcess.Refresh();
                IntPtr gpuZHandle = gpuZCompanionProcess.MainWindowHandle;
                NativeRect benchmarkRect, gpuZRect;
                if (gpuZHandle == IntPtr.Zero || !GetWindowRect(benchmarkHandle, out benchmarkRect) || !GetWindowRect(gpuZHandle, out gpuZRect)) return;
                int width = gpuZRect.Right - gpuZRect.Left;
                if (width <= 0) return;
                SetWindowPos(gpuZHandle, IntPtr.Zero, benchmarkRect.Right - 1, benchmarkRect.Top, 0, 0, SWP_NOSIZE | SWP_NOZORDER | SWP_NOACTIVATE | SWP_SHOWWINDOW);
            }
            catch { }
        }

        /// <summary>
        /// A running process of that name counts as present wherever it came from, and a missing
        /// file is only logged, never thrown.
        /// </summary>
        private void StartIfMissing(string processName, string path)
        {
            if (Process.GetProcessesByName(processName).Length > 0)
            {
                AppendLog(processName + " ja esta em execucao.", TextMuted, true);
                return;
            }
            if (!File.Exists(path))
            {
                AppendLog("AVISO: " + processName + " nao encontrado em " + path, Warning, true);
                return;
            }
            // Shell execute starts the program from its own folder.
            Process.Start(new ProcessStartInfo(path) { UseShellExecute = true, WorkingDirectory = Path.GetDirectoryName(path) });
            AppendLog(processName + " iniciado.", Success, true);
        }

        /// <summary>
        /// HIGH gives multisample 3 with ultra quality and extreme tessellation, and LOW gives
        /// multisample 0, low quality and tessellation off. Seconds is the suite's time budget for
        /// this stage.
        /// </summary>
        private BenchmarkDefinition BuildHeaven(SuiteConfig config)
        {
            string quality = gpuInfo.Profile == "HIGH" ? "-video_multisample 3 -extern_define ,RELEASE,LANGUAGE_EN,QUALITY_ULTRA,TESSELLATION_EXTREME" : "-video_multisample 0 -extern_define ,RELEASE,LANGUAGE_EN,QUALITY_LOW,TESSELLATION_DISABLED";
            // The quality string has no trailing space, but UnigineDisplayArguments begins with
            // one, so the tokens stay separate.
            return new BenchmarkDefinition { Display = config.Display, Name = "HEAVEN", Path = heavenPath, ProcessName = "heaven", Seconds = config.HeavenSeconds, Arguments = "-project_name Heaven -data_path ../ -engine_config ../data/heaven_4.0.cfg -system_script heaven/unigine.cpp -sound_app openal -video_app direct3d11 " + quality + UnigineDisplayArguments(config) + " -extern_plugin ,GPUMonitor" };
        }

        private BenchmarkDefinition BuildSuperposition(SuiteConfig config)
        {
            string quality = gpuInfo.Profile == "HIGH" ? "-shaders_quality 3 -textures_quality 2 -dof 1 -motion_blur 1" : "-shaders_quality 0 -textures_quality 0 -dof 0 -motion_blur 0";
            // The program's own stress limit is 60 s longer than the budget: 10 minutes gives
            // Seconds 600 and -stress_duration 660.
            int duration = config.SuperpositionSeconds + 60;
            return new BenchmarkDefinition { Display = config.Display,
                Name = "SUPERPOSITION",
                Path = superpositionPath,
                ProcessName = "superposition",
                Seconds = config.SuperpositionSeconds,
                Arguments = "-stress_duration " + duration + " -preset 0 -video_app direct3d11 -video_vsync 0 " + quality + UnigineDisplayArguments(config) + " -console_command \"world_load superposition/superposition && render_manager_create_textures 1\" -project_name Superposition -extern_plugin GPUMonitor -mode 2 -sound 0 -tooltips 1"
            };
        }

        private BenchmarkDefinition BuildValley(SuiteConfig config)
        {
            // Same HIGH/LOW split as Heaven, plus a shader quality console command, with the
            // define list and plugin name quoted.
            string quality = gpuInfo.Profile == "HIGH" ? "-video_multisample 3 -console_command \"render_shaders 3\" -extern_define \",RELEASE,LANGUAGE_EN,QUALITY_ULTRA,TESSELLATION_EXTREME\"" : "-video_multisample 0 -console_command \"render_shaders 0\" -extern_define \",RELEASE,LANGUAGE_EN,QUALITY_LOW,TESSELLATION_DISABLED\"";
            return new BenchmarkDefinition { Display = config.Display, Name = "VALLEY", Path = valleyPath, ProcessName = "Valley", Seconds = config.ValleySeconds, Arguments = "-project_name Valley -data_path ../ -engine_config ../data/valley_1.0.cfg -system_script valley/unigine.cpp -sound_app openal -video_app direct3d11 " + quality + UnigineDisplayArguments(config) + " -extern_plugin \",GPUMonitor\"" };
        }

        private BenchmarkDefinition BuildGravityMark(SuiteConfig config)
        {
            // The asteroid count follows the profile, and the profile is also added to the stage
            // name, for example "GRAVITYMARK - LOW".
            string preset = gpuInfo.Profile == "HIGH" ? "-asteroids 1m" : "-asteroids 200k";
            return new BenchmarkDefinition { Display = config.Display, Name = "GRAVITYMARK - " + gpuInfo.Profile, Path = gravityMarkPath, ProcessName = "GravityMark", Seconds = config.GravityMarkSeconds, Arguments = "-direct3d11 -width " + config.Display.Width + " -height " + config.Display.Height + " " + preset + " -fullscreen 0 -vsync 0 -raster 0 -meshlet 0 -raytracing 0 -temporal 0 -lod 0 -fps 1 -info 1 -sensors 0 -benchmark 1 -count 9999 -close 0" };
        }

        private BenchmarkDefinition BuildFurmark2(SuiteConfig config)
        {
            // As with Superposition, the built-in time limit is the budget plus 60 s, so 5 minutes
            // gives --max-time 360.
            int furmarkDuration = config.Furmark2Seconds + 60;
            string chart = "--width " + config.Display.Width + " --height " + config.Display.Height + (gpuInfo.Profile == "HIGH" ? " --msaa 4" : " --msaa 1");
            // The title bar is turned off only when the display choice fills the working area.
            return new BenchmarkDefinition { Display = config.Display, Name = "FURMARK 2", Path = furmark2Path, ProcessName = "furmark", Seconds = config.Furmark2Seconds, Arguments = "--demo furmark-vk --hpgfx 1 " + chart + " --title-bar " + (config.Display.FillWorkingArea ? "0" : "1") + " --vsync 0 --max-time " + furmarkDuration + " --no-score-box" };
        }

        /// <summary>
        /// Windowed mode at the selected display size with vsync off. The leading space is required
        /// because callers append this directly after other flags.
        /// </summary>
        private string UnigineDisplayArguments(SuiteConfig config)
        {
            return " -video_mode -1 -video_fullscreen 0 -video_width " + config.Display.Width + " -video_height " + config.Display.Height + " -video_vsync 0";
        }

        /// <summary>
        /// Each finished step counts as 100 points plus the current step's percent, all divided by
        /// the step count. With 2 of 5 done and 50% into the third, (200 + 50) / 5 = 50. Integer
        /// division truncates, the result is capped at 100, and a step count of 0 or less gives 0.
        /// </summary>
        private void UpdateTotalProgress(int completedSteps, int totalSteps, int currentPercent)
        {
            int total = totalSteps <= 0 ? 0 : Math.Min(100, ((completedSteps * 100) + currentPercent) / totalSteps);
            SafeUi(delegate { totalProgress.Value = total; });
        }

        /// <summary>
        /// The overlay's stage text is refreshed on every tick, even when no sample arrives.
        /// </summary>
        private void TelemetryTick(object sender, EventArgs e)
        {
            if (telemetryOverlay != null && !telemetryOverlay.IsDisposed)
                telemetryOverlay.UpdateStage(currentStage.Text, timerStatus.Text, loopStatus.Text);

            TelemetrySample sample = AfterburnerHardwareMonitor.TryReadGpu0();
            // With no sample the handler shows a waiting message and returns, so nothing is
            // colored, pushed to the overlay or stored.
            if (sample == null)
            {
                telemetryLive.Text = "MSI AFTERBURNER: AGUARDANDO DADOS DOS SENSORES";
                telemetryLive.ForeColor = TextMuted;
                return;
            }

            telemetryLive.Text = sample.ToLiveText();
            if (sample.Temperature.HasValue)
            {
                float temperature = sample.Temperature.Value;
                // 86 °C and above is Danger, 76 up to 86 is Warning, and below 76 is Success, so
                // 80 gives Warning. A sample with no temperature uses Accent.
                telemetryLive.ForeColor = temperature >= 86 ? Danger : temperature >= 76 ? Warning : Success;
            }
            else telemetryLive.ForeColor = Accent;

            if (telemetryOverlay != null && !telemetryOverlay.IsDisposed)
                telemetryOverlay.UpdateTelemetry(sample);

            // Samples are kept only during a run, while the live label and overlay keep updating
            // when idle.
            if (!isRunning) return;
            telemetrySamples.Add(sample);
            // The flag makes the connection message appear once for as long as it stays set.
            if (!telemetryConnectionReported)
            {
                telemetryConnectionReported = true;
                AppendLog("[MONITOR] MSI Afterburner conectado. Temperaturas e clocks estao sendo registrados a cada segundo.", Success, true);
            }
        }

        /// <summary>
        /// Any earlier overlay is closed first, so only one exists. It sits 18 px inside the
        /// bottom-right corner of the working area, and its left edge is clamped to area.Left. An
        /// area of 1920×1040 at the origin with a 300×120 overlay puts it at (1602, 902).
        /// </summary>
        private void ShowTelemetryOverlay(DisplaySelection display)
        {
            HideTelemetryOverlay();
            telemetryOverlay = new TelemetryOverlayForm();
            Rectangle area = display.WorkingArea;
            telemetryOverlay.Location = new Point(Math.Max(area.Left, area.Right - telemetryOverlay.Width - 18), area.Bottom - telemetryOverlay.Height - 18);
            telemetryOverlay.UpdateStage("PREPARANDO AMBIENTE", "00:00:00", "CICLO 00 / " + loopCount.Value.ToString("00"));
            telemetryOverlay.Show();
            AppendLog("[MONITOR] Painel compacto ativado. O benchmark continuara em primeiro plano sem ser minimizado.", Accent, true);
        }

        /// <summary>
        /// Close and Dispose errors are ignored, and the field is cleared so later null checks skip
        /// the overlay.
        /// </summary>
        private void HideTelemetryOverlay()
        {
            if (telemetryOverlay == null) return;
            try { telemetryOverlay.Close(); } catch { }
            try { telemetryOverlay.Dispose(); } catch { }
            telemetryOverlay = null;
        }

        private void StopClicked(object sender, EventArgs e)
        {
            if (!isRunning || cancellation == null) return;
            var result = MessageBox.Show("Deseja encerrar o teste atual? O benchmark em execucao sera fechado e um relatorio parcial sera salvo.", "Encerrar testes", MessageBoxButtons.YesNo, MessageBoxIcon.Warning);
            if (result != DialogResult.Yes) return;
            // The benchmark process is closed straight away instead of waiting for the next token
            // check. The call in StartRun's finally then finds currentProcess null and
            // returns.
            cancellation.Cancel();
            CloseCurrentProcess();
        }

        /// <summary>
        /// Can be reached from the Stop button and from the run's own cleanup. The lock and the
        /// null reset make the second caller find nothing to do. The process first gets a close
        /// request and is killed if it is still alive after 1.8 s.
        /// </summary>
        private void CloseCurrentProcess()
        {
            CloseExperimentalLogo();
            lock (processLock)
            {
                if (currentProcess == null) return;
                try { if (!currentProcess.HasExited) { currentProcess.CloseMainWindow(); if (!currentProcess.WaitForExit(1800)) currentProcess.Kill(); } }
                catch { }
                try { currentProcess.Dispose(); } catch { }
                currentProcess = null;
            }
        }

        /// <summary>
        /// The field is cleared before anything else, so AlignGpuZCompanionToBenchmark sees null
        /// right away. A companion this code started is closed or killed. For one that was already
        /// open, the saved bounds are restored only if their width is positive. The Process object
        /// is disposed in both cases.
        /// </summary>
        private void CloseGpuZCompanion()
        {
            Process process = gpuZCompanionProcess;
            gpuZCompanionProcess = null;
            if (process == null) return;
            try
            {
                if (!process.HasExited)
                {
                    if (ownsGpuZCompanion)
                    {
                        process.CloseMainWindow();
                        if (!process.WaitForExit(1500)) process.Kill();
                    }
                    else if (originalGpuZBounds.Right > originalGpuZBounds.Left)
                    {
                        // A instancia do GPU-Z ja estava aberta: retorna sua janela original.
                        SetWindowPos(process.MainWindowHandle, IntPtr.Zero,
                            originalGpuZBounds.Left, originalGpuZBounds.Top,
                            originalGpuZBounds.Right - originalGpuZBounds.Left,
                            originalGpuZBounds.Bottom - originalGpuZBounds.Top,
                            SWP_NOZORDER | SWP_NOACTIVATE);
                    }
                }
            }
            catch { }
            finally { try { process.Dispose(); } catch { } }
        }

        /// <summary>
        /// A null process, or one whose state cannot be read, is treated as ended.
        /// </summary>
        private bool ProcessEnded(Process process)
        {
            if (process == null) return true;
            try { return process.HasExited; }
            catch { return true; }
        }

        /// <summary>
        /// Kills every process with that name at once, with no close request first. Each Process
        /// object is disposed, and all errors are ignored.
        /// </summary>
        private void KillByName(string processName)
        {
            try
            {
                Process[] processes = Process.GetProcessesByName(processName);
                foreach (Process process in processes)
                {
                    try { if (!process.HasExited) process.Kill(); }
                    catch { }
                    finally { process.Dispose(); }
                }
            }
            catch { }
        }

        private void UpdateGpuCard()
        {
            // The profile label is green for HIGH and amber for anything else.
            SafeUi(delegate
            {
                gpuNameValue.Text = gpuInfo.Name;
                gpuMemoryValue.Text = gpuInfo.Memory;
                gpuDriverValue.Text = gpuInfo.Driver;
                gpuProfileValue.Text = gpuInfo.Profile;
                gpuProfileValue.ForeColor = gpuInfo.Profile == "HIGH" ? Success : Warning;
            });
        }

        private void SetControlsRunning(bool running)
        {
            // The update button also stays off while an update check is in progress, whether or
            // not a run is active.
            updateButton.Enabled = !running && !updateChecking;
            startButton.Enabled = !running;
            detectButton.Enabled = !running;
            skipButton.Enabled = running;
            stopButton.Enabled = running;
            loopCount.Enabled = !running;
            heavenMinutes.Enabled = !running;
            valleyMinutes.Enabled = !running;
            superpositionMinutes.Enabled = !running;
            superpositionLicense.Enabled = !running;
            furmark2Minutes.Enabled = !running;
            gravityMarkMinutes.Enabled = !running;
            cooldownSeconds.Enabled = !running;
            useHeaven.Enabled = !running;
            useValley.Enabled = !running;
            useSuperposition.Enabled = !running;
            useFurmark2.Enabled = !running;
            useGravityMark.Enabled = !running;
            serviceOrder.Enabled = !running;
        }

        /// <summary>
        /// The stage labels follow the checkboxes as they are now, not a saved SuiteConfig. The
        /// cycle counter is padded to two digits, so a loop count of 3 shows "CICLO 00 / 03".
        /// </summary>
        private void ResetTestStatuses()
        {
            SetTestStatus(heavenStatus, useHeaven.Checked ? "AGUARDANDO" : "DESATIVADO", TextMuted);
            SetTestStatus(valleyStatus, useValley.Checked ? "AGUARDANDO" : "DESATIVADO", TextMuted);
            SetTestStatus(superpositionStatus, useSuperposition.Checked ? "AGUARDANDO" : "DESATIVADO", TextMuted);
            SetTestStatus(furmark2Status, useFurmark2.Checked ? "AGUARDANDO" : "DESATIVADO", TextMuted);
            SetTestStatus(gravityMarkStatus, useGravityMark.Checked ? "AGUARDANDO" : "DESATIVADO", TextMuted);
            loopStatus.Text = "CICLO 00 / " + loopCount.Value.ToString("00");
            currentStage.Text = "PREPARANDO AMBIENTE";
            timerStatus.Text = "00:00:00";
            stageProgress.Value = 0;
            totalProgress.Value = 0;
        }

        private void SetTestStatus(Label label, string value, Color color)
        {
            label.Text = value;
            label.ForeColor = color;
        }

        private void SetStatus(string value, Color color)
        {
            // Returns quietly while appStatus does not exist yet.
            if (appStatus == null) return;
            appStatus.Text = value;
            appStatus.ForeColor = color;
            // The background is the same color at alpha 32, a faint tint of the text color.
            appStatus.BackColor = Color.FromArgb(32, color);
        }

        /// <summary>
        /// Safe to call from any thread. A worker-thread call posts itself back through BeginInvoke
        /// and returns, so the file write happens once, during the UI-thread call.
        /// </summary>
        private void AppendLog(string message, Color color, bool save)
        {
            if (liveLog.InvokeRequired)
            {
                liveLog.BeginInvoke(new Action<string, Color, bool>(AppendLog), message, color, save);
                return;
            }
            else
            {
                string line = "[" + DateTime.Now.ToString("HH:mm:ss") + "] " + message;
                // Moving the caret to the end makes SelectionColor apply to the text appended
                // next, and the color is then reset so later text is not tinted.
                liveLog.SelectionStart = liveLog.TextLength;
                liveLog.SelectionColor = color;
                liveLog.AppendText(line + Environment.NewLine);
                liveLog.SelectionColor = TextMuted;
                liveLog.ScrollToCaret();
            }

            if (save && !string.IsNullOrWhiteSpace(activeLogFile))
            {
                try
                {
                    // The lock on results serializes these appends with AppendDiagnostic. The file
                    // line carries the full date, while the screen shows only the time. Write
                    // errors are ignored so logging never stops a run.
                    lock (results) File.AppendAllText(activeLogFile, "[" + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + "] " + message + Environment.NewLine, Encoding.UTF8);
                }
                catch { }
            }
        }

        /// <summary>
        /// Creates the report folder but not the file. The name is the current time as
        /// yyyyMMdd_HHmmss, an underscore, and the cleaned service order, or SEM_OS when the field
        /// is blank.
        /// </summary>
        private string CreateLogFile()
        {
            string dir = GetReportDirectory();
            Directory.CreateDirectory(dir);
            string safeOrder = string.IsNullOrWhiteSpace(serviceOrder.Text) ? "SEM_OS" : SafeFileName(serviceOrder.Text);
            return Path.Combine(dir, DateTime.Now.ToString("yyyyMMdd_HHmmss") + "_" + safeOrder + ".log");
        }

        /// <summary>
        /// Writes only to the log file, tagged as diagnostic, and does nothing when no run log is
        /// active.
        /// </summary>
        private void AppendDiagnostic(string message)
        {
            if (string.IsNullOrWhiteSpace(activeLogFile)) return;
            try
            {
                lock (results) File.AppendAllText(activeLogFile, "[" + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + "] [DIAGNOSTICO] " + message + Environment.NewLine, Encoding.UTF8);
            }
            catch { }
        }
    }
}
