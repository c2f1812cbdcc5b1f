/*
 * Treats every argument except "--enable" as a feature id and hands the ids to the IIS
 * prerequisite engine, then prints one line per prerequisite it returns. When "--enable" is also
 * present, it asks the same engine to enable the list and prints the status it reports for each
 * entry.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using VmSetupWizardTypes.Interfaces;
using VmSetupWizardTypes.PrereqEngineTypes;

namespace VmSetupWizardExample
{
    /// <summary>
    /// Does the setup wizard's part: loads the engine, lists the features, and enables them with --enable.
    /// </summary>
    class Program
    {
        static int Main(string[] args)
        {
            bool bEnable = args.Contains("--enable");
            // Every "--enable" is removed here, so a repeated flag is never taken as a feature id.
            List<string> lstFeatureIds = args.Where(arg => arg != "--enable").ToList();
            if (0 == lstFeatureIds.Count)
            {
                Console.Error.WriteLine("usage: example [--enable] FEATUREID...");
                // Exit code 2 marks a usage error; a normal run returns 0 whether or not anything
                // was enabled.
                return 2;
            }

            IPrereqEngine engine = new VmIISFeaturesEngine.VmIISFeaturesEngine();
            List<VmPrereqInfo> lstPrereqInfo = engine.SetPrereqList(lstFeatureIds);
            foreach (VmPrereqInfo prereqInfo in lstPrereqInfo)
            {
                Console.WriteLine("{0} | {1} | supported: {2} | can enable: {3}",
                    prereqInfo.Description, prereqInfo.Status, prereqInfo.IsSupported, prereqInfo.CanEnable);
            }

            if (bEnable)
            {
                List<VmPrereqStatus> lstStatus = engine.EnablePrereqList();
                for (int i = 0; i < lstStatus.Count; i++)
                {
                    // Each status is paired with the listed prerequisite at the same position, and
                    // Trim strips the leading indentation the engine puts on nested descriptions.
                    Console.WriteLine("{0} | {1}", lstPrereqInfo[i].Description.Trim(), lstStatus[i]);
                }
            }
            return 0;
        }
    }
}
