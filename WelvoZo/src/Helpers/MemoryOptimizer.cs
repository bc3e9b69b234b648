using System;
using System.Linq;
using System.Management;

namespace WelvoZo.Helpers
{
    /// <summary>
    /// How much of the physical memory is in use.
    /// </summary>
    public static class MemoryOptimizer
    {
        public class Usage
        {
            public int PercentUsed;
        }

        public static Usage Read()
        {
            using (var searcher = new ManagementObjectSearcher("SELECT TotalVisibleMemorySize, FreePhysicalMemory FROM Win32_OperatingSystem"))
            {
                var os = searcher.Get().Cast<ManagementObject>().First();
                var total = Convert.ToDouble(os["TotalVisibleMemorySize"]);
                var free = Convert.ToDouble(os["FreePhysicalMemory"]);
                return new Usage { PercentUsed = (int)Math.Round(100 - free / total * 100) };
            }
        }
    }
}
