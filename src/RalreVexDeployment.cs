using System;
using System.IO;

namespace LorreTec
{
    internal static class RalreVexDeployment
    {
        /// <summary>
        /// The third-party programs the suite drives, each in its own folder under Components
        /// beside the program.
        /// </summary>
        internal static class ComponentPaths
        {
            /// <summary>
            /// Built again on every call, so a moved installation is followed at once. An unknown
            /// key throws ArgumentException.
            /// </summary>
            public static string Resolve(string key)
            {
                string folder, file;
                switch (key)
                {
                    case "afterburner": folder = "MSI Afterburner"; file = "MSIAfterburner.exe"; break;
                    case "rtss": folder = "RivaTuner Statistics Server"; file = "RTSS.exe"; break;
                    case "heaven": folder = "Heaven"; file = "Heaven.exe"; break;
                    case "valley": folder = "Valley"; file = "Valley.exe"; break;
                    case "superposition": folder = "Superposition"; file = "superposition.exe"; break;
                    case "furmark2": folder = "FurMark 2"; file = "furmark.exe"; break;
                    case "gravitymark": folder = "GravityMark"; file = "GravityMark.exe"; break;
                    case "gpuz": folder = "GPU-Z"; file = "GPU-Z.exe"; break;
                    default: throw new ArgumentException("Componente desconhecido: " + key, "key");
                }
                return Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Components", folder, file);
            }
        }
    }
}
