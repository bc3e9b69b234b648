using System;
using System.Collections;
using System.Collections.Generic;
using Microsoft.Win32;

namespace WelvoZo
{
    /// <summary>
    /// The user profiles of this PC, as the registry lists them.
    /// </summary>
    public static class RegistryUtils
    {
        private const string ProfileList = @"SOFTWARE\Microsoft\Windows NT\CurrentVersion\ProfileList";

        /// <summary>The key of each user's hive loaded under HKEY_USERS.</summary>
        public static ArrayList UserProfiles
        {
            get
            {
                ArrayList users = new ArrayList();
                foreach (string sid in Registry.Users.GetSubKeyNames())
                {
                    RegistryKey user = Registry.Users.OpenSubKey(sid);
                    if (user != null) users.Add(user);
                }
                return users;
            }
        }

        /// <summary>Each profile's SID and its folder (ProfileImagePath).</summary>
        public static Dictionary<string, string> AllProfiles
        {
            get
            {
                Dictionary<string, string> profiles = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                using (RegistryKey list = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64).OpenSubKey(ProfileList))
                {
                    if (list == null) return profiles;
                    foreach (string sid in list.GetSubKeyNames())
                    {
                        using (RegistryKey profile = list.OpenSubKey(sid))
                        {
                            string path = Convert.ToString(profile?.GetValue("ProfileImagePath"));
                            if (!string.IsNullOrEmpty(path)) profiles[sid] = path;
                        }
                    }
                }
                return profiles;
            }
        }
    }
}
