/*
 * Reads GPU telemetry from the shared-memory block named MAHMSharedMemory and turns it into a
 * TelemetrySample. TryReadGpu0 opens the mapping read-only and validates the header. It then walks
 * fixed-stride entries and maps known source IDs for GPU 0 onto the sample's fields. GetSensorList
 * walks the same entries but prints every one, for diagnostics. Each call opens and releases its
 * own mapping, so no state is shared between calls.
 */
using System;
using System.Runtime.InteropServices;
using System.Text;

namespace LorreTec
{
    /// <summary>
    /// Every reading is nullable: null means the source was absent or invalid, and the text output
    /// shows "--" for it.
    /// </summary>
    internal sealed class TelemetrySample
    {
        public DateTime Timestamp;
        public float? Temperature;
        public float? CoreClock;
        public float? MemoryClock;
        public float? GpuUsage;
        public float? FanPercent;
        public float? FanRpm;
        public float? PowerWatts;
        public float? PowerPercent;
        public float? VramUsageMb;

        /// <summary>
        /// POWER prefers watts and falls back to percent only when PowerWatts is null.
        /// </summary>
        public string ToLiveText()
        {
            return "TEMP " + Live(Temperature, "0", "°C") +
                   "   |   CORE " + Live(CoreClock, "0", "MHz") +
                   "   |   MEM " + Live(MemoryClock, "0", "MHz") +
                   "   |   GPU " + Live(GpuUsage, "0", "%") +
                   "   |   FAN " + Live(FanPercent, "0", "%") +
                   "   |   POWER " + (PowerWatts.HasValue ? Live(PowerWatts, "0", "W") : Live(PowerPercent, "0", "%"));
        }

        public string ToDiagnosticString()
        {
            // The "s" format gives the sortable yyyy-MM-ddTHH:mm:ss pattern after the live text.
            return ToLiveText() + " | " + Timestamp.ToString("s");
        }

        /// <summary>
        /// The "0" format rounds to a whole number in the current culture, so 71.6 becomes "72 °C"
        /// and a missing value becomes "-- °C".
        /// </summary>
        private static string Live(float? value, string format, string unit)
        {
            if (!value.HasValue) return "-- " + unit;
            return value.Value.ToString(format) + " " + unit;
        }
    }

    internal static class AfterburnerHardwareMonitor
    {
        /// <summary>
        /// The Win32 FILE_MAP_READ access value, used both for opening the mapping and for mapping
        /// the view, so the block is never written.
        /// </summary>
        private const uint FileMapRead = 0x0004;
        private const uint MahmSignature = 0x4D41484D; // MAHM
        private const uint DeadSignature = 0x0000DEAD;
        private const uint Gpu0 = 0;
        /// <summary>
        /// These IDs are compared with entry.SourceId for GPU 0 only; every other ID is ignored.
        /// </summary>
        private const uint SourceGpuTemperature = 0;
        private const uint SourceFanSpeed = 16;
        private const uint SourceFanTachometer = 17;
        private const uint SourceCoreClock = 32;
        private const uint SourceMemoryClock = 34;
        private const uint SourceGpuUsage = 48;
        private const uint SourceGpuRelativePower = 96;
        private const uint SourceGpuAbsolutePower = 97;

        [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Ansi)]
        private static extern IntPtr OpenFileMapping(uint desiredAccess, bool inheritHandle, string name);

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern IntPtr MapViewOfFile(IntPtr mapping, uint desiredAccess, uint fileOffsetHigh, uint fileOffsetLow, UIntPtr numberOfBytesToMap);

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool UnmapViewOfFile(IntPtr baseAddress);

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool CloseHandle(IntPtr handle);

        /// <summary>
        /// Pack = 4 with sequential layout must match the producer's layout. HeaderSize and
        /// EntrySize are read from the block itself and used as offset and stride.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 4)]
        private struct MahmHeader
        {
            public uint Signature;
            public uint Version;
            public uint HeaderSize;
            public uint NumEntries;
            public uint EntrySize;
            public int PollingTime;
            public uint NumGpuEntries;
            public uint GpuEntrySize;
        }

