/*
 * Reads the program's per-user proxy settings from its registry key into six out values,
 * defaulting each missing value to off or empty.
 */
using System;
using Microsoft.Win32;
using PDFCompressorCSCL.Properties;

namespace PDFCompressorCSCL
{
    internal class MainForm
    {
        /// <summary>
        /// Reads the proxy values from the program's registry key. Missing values mean no proxy.
        /// </summary>
        internal static void GetProxySettings(out bool enabled, out string address, out bool useDefaultCredentials, out string userName, out string password, out bool bypass)
        {
            // CreateSubKey opens the key or creates it empty if it is absent, so a first run gets
            // the defaults below rather than a null key.
            using (var key = Registry.CurrentUser.CreateSubKey(Resources.RegistryKey + Resources.AppName))
            {
                // Flags are stored as numbers, and any non-zero value counts as true.
                enabled = Convert.ToInt32(key.GetValue("ProxyEnabled", 0)) != 0;
                address = key.GetValue("ProxyAddress", "") as string;
                useDefaultCredentials = Convert.ToInt32(key.GetValue("ProxyUseDefaultCredentials", 0)) != 0;
                userName = key.GetValue("ProxyUser", "") as string;
                password = key.GetValue("ProxyPassword", "") as string;
                bypass = Convert.ToInt32(key.GetValue("ProxyBypassOnLocal", 0)) != 0;
            }
        }
    }
}
