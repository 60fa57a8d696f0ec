/*
 * Builds the main window of a GPU test suite. The constructor sets the window's size, colors, font
 * and icon, builds the interface, starts update checks, and creates a one-second telemetry timer.
 * In preview mode it fills the controls with fixed sample data: a sample GPU, progress values,
 * test statuses, a telemetry line and log entries. In that mode it does not start the timer or
 * queue hardware detection. Otherwise it starts the timer and, on Shown, runs GPU detection after
 * the logo animation begins. The fields hold the interface controls, the running process and its
 * lock object, cancellation sources, results, telemetry samples and update-check state.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using System.Collections.Generic;
using Timer = System.Windows.Forms.Timer;

namespace LorreTec {
    internal sealed partial class MainForm : Form {
        /// <summary>
        /// Readonly, so it is set only in the constructor; it chooses between the sample-data path
        /// and the live timer and detection path.
        /// </summary>
        readonly bool previewMode;
        Image brandLogo;
        Stream brandLogoStream;
        Icon windowIcon;
        PictureBox brandLogoView;
        EventHandler brandLogoFrameChanged;
#pragma warning disable CS0649
        Label gpuNameValue, gpuMemoryValue, gpuDriverValue, gpuProfileValue, appStatus, loopStatus, timerStatus;
        Label heavenStatus, valleyStatus, superpositionStatus, furmark2Status, gravityMarkStatus, currentStage;
        RichTextBox liveLog;
        NumericUpDown loopCount, heavenMinutes, valleyMinutes, superpositionMinutes, furmark2Minutes;
        NumericUpDown gravityMarkMinutes, cooldownSeconds;
        CheckBox useHeaven, useValley, useSuperposition, useFurmark2, useGravityMark;
        CheckBox superpositionLicense;
        ToolTip superpositionLicenseHelp;
        TextBox serviceOrder;
        FlatButton startButton, skipButton, stopButton, detectButton;
        AccentProgressBar stageProgress, totalProgress;
        Label telemetryLive;
        Timer telemetryTimer;
        TelemetryOverlayForm telemetryOverlay;
        Process gpuZCompanionProcess;
        bool ownsGpuZCompanion;
        NativeRect originalGpuZBounds;
        CancellationTokenSource cancellation;
        Process currentProcess;
        /// <summary>
        /// A private lock object, readonly so every lock on it uses the same instance.
        /// </summary>
        readonly object processLock = new object();
        int skipRequested;
        bool isRunning;
        bool suiteHasWarnings;
        ExperimentalBrandOverlay experimentalBrandOverlay;
        Button reportsButton;
        /// <summary>
        /// The open action is stored in a delegate field set to a static method, so each instance
        /// can swap it without changing the code that calls it; the Instagram, update-fetch and
        /// update-open fields below follow the same pattern.
        /// </summary>
        Action<string> reportDirectoryOpener = OpenDirectoryInShell;
        Button instagramButton;
        Action<ProcessStartInfo> instagramOpener = OpenWebPage;
        GpuInfo gpuInfo = GpuInfo.Unknown();
        readonly List<string> results = new List<string>();
        DateTime suiteStarted;
        string activeLogFile;
        readonly List<TelemetrySample> telemetrySamples = new List<TelemetrySample>();
        bool telemetryConnectionReported;
        bool hardwareDetectionRunning;
        readonly List<string> windowObservations = new List<string>();
        Button updateButton;
        bool updateChecking;
        bool updateDialogOpen;
        UpdateRelease pendingUpdate;
        string lastUpdateNotice;
        bool closingForUpdates;
        /// <summary>
        /// Created once with the form and readonly, so every update operation given its token
        /// shares one cancellation signal.
        /// </summary>
        readonly CancellationTokenSource updateCancellation = new CancellationTokenSource();
        Timer updateTimer;
        /// <summary>
        /// The fetcher takes a cancellation token and returns a task that yields an UpdateRelease.
        /// </summary>
        Func<CancellationToken, Task<UpdateRelease>> updateFetcher = AutoUpdateClient.FetchAsync;
        Func<UpdateRelease, bool> updatePresenter;
        Action<string> updateMessage;
        Action<ProcessStartInfo> updateOpener = OpenWebPage;
#pragma warning restore CS0649

        /// <summary>
        /// Each component path is looked up again through ComponentPaths.Resolve on every read,
        /// with its own key; nothing is cached here.
        /// </summary>
        string afterburnerPath { get { return RalreVexDeployment.ComponentPaths.Resolve("afterburner"); } }
        string rtssPath { get { return RalreVexDeployment.ComponentPaths.Resolve("rtss"); } }
        string heavenPath { get { return RalreVexDeployment.ComponentPaths.Resolve("heaven"); } }
        string valleyPath { get { return RalreVexDeployment.ComponentPaths.Resolve("valley"); } }
        string superpositionPath { get { return RalreVexDeployment.ComponentPaths.Resolve("superposition"); } }
        string furmark2Path { get { return RalreVexDeployment.ComponentPaths.Resolve("furmark2"); } }
        string gravityMarkPath { get { return RalreVexDeployment.ComponentPaths.Resolve("gravitymark"); } }
        string gpuzPath { get { return RalreVexDeployment.ComponentPaths.Resolve("gpuz"); } }
        /// <summary>
        /// The return value is marshaled as a Win32 BOOL, a 4-byte int, into a C# bool.
        /// </summary>
        [DllImport("user32.dll", CharSet=CharSet.Auto)][return: MarshalAs(UnmanagedType.Bool)] static extern bool DestroyIcon(IntPtr handle);
        [DllImport("user32.dll", CharSet=CharSet.Auto)] static extern IntPtr FindWindowEx(IntPtr parent, IntPtr after, string className, string name);
        [DllImport("user32.dll")] static extern int GetDlgCtrlID(IntPtr window);
        [DllImport("user32.dll")] static extern IntPtr SendMessage(IntPtr window, uint message, IntPtr wParam, IntPtr lParam);
        /// <summary>
        /// This overload passes the header struct by reference, so the native side receives a
        /// pointer to it.
        /// </summary>
        [DllImport("user32.dll")] static extern IntPtr SendMessage(IntPtr window, uint message, IntPtr wParam, ref NativeNotifyHeader lParam);
        [DllImport("user32.dll")] static extern int GetWindowLong(IntPtr handle, int index);
        [DllImport("user32.dll")] static extern int SetWindowLong(IntPtr handle, int index, int value);
        [DllImport("user32.dll")] static extern bool GetWindowRect(IntPtr handle, out NativeRect rect);
        [DllImport("user32.dll")] static extern bool GetClientRect(IntPtr handle, out NativeRect rect);
        [DllImport("user32.dll")] static extern bool SetWindowPos(IntPtr handle, IntPtr after, int x, int y, int width, int height, uint flags);
        [DllImport("user32.dll")] static extern bool SetForegroundWindow(IntPtr handle);
        [DllImport("user32.dll")] static extern bool AdjustWindowRectEx(ref NativeRect rect, int style, bool menu, int exStyle);
        /// <summary>
        /// Unlike AdjustWindowRectEx above, this variant takes the DPI value explicitly, for
        /// example one read with GetDpiForWindow.
        /// </summary>
        [DllImport("user32.dll")] static extern bool AdjustWindowRectExForDpi(ref NativeRect rect, int style, bool menu, int exStyle, uint dpi);
        [DllImport("user32.dll")] static extern uint GetDpiForWindow(IntPtr handle);
        [DllImport("user32.dll")] static extern bool SetCursorPos(int x, int y);
        /// <summary>
        /// These are bit flags for SetWindowPos that are combined with OR; for example SWP_NOSIZE |
        /// SWP_NOZORDER = 0x0005, which moves a window while keeping its size and Z-order.
        /// </summary>
        const uint SWP_NOSIZE = 0x0001, SWP_NOZORDER = 0x0004, SWP_NOACTIVATE = 0x0010, SWP_SHOWWINDOW = 0x0040;


        public MainForm(bool preview) {
            previewMode = preview;
            Text = "FMK LAB  |  GPU TEST SUITE";
            StartPosition = FormStartPosition.CenterScreen;
            // MinimumSize applies to the outer window including its borders, while ClientSize
            // excludes them, so the 1180x760 minimum is below the 1280x800 client area and does
            // not clamp the starting size.
            ClientSize = new Size(1280, 800);
            MinimumSize = new Size(1180, 760);
            BackColor = Back;
            ForeColor = TextPrimary;
            Font = new Font("Segoe UI", 9.0f);
            AutoScaleMode = AutoScaleMode.Dpi;
            FormClosing += MainFormClosing;
            // The logo is loaded before ApplyWindowIcon and BuildInterface run, so brandLogo
            // already holds its value by the time they do.
            brandLogo = LoadLogo();
            ApplyWindowIcon();
            BuildInterface();
            StartUpdateChecks();
            // This handler is added before the detection handler at the end, and Shown fires only
            // once, after the window is first displayed.
            Shown += (s, e) => StartLogoAnimation();
            // A WinForms timer raises Tick on the UI thread, so TelemetryTick can update controls
            // directly; here it is only created, not started.
            telemetryTimer = new Timer();
            telemetryTimer.Interval = 1000;
            telemetryTimer.Tick += TelemetryTick;
            // All five test labels start as waiting in muted color; the preview branch then
            // overwrites some of them.
            SetStatus("PRONTO", Success);
            SetTestStatus(heavenStatus, "AGUARDANDO", TextMuted);
            SetTestStatus(valleyStatus, "AGUARDANDO", TextMuted);
            SetTestStatus(superpositionStatus, "AGUARDANDO", TextMuted);
            SetTestStatus(furmark2Status, "AGUARDANDO", TextMuted);
            SetTestStatus(gravityMarkStatus, "AGUARDANDO", TextMuted);
            if (previewMode) {
                // Replaces the GpuInfo.Unknown() default with a fixed sample, so UpdateGpuCard
                // shows filled values without any detection.
                gpuInfo = new GpuInfo { Name = "NVIDIA GeForce RTX 3070", Memory = "8192 MB GDDR6", Driver = "Versao de exemplo", Profile = "HIGH", Shaders = 5888, Bios = "Exemplo" };
                UpdateGpuCard();
                superpositionLicense.Checked = true;
                loopStatus.Text = "CICLO 03 / 60";
                currentStage.Text = "FURMARK 2 EM EXECUCAO";
                // The stage bar is set to 64, matching the "64%" FurMark 2 status below, and the
                // total bar to 72.
                stageProgress.Value = 64;
                totalProgress.Value = 72;
                SetTestStatus(heavenStatus, "CONCLUIDO", Success);
                SetTestStatus(valleyStatus, "CONCLUIDO", Success);
                SetTestStatus(superpositionStatus, "CONCLUIDO", Success);
                SetTestStatus(furmark2Status, "EXECUTANDO  64%", Accent);
                SetTestStatus(gravityMarkStatus, "AGUARDANDO", TextMuted);
                telemetryLive.Text = "TEMP 67 °C   |   CORE 1875 MHz   |   MEM 7000 MHz   |   GPU 99%   |   FAN 62%   |   POWER 218 W";
                telemetryLive.ForeColor = Success;
                AppendLog("Sistema inicializado. Interface de demonstracao.", TextMuted, false);
                AppendLog("[HEAVEN] Etapa concluida.", Success, false);
                AppendLog("[FURMARK 2] Executando perfil HIGH.", Accent, false);
            } else {
                // The timer starts only outside preview mode, so telemetry ticks and GPU detection
                // happen only in a real run.
                telemetryTimer.Start();
                // Shown handlers run in the order they were added, so the logo animation starts
                // before hardware detection.
                Shown += (s, e) => DetectGpuAsync();
            }
        }
    }
}
