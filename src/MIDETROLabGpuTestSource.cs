/*
 * Part of the main form that checks for a newer release, either automatically or when asked, and
 * reflects the result on the update button. Both entry points go through CheckUpdatesAsync, which
 * refuses to start while tests run, while another check is in progress, while an update dialog is
 * open, or while the form is closing. It then awaits updateFetcher and validates the result. A
 * newer release is stored in pendingUpdate and may be presented. The flags updateChecking,
 * isRunning and closingForUpdates are shared with the rest of the form. The file also declares two
 * native interop structs and a small statistics holder.
 */
using System;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace LorreTec
{
    internal sealed partial class MainForm : Form
    {
        /// <summary>
        /// Automatic trigger: it is skipped while tests run and passes manual = false, so failures
        /// and the "no newer version" case stay silent.
        /// </summary>
        private async void VerificarAtualizacaoAutomaticaAsync()
        {
            if (isRunning) return;
            await CheckUpdatesAsync(false);
        }

        private async Task CheckUpdatesAsync(bool manual)
        {
            // Re-entry guard: while updateChecking is set or a dialog is open, a second call
            // returns at once, so only one check runs at a time.
            if (closingForUpdates || IsDisposed || Disposing || updateChecking || updateDialogOpen) return;
            if (isRunning)
            {
                // Only a manual request gets an explanation; an automatic check returns silently.
                if (manual) updateMessage("A verificação ficará disponível ao encerrar os testes.");
                return;
            }

            // The flag is set before the first await and cleared in the finally block, so every
            // exit path releases it.
            updateChecking = true;
            updateButton.Enabled = false;
            updateButton.Text = "VERIFICANDO...";
            try
            {
                try
                {
                    UpdateRelease release = await updateFetcher(updateCancellation.Token);
                    // The form may have started closing during the await, so this is checked again
                    // before any control is touched.
                    if (closingForUpdates || IsDisposed || Disposing) return;
                    // A null release, a missing Version, or a DownloadUrl that fails IsTrustedUrl
                    // becomes an exception, so the catch below treats it like a network failure.
                    if (release == null || release.Version == null || !AutoUpdateClient.IsTrustedUrl(release.DownloadUrl))
                        throw new FormatException("Resposta inválida.");

                    // The installed version is fixed at 4.10.0 here and in the message below; only
                    // a strictly greater release counts as an update.
                    if (release.Version > AutoUpdateClient.ParseVersion("4.10.0"))
                    {
                        // An automatic check stores a release only if its VersionText differs from
                        // lastUpdateNotice. For example, if both are "4.11.0", pendingUpdate is
                        // left unchanged; a manual check always stores the release.
                        if (manual || lastUpdateNotice != release.VersionText) pendingUpdate = release;
                        // An automatic check presents the update only when the form is visible,
                        // holds focus and is not minimized; otherwise the release just waits in
                        // pendingUpdate.
                        if (manual || (Visible && ContainsFocus && WindowState != FormWindowState.Minimized)) TryPresentUpdate(manual);
                    }
                    else if (manual && !isRunning)
                    {
                        updateMessage("Não há uma versão mais nova disponível no site MIDETRO LAB.\r\n\r\nVersão instalada: 4.10.0.");
                    }
                }
                catch (Exception)
                {
                    // Every failure is swallowed, and a message appears only for a manual check on
                    // a form that is still usable and idle.
                    if (manual && !closingForUpdates && !IsDisposed && !Disposing && !isRunning)
                    {
                        updateMessage("Não foi possível verificar agora. Confira sua conexão e tente novamente mais tarde.\r\n\r\nA integração de atualizações também precisa estar publicada no site MIDETRO LAB. O programa continuará funcionando normalmente.");
                    }
                }
            }
            finally
            {
                updateChecking = false;
                // The finally block also runs after the early return above, but the button is left
                // alone once the form is closing or disposed.
                if (!IsDisposed && !Disposing && !closingForUpdates)
                {
                    // The button stays disabled if tests started during the check, and its label
                    // and colour follow whether pendingUpdate is set.
                    updateButton.Enabled = !isRunning;
                    updateButton.Text = pendingUpdate == null ? "VERIFICAR ATUALIZAÇÕES" : "ATUALIZAÇÃO DISPONÍVEL";
                    updateButton.ForeColor = pendingUpdate == null ? TextMuted : Accent;
                }
            }
        }

        /// <summary>
        /// Field order and widths follow the Win32 NMHDR header (window handle, pointer-sized id,
        /// int code) and must not be reordered.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct NativeNotifyHeader
        {
            public IntPtr Window;
            public IntPtr Id;
            public int Code;
        }

        /// <summary>
        /// Four ints in Win32 RECT order; sequential layout keeps it marshal-compatible.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct NativeRect
        {
            public int Left;
            public int Top;
            public int Right;
            public int Bottom;
        }
    }

    /// <summary>
    /// A plain holder with no logic; nothing here keeps HasData, Count, Average and Maximum
    /// consistent, so whoever fills it sets them together.
    /// </summary>
    internal sealed class MetricStats
    {
        public bool HasData;
        public int Count;
        public double Average;
        public float Maximum;
    }
}
