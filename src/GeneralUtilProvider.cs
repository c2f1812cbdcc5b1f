/*
 * Turns the Windows release recorded under the local machine's CurrentVersion key into an
 * OSVersion value. A CurrentMajorVersionNumber of 10 wins outright. Otherwise the CurrentVersion
 * string is matched against four known releases. A missing key, a missing value or an unlisted
 * version string all yield Unknown.
 */
using System;
using Microsoft.Win32;
using VmSetupWizardTypes.Enums;

namespace VmSetupWizardUtil
{
    public static class GeneralUtilProvider
    {
        /// <summary>
        /// Reads the Windows release from HKLM\SOFTWARE\Microsoft\Windows NT\CurrentVersion.
        /// CurrentMajorVersionNumber 10 is Windows Server 2016, which still reports
        /// CurrentVersion "6.3"; older releases have only CurrentVersion.
        /// </summary>
        public static OSVersion GetOSVersion()
        {
            // Unknown is what comes back when the key can't be opened or no case below matches,
            // for example CurrentVersion "5.2".
            OSVersion enOSVersion = OSVersion.Unknown;
            RegistryKey registry = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion");
            if (null != registry)
            {
                // Convert.ToString turns the stored DWORD 10 into "10". A missing value comes back
                // as null and converts to a string that matches nothing, so control falls to the
                // CurrentVersion switch.
                if ("10" == Convert.ToString(registry.GetValue("CurrentMajorVersionNumber")))
                {
                    enOSVersion = OSVersion.Win2K16;
                }
                else
                {
                    // A string with no case here, such as "5.2", leaves enOSVersion at Unknown.
                    switch (Convert.ToString(registry.GetValue("CurrentVersion")))
                    {
                        case "6.0":
                            enOSVersion = OSVersion.Win2K8;
                            break;

                        case "6.1":
                            enOSVersion = OSVersion.Win2K8R2;
                            break;

                        case "6.2":
                            enOSVersion = OSVersion.Win2K12;
                            break;

                        case "6.3":
                            enOSVersion = OSVersion.Win2K12R2;
                            break;
                    }
                }
                // The key is closed only on the branch where it was opened.
                registry.Close();
            }
            return enOSVersion;
        }
    }
}
