/*
 * Runs one external benchmark executable as a timed step of a suite. It polls every 250 ms until
 * the operator skips, the process exits, the scheduled seconds pass, or the token cancels, and
 * then classifies, logs and records the outcome in results. State is shared with the rest of the
 * form: currentProcess is guarded by processLock, the skipRequested flag is consumed atomically,
 * and suiteHasWarnings is set on any warning. After a benchmark finishes, RTSS is refreshed and an
 * optional cooldown runs through RunTimedStageAsync, which reuses the same skip flag and stage
 * progress controls.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace LorreTec
{
    internal sealed partial class MainForm : Form
    {
        private async Task RunBenchmarkAsync(BenchmarkDefinition benchmark, Label statusLabel, int completedSteps, int totalSteps, CancellationToken token)
        {
            token.ThrowIfCancellationRequested();
            // A missing executable still counts as a finished step at 0 percent, so total progress
            // advances and the suite can move on to the next benchmark.
            if (!File.Exists(benchmark.Path))
            {
                suiteHasWarnings = true;
                AppendLog("[" + benchmark.Name + "] AVISO: " + benchmark.Name + " nao encontrado. Etapa ignorada.", Warning, true);
                SafeUi(() => SetTestStatus(statusLabel, "NÃO ENCONTRADO", Warning));
                results.Add(DateTime.Now.ToString("s") + " | " + benchmark.Name + " | NAO ENCONTRADO");
                UpdateTotalProgress(completedSteps + 1, totalSteps, 0);
                return;
            }
            SafeUi(() => SetTestStatus(statusLabel, "EXECUTANDO", Accent));
            AppendLog("[" + benchmark.Name + "] Iniciando perfil " + gpuInfo.Profile + " por " + benchmark.Seconds + " segundos.", Accent, true);
            // finalState starts as the failure text, so if anything throws before the loop assigns
            // a state, the finally block logs and records the run as a failure.
            bool skipped = false; bool earlyExit = false; Stopwatch sw = new Stopwatch(); int? exitCode = null;
            Process lastProcess = null; string finalState = "FALHA NA EXECUCAO";

            try
            {
                var start = new ProcessStartInfo(benchmark.Path, benchmark.Arguments)
                {
                    WorkingDirectory = Path.GetDirectoryName(benchmark.Path),
                    UseShellExecute = false,
                    CreateNoWindow = true
                };

                sw.Start();
                // The polling loop reads currentProcess under the same lock, so the assignment is
                // made inside it.
                lock (processLock) currentProcess = lastProcess = Process.Start(start);
                // Process.Start can return null when no new process is started; throwing here
                // keeps finalState as failure.
                if (currentProcess == null) throw new InvalidOperationException("Não foi possível iniciar o benchmark.");
                AppendDiagnostic(benchmark.Name + " | INICIO | PID=" + lastProcess.Id + " | Programado=" + benchmark.Seconds + " s | Executavel=" + benchmark.Path + " | Versao=" + FileVersionInfo.GetVersionInfo(benchmark.Path).FileVersion + " | Argumentos=" + benchmark.Arguments);
                // In preview mode, window placement and the logo overlay are skipped entirely.
                if (!previewMode)
                {
                    await PositionBenchmarkWindowAsync(currentProcess, benchmark, token);
                    // The overlay is attached only if the process survived the placement wait,
                    // which can take up to about 13 s.
                    if (!ProcessEnded(currentProcess))
                    {
                        try
                        {
                            experimentalBrandOverlay = new ExperimentalBrandOverlay(currentProcess); experimentalBrandOverlay.Start();
                            AppendDiagnostic("LOGO | Logo animada sobre " + benchmark.Name + "; teste original intacto; composicao pode afetar desempenho.");
                        }
                        catch (Exception logoEx) { CloseExperimentalLogo(); AppendLog("Logo indisponível. O teste continua normalmente.", Warning, true); AppendDiagnostic("LOGO | " + logoEx.Message); }
                    }
                }

                while (true)
                {
                    token.ThrowIfCancellationRequested();

                    double elapsedSeconds = sw.Elapsed.TotalSeconds;
                    // Exchange reads and clears the flag in one step, so a single skip request
                    // ends exactly one stage.
                    if (Interlocked.Exchange(ref skipRequested, 0) == 1)
                    {
                        skipped = true;
                        finalState = "PULADO PELO OPERADOR";
                        break;
                    }

                    Process process;
                    lock (processLock) process = currentProcess;

                    // Exit is checked before the timeout, so a process that has already exited is
                    // recorded with its exit code rather than being ended by the suite.
                    if (process != null && process.HasExited)
                    {
                        exitCode = process.ExitCode;
                        // For example, an exit at 42.3 s of a 60 s schedule is an early exit,
                        // while an exit noticed at 60.1 s is on time.
                        earlyExit = elapsedSeconds < benchmark.Seconds;
                        finalState = earlyExit ? "PROCESSO ENCERROU ANTES DO TEMPO" : "PROCESSO ENCERROU NO PRAZO";
                        break;
                    }

                    if (elapsedSeconds >= benchmark.Seconds)
                    {
                        finalState = "TEMPO PROGRAMADO ATINGIDO; ENCERRAMENTO PELA SUITE";
                        break;
                    }

                    // Reaching this line implies elapsed < Seconds, so Seconds is positive and the
                    // division is defined; 15 s of 60 gives 25.
                    int percent = Math.Min(100, (int)((elapsedSeconds * 100.0) / benchmark.Seconds));
                    TimeSpan remaining = TimeSpan.FromSeconds(Math.Max(0, benchmark.Seconds - elapsedSeconds));

                    SafeUi(() =>
                    {
                        currentStage.Text = benchmark.Name;
                        timerStatus.Text = remaining.ToString(@"hh\:mm\:ss");
                        stageProgress.Value = percent;
                    });
                    UpdateTotalProgress(completedSteps, totalSteps, percent);

                    // The delay observes the token, so cancellation throws out of the loop into
                    // the finally block.
                    await Task.Delay(250, token);
                }
            }
            finally
            {
                // Runs on a normal break, on an exception and on cancellation; the stopwatch is
                // stopped first so every duration below uses the same elapsed value.
                CloseExperimentalLogo(); sw.Stop();
                // When the suite ended the stage by skip or timeout, this picks up an exit code if
                // the process exited in the meantime.
                if (!token.IsCancellationRequested && exitCode == null && lastProcess != null)
                {
                    try { if (lastProcess.HasExited) exitCode = lastProcess.ExitCode; }
                    catch (InvalidOperationException) { }
                }
                // Cancellation overrides whatever state the loop reached.
                if (token.IsCancellationRequested) finalState = "INTERROMPIDO PELO OPERADOR";
                AppendDiagnostic(benchmark.Name + " | FIM | Motivo=" + finalState + " | " + FormatExecutionDetails(sw.Elapsed.TotalSeconds, benchmark.Seconds, exitCode));
                // Cancelled and failed runs leave by exception and never reach the result line
                // below, so they are recorded here instead.
                if (token.IsCancellationRequested || finalState == "FALHA NA EXECUCAO") results.Add(DateTime.Now.ToString("s") + " | " + benchmark.Name + " | " + finalState + " | " + FormatExecutionDetails(sw.Elapsed.TotalSeconds, benchmark.Seconds, exitCode));
                CloseCurrentProcess();
                // Also ends any process with the benchmark's process name, covering instances that
                // currentProcess does not reference.
                KillByName(benchmark.ProcessName);
            }

            string status;
            Color color;
            // A run ended by timeout with the process still alive has no exit code and counts as
            // completed; a nonzero exit code picked up in the finally block still reports an
            // error.
            if (earlyExit) { status = "ENCERROU ANTES DO TEMPO"; color = Warning; }
            else if (skipped) { status = "PULADO PELO OPERADOR"; color = Warning; }
            else if (exitCode.HasValue && exitCode.Value != 0) { status = "ENCERROU COM ERRO"; color = Warning; }
            else { status = "CONCLUIDO"; color = Success; }
            if (color == Warning) suiteHasWarnings = true;

            SafeUi(() => SetTestStatus(statusLabel, status, color));
            string executionDetails = FormatExecutionDetails(sw.Elapsed.TotalSeconds, benchmark.Seconds, exitCode);
            // The log line carries timing details only for early exits, but the results line
            // always includes them.
            AppendLog("[" + benchmark.Name + "] " + status + (earlyExit ? ". " + executionDetails : "."), color, true);
            results.Add(DateTime.Now.ToString("s") + " | " + benchmark.Name + " | " + status + " | " + executionDetails);
            UpdateTotalProgress(completedSteps + 1, totalSteps, 0);
            await RefreshRtssAsync(token);

            // decimal.ToInt32 truncates the fractional part; a value of zero or less skips the
            // cooldown.
            int cooldown = decimal.ToInt32(cooldownSeconds.Value);
            if (cooldown > 0)
            {
                await RunTimedStageAsync("RESFRIAMENTO APOS " + benchmark.Name, cooldown, token, statusLabel, completedSteps + 1, 0, totalSteps);
                SafeUi(() => SetTestStatus(statusLabel, "AGUARDANDO", TextMuted));
            }
        }

        /// <summary>
        /// Counts down a fixed number of seconds by wall clock, updating the stage controls every
        /// 250 ms until time runs out, the operator skips, or the token cancels. A seconds value of
        /// zero or less never enters the loop, so the division never sees zero.
        /// </summary>
        private async Task RunTimedStageAsync(string name, int seconds, CancellationToken token, Label relatedStatus, int completedSteps, int currentPercent, int totalSteps)
        {
            // Clears any skip left over from the previous stage, so an earlier press does not end
            // this stage immediately.
            Interlocked.Exchange(ref skipRequested, 0);
            DateTime stageStart = DateTime.Now;

            while ((DateTime.Now - stageStart).TotalSeconds < seconds)
            {
                token.ThrowIfCancellationRequested();

                if (Interlocked.Exchange(ref skipRequested, 0) == 1)
                {
                    AppendLog(name + " pulado pelo operador.", Warning, true);
                    break;
                }

                double elapsed = (DateTime.Now - stageStart).TotalSeconds;
                // For example, 7.5 s into a 30 s stage gives 25 percent.
                int percent = Math.Min(100, (int)((elapsed * 100.0) / seconds));
                TimeSpan remaining = TimeSpan.FromSeconds(Math.Max(0, seconds - elapsed));

                SafeUi(() =>
                {
                    currentStage.Text = name;
                    timerStatus.Text = remaining.ToString(@"hh\:mm\:ss");
                    stageProgress.Value = percent;
                    if (relatedStatus != null) SetTestStatus(relatedStatus, "RESFRIANDO", TextMuted);
                });

                await Task.Delay(250, token);
            }
        }

        /// <summary>
        /// If RTSS is running, launches rtssPath with -u and waits up to 12 s, checking every 300
        /// ms, for all RTSS processes to disappear. It then pauses 1 s and starts RTSS again if it
        /// is not running.
        /// </summary>
        private async Task RefreshRtssAsync(CancellationToken token)
        {
            if (previewMode) return;
            if (!File.Exists(rtssPath)) return;

            try
            {
                var rtssProcesses = Process.GetProcessesByName("RTSS");
                if (rtssProcesses.Length > 0)
                {
                    var reload = new ProcessStartInfo(rtssPath, "-u") { UseShellExecute = false };
                    Process.Start(reload);
                    DateTime deadline = DateTime.Now.AddSeconds(12);
                    while (DateTime.Now < deadline && Process.GetProcessesByName("RTSS").Length > 0)
                    {
                        await Task.Delay(300, token);
                    }
                }

                await Task.Delay(1000, token);
                StartIfMissing("RTSS", rtssPath);
            }
            catch (OperationCanceledException)
            {
                throw;
            }
            catch (Exception ex)
            {
                AppendLog("[OSD] Nao foi possivel atualizar o RTSS: " + ex.Message, Warning, true);
            }
        }

        /// <summary>
        /// Polls every 200 ms for up to 12 s for a main window whose client area is at least 300 ×
        /// 200. Smaller or missing windows count as not ready, and exceptions while probing simply
        /// reset the handle.
        /// </summary>
        private async Task PositionBenchmarkWindowAsync(Process process, BenchmarkDefinition benchmark, CancellationToken token)
        {
            IntPtr handle = IntPtr.Zero;
            DateTime deadline = DateTime.UtcNow.AddSeconds(12);

            while (DateTime.UtcNow < deadline && !ProcessEnded(process))
            {
                token.ThrowIfCancellationRequested();
                try
                {
                    process.Refresh();
                    handle = process.MainWindowHandle;
                    NativeRect probe;
                    if (handle != IntPtr.Zero && GetClientRect(handle, out probe) && probe.Right >= 300 && probe.Bottom >= 200)
                    {
                        break;
                    }
                    handle = IntPtr.Zero;
                }
                catch
                {
                    handle = IntPtr.Zero;
                }
                await Task.Delay(200, token);
            }

            // Without a usable window the benchmark keeps running with its resolution arguments,
            // and only an observation is recorded.
            if (handle == IntPtr.Zero)
            {
                RecordWindowObservation(benchmark.Name + ": tamanho da janela não confirmado; parâmetros de resolução enviados.", Warning);
                return;
            }

            // Waits before moving the window, then rereads the handle in case the main window
            // changed during the wait.
            await Task.Delay(500, token);
            token.ThrowIfCancellationRequested();
            if (ProcessEnded(process)) return;

            process.Refresh();
            if (process.MainWindowHandle != IntPtr.Zero) handle = process.MainWindowHandle;

            DisplaySelection display = benchmark.Display;
            bool moved = PositionBenchmarkWindow(handle, display);
            if (!moved) RecordWindowObservation(benchmark.Name + ": o Windows não confirmou o posicionamento da janela.", Warning);
            SetForegroundWindow(handle);
            if (display.GpuZSidecar) AlignGpuZCompanionToBenchmark(handle);
            if (telemetryOverlay != null && !telemetryOverlay.IsDisposed) telemetryOverlay.KeepAbove();
            await Task.Delay(400, token);
            // The companion is aligned a second time after the 400 ms pause, following the
            // benchmark window's final position.
            if (display.GpuZSidecar) AlignGpuZCompanionToBenchmark(handle);
            NativeRect rect;
            if (GetClientRect(handle, out rect))
            {
                // The check requires an exact match of the client width and height with the
                // requested display size.
                bool matches = rect.Right == display.Width && rect.Bottom == display.Height;
                RecordWindowObservation(
                    benchmark.Name + ": área cliente " + rect.Right + " × " + rect.Bottom + " px" + (matches ? " — resolução de janela confirmada." : " — diferente da solicitação; conferir configuração do benchmark."),
                    matches ? Success : Warning);
            }
        }
        /// <summary>
        /// Both handlers call the same update check, passing true at startup and false for the
        /// manual button.
        /// </summary>
        private async void CheckForUpdatesOnStartup() { await CheckUpdatesAsync(true); }
        private async void manualUpdateButton_Click(object sender, EventArgs e) { await CheckUpdatesAsync(false); }
    }
}
