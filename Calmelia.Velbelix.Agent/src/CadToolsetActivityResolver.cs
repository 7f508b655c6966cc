/*
 * Chooses a CAD toolset name by comparing the newest start time among running processes named acad
 * and SLDWORKS. The one started later wins. When only one is running it is chosen, and when
 * neither is running the result is an empty string.
 */
using System;
using System.Diagnostics;

namespace Calmelia.Velbelix.Agent
{
    internal static class CadToolsetActivityResolver
    {
        public const string SolidWorksToolsetName = "solidworks";
        public const string AutoCADToolsetName = "autocad";

        public static string ResolveLastOpenedToolsetName()
        {
            DateTime? autoCADStartTime = GetLatestStartTime("acad");
            DateTime? solidWorksStartTime = GetLatestStartTime("SLDWORKS");

            if (autoCADStartTime.HasValue && solidWorksStartTime.HasValue)
            {
                // Ties choose AutoCAD because the comparison uses >=.
                return autoCADStartTime.Value >= solidWorksStartTime.Value
                    ? AutoCADToolsetName
                    : SolidWorksToolsetName;
            }

            if (autoCADStartTime.HasValue)
            {
                return AutoCADToolsetName;
            }

            if (solidWorksStartTime.HasValue)
            {
                return SolidWorksToolsetName;
            }

            return string.Empty;
        }

        /// <summary>
        /// Returns the newest start time among processes with that name. Returns null when
        /// enumeration throws, when no such process exists, or when no start time could be read.
        /// </summary>
        private static DateTime? GetLatestStartTime(string processName)
        {
            DateTime? latest = null;
            Process[] processes;
            try
            {
                processes = Process.GetProcessesByName(processName);
            }
            catch
            {
                return null;
            }

            for (int i = 0; i < processes.Length; i++)
            {
                // Each Process is disposed after its start time has been read or skipped.
                using (processes[i])
                {
                    try
                    {
                        DateTime startTime = processes[i].StartTime;
                        if (!latest.HasValue || startTime > latest.Value)
                        {
                            latest = startTime;
                        }
                    }
                    catch
                    {
                        // Some system processes do not expose a start time to this process.
                    }
                }
            }

            return latest;
        }
    }
}
