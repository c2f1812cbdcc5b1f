/*
 * Looks up per-feature IIS settings in the engine's resource table, building each key from the
 * upper-cased feature ID plus a fixed suffix such as _LEVEL, _DESCR or _REGKEY. Several lookups
 * first ask GeneralUtilProvider for the running OS version to pick an OS-specific key. On 2012,
 * 2012 R2 and 2016 they fall back from a _WINRT key to the shared one. The support and enable
 * checks compare a numeric minimum-OS resource with the integer value of the current OS enum. The
 * resource manager is the only state kept, so the methods can be called in any order.
 */
using System;
using System.Text;
using System.Collections.Generic;
using Enums = VmSetupWizardTypes.Enums;
using VmSetupWizardUtil;
using System.Resources;
using VmIISFeaturesEngine.Properties;


namespace VmIISFeaturesEngine
{
    class VmIISFeaturesDictionary
    {
        /// <summary>
        /// Every lookup goes through this manager; GetString returns null for a missing key.
        /// </summary>
        private ResourceManager m_resManager;

        public VmIISFeaturesDictionary()
        {
            m_resManager = IISFeaturesEngineRes.ResourceManager;
        }

        public int GetFeatureLevel(string strFeatureID)
        {
            int nFeatureLevel = 0;
            // A feature ID "abc" reads key "ABC_LEVEL"; Convert.ToInt32 throws on non-numeric
            // text.
            string strLevel = m_resManager.GetString(strFeatureID.ToUpperInvariant() + "_LEVEL");
            // A missing or empty level resource leaves the result at 0.
            if (!string.IsNullOrEmpty(strLevel))
                nFeatureLevel = Convert.ToInt32(strLevel);
            return nFeatureLevel;
        }

        public string GetFeatureDescription(string strFeatureID)
        {
            string strDescr = string.Empty;
            // The initial empty string is overwritten, so a missing key returns null, not empty;
            // the two registry getters below behave the same way.
            strDescr = m_resManager.GetString(strFeatureID.ToUpperInvariant() + "_DESCR");
            return strDescr;
        }

        public string GetFeatureRegPath(string strFeatureID)
        {
            string strRegPath = string.Empty;
            strRegPath = m_resManager.GetString(strFeatureID.ToUpperInvariant() + "_REGPATH");
            return strRegPath;
        }

        public string GetFeatureRegKeyTarget(string strFeatureID)
        {
            string strRegKeyTarget = string.Empty;
            strRegKeyTarget = m_resManager.GetString(strFeatureID.ToUpperInvariant() + "_REGKEY_TARGET");
            return strRegKeyTarget;
        }

        public string GetFeatureRegKey(string strFeatureID)
        {
            string strRegKey = string.Empty;
            Enums.OSVersion nCurrOSVersion = GeneralUtilProvider.GetOSVersion();
            // Same override rule as the enable command: _REGKEY_WINRT is used on 2012, 2012 R2 and
            // 2016 when present, otherwise _REGKEY.
            if (Enums.OSVersion.Win2K12 == nCurrOSVersion ||
                Enums.OSVersion.Win2K12R2 == nCurrOSVersion ||
                Enums.OSVersion.Win2K16 == nCurrOSVersion)
            {
                strRegKey = m_resManager.GetString(strFeatureID.ToUpperInvariant() + "_REGKEY_WINRT");
                if (string.IsNullOrEmpty(strRegKey))
                    strRegKey = m_resManager.GetString(strFeatureID.ToUpperInvariant() + "_REGKEY");
            }
            else
            {
                // Other versions never consult _REGKEY_WINRT.
                strRegKey = m_resManager.GetString(strFeatureID.ToUpperInvariant() + "_REGKEY");
            }
            return strRegKey;
        }

