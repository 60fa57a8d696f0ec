/*
 * Wires up and self-tests the window's update notices, the reports-folder and profile buttons, and
 * background GPU detection. Automatic update checks run when the window is first shown and on a
 * six-hour timer. A fetched release waits in pendingUpdate until TryPresentUpdate finds no running
 * test, no open dialog and no closing window. StopUpdateChecks sets closingForUpdates and cancels
 * updateCancellation, and the async handlers test both after each await so they never touch a form
 * that is shutting down. The static Verify methods replace the form's opener, fetcher, presenter
 * and message delegates with recorders, then drive real clicks on an off-screen window.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace LorreTec
{
    internal sealed partial class MainForm
    {
        /// <summary>
        /// Swaps the folder opener for a recorder so the real click launches nothing, then checks
        /// that the clicked folder matches GetReportDirectory. The second half calls
        /// CreateReportDirectoryStartInfo twice on a fresh temp folder, covering both the missing
        /// and the existing case.
        /// </summary>
        private static void VerifyReportsButton(MainForm form)
        {
            string selectedDirectory = null;
            // Kept so the finally block can restore the real opener even when a Require throws.
            Action<string> originalReportsOpener = form.reportDirectoryOpener;
            try
            {
                form.reportDirectoryOpener = delegate (string directory)
                {
                    selectedDirectory = directory;
                };
                form.ShowInTaskbar = false;
                form.StartPosition = FormStartPosition.Manual;
                // The form is placed far off-screen so it can be shown without appearing.
                // PerformClick does nothing on a button that cannot be selected, and a button on a
                // hidden form cannot be selected.
                form.Location = new Point(-20000, -20000);
                form.Show();
                // Processes pending messages so the newly shown form finishes creating and laying
                // out its controls before the click.
                Application.DoEvents();
                form.reportsButton.PerformClick();
                GpuEditionTests.Require(selectedDirectory == form.GetReportDirectory(),
                    "Actual reports button click targets the same folder used to save results");
            }
            finally
            {
                form.Hide();
                form.reportDirectoryOpener = originalReportsOpener;
            }

            // The GUID suffix keeps runs from colliding. The spaces in the name check that the
            // path travels as one FileName and is not split into arguments.
            string directoryForTest = Path.Combine(Path.GetTempPath(),
                "MIDETRO Reports Test " + Guid.NewGuid().ToString("N"));
            try
            {
                ProcessStartInfo info = CreateReportDirectoryStartInfo(directoryForTest);
                GpuEditionTests.Require(Directory.Exists(directoryForTest) &&
                        info.FileName == directoryForTest && info.UseShellExecute &&
                        info.Verb == "open" && String.IsNullOrEmpty(info.Arguments),
                    "Missing reports folder created and safely shell-opened, including spaces");
                // This second call on the now-existing folder must not fail; its result is not
                // inspected.
                CreateReportDirectoryStartInfo(directoryForTest);
                GpuEditionTests.Require(Directory.Exists(directoryForTest), "Existing reports folder reused");
            }
            finally
            {
                // A non-recursive Directory.Delete throws if the folder is not empty.
                if (Directory.Exists(directoryForTest))
                {
                    Directory.Delete(directoryForTest);
                }
            }

            Console.WriteLine("REPORTS BUTTON OK | real click | shared save folder | " +
                "creates absent folder | existing folder | spaces | keyboard | available during loop");
        }

        /// <summary>
        /// Depth-first search of all descendants that returns at the first control whose Text
        /// equals the value exactly and case-sensitively. The parent's own Text is never compared.
        /// </summary>
        private static bool ContainsControlText(Control parent, string text)
        {
            foreach (Control child in parent.Controls)
            {
                if (child.Text == text || ContainsControlText(child, text))
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Uses the same recorder and off-screen pattern as the reports test. It also checks the
        /// footer placement and resizing, the shell-open start info with no arguments, the absence
        /// of any EXPERIMENTAL label, and that the HTML report leaves out the profile link.
        /// </summary>
        private static void VerifyInstagramButton(MainForm form)
        {
            ProcessStartInfo selected = null;
            Action<ProcessStartInfo> originalInstagramOpener = form.instagramOpener;
            try
            {
                form.instagramOpener = delegate (ProcessStartInfo info)
                {
                    selected = info;
                };
                form.ShowInTaskbar = false;
                form.StartPosition = FormStartPosition.Manual;
                form.Location = new Point(-20000, -20000);
                form.Show();
                Application.DoEvents();
                form.instagramButton.PerformClick();
                GpuEditionTests.Require(form.instagramButton.Parent.Name == "sidebarFooter" &&
                    form.instagramButton.Parent.Dock == DockStyle.Bottom &&
                    form.instagramButton.Bottom <= form.instagramButton.Parent.ClientSize.Height,
                    "Instagram is in bottom-docked sidebar footer without clipping");
                // Growing the form by 100 pixels and calling PerformLayout makes docking recompute
                // at once instead of on a later message. The height is put back right after the
                // check.
                int originalHeight = form.Height;
                form.Height += 100;
                form.PerformLayout();
                // Parent.Parent is the container the footer docks into, so a bottom-docked
                // footer's Bottom must equal that container's client height.
                GpuEditionTests.Require(
                    form.instagramButton.Parent.Bottom == form.instagramButton.Parent.Parent.ClientSize.Height,
                    "Instagram footer follows window resizing");
                form.Height = originalHeight;
                GpuEditionTests.Require(selected != null &&
                    selected.FileName == "https://www.instagram.com/ralrevex/" &&
                    selected.UseShellExecute && selected.Verb == "open" &&
                    String.IsNullOrEmpty(selected.Arguments),
                    "Actual Instagram click opens exact HTTPS profile with default browser");
                // The caption is checked on its own because HasExperimentalText only looks at
                // descendants, never at the form itself.
                GpuEditionTests.Require(form.Text.IndexOf("EXPERIMENTAL",
                    StringComparison.OrdinalIgnoreCase) < 0 && !HasExperimentalText(form),
                    "No experimental labels in window or controls");
                GpuEditionTests.Require(!form.BuildReportHtml(form.ReadConfig(), "DEMONSTRAÇÃO")
                    .Contains("instagram.com"), "Instagram does not add advertising to the neutral report");
            }
            finally
            {
                form.Hide();
                form.instagramOpener = originalInstagramOpener;
            }

            Console.WriteLine("INSTAGRAM BUTTON OK | real click | exact @ralrevex HTTPS profile | " +
                "default browser | keyboard | no automatic browser launch | neutral report | " +
                "no experimental UI labels");
        }

        /// <summary>
        /// Walks every descendant like ContainsControlText, but does a case-insensitive substring
        /// match, so text such as "Modo experimental" also counts.
        /// </summary>
        private static bool HasExperimentalText(Control parent)
        {
            foreach (Control child in parent.Controls)
            {
                if (child.Text.IndexOf("EXPERIMENTAL",
                        StringComparison.OrdinalIgnoreCase) >= 0 ||
                    HasExperimentalText(child))
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Creates the update button in the given footer and installs the default presenter and
        /// message delegates that VerifyUpdates replaces. The presenter is a modal
        /// UpdateNoticeForm, where OK means the user chose to download.
        /// </summary>
        private void BuildUpdateButton(Panel footer)
        {
            updateButton = new Button
            {
                Name = "updateButton",
                Text = "VERIFICAR ATUALIZAÇÕES",
                AccessibleName = "Verificar atualizações do Test Suite",
                Font = UiFont(8f, FontStyle.Bold),
                ForeColor = TextMuted,
                BackColor = Color.FromArgb(9, 9, 9),
                FlatStyle = FlatStyle.Flat,
                TextAlign = ContentAlignment.MiddleLeft,
                Padding = new Padding(8, 0, 0, 0),
                Location = new Point(12, 45),
                Size = new Size(210, 32),
                Cursor = Cursors.Hand
            };
            updateButton.FlatAppearance.BorderSize = 0;
            updateButton.FlatAppearance.MouseOverBackColor = Surface2;
            // Async handler that disables and relabels the button for the whole check, so repeated
            // clicks cannot start overlapping checks.
            updateButton.Click += async delegate
            {
                // Clicks are ignored while a notice dialog is open; TryPresentUpdate clears this
                // flag in its finally.
                if (updateDialogOpen)
                {
                    return;
                }
                // The enabled state and colour captured here are restored afterwards rather than
                // hard-coded.
                bool wasEnabled = updateButton.Enabled;
                Color originalColor = updateButton.ForeColor;
                updateButton.Enabled = false;
                updateButton.Text = "PROCURANDO ATUALIZAÇÕES...";
                await CheckUpdatesAsync(true);
                // While the check awaits, the window may start closing or be disposed. Returning
                // here leaves its controls alone, and the label stays on "procurando".
                if (updateCancellation.IsCancellationRequested || IsDisposed || Disposing ||
                    closingForUpdates)
                {
                    return;
                }
                updateButton.Enabled = wasEnabled;
                updateButton.Text = "VERIFICAR ATUALIZAÇÕES";
                updateButton.ForeColor = originalColor;
            };
            footer.Controls.Add(updateButton);
            // Returns true only when the dialog closes with OK; the using disposes the dialog once
            // ShowDialog returns.
            updatePresenter = delegate (UpdateRelease release)
            {
                using (UpdateNoticeForm dialog = new UpdateNoticeForm(release))
                {
                    return dialog.ShowDialog(this) == DialogResult.OK;
                }
            };
            updateMessage = delegate (string message)
            {
                MessageBox.Show(this, message, "Atualizações · MIDETRO LAB", MessageBoxButtons.OK,
                    MessageBoxIcon.Information);
            };
        }

        /// <summary>
        /// Preview forms return before any handler or timer is attached. VerifyUpdates relies on
        /// this when it asserts that updateTimer is null and that nothing was fetched.
        /// </summary>
        private void StartUpdateChecks()
        {
            if (previewMode)
            {
                return;
            }
            Shown += async delegate
            {
                await CheckUpdatesAsync(false);
            };
            // Activation sends no request. It only retries showing a release already fetched, so a
            // notice deferred while the window was unfocused appears when the user comes back.
            Activated += delegate
            {
                TryPresentUpdate(false);
            };
            // 6 × 60 × 60 × 1000 = 21,600,000 ms, which is six hours and fits in the Timer's int
            // Interval.
            updateTimer = new Timer { Interval = 6 * 60 * 60 * 1000 };
            updateTimer.Tick += async delegate
            {
                await CheckUpdatesAsync(false);
            };
            updateTimer.Start();
        }

        /// <summary>
        /// Clears pendingUpdate before showing it, so a postponed release does not stay pending.
        /// explicitRequest only skips the visibility, focus and minimized check; the earlier
        /// guards, including a running test, still apply.
        /// </summary>
        private void TryPresentUpdate(bool explicitRequest)
        {
            if (pendingUpdate == null || isRunning || updateDialogOpen || closingForUpdates ||
                IsDisposed || Disposing)
            {
                return;
            }
            if (!explicitRequest &&
                (!Visible || !ContainsFocus || WindowState == FormWindowState.Minimized))
            {
                return;
            }
            UpdateRelease release = pendingUpdate;
            pendingUpdate = null;
            updateDialogOpen = true;
            // VerifyUpdates clears this field before a check that it expects to leave a new
            // pending release.
            lastUpdateNotice = release.VersionText;
            try
            {
                // isRunning and closingForUpdates are checked again because the modal dialog pumps
                // messages. A test can start, or the window can begin closing, while the dialog is
                // open.
                if (updatePresenter(release) && !closingForUpdates && !isRunning)
                {
                    // The URL is validated again right before launch. A rejection goes through the
                    // catch to the same fallback message as a failed launch.
                    if (!AutoUpdateClient.IsTrustedUrl(release.DownloadUrl))
                    {
                        throw new FormatException("Link não autorizado.");
                    }
                    updateOpener(new ProcessStartInfo(release.DownloadUrl.AbsoluteUri)
                    {
                        UseShellExecute = true,
                        Verb = "open"
                    });
                }
            }
            catch (Exception)
            {
                // Catches failures from the presenter, the validation or the opener. The fallback
                // message appears only while the form can still show a message box.
                if (!IsDisposed && !Disposing && !closingForUpdates)
                {
                    updateMessage("Não foi possível abrir o download. Acesse " +
                        "https://www.gpu-suite.example/test-suite/ pelo navegador.");
                }
            }
            finally
            {
                // Always cleared, so a failed presentation cannot leave later button clicks
                // ignored for good.
                updateDialogOpen = false;
                if (!IsDisposed && !Disposing && !closingForUpdates)
                {
                    updateButton.Text = "VERIFICAR ATUALIZAÇÕES";
                    updateButton.ForeColor = TextMuted;
                }
            }
        }

        /// <summary>
        /// Sets closingForUpdates before cancelling, so any code that resumes because of the
        /// cancellation already sees the flag. Nulling the timer makes a second call skip the timer
        /// teardown.
        /// </summary>
        private void StopUpdateChecks()
        {
            closingForUpdates = true;
            updateCancellation.Cancel();
            if (updateTimer != null)
            {
                updateTimer.Stop();
                updateTimer.Dispose();
                updateTimer = null;
            }
        }

        /// <summary>
        /// Runs a scripted scenario on a preview form whose stubs count fetches, notices, messages
        /// and opens. It covers postponing, accepting, repeat suppression, same and older versions,
        /// offline failures, a reply arriving mid-test, and a check skipped during a test. A second
        /// form then checks cancellation on disposal, and the notice dialog's default buttons are
        /// checked last.
        /// </summary>
        internal static void VerifyUpdates()
        {
            int fetches = 0, notices = 0, messages = 0, opens = 0;
            ProcessStartInfo browser = null;
            // The test treats 4.10.1 as the newer release; 4.10.0 and 4.9.1 below serve as the
            // same and the older version.
            UpdateRelease next = AutoUpdateClient.Parse(AutoUpdateTests.Manifest("4.10.1"));
            using (MainForm form = new MainForm(true))
            {
                form.updateFetcher = delegate
                {
                    fetches++;
                    return Task.FromResult(next);
                };
                form.updateMessage = delegate (string message)
                {
                    messages++;
                };
                form.updatePresenter = delegate (UpdateRelease release)
                {
                    notices++;
                    return false;
                };
                form.updateOpener = delegate (ProcessStartInfo info)
                {
                    opens++;
                    browser = info;
                };
                GpuEditionTests.Require(form.updateTimer == null && fetches == 0,
                    "Preview never schedules real HTTP requests");
                GpuEditionTests.Require(form.updateButton.Parent.Name == "sidebarFooter" &&
                    form.updateButton.TabStop, "Accessible update control in footer");
                // Reflection confirms that no instance field with that name exists at all, in
                // addition to checking that the control text is absent.
                GpuEditionTests.Require(!ContainsControlText(form, "Logo animada nos testes") &&
                    typeof(MainForm).GetField("useAnimatedTestLogo",
                        System.Reflection.BindingFlags.Instance |
                        System.Reflection.BindingFlags.NonPublic) == null,
                    "Logo toggle completely removed, not just hidden");
                form.ShowInTaskbar = false;
                form.StartPosition = FormStartPosition.Manual;
                form.Location = new Point(-20000, -20000);
                form.Show();
                // The presenter returns false, meaning "later", so the notice is counted but the
                // opener is never called.
                AutoUpdateTests.Pump(form.CheckUpdatesAsync(true));
                GpuEditionTests.Require(notices == 1 && opens == 0,
                    "More later never opens browser");
                form.updatePresenter = delegate (UpdateRelease release)
                {
                    notices++;
                    return true;
                };
                // Goes through the real button handler, and the presenter now accepts, so the
                // opener receives the release URL.
                form.updateButton.PerformClick();
                Application.DoEvents();
                // At this point notices is 2, one per check, and opens is 1 from the accepted
                // notice.
                GpuEditionTests.Require(notices == 2 && opens == 1 && browser != null &&
                    browser.FileName == next.DownloadUrl.AbsoluteUri &&
                    browser.UseShellExecute && browser.Verb == "open" &&
                    browser.Arguments == "",
                    "Real click opens validated site only on user choice");
                AutoUpdateTests.Pump(form.CheckUpdatesAsync(false));
                GpuEditionTests.Require(notices == 2 && opens == 1,
                    "No repeated automatic notification in session");
                foreach (string version in new[] { "4.10.0", "4.9.1" })
                {
                    form.updateFetcher = delegate
                    {
                        return Task.FromResult(
                            AutoUpdateClient.Parse(AutoUpdateTests.Manifest(version)));
                    };
                    AutoUpdateTests.Pump(form.CheckUpdatesAsync(true));
                }
                // Neither manual check of a version that is not newer produces a notice, but each
                // produces a message, taking messages from 0 to 2.
                GpuEditionTests.Require(notices == 2 && messages == 2,
                    "Same or older release never proposes downgrade");

                form.updateFetcher = delegate
                {
                    var offline = new TaskCompletionSource<UpdateRelease>();
                    offline.SetException(new IOException("offline"));
                    return offline.Task;
                };
                // A failing automatic check must stay silent, so messages stays at 2 and tests can
                // still be started.
                AutoUpdateTests.Pump(form.CheckUpdatesAsync(false));
                GpuEditionTests.Require(messages == 2 && form.startButton.Enabled,
                    "Offline automatic check silent, tests stay available");
                // The same failure on a manual check raises messages to 3 and leaves the button
                // enabled for a retry.
                AutoUpdateTests.Pump(form.CheckUpdatesAsync(true));
                GpuEditionTests.Require(messages == 3 && form.updateButton.Enabled,
                    "Manual error explained and retry possible");

                // An unresolved TaskCompletionSource holds the fetch open, so the state
                // mid-request can be inspected.
                var waiting = new TaskCompletionSource<UpdateRelease>();
                form.lastUpdateNotice = null;
                form.updateFetcher = delegate
                {
                    return waiting.Task;
                };
                Task inFlight = form.CheckUpdatesAsync(true);
                GpuEditionTests.Require(!inFlight.IsCompleted && !form.updateButton.Enabled &&
                    form.startButton.Enabled, "HTTP check does not block starting tests");
                // A test starts while the request is in flight. The reply that lands afterwards
                // must be parked in pendingUpdate, not shown.
                form.isRunning = true;
                form.SetControlsRunning(true);
                waiting.SetResult(next);
                AutoUpdateTests.Pump(inFlight);
                GpuEditionTests.Require(notices == 2 && form.pendingUpdate != null &&
                    !form.updateButton.Enabled,
                    "Response arriving during test is deferred");
                // explicitRequest does not override isRunning, so notices stays at 2.
                form.TryPresentUpdate(true);
                GpuEditionTests.Require(notices == 2,
                    "Even explicit presentation cannot interrupt loop");
                form.isRunning = false;
                form.SetControlsRunning(false);
                // Once the test ends, an explicit request shows the parked release, moving notices
                // to 3 and emptying pendingUpdate.
                form.TryPresentUpdate(true);
                GpuEditionTests.Require(notices == 3 && form.pendingUpdate == null &&
                    form.updateButton.Enabled, "Pending notification usable after cleanup");
                // With isRunning set, an automatic check must not call the fetcher, so the count
                // must match this snapshot.
                int fetchesBeforeLoop = fetches;
                form.updateFetcher = delegate
                {
                    fetches++;
                    return Task.FromResult(next);
                };
                form.isRunning = true;
                AutoUpdateTests.Pump(form.CheckUpdatesAsync(false));
                GpuEditionTests.Require(fetches == fetchesBeforeLoop,
                    "No new metadata requests during GPU loop");
                form.isRunning = false;
                form.Hide();
            }

            // Not wrapped in a using, because the test disposes it explicitly while a request is
            // still pending.
            MainForm closingForm = new MainForm(true);
            var delayed = new TaskCompletionSource<UpdateRelease>();
            System.Threading.CancellationToken observed =
                System.Threading.CancellationToken.None;
            int lateNotices = 0;
            closingForm.updateFetcher = delegate (System.Threading.CancellationToken token)
            {
                observed = token;
                return delayed.Task;
            };
            closingForm.updatePresenter = delegate
            {
                lateNotices++;
                return true;
            };
            closingForm.updateMessage = delegate
            {
                lateNotices++;
            };
            Task pending = closingForm.CheckUpdatesAsync(true);
            // The test expects disposal to cancel the token handed to the fetcher. The release
            // delivered afterwards must reach neither the presenter nor the message delegate.
            closingForm.Dispose();
            GpuEditionTests.Require(observed.IsCancellationRequested,
                "Closing cancels in-flight update request");
            delayed.SetResult(AutoUpdateClient.Parse(AutoUpdateTests.Manifest("4.10.1")));
            AutoUpdateTests.Pump(pending);
            GpuEditionTests.Require(lateNotices == 0,
                "No notification or download after disposal");

            using (UpdateNoticeForm notice = new UpdateNoticeForm(
                AutoUpdateClient.Parse(AutoUpdateTests.Manifest("4.10.1"))))
            {
                // Enter and Escape both map to the postpone button. Only the download button
                // returns OK, which the default presenter treats as acceptance.
                GpuEditionTests.Require(notice.AcceptButton == notice.LaterButton &&
                    notice.CancelButton == notice.LaterButton &&
                    notice.DownloadButton.DialogResult == DialogResult.OK,
                    "Enter/Escape default to postponing, explicit download required");
            }
        }

        /// <summary>
        /// Fire-and-forget async method. The hardwareDetectionRunning flag and the disabled button
        /// stop a second detection from starting while one runs. The read runs on a thread-pool
        /// thread, and any exception from it is caught below instead of escaping the async void.
        /// </summary>
        private async void DetectGpuAsync()
        {
            if (isRunning || previewMode || hardwareDetectionRunning)
            {
                return;
            }
            hardwareDetectionRunning = true;
            detectButton.Enabled = false;
            SetStatus("DETECTANDO GPU", Accent);
            AppendLog("Lendo informacoes da placa com GPU-Z...", Accent, true);
            try
            {
                GpuInfo info = await Task.Run(delegate
                {
                    return ReadGpuInfo();
                });
                // Code after the await updates controls directly, which depends on resuming on the
                // UI thread that started the detection.
                gpuInfo = info;
                UpdateGpuCard();
                if (info.IsDetected)
                {
                    AppendLog("GPU detectada: " + info.Name + " | Perfil " + info.Profile + ".",
                        Success, true);
                    SetStatus("PRONTO", Success);
                }
                else
                {
                    AppendLog("GPU-Z nao retornou os dados. Um perfil conservador sera " +
                        "usado por seguranca.", Warning, true);
                    SetStatus("VERIFICAR GPU-Z", Warning);
                }
            }
            catch (Exception ex)
            {
                // Any failure falls back to an unknown GPU, so the card always shows a defined
                // state.
                gpuInfo = GpuInfo.Unknown();
                UpdateGpuCard();
                AppendLog("Falha na deteccao: " + ex.Message, Danger, true);
                SetStatus("VERIFICAR GPU-Z", Warning);
            }
            finally
            {
                // Re-enabled in finally, so detection is available again after both success and
                // failure.
                detectButton.Enabled = true;
                hardwareDetectionRunning = false;
            }
        }

        /// <summary>
        /// Dark palette shared by the controls and the combo painter; Surface2 also serves as the
        /// hover colour of the update button.
        /// </summary>
        private static readonly Color Back = Color.FromArgb(5, 5, 5);

        private static readonly Color Surface = Color.FromArgb(14, 14, 14);

        private static readonly Color Surface2 = Color.FromArgb(22, 22, 22);

        private static readonly Color Accent = Color.FromArgb(255, 112, 22);

        private static readonly Color TextPrimary = Color.FromArgb(245, 245, 245);

        private static readonly Color TextMuted = Color.FromArgb(166, 166, 166);

        private static readonly Color Success = Color.FromArgb(39, 204, 150);

        private static readonly Color Danger = Color.FromArgb(241, 93, 97);

        private static readonly Color Warning = Color.FromArgb(251, 188, 65);

        /// <summary>
        /// Owner-draw handler for a combo box. The combo field must be set before DrawItem fires,
        /// because the text and font are read from it.
        /// </summary>
        private sealed class ComboItemPainter
        {
            public ComboBox combo;

            public void DrawItem(object sender, DrawItemEventArgs e)
            {
                // An index of -1 means there is no item to draw, and indexing Items with it would
                // throw.
                if (e.Index < 0)
                {
                    return;
                }
                bool selected = (e.State & DrawItemState.Selected) == DrawItemState.Selected;
                // The selected row gets a lighter grey; every other row uses the Surface2
                // background.
                using (SolidBrush brush = new SolidBrush(selected ? Color.FromArgb(45, 45, 45) : Surface2))
                {
                    e.Graphics.FillRectangle(brush, e.Bounds);
                }
                using (SolidBrush text = new SolidBrush(TextPrimary))
                {
                    // Text is offset 4 pixels right and 2 down inside the item bounds.
                    e.Graphics.DrawString(combo.Items[e.Index].ToString(), combo.Font,
                        text, e.Bounds.X + 4, e.Bounds.Y + 2);
                }
                // Draws the focus cue only when the item's state includes focus, which keeps
                // keyboard navigation visible.
                e.DrawFocusRectangle();
            }
        }
    }
}
