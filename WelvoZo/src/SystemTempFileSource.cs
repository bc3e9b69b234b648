/*
 * Adds the temp folders named by the running process's TEMP and TMP variables, plus the TEMP and
 * TMP folders under the machine-level windir folder, each through AddDirs.
 */
using System;

namespace WelvoZo
{
    /// <summary>
    /// Summary description for SystemTempfile.
    /// </summary>
    public class SystemTempFileSource : TempFileSource
    {
        public SystemTempFileSource(int CacheAge) : base(CacheAge) { }

        public override string Name
        {
            get
            {
                return "Sys";
            }
        }

        protected override void GetDirectories()
        {
            // All four lookups share one try, so an exception at any step skips the folders after
            // it.
            try
            {
                string path = Environment.GetEnvironmentVariable("TEMP");

                log.Info("Environment TEMP: " + path);
                AddDirs(path);

                path = Environment.GetEnvironmentVariable("TMP");
                log.Info("Environment TMP: " + path);
                AddDirs(path);

                // windir is read from the machine scope rather than from the process environment.
                path = Environment.GetEnvironmentVariable("windir", EnvironmentVariableTarget.Machine) + @"\TEMP";
                log.Info("Environment WINDIR\\TEMP: " + path);
                AddDirs(path);

                path = Environment.GetEnvironmentVariable("windir", EnvironmentVariableTarget.Machine) + @"\TMP";
                log.Info("Environment WINDIR\\TMP: " + path);
                AddDirs(path);
            }
            catch (Exception ex)
            {
                log.Error(ex.Message, ex);
            }
        }
    }
}
