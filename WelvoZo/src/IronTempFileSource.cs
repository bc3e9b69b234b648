/*
 * Adds the Cache subfolder of the Default profile under Chromium\User Data for each registered
 * user, reported under the name Iron. Users come from RegistryUtils.UserProfiles and are kept only
 * when their key suffix is a key of RegistryUtils.AllProfiles, whose value gives the profile
 * folder.
 */
using System;
using System.IO;
using Microsoft.Win32;

namespace WelvoZo
{
	/// <summary>
	/// Summary description for IronTemp
	/// </summary>
	public class IronTempFileSource : TempFileSource
	{
        public IronTempFileSource(int CacheAge) : base(CacheAge) { }

		public override string Name{ get{return "Iron";} }

        protected override void GetDirectories()
        {
            try
            {
                foreach (RegistryKey userKey in RegistryUtils.UserProfiles)
                {
                    log.Debug("Checking user profile " + userKey.ToString());
                    string username = userKey.Name.Substring(userKey.Name.IndexOf(@"\") + 1);

                    if (!RegistryUtils.AllProfiles.ContainsKey(username))
                        continue;

                    // A failure for one user is logged, and the scan continues with the next user.
                    try
                    {
                        string path = RegistryUtils.AllProfiles[username];

                        // The data folder sits under AppData\Local from Vista on and under
                        // Application Data before that.
                        if (OSUtils.Version >= OSUtils.WinVersion.Vista)
                            path += @"\AppData\Local\Chromium\User Data\Default";
                        else
                            path += @"\Application Data\Chromium\User Data\Default";

                        log.Debug("Checking profile directory " + path);

                        if (Directory.Exists(path))
                        {
                            DirectoryInfo di = new DirectoryInfo(path);

                            foreach (DirectoryInfo diSub in di.GetDirectories())
                            {
                                // ToUpper makes the name test case-insensitive, and deeper folders
                                // are not searched.
                                if (diSub.Name.ToUpper() == "CACHE")
                                    AddDirs(diSub.FullName);
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        log.Error("Error reading profile: " + ex.Message);
                    }
                }
            }
            catch (Exception ex)
            {
                log.Error(ex.Message);
            }
        }
	}
}
