/*
 * Reads the TEMP and TMP values stored in each registered user's Environment registry key and
 * passes them to AddDirs. Only keys from RegistryUtils.UserProfiles whose suffix is a key of
 * RegistryUtils.AllProfiles are used. Any %USERPROFILE% in the stored values is replaced with that
 * user's profile folder from AllProfiles.
 */
using System;
using Microsoft.Win32;

namespace WelvoZo
{
	/// <summary>
	/// Summary description for UserTempfile.
	/// </summary>
	public class UserTempFileSource : TempFileSource
	{
        public UserTempFileSource(int CacheAge) : base(CacheAge) { }

		public override string Name{ get{return "User";} }

        protected override void GetDirectories()
        {
            try
            {
                foreach (RegistryKey keyUser in RegistryUtils.UserProfiles)
                {
                    // Get the actual username suffix
                    string username = keyUser.Name.Substring(keyUser.Name.IndexOf(@"\") + 1);

                    // Make sure this is really a user profile and not some other cached registry key.
                    if (!RegistryUtils.AllProfiles.ContainsKey(username))
                        continue;

                    try
                    {
                        // Get actual physical folder name for the user profile
                        string profileFolder = RegistryUtils.AllProfiles[username];

                        // Now, look at the user's environment variables.
                        RegistryKey keyEnvironment = keyUser.OpenSubKey("Environment");

                        if (keyEnvironment != null)
                        {
                            log.Info("Reading user registry key: " + keyEnvironment.ToString());

                            // DoNotExpandEnvironmentNames keeps the value raw, because expansion
                            // would use the running process's own variables. A missing value
                            // yields an empty string, which is still passed to AddDirs.
                            string path = Convert.ToString(keyEnvironment.GetValue("TEMP", "", RegistryValueOptions.DoNotExpandEnvironmentNames));

                            // Replace is case-sensitive, so only the exact upper-case form is
                            // swapped: "%USERPROFILE%\AppData\Local\Temp" with profile
                            // "D:\Profiles\p" becomes "D:\Profiles\p\AppData\Local\Temp", and
                            // other variables stay unexpanded.
                            if (path.Contains("%USERPROFILE%"))
                                path = path.Replace("%USERPROFILE%", profileFolder);

                            log.Info("Reading user registry key TEMP: " + path);
                            AddDirs(path);

                            path = Convert.ToString(keyEnvironment.GetValue("TMP", "", RegistryValueOptions.DoNotExpandEnvironmentNames));

                            if (path.Contains("%USERPROFILE%"))
                                path = path.Replace("%USERPROFILE%", profileFolder);

                            log.Info("Reading user registry key TMP: " + path);
                            AddDirs(path);
                            // The key is closed only when both reads succeed; an exception above
                            // goes straight to the per-user catch.
                            keyEnvironment.Close();
                        }
                    }
                    catch (Exception ex)
                    {
                        log.Error(ex.Message, ex);
                    }
                }
            }
            catch (Exception ex)
            {
                log.Error(ex.Message, ex);
            }
        }
	}
}
