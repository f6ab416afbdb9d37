/*
 * Collects facts about the local machine from WMI, the registry, the network interfaces, a wmic
 * child process and this assembly's file version: OS kind and caption, architecture, computer
 * name, volume serial, MAC address, system UUID, processor ID and a User-Agent value. Most public
 * methods start from an empty string and swallow exceptions, so a failed source usually yields ""
 * rather than an error. GetOSFriendlyName asks WMI first and falls back to friendlyName, which
 * reads two registry values through GetHKLMString. The returned strings are plain text meant for
 * registration data and HTTP headers.
 */
using Microsoft.Win32;
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Management;
using System.Net.NetworkInformation;
using System.Reflection;
using System.Text.RegularExpressions;

namespace VAgent.Installer
{
    /// <summary>
    /// Endpoint helper
    /// </summary>
    public static class EndpointHelperUtil
    {
        /// <summary>
        /// Returns OS type name (Server or Desktop)
        /// </summary>
        /// <returns></returns>
        public static string GetOSTypeName()
        {
            // Stays empty if the WMI query throws, so callers can get "" as a third outcome
            // besides "Server" and "Desktop".
            string result = string.Empty;

            try
            {
                result = EndpointHelperUtil.IsServerVersion() ? "Server" : "Desktop";
            }
            catch
            {
            }

            return result;
        }

        /// <summary>
        /// Indicates whether we're running on a server version of the operating system
        /// </summary>
        /// <returns></returns>
        private static bool IsServerVersion()
        {
            // Win32_OperatingSystem normally yields a single instance, and only the first one is
            // inspected.
            using (var searcher = new ManagementObjectSearcher("SELECT * FROM Win32_OperatingSystem"))
            {
                foreach (ManagementObject managementObject in searcher.Get())
                {
                    // ProductType 1 is a workstation, so 2 (domain controller) and 3 (server) both
                    // count as server here; a missing property makes the uint cast throw, which
                    // GetOSTypeName absorbs.
                    return ((uint)managementObject.GetPropertyValue("ProductType")) == 1 ? false : true;
                }
            }

            // Reached only when the query returns no instances, which is reported as a desktop.
            return false;
        }

        /// <summary>
        /// OS Friendly name.
        /// Fallback to HKEY_LOCAL_MACHINE registry if Win32_OperatingSystem returns with no value.
        /// </summary>
        /// <returns></returns>
        public static string GetOSFriendlyName()
        {
            string result = string.Empty;

            try
            {
                using (ManagementObjectSearcher searcher = new ManagementObjectSearcher("SELECT Caption FROM Win32_OperatingSystem"))
                {
                    if (searcher != null)
                    {
                        using (ManagementObjectCollection collection = searcher.Get())
                        {
                            foreach (ManagementObject x in collection)
                            {
                                // A null Caption makes ToString throw, which sends control to the
                                // catch block and so to the registry fallback.
                                if (!string.IsNullOrEmpty(x["Caption"].ToString()))
                                {
                                    result = x["Caption"].ToString();
                                    break;
                                }
                            }
                        }
                    }
                }

                // No instances, or only blank captions, also lead to the registry fallback.
                if(string.IsNullOrEmpty(result))
                {
                    result = friendlyName();
                }
            }
            catch
            {
                // Any WMI failure ends here; friendlyName catches its own errors, so this method
                // does not throw.
                result = friendlyName();
            }

            return result;
        }

        /// <summary>
        /// Fallback OS friendly name from Registry
        /// </summary>
        /// <returns></returns>
        private static string friendlyName()
        {
            string result = string.Empty;

            try
            {
                // Both values come from the same key; GetHKLMString gives "" when the key is
                // missing and null when a value is missing, which IsNullOrEmpty treats alike.
                string productName = GetHKLMString("SOFTWARE\\Microsoft\\Windows NT\\CurrentVersion", "ProductName");
                string csdVersion = GetHKLMString("SOFTWARE\\Microsoft\\Windows NT\\CurrentVersion", "CSDVersion");
                
                if (!string.IsNullOrEmpty(productName))
                {
                    // ProductName "Windows 10 Pro" with no CSDVersion gives "Microsoft Windows 10
                    // Pro"; "Microsoft Windows 7 Ultimate" with CSDVersion "Service Pack 1" gives
                    // "Microsoft Windows 7 Ultimate Service Pack 1".
                    result = ((productName.StartsWith("Microsoft") ? string.Empty : "Microsoft ") + productName) +
                             ((!string.IsNullOrEmpty(csdVersion) ? " " + csdVersion : string.Empty));
                }
            }
            catch
            {
            }

            return result;
        }

        /// <summary>
        /// Get string object from Registry key
        /// </summary>
        /// <param name="i_Path">The registry key.</param>
        /// <param name="i_Key">The key to parse from the registry path.</param>
        /// <returns></returns>
        private static string GetHKLMString(string i_Path, string i_Key)
        {
            // "" when the key is absent or any step throws (for example a non-string value failing
            // the cast); null when the key exists but the value does not.
            string result = string.Empty;

            try
            {
                // OpenSubKey with one argument opens the key read-only and returns null if it does
                // not exist.
                using (RegistryKey rk = Registry.LocalMachine.OpenSubKey(i_Path))
                {
                    if (rk != null)
                    {
                        result = (string)rk.GetValue(i_Key);
                    }
                }
            }
            catch
            {
            }

            return result;
        }

