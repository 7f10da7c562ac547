using System;
using System.Collections.Generic;
using System.Linq;
using NGSolutionGlobals;
namespace NGSMSPackage
{
    /// <summary>
    /// A package and its rules. The names of its properties are the %keywords% of the data
    /// dictionary's root template, which SMSPackageManager fills by reflection.
    /// </summary>
    public class SMSPackage
    {
        public SMSPackage(SMSGlobalData GlobalData)
        {
            this.GlobalData = GlobalData;
            Rules = new List<SMSRule>();
            AllDeviceRule = new SMSRule(GlobalData);
            BestManagementModeOrder = GlobalData.BestManagementModeOrders.FirstOrDefault();
            ExecutionMode = GlobalData.ExecutionModes.FirstOrDefault();
            LogMethod = GlobalData.LogMethods.FirstOrDefault();
        }

        public SMSGlobalData GlobalData { get; private set; }
        public List<SMSRule> Rules { get; private set; }
        public SMSRule AllDeviceRule { get; private set; }
        public Boolean IsGlobalTriggersSelected { get; set; }
        public String Filename { get; set; }
        public GlobalEnumerations.SMSPackageStates Status { get; set; }
        public String ExtractedFilePath { get; set; }
        public String Name { get; set; }
        public String Notes { get; set; }
        public String Version { get; set; }
        public String LogPath { get; set; }
        public ParameterValue BestManagementModeOrder { get; set; }
        public ParameterValue ExecutionMode { get; set; }
        public Boolean EnableLogging { get; set; }
        public int LogFileSize { get; set; }
        public ParameterValue LogMethod { get; set; }

        /// <summary>
        /// Adds a rule with the next free Id.
        /// </summary>
        public void AddNewRule(out SMSRule Rule)
        {
            Rule = new SMSRule(GlobalData) { Id = Rules.Count == 0 ? 1 : Rules.Max(item => item.Id) + 1 };
            Rules.Add(Rule);
        }

        /// <summary>
        /// True when all rules share the same triggers: events, time and recurrence.
        /// </summary>
        public Boolean IsGlobalTriggers()
        {
            return Rules.All(rule => rule.EventOnDateTime == Rules[0].EventOnDateTime &&
                rule.EventOnScannerConnect == Rules[0].EventOnScannerConnect &&
                rule.EventOnServiceStart == Rules[0].EventOnServiceStart &&
                rule.OnDateTimeComplete == Rules[0].OnDateTimeComplete &&
                rule.RecurrentPattern.Value == Rules[0].RecurrentPattern.Value);
        }
    }
}
