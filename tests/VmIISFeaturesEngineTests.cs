/*
 * Tests the IIS prerequisite engine and GetOSVersion against a registry and PATH that the tests
 * build themselves. The static constructor makes a fresh folder, points Mono's registry there and
 * puts shell scripts named dism.exe and servermanagercmd.exe on PATH. Each script writes its own
 * command line to command.txt. Every test first seeds the registry through Seed, then calls
 * SetPrereqList and only after that UpdataPrereqStatus or EnablePrereqList. The results are
 * checked as listed rows or as the single command the scripts recorded.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Microsoft.Win32;
using VmSetupWizardTypes.Enums;
using VmSetupWizardTypes.Interfaces;
using VmSetupWizardTypes.PrereqEngineTypes;
using VmSetupWizardUtil;
using Xunit;

// The tests share Mono's registry and PATH, so none runs beside another.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace VmIISFeaturesEngine.Tests
{
    public class VmIISFeaturesEngineTests
    {
        private const string WindowsNtPath = @"SOFTWARE\Microsoft\Windows NT\CurrentVersion";
        private const string ComponentsPath = @"SOFTWARE\Microsoft\InetStp\Components";
        private const string PowerShellPath = @"SOFTWARE\Microsoft\PowerShell\1\PowerShellEngine";
        /// <summary>
        /// The folder sits beside the test binaries and is rebuilt once per run by the static
        /// constructor.
        /// </summary>
        private static readonly string TestFolder = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "TestRun");
        private static readonly string CommandLog = Path.Combine(TestFolder, "command.txt");

        // Points Mono's registry at a folder of this run's own, and puts a dism.exe and a
        // servermanagercmd.exe that record their command line first on PATH.
        static VmIISFeaturesEngineTests()
        {
            // A folder left over from an earlier run is removed, so the registry and the command
            // log start empty.
            if (Directory.Exists(TestFolder))
                Directory.Delete(TestFolder, true);
            Directory.CreateDirectory(TestFolder);
            // The variable is set here, before any test reads or writes Registry, so every
            // registry access in this run lands inside TestFolder.
            Environment.SetEnvironmentVariable("MONO_REGISTRY_PATH", Path.Combine(TestFolder, "registry"));
            foreach (string strTool in new[] { "dism.exe", "servermanagercmd.exe" })
            {
                string strPath = Path.Combine(TestFolder, strTool);
                // The script echoes its own name and all its arguments, and '>' overwrites the
                // log, so only the latest call is ever recorded.
                File.WriteAllText(strPath, "#!/bin/sh\necho \"" + strTool + " $*\" > '" + CommandLog + "'\n");
                // The process is awaited so each script is executable before any test can run it.
                System.Diagnostics.Process.Start("chmod", "+x '" + strPath + "'").WaitForExit();
            }
            // TestFolder is prepended, so these scripts are found ahead of any other program with
            // the same name.
            Environment.SetEnvironmentVariable("PATH", TestFolder + Path.PathSeparator + Environment.GetEnvironmentVariable("PATH"));
        }

        private static void SetValue(string strPath, string strName, object value)
        {
            // CreateSubKey opens the path if it exists and creates it otherwise, so keys can be
            // seeded in any order.
            using (RegistryKey key = Registry.LocalMachine.CreateSubKey(strPath))
            {
                key.SetValue(strName, value);
            }
        }

        // Empties the registry, then gives it the CurrentVersion that a Windows release keeps.
        private static void Seed(string strCurrentVersion)
        {
            // Passing false means a missing SOFTWARE key doesn't throw on the first test. Dropping
            // the whole tree clears version, component and PowerShell values together.
            Registry.LocalMachine.DeleteSubKeyTree("SOFTWARE", false);
            // A null version writes nothing, which the GetOSVersion theory uses for its Unknown
            // row.
            if (null != strCurrentVersion)
                SetValue(WindowsNtPath, "CurrentVersion", strCurrentVersion);
        }

        private static void SeedWin2K16()
        {
            // A 2016 machine is seeded as CurrentVersion "6.3" plus a major version of 10,
            // matching the check in GetOSVersion.
            Seed("6.3");
            SetValue(WindowsNtPath, "CurrentMajorVersionNumber", 10);
        }

        private static string Enable(params string[] arrFeatureIds)
        {
            // With the old log gone, ReadAllText throws if no tool ran, instead of returning an
            // earlier test's command.
            File.Delete(CommandLog);
            IPrereqEngine engine = new VmIISFeaturesEngine();
            engine.SetPrereqList(arrFeatureIds.ToList());
            engine.EnablePrereqList();
            // Trim removes the newline that echo appends.
            return File.ReadAllText(CommandLog).Trim();
        }

        [Fact]
        public void ListIndentsByLevelAndReadsStatusFromRegistry()
        {
            Seed("6.3");
            SetValue(ComponentsPath, "ASPNET45", 1);
            IPrereqEngine engine = new VmIISFeaturesEngine();

            // The expected descriptions show each nested level indented six more spaces: none for
            // APPDEV, six for ASPNET, twelve for WINAUTH.
            List<VmPrereqInfo> lstInfo = engine.SetPrereqList(new List<string> { "APPDEV", "ASPNET", "WINAUTH" });

            Assert.Equal(new[] { "Application Development", "      ASP.NET", "            Windows Authentication" }, lstInfo.Select(info => info.Description));
            Assert.Equal(new List<VmPrereqStatus> { VmPrereqStatus.Unknown, VmPrereqStatus.Enabled, VmPrereqStatus.Unknown }, lstInfo.Select(info => info.Status));
            Assert.Equal(new[] { false, true, true }, lstInfo.Select(info => info.IsSupported));
            Assert.Equal(new[] { false, true, true }, lstInfo.Select(info => info.CanEnable));
        }

        [Fact]
        public void RecheckReadsRegistryAgain()
        {
            Seed("6.1");
            IPrereqEngine engine = new VmIISFeaturesEngine();
            // Single fails the test unless exactly one row comes back.
            Assert.Equal(VmPrereqStatus.Unknown, engine.SetPrereqList(new List<string> { "ASPNET" }).Single().Status);

            SetValue(ComponentsPath, "ASPNET", 1);

            // The new ASPNET value is seen without calling SetPrereqList again, so the recheck
            // reads the registry afresh.
            Assert.Equal(new List<VmPrereqStatus> { VmPrereqStatus.Enabled }, engine.UpdataPrereqStatus());
        }

        [Fact]
        public void EnableRunsDismOnceNamingEachFeatureOnceThenRechecks()
        {
            Seed("6.3");
            SetValue(ComponentsPath, "WindowsAuthentication", 1);
            IPrereqEngine engine = new VmIISFeaturesEngine();
            engine.SetPrereqList(new List<string> { "ASPNET", "WINAUTH", "NETEXT" });
            // The log is deleted only after SetPrereqList, so whatever it holds next was written
            // by EnablePrereqList.
            File.Delete(CommandLog);

            List<VmPrereqStatus> lstStatus = engine.EnablePrereqList();

            // NETEXT is requested, so ASPNET's dependency on it is skipped, and NETEXT's own
            // dependencies were already named for ASPNET.
            Assert.Equal("dism.exe /online /Enable-Feature /FeatureName:IIS-ASPNET45 /FeatureName:IIS-WebServerRole"
                + " /FeatureName:IIS-WebServer /FeatureName:IIS-ApplicationDevelopment /FeatureName:IIS-ISAPIExtensions"
                + " /FeatureName:IIS-ISAPIFilter /FeatureName:IIS-WindowsAuthentication /FeatureName:IIS-NetFxExtensibility45 /norestart",
                File.ReadAllText(CommandLog).Trim());
            // These statuses come from a recheck after the command ran. The scripts change
            // nothing, so only the seeded WindowsAuthentication value reads as Enabled.
            Assert.Equal(new List<VmPrereqStatus> { VmPrereqStatus.Unknown, VmPrereqStatus.Enabled, VmPrereqStatus.Unknown }, lstStatus);

            // A retry, as after a failed enable, names the same features again.
            string strFirstCommand = File.ReadAllText(CommandLog);
            File.Delete(CommandLog);
            engine.EnablePrereqList();
            // Comparing the raw text checks that a second EnablePrereqList names the same features
            // in the same order.
            Assert.Equal(strFirstCommand, File.ReadAllText(CommandLog));
        }

        [Fact]
        public void EnableCommandFollowsWindowsRelease()
        {
            // 2008: servermanagercmd.exe, its own names, no dependencies and no /norestart.
            Seed("6.0");
            // Each Enable call follows its own Seed, so the release changes between the three
            // checks.
            Assert.Equal("servermanagercmd.exe -install Web-Asp-Net Web-Windows-Auth", Enable("ASPNET", "WINAUTH"));

            // 2008 R2: the shared DISM names, never the _WINRT ones.
            Seed("6.1");
            Assert.Equal("dism.exe /online /Enable-Feature /FeatureName:IIS-WebServer /FeatureName:IIS-WebServerRole"
                + " /FeatureName:IIS-NetFxExtensibility /FeatureName:IIS-ApplicationDevelopment /norestart", Enable("IIS", "NETEXT"));

            // 2016: the _WINRT names where present.
            SeedWin2K16();
            Assert.Equal("dism.exe /online /Enable-Feature /FeatureName:IIS-WebServer /FeatureName:IIS-WebServerRole"
                + " /FeatureName:IIS-NetFxExtensibility45 /FeatureName:IIS-ApplicationDevelopment /norestart", Enable("IIS", "NETEXT"));
        }

        [Fact]
        public void IdWithoutDescriptionIsDroppedButStillNeverAddedAsDependency()
        {
            Seed("6.3");
            IPrereqEngine engine = new VmIISFeaturesEngine();

            // Of the three ids, only IIS_ROLE yields a row; "NOSUCHFEATURE" and the lowercase
            // "iis" get none.
            List<VmPrereqInfo> lstInfo = engine.SetPrereqList(new List<string> { "IIS_ROLE", "NOSUCHFEATURE", "iis" });

            Assert.Equal(new[] { "      Web Server" }, lstInfo.Select(info => info.Description));
            File.Delete(CommandLog);
            engine.EnablePrereqList();
            // The command still names only IIS-WebServer, so the dropped ids pulled in no
            // dependencies.
            Assert.Equal("dism.exe /online /Enable-Feature /FeatureName:IIS-WebServer /norestart", File.ReadAllText(CommandLog).Trim());
        }

        [Theory]
        [InlineData("6.0", 0, OSVersion.Win2K8)]
        [InlineData("6.1", 0, OSVersion.Win2K8R2)]
        [InlineData("6.2", 0, OSVersion.Win2K12)]
        [InlineData("6.3", 0, OSVersion.Win2K12R2)]
        [InlineData("6.3", 10, OSVersion.Win2K16)]
        [InlineData("5.2", 0, OSVersion.Unknown)]
        [InlineData(null, 0, OSVersion.Unknown)]
        public void GetOSVersionMapsWindowsRelease(string strCurrentVersion, int nMajorVersion, OSVersion enExpected)
        {
            Seed(strCurrentVersion);
            // Zero stands for "leave CurrentMajorVersionNumber unset" in the inline data.
            if (0 != nMajorVersion)
                SetValue(WindowsNtPath, "CurrentMajorVersionNumber", nMajorVersion);

            Assert.Equal(enExpected, GeneralUtilProvider.GetOSVersion());
        }

        [Fact]
        public void SupportedFallsBackToMinimumEnableReleaseButCanEnableDoesNot()
        {
            Seed("6.0");
            IPrereqEngine engine = new VmIISFeaturesEngine();

            // IIS: supported from 2008, enabled from 2008 R2; ASPNET has only an enable release;
            // ISAPIFILTER has neither.
            List<VmPrereqInfo> lstInfo = engine.SetPrereqList(new List<string> { "IIS", "ASPNET", "ISAPIFILTER" });

            // Seeded as 2008, ASPNET counts as supported through its enable release alone, while
            // ISAPIFILTER, having neither release, is unsupported.
            Assert.Equal(new[] { true, true, false }, lstInfo.Select(info => info.IsSupported));
            Assert.Equal(new[] { false, true, false }, lstInfo.Select(info => info.CanEnable));
        }

        [Fact]
        public void RegistryValueMustMatchTargetWhereOneIsGiven()
        {
            Seed("6.1");
            SetValue(PowerShellPath, "PowerShellVersion", "3.0");
            // ASPNET has no target value, so even a stored 0 reads as Enabled below, while PS20's
            // "3.0" must match its target.
            SetValue(ComponentsPath, "ASPNET", 0);
            IPrereqEngine engine = new VmIISFeaturesEngine();

            List<VmPrereqInfo> lstInfo = engine.SetPrereqList(new List<string> { "PS20", "ASPNET" });
            Assert.Equal(new List<VmPrereqStatus> { VmPrereqStatus.Unknown, VmPrereqStatus.Enabled }, lstInfo.Select(info => info.Status));

            SetValue(PowerShellPath, "PowerShellVersion", "2.0");
            // Index 0 is PS20, the first id passed to SetPrereqList.
            Assert.Equal(VmPrereqStatus.Enabled, engine.UpdataPrereqStatus()[0]);
        }

        [Fact]
        public void WinRtRegistryValueOverridesOnlyWherePresent()
        {
            SeedWin2K16();
            SetValue(ComponentsPath, "ASPNET", 1);
            SetValue(ComponentsPath, "WindowsAuthentication", 1);
            IPrereqEngine engine = new VmIISFeaturesEngine();

            // ASPNET reads ASPNET45 here, so the 2008 R2 value doesn't count; WINAUTH has no
            // _WINRT value name and falls back to its own.
            List<VmPrereqInfo> lstInfo = engine.SetPrereqList(new List<string> { "ASPNET", "WINAUTH" });

            // The expected Unknown for ASPNET shows that the ASPNET45 value replaced the seeded
            // ASPNET one.
            Assert.Equal(new List<VmPrereqStatus> { VmPrereqStatus.Unknown, VmPrereqStatus.Enabled }, lstInfo.Select(info => info.Status));
        }
    }
}
