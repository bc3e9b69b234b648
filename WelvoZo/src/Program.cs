using System;
using System.IO;

namespace WelvoZo
{
    /// <summary>
    /// The app's log, a timestamped line per message under LocalApplicationData\WelvoZo.
    /// </summary>
    internal static class Program
    {
        internal static void LogOutput(int level, string message)
        {
            Log("[" + level + "] " + message);
        }

        internal static void LogError(string message)
        {
            Log("[error] " + message);
        }

        private static void Log(string message)
        {
            try
            {
                string dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "WelvoZo");
                Directory.CreateDirectory(dir);
                File.AppendAllText(Path.Combine(dir, "WelvoZo.log"), DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + " " + message + Environment.NewLine);
            }
            catch (Exception) { }
        }
    }
}
