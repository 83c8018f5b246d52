/*
 * Reads identification data from backup zip archives without restoring them. GetBackupProperties
 * takes either a directory, whose top-level .zip files are each inspected, or a single file path,
 * and hands each file to GetBackupFileProperties. That method empties restorePath and extracts
 * only the identification file into it. It parses that file through BurIdentification and appends
 * one IdentificationSet per readable backup to the caller's list. restorePath is a scratch area
 * whose contents are deleted for every file inspected, and for mark-4 backups the backed-up config
 * XML is also extracted there.
 */
using System.IO;
using System.Collections.Generic;
using Ixvera.IFace.Bur2i;
using Ixvera.Proglibs.Dus;
namespace Ixvera.Ctlrsvc.Bur
{
    /// <summary>
    /// Class that implements API for retrieving the properites of a backup
    /// </summary>
    public class BackupProperties
    {

        public BackupProperties()
        {
            Dus.Trace2("Constructor");
        }

        /// <summary>
        /// A path that is not an existing directory is treated as a zip file path, so a missing
        /// path ends as FileNotFound. The list is only appended to, never cleared.
        /// </summary>
        public PropertiesResult GetBackupProperties(string backupDir, string restorePath, List<IdentificationSet> indentificationSetList)
        {
            Dus.Trace2();
            PropertiesResult result = PropertiesResult.Ok;
            int dummySystemMarkNumber;
            int dummyRemStructureVersion;
            //++ SFU-14032
            if (Directory.Exists(backupDir))
            {
                string[] files = Directory.GetFiles(backupDir, "*.zip", SearchOption.TopDirectoryOnly);

                // Each file's result replaces the previous one, so the returned value is that of
                // the last zip enumerated, and a directory with no zip files returns Ok; files
                // that fail simply add nothing to the list.
                foreach (string filename in files)
                {
                    result = GetBackupFileProperties(filename, restorePath, indentificationSetList, out dummySystemMarkNumber, out dummyRemStructureVersion);
                }
            }
            else
                result = GetBackupFileProperties(backupDir, restorePath, indentificationSetList, out dummySystemMarkNumber, out dummyRemStructureVersion);
            //-- SFU-14032

            Dus.Trace2("result: " + result);
            return result;
        }

        /// <summary>
        /// Returns Ok, FileNotFound or InvalidIdentification; the out values stay -1 and 0 unless
        /// the identification file is parsed.
        /// </summary>
        public PropertiesResult GetBackupFileProperties(string backupFileName, string restorePath, List<IdentificationSet> indentificationSetList,
            out int systemMarkNumber, out int remStructureVersion)
        {
            Dus.Trace2();
            PropertiesResult result = PropertiesResult.Ok;
            remStructureVersion = -1;
            systemMarkNumber = 0; // invalid/untested

            if (!File.Exists(backupFileName))
            {
                Dus.Trace2("File not present: " + backupFileName);
                result = PropertiesResult.FileNotFound;
            }
            BurIdentification bi = new BurIdentification(restorePath);
            BurBackupZipFile burBackupZipFile = new BurBackupZipFile();

            if (result == PropertiesResult.Ok)
            {
                Dus.Trace2("cleanDirectory: " + restorePath);
                // Cleared first so an identification or config file left by an earlier inspection
                // cannot be read as belonging to this backup.
                BurHelper.CleanDirectory(restorePath);
                //need to extract SI-REM ID mark version which should be small

                if (burBackupZipFile.UnZipFile(backupFileName, bi.GetIdentFileName(), restorePath))
                {
                    IdentificationSet identSetBackup;
                    // A true return is handled as failure, and no entry is added for this backup.
                    if (bi.GetIdentificationSet(out identSetBackup, out systemMarkNumber, out remStructureVersion))
                    { 
                        result = PropertiesResult.InvalidIdentification;
                    }
                    else
                    {
                        identSetBackup.BackupId = backupFileName; // backup identification is file path
                        // Only mark-4 backups get host name and serial from the backed-up config
                        // XML; if that extraction or either attribute lookup fails, the fields
                        // keep what the identification file gave and the entry is still added.
                        if (systemMarkNumber == 4)
                        {
                            Dus.Trace2(backupFileName + " id mark 4 backup");
                            if (burBackupZipFile.UnZipFile(backupFileName, BurHelper.GetConfigXmlNameInBackup(), restorePath))
                            {
                                string burRestoreConfigXmlFilePathOnly = restorePath + "\\" + BurHelper.GetConfigXmlNameInBackup();
                                bool valueFound = false;
                                string nodeValue = BurHelper.GetAttributeFromXmlFile(burRestoreConfigXmlFilePathOnly, "ATTR_PRINTER_NAME", "RES_ROOT/RES_SERVICES_SETTINGS", out valueFound);
                                if (valueFound)
                                {
                                    identSetBackup.Hostname = nodeValue;
                                }
                                nodeValue = BurHelper.GetAttributeFromXmlFile(burRestoreConfigXmlFilePathOnly, "ATTR_SERIAL_ID", "RES_ROOT/RES_CTLRSVC_SETTINGS/RES_SYSTEMCONFIG", out valueFound);
                                if (valueFound)
                                {
                                    identSetBackup.Serialnumber = nodeValue;
                                }
                            }
                        }
                        indentificationSetList.Add(identSetBackup);
                        Dus.Trace2("remVersion done: " + remStructureVersion);
                        Dus.Trace2("identSetBackup: " + identSetBackup);
                    }
                }
                else
                    result = PropertiesResult.InvalidIdentification;
            }

            Dus.Trace2("result: " + result);
            return result;
        }

    }
}
