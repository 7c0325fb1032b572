/*
 * Wraps DotNetZip to pack a list of files into one archive and to extract an archive into a
 * folder. DoUnzip checks every entry name with IsEntryInsideFolder before extracting it and
 * returns the paths it wrote. Both methods rethrow any failure to the caller.
 */
using System;
using System.IO;
using System.Collections.Generic;

using Ionic.Zip;


namespace ObvaZo.Mobile.CxPool
{
    public class CxZip
    {
        public static void DoZip(string zipFile, string[] filesToZip, string password)
        {
            try
            {
               using (ZipFile zip = new ZipFile())
                {
                    // A password also switches compression to level 9 and encryption to PkzipWeak;
                    // without one the library defaults apply.
                    if (!String.IsNullOrEmpty(password))
                    {
                        zip.CompressionLevel = Ionic.Zlib.CompressionLevel.Level9;
                        zip.Password = password;                    // Optional, set your password
                        zip.Encryption = EncryptionAlgorithm.PkzipWeak;  // Optional, set the encryption standard
                    }
                    // The empty archive directory places every file at the archive root, without
                    // its source folders.
                    zip.AddFiles(filesToZip, string.Empty);     // Adds several files to the Zip archive
                    zip.Save(zipFile);
                }
            }
            catch (Exception ex)
            {
                throw ex;	// cascade exception
            }
        }

        public static void DoUnzip(string zipFile, string strUnzipPath, string password, out List<string> listUnzippedFiles)
        {
            listUnzippedFiles = new List<string>();
            try
            {
                using (ZipFile zip = ZipFile.Read(zipFile))
                {
                    foreach (ZipEntry e in zip)
                    {
                        // A rejected entry stops the whole extraction, but entries written before
                        // it stay on disk.
                        if (!IsEntryInsideFolder(e.FileName))
                        {
                            throw new IOException(String.Format("Zip entry '{0}' would be extracted outside of '{1}'.", e.FileName, strUnzipPath));
                        }

                        if (String.IsNullOrEmpty(password))
                        {
                            e.Extract(strUnzipPath, ExtractExistingFileAction.OverwriteSilently);   // will OVERWRITE
                        }
                        else
                        {
                            e.ExtractWithPassword(strUnzipPath, ExtractExistingFileAction.OverwriteSilently, password);   // will OVERWRITE
                        }

                        // Paths are built from the entry name as stored, which may use forward
                        // slashes.
                        listUnzippedFiles.Add(Path.Combine(strUnzipPath, e.FileName));
                    }
                }
            }
            catch (Exception ex)
            {
                // The list is emptied so that a caller catching the exception never sees a partial
                // result.
                listUnzippedFiles.Clear();
                throw ex;   // cascade exception
            }
        }

        /// <summary>
        /// Accepts only relative names. Backslashes become slashes, then a leading slash, any
        /// colon, or any segment equal to ".." after trimming is rejected. For example, "sub\a.txt"
        /// passes, "a/../../b" and "C:x" fail, and an empty name passes.
        /// </summary>
        private static bool IsEntryInsideFolder(string entryName)
        {
            if (String.IsNullOrEmpty(entryName))
                return true;
            string name = entryName.Replace('\\', '/');
            if (name.StartsWith("/") || name.IndexOf(':') >= 0)
                return false;
            foreach (string part in name.Split('/'))
            {
                if (part.Trim() == "..")
                    return false;
            }
            return true;
        }
    }
}
