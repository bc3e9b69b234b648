using System;

namespace WelvoZo
{
    public static class RegistryScanner
    {
        /// <summary>
        /// The program file of a command line: the quoted path, or the text up to ".exe",
        /// environment variables expanded. Null when there is none.
        /// </summary>
        public static string ProgramPath(string command)
        {
            string line = Environment.ExpandEnvironmentVariables(command ?? "").Trim();
            if (line.StartsWith("\""))
            {
                int end = line.IndexOf('"', 1);
                return end > 1 ? line.Substring(1, end - 1) : null;
            }
            int exe = line.IndexOf(".exe", StringComparison.OrdinalIgnoreCase);
            return exe > 0 ? line.Substring(0, exe + 4) : null;
        }
    }
}
