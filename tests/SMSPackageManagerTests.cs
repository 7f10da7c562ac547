/*
 * Tests that a manager built from the data dictionary gives new packages the dictionary's settings
 * and list defaults. They also check that rules added in turn get distinct Ids, and that a
 * dictionary file which is not XML fails with a specification error.
 */
using System;
using System.IO;
using System.Linq;
using NGSMSPackage;
using Xunit;

public class SMSPackageManagerTests
{
    private static SMSPackageManager Manager()
    {
        return SMSPackageManager.GetManager("SMSDataDictionary.xml");
    }

    [Fact]
    public void NewPackageTakesTheDictionarySettingsAndRulesGetDistinctIds()
    {
        SMSPackage package = Manager().GetSMSPackage();
        Assert.Equal("configs", package.GlobalData.ConfigFolder);
        Assert.Equal("plugins", package.GlobalData.PluginFolder);
        Assert.True(package.GlobalData.EventOnPackageDownload);
        Assert.Contains(package.GlobalData.ExecutionModes, mode => mode.Value == "application");
        Assert.Equal(package.GlobalData.ExecutionModes[0], package.ExecutionMode);
        SMSRule first, second;
        package.AddNewRule(out first);
        package.AddNewRule(out second);
        // AddNewRule both appends the rule to Rules and hands the same instance back through the
        // out parameter.
        Assert.Equal(new[] { first, second }, package.Rules);
        Assert.NotEqual(first.Id, second.Id);
        Assert.Equal(package.GlobalData.RecurrentIntervals[0], second.RecurrentPattern);
        Assert.Equal(package.GlobalData.ManagementProtocols[0], second.ManagementProtocol);
    }

    [Fact]
    public void DictionaryThatIsNotXmlIsASpecificationError()
    {
        string path = Path.GetTempFileName();
        File.WriteAllText(path, "not xml");
        // Assert.Throws checks the exact type, so GetManager must throw Exception itself, not a
        // subclass, with a message starting "SMS Specification Error".
        Exception error = Assert.Throws<Exception>(() => SMSPackageManager.GetManager(path));
        Assert.StartsWith("SMS Specification Error", error.Message);
    }
}
