using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;

namespace LorreTec
{
    /// <summary>
    /// One release as the site's manifest announces it.
    /// </summary>
    internal sealed class UpdateRelease
    {
        public Version Version;
        public string VersionText;
        public Uri DownloadUrl;
    }

    /// <summary>
    /// Reads the release manifest, a JSON object such as {"version": "4.10.1", "download":
    /// "https://www.gpu-suite.example/test-suite/"}. Only downloads on the site itself are trusted.
    /// </summary>
    internal static class AutoUpdateClient
    {
        private const string TrustedHost = "www.gpu-suite.example";
        private const string ManifestAddress = "https://www.gpu-suite.example/test-suite/versao.json";

        /// <summary>
        /// The environment variable that replaces the manifest address, so a run can point the
        /// check at a server on this machine.
        /// </summary>
        internal const string ManifestSetting = "GPU_SUITE_UPDATE_MANIFEST";

        /// <summary>
        /// A cancelled token aborts the request, which then ends in OperationCanceledException.
        /// </summary>
        public static async Task<UpdateRelease> FetchAsync(CancellationToken token)
        {
            token.ThrowIfCancellationRequested();
            HttpWebRequest request = WebRequest.CreateHttp(Environment.GetEnvironmentVariable(ManifestSetting) ?? ManifestAddress);
            using (token.Register(request.Abort))
            {
                try
                {
                    using (WebResponse response = await request.GetResponseAsync())
                    using (StreamReader reader = new StreamReader(response.GetResponseStream(), Encoding.UTF8))
                    {
                        return Parse(await reader.ReadToEndAsync());
                    }
                }
                catch (WebException) when (token.IsCancellationRequested)
                {
                    throw new OperationCanceledException(token);
                }
            }
        }

        /// <summary>
        /// A missing key, a malformed version or a relative download address throws.
        /// </summary>
        public static UpdateRelease Parse(string json)
        {
            Dictionary<string, object> manifest = new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(json);
            string version = (string)manifest["version"];
            return new UpdateRelease
            {
                Version = ParseVersion(version),
                VersionText = version,
                DownloadUrl = new Uri((string)manifest["download"], UriKind.Absolute)
            };
        }

        public static Version ParseVersion(string text)
        {
            return Version.Parse(text.Trim());
        }

        /// <summary>
        /// Only https on the site itself, so a manifest can never send the browser elsewhere.
        /// </summary>
        public static bool IsTrustedUrl(Uri url)
        {
            return url != null && url.IsAbsoluteUri && url.Scheme == Uri.UriSchemeHttps &&
                string.Equals(url.Host, TrustedHost, StringComparison.OrdinalIgnoreCase);
        }
    }
}
