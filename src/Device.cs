using System;
using Microsoft.Win32;

namespace CpuGuard
{
    internal static class Device
    {
        // This PC's identity for the licence server: Windows' MachineGuid, which stays the same
        // until Windows is installed again.
        public static string Id
        {
            get
            {
                using (RegistryKey k = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography"))
                {
                    string id = k != null ? k.GetValue("MachineGuid") as string : null;
                    // Off Windows the value is absent; the computer's name is just as steady
                    // from start to start and still tells one PC from another.
                    return string.IsNullOrEmpty(id) ? Environment.MachineName : id;
                }
            }
        }
    }
}
