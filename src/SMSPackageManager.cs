/*
 * Builds and reads SMS package archives from an XML data dictionary of templates, variable XPaths
 * and placeholders loaded once into a shared singleton manager. Saving copies each available
 * rule's config and plugin files into a fresh temp folder. It then expands the dictionary
 * templates into sms.ldf, writes a hash file and an execution marker file, and compresses the
 * folder over the target file, restoring a backup if compression fails. Loading does the reverse:
 * it unzips to a temp folder, checks the recorded hash against sms.ldf, and rebuilds package
 * settings and rules through the dictionary's XPaths. The manager must be created with
 * GetManager(path) before GetManager() is called.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security;
using System.Text;
using System.Xml;
using System.Globalization;
using NGSolutionGlobals;
using System.Windows;
namespace NGSMSPackage
{
    /// <summary>
    /// Every package operation reads templates and XPath settings from the one dictionary document
    /// held by the singleton instance.
    /// </summary>
    public class SMSPackageManager
    {
        #region SINGLETON
        /// <summary>
        /// Set only by GetManager(path); stays null until a dictionary file that exists has been
        /// loaded.
        /// </summary>
        private static SMSPackageManager singleton;
        public static SMSPackageManager GetManager()
        {
            // Guards callers that ask for the manager before GetManager(path) has succeeded at
            // least once.
            if (singleton == null)
            {
                throw new Exception("SMSPackage Module Not initialied");
            }
            return singleton;
        }
        #endregion

        #region constructors
        /// <summary>
        /// Parsed data dictionary shared by every save and load. It supplies the root, rule, event,
        /// model and hashfile templates and is never modified after construction.
        /// </summary>
        XmlDocument dataDictionary = new XmlDocument();
        /// <summary>
        /// Private so instances come only from GetManager(path). Any read or XML parse error is
        /// rethrown as a plain Exception whose message carries the original text.
        /// </summary>
        private SMSPackageManager(string DataDictionaryPath)
        {
            try
            {
                string sDD = System.IO.File.ReadAllText(DataDictionaryPath);
                dataDictionary.LoadXml(sDD);
            }
            catch (System.Exception ex)
            {
                throw new Exception("SMS Specification Error: " + ex.Message);
            }
        }
        #endregion

        #region public Methods
        public static SMSPackageManager GetManager(string DataDictionaryPath)
        {
            // When the file is missing, the previous singleton is kept and returned, which is null
            // if none was ever built. A new call with a valid path replaces the shared instance.
            if (File.Exists(DataDictionaryPath) == true)
            {
                singleton = new SMSPackageManager(DataDictionaryPath);
            }
            return singleton;
        }
        public Boolean IsValideSMSPackage(SMSPackage Package)
        {
            return Package.Status == GlobalEnumerations.SMSPackageStates.Valid;
        }
        /// <summary>
        /// Unzips and fully parses the file through GetSMSPackage(path), so a missing file, a bad
        /// archive or a hash mismatch all yield false.
        /// </summary>
        public Boolean IsValideSMSPackage(String Filepath)
        {
            return GetSMSPackage(Filepath).Status == GlobalEnumerations.SMSPackageStates.Valid;
        }
        /// <summary>
        /// Returns Success only when the archive was written. Any file, copy, template or hash
        /// error yields FileIOError, and a locked existing target yields SourceFileBlocked.
        /// </summary>
        public GlobalEnumerations.IOReturnCodes SaveSMSPackage(SMSPackage Package)
        {
	        /**************
	         * Process rules allDevice option to modify individual rules
	         */
            if (Package.IsGlobalTriggersSelected)
            {
                // With global triggers selected, every rule's event flags, time and recurrence are
                // overwritten from AllDeviceRule before anything is written, so the per-rule
                // values are discarded.
                foreach (SMSRule rule in Package.Rules)
                {
                    rule.EventOnServiceStart = true;
                    rule.EventOnDateTime = Package.AllDeviceRule.EventOnDateTime;
                    rule.EventOnScannerConnect = Package.AllDeviceRule.EventOnScannerConnect;
                    rule.EventOnServiceStart = Package.AllDeviceRule.EventOnServiceStart;
                    rule.OnDateTimeComplete = Package.AllDeviceRule.OnDateTimeComplete;
                    // The pattern is looked up in GlobalData by value, so the rule gets the list's
                    // own instance, or null when no interval has the same value.
                    rule.RecurrentPattern = Package.GlobalData.RecurrentIntervals.FirstOrDefault(s => s.Value == Package.AllDeviceRule.RecurrentPattern.Value);
                }
            }
	        /****************
	         *  Create source files and metadata file
	         */
            String tempFolder = GetTempFolder();
            // Each save works in its own new temp folder with config and plugin subfolders whose
            // names come from the dictionary-backed GlobalData. Relative paths written into
            // sms.ldf point into these subfolders.
            String configParentFolder = tempFolder + "\\" + Package.GlobalData.ConfigFolder;
            String pluginFolder = tempFolder + "\\" + Package.GlobalData.PluginFolder;
            System.IO.Directory.CreateDirectory(configParentFolder);
            System.IO.Directory.CreateDirectory(pluginFolder);
            String smsPath = tempFolder + "\\sms.ldf";
            try
            {
                // Rules without a plugin, or whose plugin is not available, are skipped here and
                // again in CreateLDFFile, so the archive only holds files the ldf refers to.
                foreach (SMSRule rule in Package.Rules)
                {
                    if ((rule.Plugin != null) && (rule.Plugin.IsAvailable))
                    {
                        // Configuration is copied only when the rule enables it and names a source
                        // file. A named source that does not exist aborts the whole save.
                        if ((rule.EnableConfigureScanner) && !String.IsNullOrEmpty(rule.ConfigFileSource))
                        {
                            if (File.Exists(rule.ConfigFileSource) == false)
                            {
                                return GlobalEnumerations.IOReturnCodes.FileIOError;
                            }
                            // Spaces become underscores so the name can sit in the escaped paths
                            // of the ldf. For example, "my config.xml" becomes "my_config.xml".
                            String targetFilename = Path.GetFileName(rule.ConfigFileSource).Replace(" ", "_");
                            // On a name clash with a config already copied for an earlier rule,
                            // the rule Id is appended. For example, rule 7 gets "my_config_7.xml",
                            // so both files survive.
                            if (File.Exists(tempFolder + "\\" + Package.GlobalData.ConfigFolder + "\\" + targetFilename))
                            {
                                targetFilename = Path.GetFileNameWithoutExtension(rule.ConfigFileSource).Replace(" ", "_") + "_" + rule.Id.ToString() + Path.GetExtension(rule.ConfigFileSource).Replace(" ", "_");
                            }
                            // Stored on the rule because CreateLDFFile builds the %configFile%
                            // path from this name, not from the source path.
                            rule.TargetConfigFilename = targetFilename;
                            File.Copy(rule.ConfigFileSource, tempFolder + "\\" + Package.GlobalData.ConfigFolder + "\\" + targetFilename);
                        }
                        if (rule.Plugin != null)
                        {
                            if (File.Exists(rule.Plugin.FilePaths[GlobalEnumerations.ScannerPluginFileTypes.PackageSource]) == false)
                            {
                                return GlobalEnumerations.IOReturnCodes.FileIOError;
                            }
                            // Plugins are shared by filename, so a plugin used by several rules is
                            // copied once. The same underscore form is used later in the ldf
                            // %plugin% path.
                            if (File.Exists(tempFolder + "\\" + Package.GlobalData.PluginFolder + "\\" + rule.PluginFilename.Replace(" ", "_")) == false)
                            {
                                File.Copy(rule.Plugin.FilePaths[GlobalEnumerations.ScannerPluginFileTypes.PackageSource], tempFolder + "\\" + Package.GlobalData.PluginFolder + "\\" + rule.PluginFilename.Replace(" ", "_"));
                            }
                        }
                    }
                }
            }
            catch (System.Exception ex)
            {
                return GlobalEnumerations.IOReturnCodes.FileIOError;
            }
            // Generated after all copies so that TargetConfigFilename is set on each rule before
            // the templates reference it.
            if (CreateLDFFile(Package, smsPath) != GlobalEnumerations.IOReturnCodes.Success)
            {
                return GlobalEnumerations.IOReturnCodes.FileIOError;
            }
            /* hash the output file */
            String smsHash = GetFileHash(tempFolder + "\\sms.ldf");
            // Hashes the finished sms.ldf and stores the value in the hash file that ReadLDFFile
            // compares against when loading.
            try
            {
                SaveSMSHash(tempFolder, smsHash);
            }
            catch (System.Exception ex)
            {
                return GlobalEnumerations.IOReturnCodes.FileIOError;
            }
            /*
	         * create execution file
	        */
            try
            {
                //execution file
                int executionRule = 0;
                // Builds a bit value whose number becomes both the file name and the content of
                // the marker file.
                if (Package.ExecutionMode.Value == "application")
                {
                    executionRule += 0x01;
                }
                // Bit 0x02 is added only when the mode is not "application" and the download event
                // is off. Thus "application" gives file "1", a non-application mode with the
                // download event on gives "0", and one with it off gives "2".
                if (!(Package.GlobalData.EventOnPackageDownload || (executionRule == 0x01)))
                {
                    executionRule += 0x02;
                }
                // GetSMSPackage treats a file named "2" or "3" in an extracted package as turning
                // EventOnPackageDownload off.
                File.WriteAllText(tempFolder + "\\" + executionRule.ToString(), executionRule.ToString());
                //package
                if (File.Exists(Package.Filename))
                {
                    try
                    {
                        // The existing package is renamed rather than deleted so it can be
                        // restored if compression fails. If the rename fails, for example because
                        // the file is locked, the save stops before any archive is written.
                        File.Move(Package.Filename, Package.Filename + ".backup");
                    }
                    catch
                    {
                        return GlobalEnumerations.IOReturnCodes.SourceFileBlocked;
                    }
                }
                // On success the backup is no longer needed and is removed. Otherwise the partial
                // output is deleted and the backup moved back under the original name.
                if (CompressionHandler.CreatePackage(tempFolder, Package.Filename) == true)
                {
                    if (File.Exists(Package.Filename + ".backup"))
                    {
                        File.Delete(Package.Filename + ".backup");
                    }
                    return GlobalEnumerations.IOReturnCodes.Success;
                }
                if (File.Exists(Package.Filename + ".backup"))
                {
                    File.Delete(Package.Filename);
                    File.Move(Package.Filename + ".backup", Package.Filename);
                }
            }
            catch (System.Exception ex)
            {
                return GlobalEnumerations.IOReturnCodes.FileIOError;
            }
            // Reached when compression reports failure, whether or not a backup had to be
            // restored.
            return GlobalEnumerations.IOReturnCodes.FileIOError;
        }
        #endregion           

        #region helper methods
        /// <summary>
        /// Fills the dictionary's hashfile template by replacing %hash% and saves it in the temp
        /// folder under the template's name attribute. Loading only succeeds when that name is
        /// hashing.xml, the file ReadLDFFile requires.
        /// </summary>
        private void SaveSMSHash(String tempPath, String smsHash)
        {
            XmlNode hashNode = dataDictionary.SelectSingleNode("//hashfile");
            XmlDocument hashFile = new XmlDocument() { InnerXml = hashNode.InnerXml.Replace("%hash%", smsHash) };
            hashFile.Save(tempPath + "\\" + hashNode.Attributes["name"].InnerText);
        }
        /// <summary>
        /// Path.GetTempFileName creates an empty uniquely named file. Appending ".sms" gives a
        /// folder path next to it, and the loop retries while such a folder already exists.
        /// </summary>
        private static String GetTempFolder()
        {
            String tempFolder = Path.GetTempFileName() + ".sms";
            while (Directory.Exists(tempFolder)) tempFolder = Path.GetTempFileName() + ".sms";
            Directory.CreateDirectory(tempFolder);
            // Removing the ".sms" extension gives back the placeholder file GetTempFileName
            // created, which is deleted once its sibling folder exists.
            File.Delete(Path.ChangeExtension(tempFolder, null));
            return tempFolder;
        }
        /// <summary>
        /// XML-escapes the five markup characters so values inserted into template text keep the
        /// InnerXml well formed.
        /// </summary>
        private String toXMLString(String source)
        {
            return SecurityElement.Escape(source);
        }
        /// <summary>
        /// Builds the ldf by filling the root template from the package's own properties. It then
        /// appends one rule block per enabled event of each available rule and substitutes the
        /// block text for the #rules# marker.
        /// </summary>
        private GlobalEnumerations.IOReturnCodes CreateLDFFile(SMSPackage Package, String ldfFile)
        {
            try
            {
                XmlDocument document = new XmlDocument();
                // Percent placeholders in the root template are filled by reflection. The #rules#
                // marker uses hashes, so FillNode leaves it in place for the later replacement.
                XmlNode mySMS = this.dataDictionary.SelectSingleNode("//templates/template[@name='root']");
                document.InnerXml = FillNode(Package, mySMS);
                String rules = "";
                foreach (SMSRule rule in Package.Rules)
                {
                    // Same availability test as in SaveSMSPackage, so no rule refers to a plugin
                    // file that was not copied.
                    if (rule.Plugin == null || rule.Plugin.IsAvailable == false) continue;
                    String actions = "";
                    // The action template depends on the two flags: both give
                    // firmwareConfigDownload, only firmware gives firmwareDownload, only config
                    // gives configDownload, and neither leaves actions empty.
                    if (rule.EnableFirmwareDownload && rule.EnableConfigureScanner)
                    {
                        // Folder and filename are URI-escaped separately, joined with a backslash,
                        // and then XML-escaped, matching the underscore names used when copying.
                        actions = this.dataDictionary.SelectSingleNode("//templates/template[@name='firmwareConfigDownload']").InnerXml.
                            Replace("%plugin%", toXMLString(Uri.EscapeUriString(rule.GlobalData.PluginFolder) + "\\" + Uri.EscapeUriString(rule.PluginFilename.Replace(" ", "_")))).
                            Replace("%configFile%", toXMLString(Uri.EscapeUriString(rule.GlobalData.ConfigFolder) + "\\" + Uri.EscapeUriString(rule.TargetConfigFilename)));
                    }
                    else if (rule.EnableFirmwareDownload)
                    {
                        actions = (
                            this.dataDictionary.SelectSingleNode("//templates/template[@name='firmwareDownload']").InnerXml.
                            Replace("%plugin%", toXMLString(Uri.EscapeUriString(rule.GlobalData.PluginFolder) + "\\" + Uri.EscapeUriString(rule.PluginFilename.Replace(" ", "_")))));
                    }
                    else if (rule.EnableConfigureScanner)
                    {
                        actions += (this.dataDictionary.SelectSingleNode("//templates/template[@name='configDownload']").InnerXml.
                            Replace("%configFile%", toXMLString(Uri.EscapeUriString(rule.GlobalData.ConfigFolder) + "\\" + Uri.EscapeUriString(rule.TargetConfigFilename))));
                    }
                    String modelBlock = "";
                    String modelNode = this.dataDictionary.SelectSingleNode("//templates/template[@name='modelBlocks']").InnerXml;
                    // Models are joined with "|". A plugin with no model list yields an empty
                    // %modelList%.
                    String modelList = toXMLString(rule.Plugin.Models != null ? String.Join("|", rule.Plugin.Models.ToArray()) : "");
                    // The model block wraps the action text and is later dropped into each event
                    // variant of this rule.
                    modelBlock = modelNode.Replace("#actions#", actions).
                           Replace("%modelList%", modelList);
                    String myRule = this.dataDictionary.SelectSingleNode("//templates/template[@name='rules']").InnerXml;
                    String myEvent = "";
                    // The rule template is filled once with values shared by all its events. Only
                    // %Event%, #events# and #modelBlocks# differ per event below.
                    myRule = myRule.Replace("%Id%", rule.Id.ToString()).Replace("%Plugin%", toXMLString(rule.Plugin.FullNameEx)).
                            Replace("%EnableRuleLogging%", rule.EnableLogging ? "yes" : "no").
                            Replace("%ManagementProtocol%", rule.ManagementProtocol.Value).
                            Replace("%EnableFirmwareDownload%", rule.EnableFirmwareDownload ? "yes" : "no").
                            Replace("%EnableConfigureScanner%", rule.EnableConfigureScanner ? "yes" : "no");
                    // Each enabled event appends its own copy of the rule, so a rule with two
                    // events appears twice with the same Id. ReadLDFFile merges such copies by Id.
                    if (rule.EventOnDateTime)
                    {
                        myEvent = this.dataDictionary.SelectSingleNode("//templates/template[@name='onTime']").InnerXml;
                        // The time format must stay "yyyy:MM:dd:HH:mm", the exact pattern
                        // ReadLDFFile parses back.
                        rules += (myRule.Replace("%Event%", "on_time").Replace("#events#", myEvent).
                                Replace("#modelBlocks#", modelBlock).
                                Replace("%time%", rule.OnDateTimeComplete.ToString("yyyy:MM:dd:HH:mm")).
                                Replace("%recurrent%", toXMLString(rule.RecurrentPattern.Value)));
                    }
                    if (rule.EventOnScannerConnect)
                    {
                        myEvent = this.dataDictionary.SelectSingleNode("//templates/template[@name='onScannerAttach']").InnerXml;
                        rules += (myRule.Replace("%Event%", "on_scanner_attached").Replace("#events#", myEvent).
                                Replace("#modelBlocks#", modelBlock));
                    }
                    if (rule.EventOnServiceStart)
                    {
                        myEvent = this.dataDictionary.SelectSingleNode("//templates/template[@name='onServiceStart']").InnerXml;
                        rules += (myRule.Replace("%Event%", "on_service_start").Replace("#events#", myEvent).
                                Replace("#modelBlocks#", modelBlock));
                    }
                }
                // Replacing on the serialized InnerXml and assigning it back reparses the
                // document, so any malformed rule text makes the assignment throw and the method
                // return FileIOError.
                document.InnerXml = document.InnerXml.Replace("#rules#", rules);
                document.Save(ldfFile);
                return GlobalEnumerations.IOReturnCodes.Success;
            }
            catch (System.Exception ex)
            {
                return GlobalEnumerations.IOReturnCodes.FileIOError;
            }

        }
        /// <summary>
        /// Finds the %keyword% names in the node, fills them from same-named properties of the
        /// object, and returns the node's InnerXml with every placeholder replaced by its escaped
        /// value.
        /// </summary>
        private String FillNode(Object Package, XmlNode selectedNode)
        {
            Dictionary<String, String> keywords = extractKeywordsFromXML(selectedNode);
            FillKeywordsFromDataObject(keywords, Package);
            return ReplaceKeywords(keywords, selectedNode);
        }
        /// <summary>
        /// Keywords with no matching property keep their empty value, so their placeholders are
        /// removed rather than left in the output.
        /// </summary>
        private String ReplaceKeywords(Dictionary<String, String> keywords, XmlNode myNode)
        {
            String nodeText = myNode.InnerXml;
            foreach (String key in keywords.Keys)
            {
                nodeText = nodeText.Replace("%" + key + "%", toXMLString(keywords[key]));
            }
            return nodeText;
        }
        /// <summary>
        /// Only string, ParameterValue, int and bool properties are converted. Placeholders naming
        /// properties of other types stay empty.
        /// </summary>
        private void FillKeywordsFromDataObject(Dictionary<String, String> keywords, Object referenceObject)
        {
            foreach (System.Reflection.PropertyInfo info in referenceObject.GetType().GetProperties())
            {
                if (keywords.ContainsKey(info.Name))
                {
                    // A null string becomes empty so the later escaping and replacement always
                    // receive text.
                    if (info.PropertyType == typeof(System.String))
                    {
                        keywords[info.Name] = ((String)info.GetValue(referenceObject, null));
                        if (keywords[info.Name] == null) keywords[info.Name] = String.Empty;
                    }
                    if (info.PropertyType == typeof(ParameterValue))
                    {
                        ParameterValue val = (ParameterValue)info.GetValue(referenceObject, null);
                        // A null parameter is written as "Undefined" rather than left blank.
                        if (val == null) keywords[info.Name] = "Undefined";
                        else keywords[info.Name] = val.Value;
                    }
                    if (info.PropertyType == typeof(int))
                    {
                        keywords[info.Name] = (((int)info.GetValue(referenceObject, null)).ToString());
                    }
                    // Booleans use the same "yes"/"no" spelling that the reader compares against.
                    if (info.PropertyType == typeof(bool))
                    {
                        keywords[info.Name] = (((bool)info.GetValue(referenceObject, null)) ? "yes" : "no");
                    }
                }
            }

        }
        /// <summary>
        /// Collects the distinct names between pairs of percent signs in the node's InnerXml, each
        /// mapped to an empty string.
        /// </summary>
        private Dictionary<String, String> extractKeywordsFromXML(XmlNode myNode)
        {
            String nodeText = myNode.InnerXml;
            Dictionary<string, string> keywords = new Dictionary<string, string>();
            for (int i = 0; i < nodeText.Length - 2; i++)
            {
                // Pairs are taken in order, so "a%Name%b%Version%" yields Name and Version. A
                // final unpaired percent sign is ignored.
                Int32 startKeyword = nodeText.IndexOf("%", i);
                if (startKeyword >= 0)
                {
                    Int32 endKeyword = nodeText.IndexOf("%", startKeyword + 1);
                    if (endKeyword > 0)
                    {
                        // Adjacent percent signs give an empty key. Repeats of the same name are
                        // added only once.
                        String keyword = nodeText.Substring(startKeyword + 1, endKeyword - startKeyword - 1);
                        if (keywords.Keys.Contains(keyword) == false)
                        {
                            keywords.Add(keyword, "");
                        }
                        // Jumping to the closing sign, plus the loop increment, restarts the
                        // search just after it, so the text between two placeholders is never read
                        // as a keyword.
                        i = endKeyword;
                    }
                }
            }
            return keywords;
        }

        /// <summary>
        /// Returns an empty package whose GlobalData lists and XPaths are populated from the
        /// dictionary. Both loading and new-package creation start from this.
        /// </summary>
        public SMSPackage GetSMSPackage()
        {
            var data = new SMSGlobalData();                                         /* load settings from dictionary file */
            data.Populate(this.dataDictionary);
            var Package = new SMSPackage(data);                                     /* load master sets names, models, versions, ... */
            return Package;
        }
        /// <summary>
        /// Returns a package in every case, with Status FileNotFound, InvalidFile or the status set
        /// by ReadLDFFile. After a successful read, a "2" or "3" marker file from SaveSMSPackage
        /// turns EventOnPackageDownload off.
        /// </summary>
        public SMSPackage GetSMSPackage(String Filepath)
        {
            /*
                * Unzip file to a temporary folder
                * Read execution file to determine if file has to be execution on installation
                * Create SMSPackage file from data
                */
            String extractFolder = GetTempFolder();

            // Built before the existence check so even a failed load carries populated GlobalData.
            SMSPackage Package = GetSMSPackage();
            if (!File.Exists(Filepath))
            {
                Package.Status = GlobalEnumerations.SMSPackageStates.FileNotFound;
                return Package;
            }
            Package.Filename = Filepath;
            try
            {
                // Any extraction exception is treated as a non-package file.
                CompressionHandler.UncompressPackage(Filepath, extractFolder, true);
            }
            catch (System.Exception ex)
            {
                Package.Status = GlobalEnumerations.SMSPackageStates.InvalidFile;
                return Package;
            }
            if (File.Exists(extractFolder + "\\sms.ldf"))
            {
                // Set before reading because ReadLDFFile builds each rule's ConfigFileSource
                // inside this folder, letting a re-save copy the config from the extracted
                // archive.
                Package.ExtractedFilePath = extractFolder;
                try
                {
                    /* read package */
                    ReadLDFFile(extractFolder, ref Package);
                }
                catch (System.Exception ex)
                {
                    // ReadLDFFile catches its own errors, so this mainly covers failures outside
                    // its try block, such as the final global-trigger copy.
                    Package.Status = GlobalEnumerations.SMSPackageStates.InvalidFile;
                    return Package;
                }
                /* read execution file */
                if (File.Exists(extractFolder + "\\3") || File.Exists(extractFolder + "\\2")) Package.GlobalData.EventOnPackageDownload = false;
                // A hash mismatch inside ReadLDFFile also ends here, with Status already
                // InvalidFile.
                return Package;
            }
            // A valid archive without sms.ldf at its root is not a package.
            Package.Status = GlobalEnumerations.SMSPackageStates.InvalidFile;
            return Package;            
        }
        /// <summary>
        /// Status moves to Verified once the hash matches and to Valid only after all metadata,
        /// rules and global triggers are read. Every early exit leaves InvalidFile or FileNotFound
        /// instead.
        /// </summary>
        private void ReadLDFFile(String Filepath, ref SMSPackage package)
        {
            SMSGlobalData globalData = package.GlobalData;
            XmlDocument sms = new XmlDocument();
            if (File.Exists(Filepath + "\\sms.ldf"))
            {
                try
                {
                    /*  check hash validity */
                    if (!File.Exists(Filepath + "\\hashing.xml"))
                    {
                        package.Status = GlobalEnumerations.SMSPackageStates.InvalidFile;
                        return;
                    }
                    // The hash is computed the same way SaveSMSPackage computed it, so any change
                    // to sms.ldf after saving makes the strings differ.
                    String computedHash = GetFileHash(Filepath + "\\sms.ldf");
                    String recordedHash = GetSMSHash(Filepath);
                    if (recordedHash != computedHash)
                    {
                        package.Status = GlobalEnumerations.SMSPackageStates.InvalidFile;
                        return;
                    }
                    package.Status = GlobalEnumerations.SMSPackageStates.Verified;
                    /*  construct sms package from ldf */
                    sms.Load(Filepath + "\\sms.ldf");
                    // Metadata and rule values are all read through GetValue, which uses the
                    // XPaths from the dictionary, so a missing value comes back as an empty
                    // string.
                    XmlNode metadataNode = sms.SelectSingleNode("//metadata");
                    /* load sms package settings */
                    package.Name = GetValue(metadataNode, "Name", globalData);
                    package.Notes = GetValue(metadataNode, "Notes", globalData);
                    package.Version = GetValue(metadataNode, "Version", globalData);
                    package.LogPath = GetValue(metadataNode, "LogPath", globalData);
                    String myValue = "";
                    int myInt = 0;
                    // Enumerated settings resolve to the GlobalData instance with the same value,
                    // or null when none matches.
                    myValue = GetValue(metadataNode, "BestManagementModeOrder", globalData);
                    package.BestManagementModeOrder = globalData.BestManagementModeOrders.FirstOrDefault(item => item.Value == myValue);
                    myValue = GetValue(metadataNode, "ExecutionMode", globalData);
                    package.ExecutionMode = globalData.ExecutionModes.FirstOrDefault(item => item.Value == myValue);
                    package.EnableLogging = GetValue(metadataNode, "EnableLogging", globalData).ToLower() == "yes" ? true : false;
                    // A missing or non-numeric log size leaves myInt at 0.
                    int.TryParse(GetValue(metadataNode, "LogFileSize", globalData), out myInt);
                    package.LogFileSize = myInt;
                    myValue = GetValue(metadataNode, "LogMethod", globalData);
                    package.LogMethod = globalData.LogMethods.FirstOrDefault(item => item.Value == myValue);
                    /* read rules */
                    foreach (XmlNode node in sms.SelectNodes("//ruleset/rule"))
                    {
                        // Rules are keyed by ID. An unparsable ID becomes 0, so all such rules
                        // merge into one.
                        int.TryParse(GetValue(node, "ID" ,package.GlobalData), out myInt);
                        SMSRule rule = package.Rules.FirstOrDefault(item => item.Id == myInt);
                        // Only the first block for an ID sets the rule's fields. Later blocks with
                        // that ID add just their event, which undoes the one-block-per-event
                        // layout written by CreateLDFFile.
                        if (rule == null)
                        {
                            package.AddNewRule(out rule);
                            rule.Id = myInt;
                            rule.PluginFullname = GetValue(node, "Plugin", globalData);
                            rule.EnableLogging = GetValue(node, "RuleLogging", globalData).ToLower() == "yes" ? true : false;
                            myValue = GetValue(node, "ManagementProtocol", globalData);
                            rule.ManagementProtocol = globalData.ManagementProtocols.FirstOrDefault(item => item.Value == myValue);
                            // Event flags start cleared because they are set only by the Event
                            // switch below, once per matching block.
                            rule.EventOnDateTime = false;
                            rule.EventOnScannerConnect = false;
                            rule.EventOnServiceStart = false;
                            myValue = GetValue(node, "PluginFile", globalData);
                            if (myValue != "")
                            {
                                // Only the file name is kept because the save path rebuilds the
                                // plugin folder prefix itself.
                                rule.PluginFilename = Path.GetFileName(myValue);
                            }
                            rule.EnableFirmwareDownload = GetValue(node, "EnableFirmwareDownload", globalData).ToLower() == "yes" ? true : false;
                            myValue = GetValue(node, "ConfigFile", globalData);
                            if (myValue != "")
                            {
                                // A non-empty ConfigFile both turns configuration on and points
                                // the source at the extracted copy, so a loaded package can be
                                // saved again without its original files.
                                rule.EnableConfigureScanner = true;
                                rule.ConfigFileSource = package.ExtractedFilePath + "\\" + myValue;
                            }
                        }
                        myValue = GetValue(node, "Event", globalData);
                        switch (myValue)
                        {
                            case "on_scanner_attached":
                                rule.EventOnScannerConnect = true;
                                break;
                            case "on_service_start":
                                rule.EventOnServiceStart = true;
                                break;
                            // A time that fails to parse leaves the default DateTime. An unknown
                            // recurrence falls back to the first dictionary interval.
                            case "on_time":
                                rule.EventOnDateTime = true;
                                DateTime dateTime = new DateTime();
                                DateTime.TryParseExact(GetValue(node, "Time", globalData), "yyyy:MM:dd:HH:mm", null, System.Globalization.DateTimeStyles.None, out dateTime);                                
                                rule.OnDateTimeComplete = dateTime;
                                myValue = GetValue(node, "Recurrent", globalData);
                                rule.RecurrentPattern = globalData.RecurrentIntervals.FirstOrDefault(item => item.Value == myValue);
                                if(rule.RecurrentPattern == null) rule.RecurrentPattern = globalData.RecurrentIntervals[0];
                                break;
                            default:
                                break;
                        }
                        // Cleared so each iteration gets its rule only from the lookup or from
                        // AddNewRule.
                        rule = null;
                    }
                }
                catch (System.Exception ex)
                {
                    package.Status = GlobalEnumerations.SMSPackageStates.InvalidFile;
                    return;
                }
            }
            else
            {
                package.Status = GlobalEnumerations.SMSPackageStates.FileNotFound;
                return;
            }
            // With global triggers, the first rule's event settings become AllDeviceRule, so
            // SaveSMSPackage copies them back to every rule on the next save.
            if (package.IsGlobalTriggers() == true)
            {
                if (package.Rules.Count > 0)
                {
                    SMSRule sourceRule = package.Rules[0];
                    package.AllDeviceRule.EventOnDateTime = sourceRule.EventOnDateTime;
                    package.AllDeviceRule.EventOnScannerConnect = sourceRule.EventOnScannerConnect;
                    package.AllDeviceRule.EventOnServiceStart = sourceRule.EventOnServiceStart;
                    package.AllDeviceRule.RecurrentPattern = package.GlobalData.RecurrentIntervals.FirstOrDefault(s => s.Value == sourceRule.RecurrentPattern.Value);
                    package.AllDeviceRule.OnDateTimeComplete = sourceRule.OnDateTimeComplete;
                }
            }
            package.Status = GlobalEnumerations.SMSPackageStates.Valid;
        }
        /// <summary>
        /// Returns an empty string when hashing.xml is absent. A file without a hash entry for
        /// sms.ldf makes node null and the call throw, which ReadLDFFile turns into InvalidFile.
        /// </summary>
        private static String GetSMSHash(String Filepath)
        {
            if (!File.Exists(Filepath + "\\hashing.xml"))
            {
                return "";
            }
            XmlDocument hashFile = new XmlDocument();
            hashFile.Load(Filepath + "\\hashing.xml");
            XmlNode node = hashFile.SelectSingleNode("//hash[@file='sms.ldf']/@value");
            return node.InnerText;
        }
        /// <summary>
        /// Passes the file name as unmanaged UTF-16 and the key bytes in an unmanaged buffer to the
        /// native KeyHashFile_MD5, then hex-encodes the returned bytes. A zero length gives a
        /// string of 32 zeros.
        /// </summary>
        private String GetFileHash(String Filename)
        {
            IntPtr fileNamePtr = Marshal.StringToHGlobalUni(Filename);
            // The key text is ASCII-encoded and its byte count is passed alongside the pointer to
            // the native call.
            byte[] key = Encoding.ASCII.GetBytes("00000000-0000-0000-0000-000000000000");
            uint Length = 0;
            int size = Marshal.SizeOf(key[0]) * key.Length;
            IntPtr keyptr = Marshal.AllocHGlobal(size);
            Marshal.Copy(key, 0, keyptr, key.Length);
            IntPtr pHash = NativeMethods.KeyHashFile_MD5(fileNamePtr, keyptr, (uint)key.Length, ref Length);
            Marshal.FreeHGlobal(fileNamePtr);
            // Length is unsigned, so this branch means the native call reported no hash bytes.
            if (Length <= 0)
            {
                Marshal.FreeHGlobal(keyptr);
                return "00000000000000000000000000000000";
            }
            // Length bytes are copied from the native result, and each becomes two uppercase hex
            // digits. A 16-byte result gives 32 characters, matching the fallback string's length.
            byte[] dHash = new byte[Length];
            Marshal.Copy(pHash, dHash, 0, (int)Length);
            Marshal.FreeHGlobal(keyptr);
            StringBuilder hexString = new StringBuilder();
            for (int i = 0; i < dHash.Length; i++)
            {
                hexString.Append(dHash[i].ToString("X2"));
            }
            return hexString.ToString();
        }
        /// <summary>
        /// Uses the same uppercase two-digit hex encoding as GetFileHash, so its output compares
        /// equal to stored hash strings.
        /// </summary>
        private String MD5ToString(Byte[] Hash)
        {
            StringBuilder sb = new StringBuilder();
            for (int i = 0; i < Hash.Length; i++)
            {
                sb.Append(Hash[i].ToString("X2"));
            }
            return sb.ToString();
        }
        /// <summary>
        /// Resolves Name to an XPath through GlobalData.VariableXPaths and evaluates it relative to
        /// node. An unknown name or a missing node gives an empty string rather than null, so
        /// callers can call ToLower or compare directly.
        /// </summary>
        private String GetValue(XmlNode node, String Name, SMSGlobalData GlobalData)
        {
            if (GlobalData.VariableXPaths.ContainsKey(Name))
            {
                if (node.SelectSingleNode(GlobalData.VariableXPaths[Name]) != null)
                {
                    return node.SelectSingleNode(GlobalData.VariableXPaths[Name]).InnerText;
                }
                else return "";
            }
            return "";
        }
        #endregion
    }
}
