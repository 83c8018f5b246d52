using System;
using System.IO;
using System.IO.Compression;
using Ixvera.Proglibs.Dus;

namespace Ixvera.Ctlrsvc.Bur
{
    /// <summary>
    /// Class that zips a backup data directory into a backup file and unzips it again
    /// </summary>
    public class BurBackupZipFile
    {
        /// <summary>
        /// Zip every file under sourceDir into zipFileName, entry names relative to sourceDir.
        /// An existing zipFileName is replaced.
        /// </summary>
        /// <returns>True if the zip file was written.</returns>
        public bool ZipAll(string zipFileName, string sourceDir)
        {
            Dus.Trace2("ZipAll: " + zipFileName + " from: " + sourceDir);
            bool isSuccess = true;
            try
            {
                File.Delete(zipFileName);
                ZipFile.CreateFromDirectory(sourceDir, zipFileName);
            }
            catch (Exception e)
            {
                isSuccess = false;
                Dus.Trace2("ZipAll Exception: " + e);
            }
            return isSuccess;
        }

        /// <summary>
        /// Unzip everything in zipFileName into destDir, overwriting existing files.
        /// </summary>
        /// <returns>True if the zip file was unzipped.</returns>
        public bool UnZipAll(string zipFileName, string destDir)
        {
            Dus.Trace2("UnZipAll: " + zipFileName + " to: " + destDir);
            bool isSuccess = true;
            try
            {
                ZipFile.ExtractToDirectory(zipFileName, destDir, true);
            }
            catch (Exception e)
            {
                isSuccess = false;
                Dus.Trace2("UnZipAll Exception: " + e);
            }
            return isSuccess;
        }

        /// <summary>
        /// Unzip only the root entry fileName of zipFileName into destDir, overwriting an existing file.
        /// </summary>
        /// <returns>True if the zip file holds fileName and it was unzipped.</returns>
        public bool UnZipFile(string zipFileName, string fileName, string destDir)
        {
            Dus.Trace2("UnZipFile: " + fileName + " from: " + zipFileName + " to: " + destDir);
            bool isSuccess = true;
            try
            {
                using (ZipArchive zipArchive = ZipFile.OpenRead(zipFileName))
                {
                    ZipArchiveEntry entry = zipArchive.GetEntry(fileName);
                    if (entry != null)
                    {
                        entry.ExtractToFile(Path.Combine(destDir, fileName), true);
                    }
                    else
                    {
                        isSuccess = false;
                        Dus.Trace2(fileName + " not in: " + zipFileName);
                    }
                }
            }
            catch (Exception e)
            {
                isSuccess = false;
                Dus.Trace2("UnZipFile Exception: " + e);
            }
            return isSuccess;
        }
    }
}
