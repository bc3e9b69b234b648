using Microsoft.Win32;
using System;

namespace WelvoZo.Helpers
{
    /// <summary>
    /// Which edition of Windows this is.
    /// </summary>
    public static class Edition
    {
        /// <summary>True on Windows Server, full or Core.</summary>
        public static bool IsServer
        {
            get
            {
                // The 64-bit view makes a 32-bit process read the real key, not the redirected
                // one. A missing key or value gives false.
                using (var key = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64)
                    .OpenSubKey(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion"))
                {
                    var type = Convert.ToString(key?.GetValue("InstallationType"));
                    return type == "Server" || type == "Server Core";
                }
            }
        }
    }
}
