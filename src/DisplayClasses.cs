using System;
using System.Drawing;

namespace LorreTec
{
    /// <summary>
    /// The screen area handed to the benchmarks. Width and Height are the window's client size;
    /// WorkingArea is the area it is centred in.
    /// </summary>
    internal sealed class DisplaySelection
    {
        public string Id;
        public int Width;
        public int Height;
        public bool FillWorkingArea;
        public bool GpuZSidecar;
        public Rectangle WorkingArea;
        public string Monitor;

        /// <summary>
        /// The text the log and the report show for the area given to the benchmarks.
        /// </summary>
        public string Description
        {
            get { return (GpuZSidecar ? "Área livre ao lado do GPU-Z: " : "Área útil do monitor: ") + Width + " × " + Height + " px"; }
        }

        /// <summary>
        /// Where the window stands: centred in the working area, as PositionBenchmarkWindow places
        /// it, and clamped to the area's top-left when it is larger.
        /// </summary>
        public int X
        {
            get { return WorkingArea.Left + Math.Max(0, (WorkingArea.Width - Width) / 2); }
        }

        public int Y
        {
            get { return WorkingArea.Top + Math.Max(0, (WorkingArea.Height - Height) / 2); }
        }

        public Rectangle Bounds
        {
            get { return new Rectangle(X, Y, Width, Height); }
        }
    }

    /// <summary>
    /// Splits a working area into the GPU-Z strip at its right edge and the benchmark area on the
    /// left, both at full height, with no gap between them.
    /// </summary>
    internal sealed class GpuZDockLayout
    {
        public Rectangle MonitorArea;
        public Rectangle GpuZArea;
        public Rectangle BenchmarkArea;

        /// <summary>
        /// The benchmark needs at least 640 × 480 px, so the 390 px panel needs a 1030 × 480 area.
        /// </summary>
        public bool IsUsable
        {
            get { return BenchmarkArea.Width >= 640 && BenchmarkArea.Height >= 480; }
        }

        public static GpuZDockLayout Create(Rectangle workingArea, int gpuZWidth)
        {
            return new GpuZDockLayout
            {
                MonitorArea = workingArea,
                GpuZArea = new Rectangle(workingArea.Right - gpuZWidth, workingArea.Top, gpuZWidth, workingArea.Height),
                BenchmarkArea = new Rectangle(workingArea.Left, workingArea.Top, workingArea.Width - gpuZWidth, workingArea.Height)
            };
        }
    }
}
