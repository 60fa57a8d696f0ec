using System.Threading.Tasks;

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
                return "{\"version\": \"" + version + "\", \"download\": \"https://www.gpu-suite.example/test-suite/\"}";
            }

            public static void Pump(Task task)
            {
                PumpTask(task);
            }
        }
    }
}
