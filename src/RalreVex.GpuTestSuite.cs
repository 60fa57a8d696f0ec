/*
 * Runs a GPU stress suite from the main form. StartRun checks selections and prerequisites, resets
 * per-run state, docks GPU-Z beside the benchmark area, shows the overlay and then runs the
 * configured cycles. RunSuiteAsync starts the monitoring tools once and then runs each enabled
 * benchmark every cycle in a fixed order, passing a running step count for progress. One
 * CancellationTokenSource per run flows through every await, so an operator stop surfaces as
 * OperationCanceledException. The finally block closes the benchmark process, GPU-Z and the
 * overlay and clears the running flag whatever the outcome.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace LorreTec {
    internal sealed partial class MainForm : Form {
        private async void StartRun() {
            // Rejects a second start while a run is active, and waits for GPU detection so gpuInfo
            // is settled before it is logged.
            if (isRunning) return;
            if (hardwareDetectionRunning) {
                MessageBox.Show("Aguarde a detecção da GPU terminar.", "Detectando GPU", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            // Superposition is unchecked instead of aborting, so the run goes on with the other
            // tests; if it was the only selection, the next check stops the run.
            if (useSuperposition.Checked && !superpositionLicense.Checked) {
                MessageBox.Show("O modo Stress do UNIGINE Superposition exige uma chave/licença válida inserida no próprio Superposition.\r\n\r\nA MIDETRO LAB não fornece nem armazena chaves. Como a ativação não foi confirmada, o Superposition será retirado deste loop.", "Superposition não ativado", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                useSuperposition.Checked = false;
            }
            if (!useHeaven.Checked && !useValley.Checked && !useSuperposition.Checked && !useFurmark2.Checked && !useGravityMark.Checked) { MessageBox.Show("Selecione pelo menos um teste.", "MIDETRO LAB  |  GPU TEST SUITE", MessageBoxButtons.OK, MessageBoxIcon.Information); return; }
            // Read after the Superposition box may have been cleared, so the config matches what
            // will actually run.
            SuiteConfig config = ReadConfig();
            if (!File.Exists(gpuzPath)) {
                MessageBox.Show("O GPU-Z é necessário para acompanhar os testes. Instale-o pelo Online Installer e tente novamente.",
                    "GPU-Z não encontrado", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            if (!GpuZSidecarFits(config.Display, 390)) {
                MessageBox.Show("A tela atual não tem área suficiente para o GPU-Z e o benchmark. Use uma tela com pelo menos 1030 × 480 pixels de área útil.",
                    "Área de tela insuficiente", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            // Per-run state is cleared only after every check has passed, so a rejected start
            // keeps the previous run's results and log.
            isRunning = true;
            cancellation = new CancellationTokenSource();
            results.Clear();
            suiteHasWarnings = false;
            windowObservations.Clear();
            telemetrySamples.Clear();
            telemetryConnectionReported = false;
            suiteStarted = DateTime.Now;
            activeLogFile = CreateLogFile();
            SetControlsRunning(true);
            ResetTestStatuses();
            SetStatus("TESTE EM ANDAMENTO", Accent);
            AppendLog("============================================================", Accent, true);
            AppendLog("MIDETRO LAB | GPU TEST SUITE iniciado. Ordem de servico: " + (String.IsNullOrWhiteSpace(config.ServiceOrder) ? "nao informada" : config.ServiceOrder), TextPrimary, true);
            AppendLog("GPU: " + gpuInfo.Name + " | Perfil: " + gpuInfo.Profile + " | Ciclos: " + config.Loops, TextPrimary, true);

            try {
                // Must come before the overlay and the suite: it replaces config.Display with the
                // area left beside GPU-Z, and everything after uses that reduced area.
                await StartGpuZCompanionAsync(config, cancellation.Token);
                ShowTelemetryOverlay(config.Display);
                AppendDiagnostic("EXIBICAO | " + config.Display.Description + " | Monitor: " + config.Display.Monitor);
                await RunSuiteAsync(config, cancellation.Token);
                // finalStatus is the text stored in the report; the on-screen status uses a
                // different wording when there are no warnings.
                string finalStatus = suiteHasWarnings ? "CONCLUIDO COM AVISOS" : "CONCLUIDO";
                SetStatus(suiteHasWarnings ? finalStatus : "TESTE CONCLUIDO", suiteHasWarnings ? Warning : Success);
                currentStage.Text = suiteHasWarnings ? "VERIFIQUE AS ETAPAS COM AVISO" : "SUITE CONCLUIDA";
                stageProgress.Value = 100; totalProgress.Value = 100;
                AppendLog(suiteHasWarnings
                    ? "Ciclos finalizados com avisos. Consulte as etapas e o relatorio."
                    : "Todos os ciclos programados foram finalizados.",
                    suiteHasWarnings ? Warning : Success, true);
                string report = SaveHtmlReport(config, finalStatus); AppendLog("Relatorio salvo em: " + report, Success, true);
            } catch (OperationCanceledException) {
                SetStatus("TESTE INTERROMPIDO", Danger); currentStage.Text = "EXECUCAO INTERROMPIDA"; AppendLog("Execucao encerrada pelo operador.", Danger, true);
                string report = SaveHtmlReport(config, "INTERROMPIDO"); AppendLog("Relatorio parcial salvo em: " + report, Warning, true);
            } catch (Exception ex) {
                SetStatus("ERRO NA EXECUCAO", Danger); currentStage.Text = "ERRO NA EXECUCAO"; AppendLog("Erro inesperado: " + ex.Message, Danger, true);
                SaveHtmlReport(config, "ERRO");
            } finally {
                // Processes and the overlay are closed before isRunning is cleared, so a new run
                // cannot begin while the old windows are still open.
                CloseCurrentProcess();
                CloseGpuZCompanion();
                HideTelemetryOverlay();
                isRunning = false; SetControlsRunning(false); cancellation.Dispose(); cancellation = null;
                // The update prompt is skipped when the form is gone, being disposed or closing
                // for an update.
                if (!IsDisposed && !Disposing && !closingForUpdates) TryPresentUpdate(false);
            }
        }

        /// <summary>
        /// Reuses an already open GPU-Z window or starts one on its sensors tab, measures it,
        /// computes a dock layout for the display's working area and shrinks config.Display to the
        /// space left for the benchmark. Any failure closes the companion and rethrows, so StartRun
        /// sees the original exception.
        /// </summary>
        private async Task StartGpuZCompanionAsync(SuiteConfig config, CancellationToken token) {
            string sensorsArgument = "-tab 2";
            if (!File.Exists(gpuzPath)) throw new InvalidOperationException("GPU-Z não encontrado: " + gpuzPath);
            try {
                // ownsGpuZCompanion records whether the process was started here rather than found
                // already open.
                gpuZCompanionProcess = FindOpenGpuZWindow(); ownsGpuZCompanion = gpuZCompanionProcess == null;
                if (ownsGpuZCompanion) {
                    ProcessStartInfo processInfo = new ProcessStartInfo(gpuzPath, sensorsArgument) {
                        UseShellExecute = false,
                        WorkingDirectory = Path.GetDirectoryName(gpuzPath)
                    };
                    gpuZCompanionProcess = Process.Start(processInfo);
                }
                if (gpuZCompanionProcess == null) throw new InvalidOperationException("Não foi possível abrir o GPU-Z.");
                IntPtr sensorsWindowHandle = await WaitForWindowAsync(gpuZCompanionProcess, token);
                if (sensorsWindowHandle == IntPtr.Zero) throw new InvalidOperationException("A janela do GPU-Z não ficou disponível a tempo.");
                NativeRect originalBounds;
                if (!GetWindowRect(sensorsWindowHandle, out originalBounds)) throw new InvalidOperationException("Não foi possível medir a janela do GPU-Z.");
                // Kept in a field so the window's bounds from before docking are not lost.
                originalGpuZBounds = originalBounds;
                // Width never goes below 300 px: a window measured at 280 px wide is laid out as
                // 300.
                int requestedGpuZWidth = Math.Max(300, originalBounds.Right - originalBounds.Left);
                GpuZDockLayout dockLayout = GpuZDockLayout.Create(config.Display.WorkingArea, requestedGpuZWidth);
                if (!dockLayout.IsUsable) throw new InvalidOperationException("A janela do GPU-Z não cabe ao lado do teste nesta tela.");
                // A process started here already got "-tab 2", so only a reused window needs its
                // tab switched.
                if (!ownsGpuZCompanion) SelectGpuZSensorsTab(sensorsWindowHandle);
                PositionGpuZCompanion(sensorsWindowHandle, dockLayout);
                config.Display = CreateGpuZSidecarDisplay(config.Display, dockLayout);
                config.GpuZSensorsOpened = true;
                AppendDiagnostic("GPU-Z | Sensors selecionado | Area do benchmark: " + config.Display.Width + " x " + config.Display.Height + " px.");
            } catch {
                CloseGpuZCompanion();
                throw;
            }
        }

        /// <summary>
        /// Polls every 150 ms for up to 12 seconds, about 80 tries, and stops early if the process
        /// exits. Returns IntPtr.Zero on timeout or exit; cancellation throws instead.
        /// </summary>
        private async Task<IntPtr> WaitForWindowAsync(Process process, CancellationToken token) {
            DateTime deadline = DateTime.UtcNow.AddSeconds(12);
            while (DateTime.UtcNow < deadline && !ProcessEnded(process)) {
                token.ThrowIfCancellationRequested();
                // Refresh is needed because Process caches MainWindowHandle; errors while the
                // window is still being created are ignored and retried on the next poll.
                try { process.Refresh(); if (process.MainWindowHandle != IntPtr.Zero) return process.MainWindowHandle; } catch { }
                await Task.Delay(150, token);
            }
            return IntPtr.Zero;
        }

        /// <summary>
        /// Each launch is followed by a one-second pause, and cancelling the token cuts those
        /// pauses short.
        /// </summary>
        private async Task StartMonitoringToolsAsync(CancellationToken token) {
            token.ThrowIfCancellationRequested();
            AppendLog("Verificando MSI Afterburner e RTSS...", TextMuted, true);
            StartIfMissing("MSIAfterburner", afterburnerPath); await Task.Delay(1000, token);
            StartIfMissing("RTSS", rtssPath); await Task.Delay(1000, token);
        }

        private async Task RunSuiteAsync(SuiteConfig config, CancellationToken token) {
            await StartMonitoringToolsAsync(token);
            // Counts finished steps across all cycles; each benchmark gets the value before its
            // own increment. With 2 cycles of Heaven and Valley the values passed are 0, 1, 2 and
            // 3, each measured against config.TotalSteps.
            int completed = 0;
            for (int loop = 1; loop <= config.Loops; loop++) {
                token.ThrowIfCancellationRequested();
                SafeUi(delegate { loopStatus.Text = "CICLO " + loop.ToString("00") + " / " + config.Loops.ToString("00"); });
                AppendLog("[CICLO] " + loop + " de " + config.Loops + " iniciado.", Accent, true);
                // The order is fixed here, Heaven, Valley, Superposition, GravityMark, FurMark2,
                // and does not depend on the order of the options on screen.
                if (config.UseHeaven) { await RunBenchmarkAsync(BuildHeaven(config), heavenStatus, completed, config.TotalSteps, token); completed++; }
                if (config.UseValley) { await RunBenchmarkAsync(BuildValley(config), valleyStatus, completed, config.TotalSteps, token); completed++; }
                if (config.UseSuperposition) { await RunBenchmarkAsync(BuildSuperposition(config), superpositionStatus, completed, config.TotalSteps, token); completed++; }
                if (config.UseGravityMark) { await RunBenchmarkAsync(BuildGravityMark(config), gravityMarkStatus, completed, config.TotalSteps, token); completed++; }
                if (config.UseFurmark2) { await RunBenchmarkAsync(BuildFurmark2(config), furmark2Status, completed, config.TotalSteps, token); completed++; }
            }
        }
    }
}
