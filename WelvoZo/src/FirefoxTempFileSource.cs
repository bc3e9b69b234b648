/*
 * Collects Firefox cache folders for each registered user profile and passes them to AddDirs.
 * GetDirectories walks RegistryUtils.UserProfiles and skips keys whose suffix is absent from
 * RegistryUtils.AllProfiles. It picks the Profiles root for the running Windows version and then
 * looks two levels down: into every Firefox profile folder, and inside each one for any subfolder
 * named Cache or Cache2.
 */
using System;
using System.IO;
using Microsoft.Win32;

namespace WelvoZo
{
	/// <summary>
	/// Summary description for Firefox Cache
	/// </summary>
	public class FirefoxTempFileSource : TempFileSource
	{
        public FirefoxTempFileSource(int CacheAge) : base(CacheAge) { }

		public override string Name{ get{return "Firefox";} }

        protected override void GetDirectories()
        {
            try
            {
                foreach (RegistryKey userKey in RegistryUtils.UserProfiles)
                {
                    log.Debug("Checking user profile " + userKey.ToString());
                    // The text after the first backslash of the key name is the lookup key for
                    // AllProfiles; without a backslash, the whole name is used.
                    string username = userKey.Name.Substring(userKey.Name.IndexOf(@"\") + 1);

                    if (!RegistryUtils.AllProfiles.ContainsKey(username))
                        continue;

                    // Errors for one user are logged here and the loop moves on to the next user.
                    // The outer catch sees only failures outside this block, such as in
                    // enumerating UserProfiles, and those end the scan.
                    try
                    {
                        string path = RegistryUtils.AllProfiles[username];

                        if (OSUtils.Version >= OSUtils.WinVersion.Vista)
                            path += @"\AppData\Local\Mozilla\Firefox\Profiles";
                        else
                            path += @"\Application Data\Mozilla\Firefox\Profiles";

                        log.Debug("Looking in profile dirctory " + path);

                        if (Directory.Exists(path))
                        {
                            DirectoryInfo di = new DirectoryInfo(path);

                            foreach (DirectoryInfo diProfile in di.GetDirectories())
                            {
                                log.Debug("Checking user profile dir " + diProfile.ToString());
                                foreach (DirectoryInfo diSub in diProfile.GetDirectories())
                                {
                                    if (!diSub.Exists)
                                        continue;
                                    log.Debug("Checking user profile dir " + diProfile.ToString());
                                    string name = diSub.Name.ToUpper();
                                    // The names are compared after ToUpper, so "cache2" and
                                    // "Cache2" both match.
                                    if (name == "CACHE" || name == "CACHE2")
                                        AddDirs(diSub.FullName);
                                }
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
                log.Error("Error reading profiles: " + ex.Message);
            }
        }
	}
}
