/*
 * Reads which IIS features are already on by checking registry values under HKEY_LOCAL_MACHINE,
 * and turns them on by running one external command. SetPrereqList must run first: it builds
 * m_lstFeatureInfo and m_lstCurrentFeatureList, which UpdataPrereqStatus and EnablePrereqList then
 * read. The OS version, read once in the constructor, picks both the tool and the argument syntax.
 * EnablePrereqList appends each feature and its unrequested dependencies to one command line,
 * waits for the tool to exit, and then re-reads the registry for fresh statuses.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using VmSetupWizardTypes.Enums;
using VmSetupWizardTypes.Interfaces;
using VmSetupWizardTypes.PrereqEngineTypes;
using VmSetupWizardUtil;
using Microsoft.Win32;
using System.Diagnostics;

namespace VmIISFeaturesEngine
{
    public class VmIISFeaturesEngine : IPrereqEngine
    {
        private VmIISFeaturesDictionary m_featureDictionary;
        /// <summary>
        /// One entry per requested id that has a description, in request order; the status lists
        /// from UpdataPrereqStatus line up with it by index.
        /// </summary>
        private List<VmFeatureInfoInternal> m_lstFeatureInfo;
        /// <summary>
        /// Holds every requested id, including ids with no description, and seeds the duplicate
        /// check in EnablePrereqList.
        /// </summary>
        private List<string> m_lstCurrentFeatureList;
        /// <summary>
        /// Set once in the constructor; any value ordered after Win2K8 selects the DISM-style
        /// arguments.
        /// </summary>
        private VmSetupWizardTypes.Enums.OSVersion m_enCurrOSVersion = VmSetupWizardTypes.Enums.OSVersion.Unknown;
        public VmIISFeaturesEngine()
        {
            m_featureDictionary = new VmIISFeaturesDictionary();
            m_enCurrOSVersion = GeneralUtilProvider.GetOSVersion();
        }

        public List<VmPrereqInfo> SetPrereqList(List<string> lstStringPrereqList)
        {
            List<VmPrereqInfo> lstPrereqInfo = new List<VmPrereqInfo>();
            // Both lists are rebuilt on each call, so state from an earlier call is dropped.
            m_lstCurrentFeatureList = new List<string>();
            m_lstFeatureInfo = new List<VmFeatureInfoInternal>();
            foreach (string strFeatureId in lstStringPrereqList)
            {
                m_lstCurrentFeatureList.Add(strFeatureId);
                string strDescription = m_featureDictionary.GetFeatureDescription(strFeatureId);
                // An id without a description stays in m_lstCurrentFeatureList but gets no entry,
                // so it is never checked or put into the command.
                if (!string.IsNullOrEmpty(strDescription))
                {
                    VmFeatureInfoInternal newFeatureInfo = new VmFeatureInfoInternal();
                    // Indents six spaces per level; a level of 2 gives twelve leading spaces, and
                    // that indented text is both stored and returned.
                    for (int i = 0; i < m_featureDictionary.GetFeatureLevel(strFeatureId); i++)
                    {
                        strDescription = "      " + strDescription;
                    }
                    
                    newFeatureInfo.Description = strDescription;
                    newFeatureInfo.RegistryKey = m_featureDictionary.GetFeatureRegKey(strFeatureId);
                    newFeatureInfo.RegistryKeyTarget = m_featureDictionary.GetFeatureRegKeyTarget(strFeatureId);
                    newFeatureInfo.RegistryPath = m_featureDictionary.GetFeatureRegPath(strFeatureId);
                    // A failed check yields Unknown rather than a disabled state, whether the
                    // value is absent or differs from the target.
                    newFeatureInfo.Status = this.RegistryCheck(newFeatureInfo.RegistryPath, newFeatureInfo.RegistryKey, newFeatureInfo.RegistryKeyTarget)
                        ? VmPrereqStatus.Enabled : VmPrereqStatus.Unknown;
                    newFeatureInfo.Command = m_featureDictionary.GetFeatureEnableCommand(strFeatureId);
                    newFeatureInfo.IsSupported = m_featureDictionary.IsFeatureSupported(strFeatureId);
                    newFeatureInfo.CanEnable = m_featureDictionary.CanEnableFeature(strFeatureId);
                    newFeatureInfo.Dependency = m_featureDictionary.GetDependency(strFeatureId);

                    m_lstFeatureInfo.Add(newFeatureInfo);
                    // The returned list lines up one to one with m_lstFeatureInfo.
                    VmPrereqInfo prereqInfo = new VmPrereqInfo(strDescription, newFeatureInfo.Status, newFeatureInfo.CanEnable, newFeatureInfo.IsSupported);
                    lstPrereqInfo.Add(prereqInfo);
               }               
            }
            return lstPrereqInfo;
        }
        
        public List<VmPrereqStatus> UpdataPrereqStatus()
        {
            List<VmPrereqStatus> lstCheckResult = new List<VmPrereqStatus>();
            // Reads the list that SetPrereqList creates, so it must be called after it.
            foreach (VmFeatureInfoInternal featureInfo in m_lstFeatureInfo)
            {
                lstCheckResult.Add(this.RegistryCheck(featureInfo.RegistryPath, featureInfo.RegistryKey, featureInfo.RegistryKeyTarget)
                        ? VmPrereqStatus.Enabled : VmPrereqStatus.Unknown);
            }
            return lstCheckResult;
        }

        public List<VmPrereqStatus> EnablePrereqList()
        {
            List<VmPrereqStatus> lstCheckResult = new List<VmPrereqStatus>();
            string strCmd = string.Empty;
            // On Win2K12 with features A and B the arguments become "/online /Enable-Feature
            // /FeatureName:A /FeatureName:B /norestart"; on Win2K8 they become "-install A B".
            if(OSVersion.Win2K8 < m_enCurrOSVersion)
            {
                strCmd = "/online /Enable-Feature";
            }
            else
            {
                strCmd = "-install";
            }
            // A copy for this run alone, so a second run names the dependencies again.
            List<string> lstCmdFeatureList = new List<string>(m_lstCurrentFeatureList);
            foreach (VmFeatureInfoInternal featureInfo in m_lstFeatureInfo)
            {
                // The requested feature itself is always appended, and each new dependency follows
                // right after it.
                strCmd +=this.FormCommand(featureInfo.Command);
                foreach (string dependency in featureInfo.Dependency)
                {
                    // lstCmdFeatureList starts as every requested id, so a dependency that
                    // was itself requested, or already added for an earlier feature, is skipped
                    // and each feature name goes into the command once.
                    if(!lstCmdFeatureList.Contains(dependency))
                    {
                        lstCmdFeatureList.Add(dependency);
                        strCmd += this.FormCommand(m_featureDictionary.GetFeatureEnableCommand(dependency));
                    }
                }
            }
            if (OSVersion.Win2K8 < m_enCurrOSVersion)
            {
                strCmd += " /norestart";
            }
            // Blocks until the tool exits; the exit code is not read, so success is judged only by
            // checking the registry again.
            ExecuteCommand(this.GetExecutable(), strCmd);
            return this.UpdataPrereqStatus();
        }

        /// <summary>
        /// Formats one name for the current tool: "/FeatureName:X" for DISM or a bare "X" for
        /// servermanagercmd, each with a leading space.
        /// </summary>
        private string FormCommand(string strCommand)
        {
            string strFeatureCmd = string.Empty;
            if (OSVersion.Win2K8 < m_enCurrOSVersion)
            {
                strFeatureCmd = strFeatureCmd + " /FeatureName:" + strCommand;
            }
            else
            {
                strFeatureCmd = strFeatureCmd + " " + strCommand;
            }
            return strFeatureCmd;
        }

        private bool RegistryCheck(string strRegPath, string strRegKey, string strRegkeyTarget)
        {
            bool bIsSet = false;
            // An empty path or key returns false without opening the registry.
            if (!string.IsNullOrEmpty(strRegPath) && !string.IsNullOrEmpty(strRegKey))
            {
                // Opens the key read-only; a missing subkey returns null and the check returns
                // false.
                RegistryKey registry = Registry.LocalMachine.OpenSubKey(strRegPath);
                if (null != registry)
                {
                    // With no target, any value under the name counts as set; with a target, the
                    // value's string form must equal it exactly, so a DWORD 1 matches "1".
                    if (string.IsNullOrEmpty(strRegkeyTarget))
                    {
                        if (null != registry.GetValue(strRegKey))
                        {
                            bIsSet = true;
                        }
                    }
                    else
                    {
                        object regValue = registry.GetValue(strRegKey);
                        if (null != regValue && regValue.ToString() == strRegkeyTarget)
                        {
                            bIsSet = true;
                        }
                    }

                    registry.Close();
                }
            }
            return bIsSet;
        }

        private string GetExecutable()
        {
            string strExecutable = string.Empty;
            // Other OS values leave the empty string.
            switch (m_enCurrOSVersion)
            {
                case OSVersion.Win2K8:
                    strExecutable = "servermanagercmd.exe";
                    break;

                case OSVersion.Win2K8R2:
                case OSVersion.Win2K12:
                case OSVersion.Win2K12R2:
                case OSVersion.Win2K16:
                    strExecutable = "dism.exe";
                    break;
            }
            return strExecutable;
        }

        private void ExecuteCommand(string strCommand, string strArgs)
        {
            // Runs without a shell or window and without capturing output; the process object is
            // disposed after the tool exits.
            Process exeCommand = new Process();
            exeCommand.StartInfo.FileName = strCommand;
            exeCommand.StartInfo.Arguments = strArgs;
            exeCommand.StartInfo.UseShellExecute = false;
            exeCommand.StartInfo.RedirectStandardOutput = false;
            exeCommand.StartInfo.CreateNoWindow = true;
            exeCommand.Start();
            exeCommand.WaitForExit();
            exeCommand.Dispose();
        }
    }

    /// <summary>
    /// Holds a feature's display text, its registry check details, its enable command and its
    /// dependencies, all taken from the dictionary, plus the status from the last check.
    /// </summary>
    class VmFeatureInfoInternal
    {
        public string Description
        {
            get;
            set;
        }

        public VmPrereqStatus Status
        {
            get;
            set;
        }

        public bool CanEnable
        {
            get;
            set;
        }

        public bool IsSupported
        {
            get;
            set;
        }

        public string RegistryPath
        {
            get;
            set;
        }

        public string RegistryKey
        {
            get;
            set;
        }

        /// <summary>
        /// When empty, RegistryCheck only tests whether the value exists; otherwise the value's
        /// text must equal this.
        /// </summary>
        public string RegistryKeyTarget
        {
            get;
            set;
        }

        public string Command
        {
            get;
            set;
        }

        /// <summary>
        /// Ids to enable along with this feature; EnablePrereqList adds each one to the command
        /// once, unless it was requested itself.
        /// </summary>
        public List<string> Dependency
        {
            get;
            set;
        }

        public VmFeatureInfoInternal()
        {
        }
    }
}
