/*
 * Packs the files of a folder and its direct subfolders into an Open Packaging Conventions
 * package, and unpacks such a package back into a folder tree. CreatePackage builds a file list
 * and a matching part-URI list by index, then creates one part per file. Its content type and
 * compression come from the file's extension. UncompressPackage maps each part URI back to a path
 * under the destination. Both methods move bytes through CopyStream.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Packaging;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows.Forms;
namespace NGSMSPackage
{
    public class CompressionHandler
    {
        /// <summary>
        /// Returns true on success. Any exception is shown in a message box and reported as false
        /// rather than thrown.
        /// </summary>
        public static bool CreatePackage(string sourceDirectory, string packageFullPath)
        {
            try
            {
                // Only direct subfolders are read below, so files nested two or more levels deep
                // are left out.
                var filePaths = Directory.GetFiles(sourceDirectory).ToList();
                var filePathsInsidePackage = new List<Uri>();

                for (int i = 0; i < filePaths.Count; i++)
                {
                    // A bare file name such as "a.txt" becomes the part URI "/a.txt".
                    filePathsInsidePackage.Add(PackUriHelper.CreatePartUri(new Uri(Path.GetFileName(filePaths[i]), UriKind.Relative)));
                }

                foreach (string directory in Directory.GetDirectories(sourceDirectory))
                {
                    foreach (string file in Directory.GetFiles(directory))
                    {
                        // Both lists grow in step here, so index i in filePaths always matches
                        // index i in filePathsInsidePackage.
                        filePaths.Add(directory + @"\" + Path.GetFileName(file));
                        // A file "b.xml" in subfolder "cfg" becomes the part "/cfg/b.xml", one
                        // level below the package root.
                        filePathsInsidePackage.Add(PackUriHelper.CreatePartUri(new Uri(Path.GetFileName(directory) + "/" + Path.GetFileName(file), UriKind.Relative)));
                    }
                }

                // FileMode.Create replaces any existing package at this path.
                using (Package package = Package.Open(packageFullPath, FileMode.Create))
                {
                    for (int i = 0; i < filePathsInsidePackage.Count; i++)
                    {
                        PackagePart part;

                        // The extension is taken from the part URI, which ends with the source
                        // file's name, so it matches the file's own extension.
                        switch (Path.GetExtension(filePathsInsidePackage[i].ToString()).ToLower())
                        {
                            // .scnplg parts are labelled application/zip and stored without
                            // compression; every other extension is compressed normally.
                            case ".scnplg":
                                part = package.CreatePart(filePathsInsidePackage[i], "application/zip", CompressionOption.NotCompressed);
                                break;
                            case ".scncfg":
                                part = package.CreatePart(filePathsInsidePackage[i], "text/xml", CompressionOption.Normal);
                                break;
                            case ".xml":
                                part = package.CreatePart(filePathsInsidePackage[i], "text/xml", CompressionOption.Normal);
                                break;
                            case ".ldf":
                                part = package.CreatePart(filePathsInsidePackage[i], "text/xml", CompressionOption.Normal);
                                break;
                            // Extensions not listed above are stored as text/plain.
                            default:
                                part = package.CreatePart(filePathsInsidePackage[i], "text/plain", CompressionOption.Normal);
                                break;
                        }

                        using (FileStream Fstream = new FileStream(filePaths[i]
                            , FileMode.Open, FileAccess.Read))
                        {
                            CopyStream(Fstream, part.GetStream());
                        }
                    }
                }

                return true;
            }
            catch (Exception ex)
            {
                System.Windows.Forms.MessageBox.Show(ex.Message + " From Create package");
                return false;
            }
        }

        /// <summary>
        /// Unlike CreatePackage, this method passes exceptions on to the caller instead of showing
        /// them.
        /// </summary>
        public static void UncompressPackage(string sourcePackagePath, string destinationPackagePath, bool Overwrite)
        {
            try
            {
                using (Package package = Package.Open(sourcePackagePath, FileMode.Open, FileAccess.Read, FileShare.Read))
                {
                    PackagePartCollection parts = package.GetParts();

                    if (!Directory.Exists(destinationPackagePath))
                    {
                        Directory.CreateDirectory(destinationPackagePath);
                    }

                    foreach (PackagePart part in parts)
                    {
                        // Part URIs start with "/", so "C:\out" plus "/cfg/b.xml" becomes
                        // "C:\out/cfg/b.xml" before the slash replacement.
                        string targetPath = destinationPackagePath + part.Uri.OriginalString;
                        targetPath = targetPath.Replace('/', '\\');
                        // The parent folder of a part in a subfolder may not exist yet, so it is
                        // created before the file is opened.
                        string directoryName = Path.GetDirectoryName(targetPath);
                        if (!Directory.Exists(directoryName))
                        {
                            Directory.CreateDirectory(directoryName);
                        }
                        // A file of the same name in the target is overwritten only when Overwrite
                        // is set; else FileMode.CreateNew throws.
                        using (FileStream fileStream = new FileStream(
                                targetPath
                            , Overwrite ? FileMode.Create : FileMode.CreateNew, FileAccess.ReadWrite))
                        {
                            CopyStream(part.GetStream(), fileStream);
                        }
                    }

                    package.Close();
                }
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        /// <summary>
        /// Copies the source in 4096-byte chunks until Read returns 0. The target is written to but
        /// not flushed or closed here.
        /// </summary>
        private static void CopyStream(Stream source, Stream target)
        {
            byte[] buffer = new byte[0x1000];
            int bytesRead = 0;
            while ((bytesRead = source.Read(buffer, 0, 0x1000)) > 0)
            {
                target.Write(buffer, 0, bytesRead);
            }
        }
    }

    public class NativeMethods
    {
        /// <summary>
        /// HashBufferSize is passed by reference, so the native function can write a value back
        /// into it.
        /// </summary>
        [DllImport("SmsHashDLL.dll", EntryPoint = "KeyHashFile_MD5")]
        public static extern IntPtr KeyHashFile_MD5(IntPtr FileNameWithPath, IntPtr KeyByteBuffer, uint KeyByteBufferSize, ref uint HashBufferSize);
    }
}