        /// <summary>
        /// Five fixed 260-character ANSI strings followed by six 4-byte fields give a
        /// Marshal.SizeOf of 1300 + 24 = 1324 bytes, the minimum EntrySize accepted.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 4, CharSet = CharSet.Ansi)]
        private struct MahmEntry
        {
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 260)]
            public string SourceName;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 260)]
            public string SourceUnits;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 260)]
            public string LocalizedSourceName;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 260)]
            public string LocalizedSourceUnits;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 260)]
            public string RecommendedFormat;
            public float Data;
            public float MinLimit;
            public float MaxLimit;
            public uint Flags;
            public uint Gpu;
            public uint SourceId;
        }

        /// <summary>
        /// Returns null when the block is missing, the header is rejected, any exception occurs, or
        /// none of temperature, core clock, memory clock and usage was found.
        /// </summary>
        public static TelemetrySample TryReadGpu0()
        {
            IntPtr map = IntPtr.Zero;
            IntPtr view = IntPtr.Zero;
            try
            {
                map = OpenFileMapping(FileMapRead, false, "MAHMSharedMemory");
                if (map == IntPtr.Zero) return null;
                // A byte count of zero maps the whole mapping from offset 0.
                view = MapViewOfFile(map, FileMapRead, 0, 0, UIntPtr.Zero);
                if (view == IntPtr.Zero) return null;

                MahmHeader header = (MahmHeader)Marshal.PtrToStructure(view, typeof(MahmHeader));
                // Any signature other than the expected one is rejected.
                if (header.Signature == DeadSignature || header.Signature != MahmSignature) return null;

                int expectedEntrySize = Marshal.SizeOf(typeof(MahmEntry));
                // Sizes smaller than the marshalled structs are rejected so each PtrToStructure
                // stays inside the advertised entry, and more than 1024 entries is treated as
                // corrupt.
                if (header.HeaderSize < Marshal.SizeOf(typeof(MahmHeader)) || header.EntrySize < expectedEntrySize || header.NumEntries > 1024) return null;

                TelemetrySample sample = new TelemetrySample();
                sample.Timestamp = DateTime.Now;

                for (uint i = 0; i < header.NumEntries; i++)
                {
                    // The offset is computed as a long to avoid 32-bit overflow. For example,
                    // HeaderSize 32, EntrySize 1324 and i = 3 give 32 + 3972 = 4004.
                    long offset = header.HeaderSize + (long)i * header.EntrySize;
                    IntPtr entryPtr = new IntPtr(view.ToInt64() + offset);
                    MahmEntry entry = (MahmEntry)Marshal.PtrToStructure(entryPtr, typeof(MahmEntry));

                    // NaN, infinite or near-maximum values are skipped, so that field stays null
                    // unless a later valid entry fills it.
                    if (!IsValid(entry.Data)) continue;

                    // Falls back to the localized text when the plain field is null and lowercases
                    // it so the Contains checks ignore case.
                    string sourceName = (entry.SourceName ?? entry.LocalizedSourceName ?? "").ToLowerInvariant();
                    string sourceUnits = (entry.SourceUnits ?? entry.LocalizedSourceUnits ?? "").ToLowerInvariant();

                    // VRAM identificada pelo nome da fonte, com unidade em MB.
                    if (entry.Gpu == Gpu0 && (sourceName.Contains("memory usage") || sourceName.Contains("dedicated memory") || sourceName.Contains("vram usage")))
                    {
                        if (sourceUnits.Contains("mb") || sourceUnits.Contains("mbyte")) sample.VramUsageMb = entry.Data;
                    }

                    // Entries for other GPUs are dropped here, after the VRAM check above, which
                    // has its own GPU 0 test.
                    if (entry.Gpu != Gpu0) continue;
                    // If an ID repeats, the later entry wins.
                    switch (entry.SourceId)
                    {
                        case SourceGpuTemperature: sample.Temperature = entry.Data; break;
                        case SourceFanSpeed: sample.FanPercent = entry.Data; break;
                        case SourceFanTachometer: sample.FanRpm = entry.Data; break;
                        case SourceCoreClock: sample.CoreClock = entry.Data; break;
                        case SourceMemoryClock: sample.MemoryClock = entry.Data; break;
                        case SourceGpuUsage: sample.GpuUsage = entry.Data; break;
                        case SourceGpuRelativePower: sample.PowerPercent = entry.Data; break;
                        case SourceGpuAbsolutePower: sample.PowerWatts = entry.Data; break;
                    }
                }

                // Fan and power alone are not enough: a block with only those readings still
                // yields null.
                if (!sample.Temperature.HasValue && !sample.CoreClock.HasValue && !sample.MemoryClock.HasValue && !sample.GpuUsage.HasValue) return null;
                return sample;
            }
            catch
            {
                return null;
            }
            finally
            {
                // The view is unmapped before the mapping handle is closed, on every exit
                // including the early returns.
                if (view != IntPtr.Zero) UnmapViewOfFile(view);
                if (map != IntPtr.Zero) CloseHandle(map);
            }
        }

        /// <summary>
        /// A diagnostic dump that returns errors as text instead of throwing. Its checks are looser
        /// than TryReadGpu0: no HeaderSize or dead-signature test, entries are capped at 1024
        /// instead of rejected, and invalid data is printed. A line looks like "3 | name | units |
        /// GPU=0 | ID=0x00000020 | 1350.0".
        /// </summary>
        public static string GetSensorList()
        {
            IntPtr map = IntPtr.Zero;
            IntPtr view = IntPtr.Zero;
            try
            {
                map = OpenFileMapping(FileMapRead, false, "MAHMSharedMemory");
                if (map == IntPtr.Zero) return "MSI Afterburner shared memory unavailable.";
                view = MapViewOfFile(map, FileMapRead, 0, 0, UIntPtr.Zero);
                if (view == IntPtr.Zero) return "MSI Afterburner shared memory could not be mapped.";

                MahmHeader header = (MahmHeader)Marshal.PtrToStructure(view, typeof(MahmHeader));
                if (header.Signature != MahmSignature || header.EntrySize < Marshal.SizeOf(typeof(MahmEntry))) return "Invalid shared memory header.";

                StringBuilder builder = new StringBuilder();
                for (uint i = 0; i < header.NumEntries && i < 1024; i++)
                {
                    long offset = header.HeaderSize + (long)i * header.EntrySize;
                    MahmEntry entry = (MahmEntry)Marshal.PtrToStructure(new IntPtr(view.ToInt64() + offset), typeof(MahmEntry));
                    builder.Append(i).Append(" | ").Append(entry.SourceName).Append(" | ")
                        .Append(entry.SourceUnits).Append(" | GPU=").Append(entry.Gpu)
                        .Append(" | ID=0x").Append(entry.SourceId.ToString("X8"))
                        .Append(" | ").Append(entry.Data.ToString("0.0")).AppendLine();
                }
                return builder.ToString();
            }
            catch (Exception ex)
            {
                return "Sensor enumeration failed: " + ex.Message;
            }
            finally
            {
                if (view != IntPtr.Zero) UnmapViewOfFile(view);
                if (map != IntPtr.Zero) CloseHandle(map);
            }
        }

        private static bool IsValid(float value)
        {
            // Rejects NaN, both infinities and anything at or above 3e+38.
            return !float.IsNaN(value) && !float.IsInfinity(value) && value < 3e+38f;
        }

        private static float Highest(float? current, float value)
        {
            // A null current value is replaced; otherwise the larger value wins, so (70, 65) gives
            // 70.
            if (!current.HasValue || value > current.Value) return value;
            return current.Value;
        }
    }
}
