/*
 * Plain data holders for the GPU test suite: detected GPU details with a fallback instance, one
 * benchmark launch definition, and the suite configuration. The configuration derives the total
 * step count from its enabled services and loop count.
 */
using System;

namespace LorreTec
{
    internal sealed class GpuInfo
    {
        public string Name;
        public string Memory;
        public string Driver;
        public string Bios;
        public int Shaders;
        public string Profile;
        public bool IsDetected;

        /// <summary>
        /// The fallback uses placeholder text, zero shaders and profile "LOW"; IsDetected = false
        /// is its only non-text marker.
        /// </summary>
        public static GpuInfo Unknown()
        {
            return new GpuInfo
            {
                Name = "GPU nao detectada",
                Memory = "Nao informado",
                Driver = "Nao informado",
                Bios = "Nao informado",
                Shaders = 0,
                Profile = "LOW",
                IsDetected = false
            };
        }
    }

    internal sealed class BenchmarkDefinition
    {
        public DisplaySelection Display;
        public string Name;
        public string Path;
        public string ProcessName;
        public string Arguments;
        public int Seconds;
    }

    internal sealed class SuiteConfig
    {
        public int Loops;
        public int HeavenSeconds;
        public int ValleySeconds;
        public int SuperpositionSeconds;
        public int Furmark2Seconds;
        public int GravityMarkSeconds;
        public int CooldownSeconds;

        public bool UseHeaven;
        public bool UseValley;
        public bool UseSuperposition;
        public bool UseFurmark2;
        public bool UseGravityMark;
        public bool HasSuperpositionLicense;
        public bool UseGpuZSensors;
        public bool GpuZSensorsOpened;
        public string Furmark2Api;
        public string ServiceOrder;
        public DisplaySelection Display;

        /// <summary>
        /// Counts the five enabled services and multiplies by Loops. For example, Heaven, Valley
        /// and FurMark2 with Loops = 2 gives 3 × 2 = 6. No services or zero loops gives 0, and
        /// HasSuperpositionLicense plays no part.
        /// </summary>
        public int TotalSteps
        {
            get
            {
                int services = (UseHeaven ? 1 : 0) + (UseValley ? 1 : 0) + (UseSuperposition ? 1 : 0) + (UseGravityMark ? 1 : 0) + (UseFurmark2 ? 1 : 0);
                return services * Loops;
            }
        }
    }
}
