/*
 * Runs every Verify method in a fixed order, counts passes and failures, and prints one PASS or
 * FAIL line per test and then the totals.
 */
using System;

namespace LorreTec
{
    /// <summary>
    /// The self-test (--self-test): every Verify method, a line each, then the totals.
    /// </summary>
    internal static class GpuEditionTests
    {
        public static void Require(bool condition, string message)
        {
            // Failing checks throw, so a test stops at its first failed Require and Run records
            // the message.
            if (!condition) throw new InvalidOperationException(message);
        }

        public static int Run()
        {
            Action[] tests =
            {
                MainForm.VerifyGpuConfiguration,
                MainForm.VerifyUpdates,
                MainForm.VerifyGpuDetection,
                MainForm.VerifyLiveTelemetry,
                MainForm.VerifyMonitorReading,
                MainForm.VerifyTelemetryOverlay,
                MainForm.VerifyReport,
                MainForm.VerifySuiteSettings,
                MainForm.VerifyUpdateClient,
                MainForm.VerifyComponentPaths
            };
            int passed = 0, failed = 0;
            foreach (Action test in tests)
            {
                // Any exception counts as a failure, including ones thrown by the code under test,
                // and the full exception text is printed.
                try
                {
                    test();
                    passed++;
                    Console.WriteLine("PASS " + test.Method.Name);
                }
                catch (Exception exception)
                {
                    failed++;
                    Console.WriteLine("FAIL " + test.Method.Name + ": " + exception);
                }
            }
            Console.WriteLine(passed + " passed, " + failed + " failed");
            // Returns 0 only when no test failed and 1 otherwise, which suits a process exit code.
            return failed == 0 ? 0 : 1;
        }
    }
}
