using System;
using System.Management;

namespace VTRegScan
{
    /// <summary>
    /// System Restore points, through WMI.
    /// </summary>
    public class cRestore
    {
        private const int MODIFY_SETTINGS = 12;
        private const int BEGIN_SYSTEM_CHANGE = 100;

        /// <summary>Asks Windows for a restore point; true when it answered 0.</summary>
        public bool StartRestore(string description)
        {
            try
            {
                ManagementClass restore = new ManagementClass(@"\\.\root\default:SystemRestore");
                object result = restore.InvokeMethod("CreateRestorePoint", new object[] { description, MODIFY_SETTINGS, BEGIN_SYSTEM_CHANGE });
                return Convert.ToUInt32(result) == 0;
            }
            catch (Exception ex)
            {
                WelvoZo.Program.LogError("Restore point failed: " + ex.Message);
                return false;
            }
        }
    }
}
