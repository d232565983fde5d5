using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using Microsoft.Win32;

namespace BrireVo.Security.HardwareId
{
    /// <summary>
    /// A stable id of this machine: the SHA-256 hex (64 characters) of machine facts.
    /// </summary>
    public static class HardwareIdCollector
    {
        public static string GetHardwareId()
        {
            string facts = string.Join("|",
                Environment.MachineName,
                Environment.ProcessorCount,
                RuntimeInformation.OSArchitecture,
                GetMachineGuid());
            return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(facts))).ToLowerInvariant();
        }

        /// <summary>
        /// Windows keeps the install's id in the registry, Linux in /etc/machine-id.
        /// </summary>
        private static string GetMachineGuid()
        {
            try
            {
                if (OperatingSystem.IsWindows())
                {
                    using RegistryKey? key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography");
                    return key?.GetValue("MachineGuid")?.ToString() ?? "";
                }

                return File.Exists("/etc/machine-id") ? File.ReadAllText("/etc/machine-id").Trim() : "";
            }
            catch
            {
                return "";
            }
        }
    }
}