        public bool IsFeatureSupported(string strFeatureID)
        {
            bool bIsSupported = false;
            Enums.OSVersion nCurrOSVersion = GeneralUtilProvider.GetOSVersion();
            
            int nMinOSVersion = 0;
            // _MIN_OS_SUPPORTED takes precedence, so a feature can count as supported on an older
            // OS than the one its _MIN_OS_ENABLE allows.
            string strMinOSVersion = m_resManager.GetString(strFeatureID.ToUpperInvariant() + "_MIN_OS_SUPPORTED");
            if (string.IsNullOrEmpty(strMinOSVersion))
                strMinOSVersion = m_resManager.GetString(strFeatureID.ToUpperInvariant() + "_MIN_OS_ENABLE");
            // TryParse fails on null or non-numeric text, leaving false. For example, "3" passes
            // when the current OS enum converts to 3 or more.
            if (int.TryParse(strMinOSVersion, out nMinOSVersion) && nMinOSVersion <= (int)nCurrOSVersion)
                bIsSupported = true;

            return bIsSupported;
        }

        public bool CanEnableFeature(string strFeatureID)
        {
            bool bEnableFeature = false;
            Enums.OSVersion nCurrOSVersion = GeneralUtilProvider.GetOSVersion();

            int nMinOSVersion = 0;
            // Unlike IsFeatureSupported, there is no fallback key, so a missing _MIN_OS_ENABLE
            // always means false.
            string strMinOSVersion = m_resManager.GetString(strFeatureID.ToUpperInvariant() + "_MIN_OS_ENABLE");
            if (int.TryParse(strMinOSVersion, out nMinOSVersion) && nMinOSVersion <= (int)nCurrOSVersion)
                bEnableFeature = true;

            return bEnableFeature;
        }
        public string GetFeatureEnableCommand(string strFeatureID)
        {
            string strEnableCmd = string.Empty;
            Enums.OSVersion nCurrOSVersion = GeneralUtilProvider.GetOSVersion();
            // Versions not listed keep string.Empty, while a listed version with no matching
            // resource yields null.
            switch (nCurrOSVersion)
            {
                case Enums.OSVersion.Win2K8:
                    {
                        // 2008 uses the _SRVMGRCMD form rather than a DISM command.
                        strEnableCmd = m_resManager.GetString(strFeatureID.ToUpperInvariant() + "_SRVMGRCMD");
                        break;
                    }
                case Enums.OSVersion.Win2K8R2:
                    {
                        strEnableCmd = m_resManager.GetString(strFeatureID.ToUpperInvariant() + "_DISMCMD");
                        break;
                    }
                case Enums.OSVersion.Win2K12:
                case Enums.OSVersion.Win2K12R2:
                case Enums.OSVersion.Win2K16:
                    {
                        // On 2012, 2012 R2 and 2016, the _WINRT command overrides the shared one.
                        // Features without it reuse the 2008 R2 command.
                        strEnableCmd = m_resManager.GetString(strFeatureID.ToUpperInvariant() + "_DISMCMD_WINRT");
                        if (string.IsNullOrEmpty(strEnableCmd))
                            strEnableCmd = m_resManager.GetString(strFeatureID.ToUpperInvariant() + "_DISMCMD");
                        break;
                    }
            }
            return strEnableCmd;
        }

        public List<String> GetDependency(string strFeatureID)
        {
            List<String> lstDependency = new List<String>();

            string strDependencyInStrFormat = string.Empty;
            Enums.OSVersion nCurrOSVersion = GeneralUtilProvider.GetOSVersion();
            // Unlisted versions leave the string empty, so they get an empty list.
            switch (nCurrOSVersion)
            {
                case Enums.OSVersion.Win2K8:
                    {
                        strDependencyInStrFormat = m_resManager.GetString(strFeatureID.ToUpperInvariant() + "_DEP_SRVMGRCMD");
                        break;
                    }
                case Enums.OSVersion.Win2K8R2:
                case Enums.OSVersion.Win2K12:
                case Enums.OSVersion.Win2K12R2:
                case Enums.OSVersion.Win2K16:
                    {
                        strDependencyInStrFormat = m_resManager.GetString(strFeatureID.ToUpperInvariant() + "_DEP_DISMCMD");
                        break;
                    }
            }

            if (!string.IsNullOrEmpty(strDependencyInStrFormat))
            {
                // Entries are neither trimmed nor filtered, so "A;;B" yields three items with an
                // empty middle one, and a trailing ';' adds an empty last item.
                foreach (string depString in strDependencyInStrFormat.Split(new char[] { ';' }) )
                {
                    lstDependency.Add(depString);
                }
            }
            // The list is never null; it is empty when no dependency resource applies.
            return lstDependency;
        }
    }
}
