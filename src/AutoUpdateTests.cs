/*
 * Checks the update client end to end. It first tests manifest parsing, version parsing and the
 * address check. It then has a local HTTP listener serve a manifest to the form's update button.
 * Last, it cancels a fetch while that fetch's request hangs. The manifest address comes from the
 * environment variable named by AutoUpdateClient.ManifestSetting, so the test points that variable
 * at the listener and puts the old value back in finally.
 */
using System;
using System.Drawing;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace LorreTec
{
    internal sealed partial class MainForm
    {
        /// <summary>
        /// Helpers of VerifyUpdates and the update client's tests.
        /// </summary>
        private static class AutoUpdateTests
        {
            /// <summary>
            /// A manifest that AutoUpdateClient.Parse reads, its download on the trusted site.
            /// </summary>
            public static string Manifest(string version)
            {
                // The version is joined in without escaping, so it must hold no quote or backslash
                // for the JSON to stay valid.
                return "{\"version\": \"" + version + "\", \"download\": \"https://www.gpu-suite.example/test-suite/\"}";
            }

            public static void Pump(Task task)
            {
                PumpTask(task);
            }
        }

        internal static void VerifyUpdateClient()
        {
            UpdateRelease release = AutoUpdateClient.Parse(AutoUpdateTests.Manifest("4.12.3"));
            // ParseVersion must compare parts as numbers: as text "4.9.1" would sort after
            // "4.10.0", but as versions 9 < 10 puts it first.
            GpuEditionTests.Require(release.Version == new Version(4, 12, 3) && release.VersionText == "4.12.3" &&
                release.DownloadUrl == new Uri("https://www.gpu-suite.example/test-suite/") &&
                AutoUpdateClient.ParseVersion("4.9.1") < AutoUpdateClient.ParseVersion("4.10.0"), "Manifest and versions parsed");
            // The same path over http and a host that only begins with the expected one must both
            // be rejected.
            GpuEditionTests.Require(AutoUpdateClient.IsTrustedUrl(release.DownloadUrl) &&
                !AutoUpdateClient.IsTrustedUrl(new Uri("http://www.gpu-suite.example/test-suite/")) &&
                !AutoUpdateClient.IsTrustedUrl(new Uri("https://www.gpu-suite.example.test/test-suite/")), "Only https on the site is trusted");

            // Binding port 0 makes the system choose a free port; the probe is stopped at once so
            // the HttpListener can take that port.
            TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            string prefix = "http://127.0.0.1:" + ((IPEndPoint)probe.LocalEndpoint).Port + "/";
            probe.Stop();
            HttpListener listener = new HttpListener();
            listener.Prefixes.Add(prefix);
            listener.Start();
            string manifest = Environment.GetEnvironmentVariable(AutoUpdateClient.ManifestSetting);
            try
            {
                Environment.SetEnvironmentVariable(AutoUpdateClient.ManifestSetting, prefix + "versao.json");
                // Answers exactly one request with a 4.11.0 manifest; GetContext blocks this pool
                // thread until the form's check arrives.
                Task.Run(delegate
                {
                    HttpListenerContext context = listener.GetContext();
                    byte[] body = Encoding.UTF8.GetBytes(AutoUpdateTests.Manifest("4.11.0"));
                    context.Response.OutputStream.Write(body, 0, body.Length);
                    context.Response.Close();
                });
                UpdateRelease offered = null;
                using (MainForm form = new MainForm(true))
                {
                    // Records whatever release the form hands over, so the loop below knows when
                    // the check has finished.
                    form.updatePresenter = delegate (UpdateRelease candidate)
                    {
                        offered = candidate;
                        return false;
                    };
                    form.updateMessage = delegate { };
                    form.ShowInTaskbar = false;
                    form.StartPosition = FormStartPosition.Manual;
                    form.Location = new Point(-20000, -20000);
                    form.Show();
                    Application.DoEvents();
                    form.updateButton.PerformClick();
                    DateTime until = DateTime.Now.AddSeconds(20);
                    // Keeps the message loop running so work posted back to this thread can
                    // finish; it ends when a release arrives or after 20 seconds.
                    while (offered == null && DateTime.Now < until) { Application.DoEvents(); Thread.Sleep(10); }
                    form.Hide();
                }
                GpuEditionTests.Require(offered != null && offered.VersionText == "4.11.0", "The update button offers the manifest read from the setting's address");

                // This request is taken but never answered.
                listener.GetContextAsync();
                Task<UpdateRelease> fetch;
                using (CancellationTokenSource cancellation = new CancellationTokenSource(300))
                {
                    // With the only request left unanswered, the fetch can end only through the
                    // token, which fires after 300 ms.
                    fetch = AutoUpdateClient.FetchAsync(cancellation.Token);
                    DateTime until = DateTime.Now.AddSeconds(10);
                    while (!fetch.IsCompleted && DateTime.Now < until) { Application.DoEvents(); Thread.Sleep(10); }
                }
                // IsCanceled rather than IsFaulted: the cancellation must surface as a cancelled
                // task, not as an exception.
                GpuEditionTests.Require(fetch.IsCanceled, "A cancelled token ends the request at once");
            }
            finally
            {
                Environment.SetEnvironmentVariable(AutoUpdateClient.ManifestSetting, manifest);
                listener.Close();
            }
        }
    }
}
