using System;
using System.Threading;
using System.Windows.Forms;

namespace LorreTec
{
    internal static class Program
    {
        /// <summary>
        /// No argument starts the program; --preview the demo interface; --report-preview FILE
        /// writes the demonstration report; --runner-fixture MS CODE sleeps and exits with CODE, as
        /// a benchmark would; --self-test runs the self-test.
        /// </summary>
        [STAThread]
        private static int Main(string[] args)
        {
            if (args.Length == 3 && args[0] == "--runner-fixture")
            {
                Thread.Sleep(int.Parse(args[1]));
                return int.Parse(args[2]);
            }
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            if (args.Length == 1 && args[0] == "--self-test") return GpuEditionTests.Run();
            if (args.Length == 2 && args[0] == "--report-preview")
            {
                using (MainForm preview = new MainForm(true)) preview.WriteReportPreview(args[1]);
                return 0;
            }
            Application.Run(new MainForm(args.Length == 1 && args[0] == "--preview"));
            return 0;
        }
    }
}
