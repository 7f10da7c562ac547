/*
 * One rule of a package: the plugin it installs, its management protocol, its actions (firmware
 * download, scanner configuration from a config file) and the triggers that start it. The
 * constructor takes each default as the first entry of the matching dictionary list. Setting
 * Plugin copies the plugin's name and package file name into the rule.
 */
using System;
using System.IO;
using System.Linq;
using NGSolutionGlobals;
namespace NGSMSPackage
{
    public class SMSRule
    {
        public SMSRule(SMSGlobalData GlobalData)
        {
            this.GlobalData = GlobalData;
            // FirstOrDefault leaves these properties null when the dictionary list is empty.
            ManagementProtocol = GlobalData.ManagementProtocols.FirstOrDefault();
            RecurrentPattern = GlobalData.RecurrentIntervals.FirstOrDefault();
        }

        private ScannerPlugin plugin;
        public int Id { get; set; }
        public SMSGlobalData GlobalData { get; private set; }
        /// <summary>
        /// Attaching a plugin gives the rule the plugin's name and the name of its package file.
        /// </summary>
        public ScannerPlugin Plugin
        {
            get { return plugin; }
            set
            {
                plugin = value;
                // Setting null clears only the plugin; PluginFullname and PluginFilename keep
                // their previous values.
                if (plugin == null) return;
                PluginFullname = plugin.FullNameEx;
                // Only the file name part of the package path is kept, so "dir/x.scnplg" gives
                // "x.scnplg".
                PluginFilename = Path.GetFileName(plugin.FilePaths[GlobalEnumerations.ScannerPluginFileTypes.PackageSource]);
            }
        }
        public String PluginFullname { get; set; }
        public String PluginFilename { get; set; }
        public Boolean EnableLogging { get; set; }
        public ParameterValue ManagementProtocol { get; set; }
        public Boolean EnableFirmwareDownload { get; set; }
        public Boolean EnableConfigureScanner { get; set; }
        public String ConfigFileSource { get; set; }
        public String TargetConfigFilename { get; set; }
        public Boolean EventOnServiceStart { get; set; }
        public Boolean EventOnScannerConnect { get; set; }
        public Boolean EventOnDateTime { get; set; }
        public DateTime OnDateTimeComplete { get; set; }
        public ParameterValue RecurrentPattern { get; set; }
    }
}
