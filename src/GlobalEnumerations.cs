/*
 * Shared codes: save results, package states after opening, and the key under which a plugin
 * stores its package file path.
 */
namespace NGSolutionGlobals
{
    public class GlobalEnumerations
    {
        public enum IOReturnCodes
        {
            Success,
            FileIOError,
            SourceFileBlocked
        }
        public enum SMSPackageStates
        {
            FileNotFound,
            InvalidFile,
            Verified,
            Valid
        }
        public enum ScannerPluginFileTypes
        {
            PackageSource
        }
    }
}
