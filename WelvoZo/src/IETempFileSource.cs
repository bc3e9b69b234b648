using System;
using Microsoft.Win32;

namespace WelvoZo
{
	/// <summary>
	/// Summary description for IETempfile.
	/// </summary>
	public class IETempFileSource : TempFileSource
	{
        public IETempFileSource(int CacheAge) : base(CacheAge) { }

        protected override string[] ProtectedFiles
        {
            get
            {
                return new string[] { "index.dat" };
            }
        }

		public override string Name{ get{return "IE";} }

        protected override void GetDirectories()
        {
            foreach (RegistryKey user in RegistryUtils.UserProfiles)
            {
                if (user == null) continue;

                try
                {
                    // Get the actual username suffix
                    string username = user.Name.Substring(user.Name.IndexOf(@"\") + 1);

                    // Only interested in REAL profiles.
                    if (!RegistryUtils.AllProfiles.ContainsKey(username)) continue;

                    // On XP or older versions of Windows, look in the Shell Folders registry key to find the Temporary Internet Files folder.
                    if (OSUtils.Version < OSUtils.WinVersion.Vista)
                    {
                        RegistryKey keyShellFolders = user.OpenSubKey("Software\\Microsoft\\Windows\\CurrentVersion\\Explorer\\Shell Folders");

                        if (keyShellFolders != null)
                        {
                            log.Debug("Reading IE registry key: " + keyShellFolders.ToString());
                            string path = Convert.ToString(keyShellFolders.GetValue("Cache"));
                            AddDirs(path);
                            keyShellFolders.Close();
                        }
                    }
                    else
                        AddDirs(RegistryUtils.AllProfiles[username] + @"\AppData\Local\Microsoft\Windows\INetCache");
                }
                // Many *expected* permission and security exceptions might get caught here, so... don't worry about it.
                catch (Exception ex)
                {
                    log.Error(ex);
                }
            }
        }
	}
}
