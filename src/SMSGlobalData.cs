/*
 * Reads the data dictionary XML into settings: named string settings, value lists kept in document
 * order, and a map from variable names to XPath strings. Populate fills every property in one pass
 * and replaces any earlier values. The two helpers build their XPath queries by inserting the
 * given name into an attribute predicate.
 */
using System;
using System.Collections.Generic;
using System.Xml;
namespace NGSMSPackage
{
    /// <summary>
    /// One choice of a setting, as the data dictionary lists it.
    /// </summary>
    public class ParameterValue
    {
        public String Value { get; set; }
    }

    /// <summary>
    /// The settings and value lists of the data dictionary; the first value of each list is its default.
    /// </summary>
    public class SMSGlobalData
    {
        public String ConfigFolder { get; set; }
        public String PluginFolder { get; set; }
        public Boolean EventOnPackageDownload { get; set; }
        public List<ParameterValue> RecurrentIntervals { get; set; }
        public List<ParameterValue> BestManagementModeOrders { get; set; }
        public List<ParameterValue> ExecutionModes { get; set; }
        public List<ParameterValue> LogMethods { get; set; }
        public List<ParameterValue> ManagementProtocols { get; set; }
        public Dictionary<String, String> VariableXPaths { get; set; }

        public void Populate(XmlDocument DataDictionary)
        {
            ConfigFolder = GetSetting(DataDictionary, "ConfigFolder");
            PluginFolder = GetSetting(DataDictionary, "PluginFolder");
            // Only the exact text "yes" turns this on; any other value, including "Yes", gives
            // false.
            EventOnPackageDownload = GetSetting(DataDictionary, "EventOnPackageDownload") == "yes";
            RecurrentIntervals = GetList(DataDictionary, "RecurrentIntervals");
            BestManagementModeOrders = GetList(DataDictionary, "BestManagementModeOrders");
            ExecutionModes = GetList(DataDictionary, "ExecutionModes");
            LogMethods = GetList(DataDictionary, "LogMethods");
            ManagementProtocols = GetList(DataDictionary, "ManagementProtocols");
            VariableXPaths = new Dictionary<String, String>();
            // A repeated variable name keeps the last xpath because the indexer overwrites; a
            // variable element lacking a name or xpath attribute makes the indexer return null, so
            // InnerText throws NullReferenceException.
            foreach (XmlNode node in DataDictionary.SelectNodes("//variables/variable"))
            {
                VariableXPaths[node.Attributes["name"].InnerText] = node.Attributes["xpath"].InnerText;
            }
        }
        private static String GetSetting(XmlDocument DataDictionary, String Name)
        {
            // A missing setting, or one without a value attribute, makes SelectSingleNode return
            // null, so reading InnerText throws NullReferenceException.
            return DataDictionary.SelectSingleNode("//settings/setting[@name='" + Name + "']/@value").InnerText;
        }
        private static List<ParameterValue> GetList(XmlDocument DataDictionary, String Name)
        {
            List<ParameterValue> values = new List<ParameterValue>();
            // Document order matters because callers take the first item as the default; an absent
            // list yields an empty list rather than an error.
            foreach (XmlNode node in DataDictionary.SelectNodes("//lists/list[@name='" + Name + "']/item/@value"))
            {
                values.Add(new ParameterValue() { Value = node.InnerText });
            }
            return values;
        }
    }
}
