using Microsoft.Win32;
using System;

namespace WelvoZo.Helpers
{
    /// <summary>
    /// The app's settings key, HKLM\SOFTWARE\WelvoZo (64-bit view), the key the notifier reads.
    /// </summary>
    public sealed class RegistryHelper : IDisposable
    {
        private readonly RegistryKey key = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64).CreateSubKey(@"SOFTWARE\WelvoZo");

        /// <summary>The value as text, or null when absent.</summary>
        public string GetString(string name)
        {
            return key.GetValue(name)?.ToString();
        }

        public void SetValue(string name, string value)
        {
            key.SetValue(name, value);
        }

        public void Dispose()
        {
            key.Dispose();
        }
    }
}
