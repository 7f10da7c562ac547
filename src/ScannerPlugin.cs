/*
 * Holds a plugin's file paths keyed by file type, seeded with its package file, and derives the
 * plugin's name from that file's name without the extension. IsAvailable checks the disk on every
 * read, so its value can change after construction.
 */
using System;
using System.Collections.Generic;
using System.IO;
using NGSolutionGlobals;
namespace NGSMSPackage
{
    /// <summary>
    /// A scanner plugin, created by the caller for its package file.
    /// </summary>
    public class ScannerPlugin
    {
        public ScannerPlugin(String PackageSource)
        {
            FilePaths = new Dictionary<GlobalEnumerations.ScannerPluginFileTypes, String>();
            FilePaths[GlobalEnumerations.ScannerPluginFileTypes.PackageSource] = PackageSource;
            // For "dir/plugin one.scnplg" this gives "plugin one".
            FullNameEx = Path.GetFileNameWithoutExtension(PackageSource);
            Models = new List<String>();
        }

        public Dictionary<GlobalEnumerations.ScannerPluginFileTypes, String> FilePaths { get; private set; }
        public Boolean IsAvailable
        {
            get { return File.Exists(FilePaths[GlobalEnumerations.ScannerPluginFileTypes.PackageSource]); }
        }
        public List<String> Models { get; set; }
        public String FullNameEx { get; set; }
    }
}
