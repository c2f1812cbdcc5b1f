using System.Collections.Generic;
using VmSetupWizardTypes.PrereqEngineTypes;

namespace VmSetupWizardTypes.Interfaces
{
    /// <summary>
    /// What the setup wizard calls on a prerequisite engine that it loads.
    /// </summary>
    public interface IPrereqEngine
    {
        List<VmPrereqInfo> SetPrereqList(List<string> lstStringPrereqList);

        List<VmPrereqStatus> UpdataPrereqStatus();

        List<VmPrereqStatus> EnablePrereqList();
    }
}

namespace VmSetupWizardTypes.PrereqEngineTypes
{
    public enum VmPrereqStatus
    {
        Enabled,
        Unknown
    }

    public class VmPrereqInfo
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

        public VmPrereqInfo(string strDescription, VmPrereqStatus enStatus, bool bCanEnable, bool bIsSupported)
        {
            Description = strDescription;
            Status = enStatus;
            CanEnable = bCanEnable;
            IsSupported = bIsSupported;
        }
    }
}

namespace VmSetupWizardTypes.Enums
{
    /// <summary>
    /// Windows Server releases; the values rise with each release, which the engine and the
    /// _MIN_OS_ resource entries rely on.
    /// </summary>
    public enum OSVersion
    {
        Unknown = 0,
        Win2K8 = 1,
        Win2K8R2 = 2,
        Win2K12 = 3,
        Win2K12R2 = 4,
        Win2K16 = 5
    }
}