        /// <summary>
        /// Get the name of the local machine from the registry (falls back to the user domain name on failure)
        /// </summary>
        /// <returns>Local machine name</returns>
        public static string GetUserDomainName()
        {
            string result = string.Empty;

            try
            {
                // Returns the computer name stored in the registry, not the domain; a missing key
                // or value yields null, and only an exception switches to
                // Environment.UserDomainName.
                result = (string)Registry.GetValue("HKEY_LOCAL_MACHINE\\SYSTEM\\CurrentControlSet\\Control\\ComputerName\\ComputerName", "ComputerName", null);
            }
            catch
            {
                result = Environment.UserDomainName;
            }

            return result;
        }

        /// <summary>
        /// Get operating system architecture
        /// </summary>
        /// <returns></returns>
        public static string GetOSArchitecture()
        {
            string result = string.Empty;

            try
            {
                // Reports the bitness of Windows itself, so a 32-bit process on 64-bit Windows
                // still gets "x64".
                result = Environment.Is64BitOperatingSystem ? "x64" : "x86";
            }
            catch
            {
            }

            return result;
        }

        /// <summary>
        /// Get the volume serial number
        /// </summary>
        /// <returns></returns>
        public static string GetVolumeSerial()
        {
            string result = string.Empty;

            try
            {
                // Uses whichever drive the system lists first; with no drives the result stays
                // empty.
                DriveInfo driveInfo = DriveInfo.GetDrives().FirstOrDefault();
                if (driveInfo != null && !string.IsNullOrEmpty(driveInfo.Name))
                {
                    // Takes the first character of the drive name, so "C:\" becomes the WMI path
                    // win32_logicaldisk.deviceid="C:".
                    using (ManagementObject managementObject = new ManagementObject
                    ("win32_logicaldisk.deviceid=\"" + driveInfo.Name.ToArray()[0].ToString() + ":\""))
                    {
                        managementObject.Get();
                        // A drive without a VolumeSerialNumber makes ToString throw, which leaves
                        // the result empty.
                        result = managementObject["VolumeSerialNumber"].ToString();
                    }
                }
            }
            catch
            {
            }

            return result;
        }

        /// <summary>
        /// Get the MAC address
        /// </summary>
        /// <returns></returns>
        public static string GetMACAddress()
        {
            string result = string.Empty;

            try
            {
                // Only the first interface that is up is used; if its address string is empty the
                // result stays empty and later interfaces are not tried.
                string macAddress =
                    NetworkInterface.GetAllNetworkInterfaces()
                        .Where(nic => nic.OperationalStatus == OperationalStatus.Up).Select(
                            nic => nic.GetPhysicalAddress().ToString()).FirstOrDefault();

                if (!string.IsNullOrEmpty(macAddress))
                {
                    // PhysicalAddress.ToString gives twelve hex digits without separators, so
                    // "001A2B3C4D5E" is rewritten as "00:1A:2B:3C:4D:5E".
                    const string pattern = "(.{2})(.{2})(.{2})(.{2})(.{2})(.{2})";
                    const string substitution = @"$1:$2:$3:$4:$5:$6";

                    result = Regex.Replace(macAddress, pattern, substitution);
                }
            }
            catch
            {
            }

            return result;
        }

        /// <summary>
        /// Get UUID
        /// </summary>
        /// <returns></returns>
        public static string GetUUID()
        {
            string result = string.Empty;

            try
            {
                // The UUID is read from the text that wmic prints, through cmd with redirected
                // output and no window.
                ProcessStartInfo info = new ProcessStartInfo("cmd", @"/c wmic csproduct get UUID");
                info.RedirectStandardOutput = true;
                info.UseShellExecute = false;
                info.CreateNoWindow = true;
                using (Process proc = new Process())
                {
                    proc.StartInfo = info;
                    proc.Start();
                    // The output is a "UUID" header followed by the value, so removing the header
                    // word and trimming leaves the value, uppercased; reading to the end before
                    // WaitForExit keeps the child from stalling on a full pipe.
                    result = proc.StandardOutput.ReadToEnd().Replace("UUID", string.Empty).Trim().ToUpper();
                    proc.WaitForExit();
                }
            }
            catch
            {
            }

            return result;
        }

        /// <summary>
        /// Get physical CPU ID
        /// </summary>
        /// <returns></returns>
        public static string GetProcessorID()
        {
            string result = string.Empty;

            try
            {
                // Only the first processor instance is read, so on a machine with several sockets
                // the first one enumerated wins; a null processorID throws and leaves "".
                using (ManagementClass mc = new ManagementClass("win32_processor"))
                {
                    foreach (ManagementObject mo in mc.GetInstances())
                    {
                        result = mo.Properties["processorID"].Value.ToString();
                        break;
                    }
                }
            }
            catch
            {
            }

            return result;
        }

        /// <summary>
        /// Get User-Agent HTTP Header
        /// </summary>
        /// <returns></returns>
        public static string GetUserAgent()
        {
            string userAgent = string.Empty;

            try
            {
                // Uses the product version of the running executable; an empty ProductVersion
                // leaves the User-Agent empty.
                FileVersionInfo version = FileVersionInfo.GetVersionInfo(Assembly.GetExecutingAssembly().Location);
                if (!string.IsNullOrEmpty(version.ProductVersion))
                {
                    // The value is a fixed product token, a slash and the version, so version
                    // 2.1.0 gives the token followed by "/2.1.0".
                    userAgent = string.Format("Eltario/{0}", version.ProductVersion);
                }
            }
            catch
            {
            }

            return userAgent;
        }
    }
}
