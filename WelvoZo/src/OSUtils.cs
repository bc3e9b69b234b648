using System;

namespace WelvoZo
{
    /// <summary>
    /// Which Windows this is.
    /// </summary>
    public static class OSUtils
    {
        /// <summary>Windows releases in order: XP and older, then Vista and newer.</summary>
        public enum WinVersion { XP, Vista }

        public static WinVersion Version
        {
            get { return Environment.OSVersion.Version.Major >= 6 ? WinVersion.Vista : WinVersion.XP; }
        }
    }
}
