/*
 * Round-trip tests for saving and opening package files, using the SMSDataDictionary.xml found
 * beside the tests. xUnit constructs the class once per test, so every test gets its own temp
 * folder. NewPackage builds a fixed three-rule package, and the assertions check its values after
 * a save and a reopen. Parts reads a saved file with System.IO.Packaging to list the parts that
 * were written.
 */
using System;
using System.IO;
using System.IO.Packaging;
using System.Linq;
using NGSMSPackage;
using NGSolutionGlobals;
using Xunit;

public class SMSPackageFileTests
{
    /// <summary>
    /// The GUID-named folder keeps tests from sharing or overwriting each other's files.
    /// </summary>
    private readonly string folder = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString())).FullName;
    private readonly SMSPackageManager manager = SMSPackageManager.GetManager("SMSDataDictionary.xml");
    private static readonly DateTime Time = new DateTime(2027, 3, 4, 5, 6, 0);

    private string WriteFile(string name, string text)
    {
        string path = Path.Combine(folder, name);
        File.WriteAllText(path, text);
        return path;
    }

    private SMSRule AddRule(SMSPackage package, string pluginFile)
    {
        SMSRule rule;
        package.AddNewRule(out rule);
        // Each plugin file's content is its own name, so every plugin file exists on disk and the
        // contents differ.
        rule.Plugin = new ScannerPlugin(WriteFile(pluginFile, pluginFile)) { Models = { "M1", "M2" } };
        rule.EnableFirmwareDownload = true;
        return rule;
    }

    /// <summary>Three rules: a time with a recurrence, service start and a config file; scanner attach; service start.</summary>
    private SMSPackage NewPackage()
    {
        // The name contains <, > and &, so it must survive XML escaping; LogMethods[1] is a
        // non-default choice, so the round trip cannot pass by falling back to the default.
        SMSPackage package = manager.GetSMSPackage();
        package.Name = "Line <1> & co";
        package.Version = "1.2";
        package.LogFileSize = 42;
        package.EnableLogging = true;
        package.LogMethod = package.GlobalData.LogMethods[1];
        package.Filename = Path.Combine(folder, "out.sms");
        // The space in this file name lets SaveWritesThePackageFiles check that the part name uses
        // an underscore instead.
        SMSRule first = AddRule(package, "plugin one.scnplg");
        first.EventOnDateTime = true;
        first.OnDateTimeComplete = Time;
        // The tests expect RecurrentIntervals[2] back as "weekly" and ManagementProtocols[1] back
        // as "hid", so they depend on the dictionary's list order.
        first.RecurrentPattern = package.GlobalData.RecurrentIntervals[2];
        first.EventOnServiceStart = true;
        first.EnableConfigureScanner = true;
        first.ConfigFileSource = WriteFile("my config.scncfg", "<config />");
        SMSRule second = AddRule(package, "two.scnplg");
        second.EventOnScannerConnect = true;
        second.ManagementProtocol = package.GlobalData.ManagementProtocols[1];
        AddRule(package, "three.scnplg").EventOnServiceStart = true;
        return package;
    }

    private static string[] Parts(string packagePath)
    {
        using (Package package = Package.Open(packagePath, FileMode.Open, FileAccess.Read))
        {
            // Part URIs are sorted so that the expected array can be compared in a fixed order.
            return package.GetParts().Select(part => part.Uri.OriginalString).OrderBy(uri => uri).ToArray();
        }
    }

    [Fact]
    public void SaveWritesThePackageFiles()
    {
        SMSPackage package = NewPackage();
        Assert.Equal(GlobalEnumerations.IOReturnCodes.Success, manager.SaveSMSPackage(package));
        // There is one part per plugin under /plugins and one config part under /configs, with
        // spaces turned into underscores. There are also /0, /hashing.xml and /sms.ldf. Only the
        // first rule has a config file, so there is a single config part.
        Assert.Equal(new[] { "/0", "/configs/my_config.scncfg", "/hashing.xml", "/plugins/plugin_one.scnplg", "/plugins/three.scnplg", "/plugins/two.scnplg", "/sms.ldf" },
            Parts(package.Filename));
    }

    [Fact]
    public void OpenGivesBackWhatWasSaved()
    {
        SMSPackage saved = NewPackage();
        manager.SaveSMSPackage(saved);
        SMSPackage package = manager.GetSMSPackage(saved.Filename);
        Assert.Equal(GlobalEnumerations.SMSPackageStates.Valid, package.Status);
        Assert.Equal("Line <1> & co", package.Name);
        Assert.Equal("1.2", package.Version);
        Assert.Equal(42, package.LogFileSize);
        Assert.True(package.EnableLogging);
        Assert.Equal("overwrite", package.LogMethod.Value);
        Assert.Equal("service", package.ExecutionMode.Value);
        // Ids 1, 2 and 3 come from AddNewRule giving each new rule the highest existing Id plus
        // one.
        Assert.Equal(new[] { 1, 2, 3 }, package.Rules.Select(rule => rule.Id));
        SMSRule first = package.Rules[0];
        Assert.Equal("plugin one", first.PluginFullname);
        Assert.Equal("plugin_one.scnplg", first.PluginFilename);
        Assert.True(first.EventOnDateTime && first.EventOnServiceStart && !first.EventOnScannerConnect);
        Assert.Equal(Time, first.OnDateTimeComplete);
        Assert.Equal("weekly", first.RecurrentPattern.Value);
        // The reopened rule's ConfigFileSource names a readable file holding the saved config
        // text.
        Assert.Equal("<config />", File.ReadAllText(first.ConfigFileSource));
        Assert.True(package.Rules[1].EventOnScannerConnect);
        Assert.Equal("hid", package.Rules[1].ManagementProtocol.Value);
        // Rule 2 triggers on scanner attach while rule 1 triggers on time and service start, so
        // the triggers differ.
        Assert.False(package.IsGlobalTriggers());
        // Removing the middle rule and saving again overwrites the same file; the remaining Ids
        // stay 1 and 3 and are not renumbered.
        saved.Rules.RemoveAt(1);
        manager.SaveSMSPackage(saved);
        Assert.Equal(new[] { 1, 3 }, manager.GetSMSPackage(saved.Filename).Rules.Select(rule => rule.Id));
    }

    [Fact]
    public void GlobalTriggersGoToEveryRuleAndComeBack()
    {
        SMSPackage saved = NewPackage();
        // With global triggers selected, saving copies AllDeviceRule's triggers onto every rule.
        // This clears the service-start trigger set on rules 1 and 3, as the next assertion shows.
        saved.IsGlobalTriggersSelected = true;
        saved.AllDeviceRule.EventOnScannerConnect = true;
        saved.AllDeviceRule.EventOnDateTime = true;
        saved.AllDeviceRule.OnDateTimeComplete = Time;
        saved.AllDeviceRule.RecurrentPattern = saved.GlobalData.RecurrentIntervals[1];
        Assert.Equal(GlobalEnumerations.IOReturnCodes.Success, manager.SaveSMSPackage(saved));
        Assert.All(saved.Rules, rule => Assert.True(rule.EventOnScannerConnect && rule.EventOnDateTime && !rule.EventOnServiceStart));
        // Reopening restores AllDeviceRule with the same triggers; RecurrentIntervals[1] comes
        // back as "daily".
        SMSRule all = manager.GetSMSPackage(saved.Filename).AllDeviceRule;
        Assert.True(all.EventOnScannerConnect && all.EventOnDateTime && !all.EventOnServiceStart);
        Assert.Equal(Time, all.OnDateTimeComplete);
        Assert.Equal("daily", all.RecurrentPattern.Value);
    }

    [Fact]
    public void SaveErrors()
    {
        SMSPackage package = NewPackage();
        package.Rules[0].ConfigFileSource = Path.Combine(folder, "missing.scncfg");
        // A config file that does not exist makes the save return FileIOError rather than throw.
        Assert.Equal(GlobalEnumerations.IOReturnCodes.FileIOError, manager.SaveSMSPackage(package));

        package = NewPackage();
        // A non-package file already at the target path is replaced, and no .backup file remains
        // after a successful save.
        File.WriteAllText(package.Filename, "old");
        Assert.Equal(GlobalEnumerations.IOReturnCodes.Success, manager.SaveSMSPackage(package));
        Assert.Contains("/sms.ldf", Parts(package.Filename));
        Assert.False(File.Exists(package.Filename + ".backup"));
    }

    [Fact]
    public void OpenErrors()
    {
        Assert.Equal(GlobalEnumerations.SMSPackageStates.FileNotFound, manager.GetSMSPackage(Path.Combine(folder, "none.sms")).Status);
        Assert.Equal(GlobalEnumerations.SMSPackageStates.InvalidFile, manager.GetSMSPackage(WriteFile("text.sms", "no package")).Status);

        SMSPackage saved = NewPackage();
        manager.SaveSMSPackage(saved);
        // Rewrites the description part in place, changing the name text, to show that an edited
        // package opens as InvalidFile.
        using (Package package = Package.Open(saved.Filename, FileMode.Open))
        {
            PackagePart part = package.GetPart(new Uri("/sms.ldf", UriKind.Relative));
            string ldf = new StreamReader(part.GetStream()).ReadToEnd();
            using (StreamWriter writer = new StreamWriter(part.GetStream(FileMode.Create)))
            {
                writer.Write(ldf.Replace("Line", "Lime"));
            }
        }
        Assert.Equal(GlobalEnumerations.SMSPackageStates.InvalidFile, manager.GetSMSPackage(saved.Filename).Status);
    }

    [Fact]
    public void OnlyASavedPackageIsValid()
    {
        SMSPackage saved = NewPackage();
        manager.SaveSMSPackage(saved);
        Assert.True(manager.IsValideSMSPackage(saved.Filename));
        Assert.True(manager.IsValideSMSPackage(manager.GetSMSPackage(saved.Filename)));
        // IsValideSMSPackage accepts either a path or an opened package; a plain text file fails
        // in both forms.
        Assert.False(manager.IsValideSMSPackage(WriteFile("text.sms", "no package")));
        Assert.False(manager.IsValideSMSPackage(manager.GetSMSPackage(WriteFile("text.sms", "no package"))));
    }

    [Fact]
    public void PackAndUnpackGiveBackTheFolder()
    {
        string source = Directory.CreateDirectory(Path.Combine(folder, "source")).FullName;
        File.WriteAllText(Path.Combine(source, "a.xml"), "<a />");
        Directory.CreateDirectory(Path.Combine(source, "sub"));
        File.WriteAllText(Path.Combine(source, "sub", "b.scnplg"), "plugin");
        string packagePath = Path.Combine(folder, "folder.sms");
        // CreatePackage packs the whole folder tree, including sub folders, and returns true on
        // success.
        Assert.True(CompressionHandler.CreatePackage(source, packagePath));
        string target = Path.Combine(folder, "target");
        CompressionHandler.UncompressPackage(packagePath, target, true);
        Assert.Equal("<a />", File.ReadAllText(Path.Combine(target, "a.xml")));
        Assert.Equal("plugin", File.ReadAllText(Path.Combine(target, "sub", "b.scnplg")));
        File.WriteAllText(Path.Combine(target, "a.xml"), "<mine />");
        // Unpacking again with the third argument false over an existing file throws IOException
        // and leaves that file unchanged.
        Assert.Throws<IOException>(() => CompressionHandler.UncompressPackage(packagePath, target, false));
        Assert.Equal("<mine />", File.ReadAllText(Path.Combine(target, "a.xml")));
    }
}
