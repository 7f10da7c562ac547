/*
 * Command-line example that either opens one package and prints it, or builds, saves and then
 * reopens a package. With only a package path it opens that file and prints its settings and
 * rules. With plugin arguments as well, it first builds a new package with one rule per argument
 * and saves it to that path. The same manager, loaded from the data dictionary next to the
 * executable, does both the saving and the reopening. So the printout always shows what the file
 * holds, not the in-memory package.
 */
using System;
using System.IO;
using NGSMSPackage;
namespace NGSMSPackageExample
{
    /// <summary>
    /// Does the caller's part: saves a package of the given plugin files (each with its config file,
    /// where given) and opens it again, or, given a package alone, opens it.
    /// </summary>
    public class Program
    {
        public static int Main(String[] args)
        {
            // With no arguments it prints usage and returns exit code 1; when the method runs to
            // its end it returns 0, whatever the save result or the opened package's Status.
            if (args.Length == 0)
            {
                Console.WriteLine("usage: NGSMSPackageExample <package.sms> [<plugin file>[,<config file>] ...]");
                return 1;
            }
            SMSPackageManager manager = SMSPackageManager.GetManager(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "SMSDataDictionary.xml"));
            // Each argument after the package path becomes one rule; a single argument skips
            // building and saving entirely.
            if (args.Length > 1)
            {
                SMSPackage package = manager.GetSMSPackage();
                package.Name = Path.GetFileNameWithoutExtension(args[0]);
                package.Filename = args[0];
                for (int i = 1; i < args.Length; i++)
                {
                    // An argument such as "a.scnplg,b.scncfg" gives files[0] the plugin and
                    // files[1] the config file; without a comma only the plugin is set and scanner
                    // configuration stays off.
                    String[] files = args[i].Split(',');
                    SMSRule rule;
                    package.AddNewRule(out rule);
                    rule.Plugin = new ScannerPlugin(files[0]);
                    rule.EnableFirmwareDownload = true;
                    rule.EventOnServiceStart = true;
                    if (files.Length > 1)
                    {
                        rule.EnableConfigureScanner = true;
                        rule.ConfigFileSource = files[1];
                    }
                }
                Console.WriteLine("Save: " + manager.SaveSMSPackage(package));
            }
            // A missing or unreadable file still yields a package, whose Status says what went
            // wrong.
            Print(manager.GetSMSPackage(args[0]));
            return 0;
        }

        private static void Print(SMSPackage package)
        {
            Console.WriteLine("Status: " + package.Status);
            Console.WriteLine("Name: " + package.Name + ", version: " + package.Version + ", notes: " + package.Notes);
            // The ?. operators print an empty value where a dictionary list was empty and so
            // supplied no default.
            Console.WriteLine("Execution mode: " + package.ExecutionMode?.Value + ", on package download: " + package.GlobalData.EventOnPackageDownload +
                ", best management mode order: " + package.BestManagementModeOrder?.Value);
            Console.WriteLine("Logging: " + package.EnableLogging + ", path: " + package.LogPath + ", size: " + package.LogFileSize + ", method: " + package.LogMethod?.Value);
            foreach (SMSRule rule in package.Rules)
            {
                Console.WriteLine("Rule " + rule.Id + ": plugin " + rule.PluginFullname + " (" + rule.PluginFilename + "), protocol " + rule.ManagementProtocol?.Value);
                Console.WriteLine("  events: service start " + rule.EventOnServiceStart + ", scanner attach " + rule.EventOnScannerConnect +
                    ", time " + (rule.EventOnDateTime ? rule.OnDateTimeComplete + " recurrent " + rule.RecurrentPattern?.Value : "no"));
                Console.WriteLine("  firmware download: " + rule.EnableFirmwareDownload + ", config file: " + rule.ConfigFileSource);
            }
        }
    }
}
