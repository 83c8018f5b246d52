/*
 * Drives a two-phase restore of a backup zip. The prepare method unpacks the backup into a working
 * directory and checks its identification and mark number against the running system. It then runs
 * a generated conversion script, opens file permissions, creates and test-runs a merge script and
 * creates a move script, all in that directory. The finishing method later finds those scripts
 * there, reruns the merge, executes the move and deletes the scripts, or renames them as failed.
 * The static smRebootRequired flag links the phases: after one successful prepare, later prepares
 * in the process are refused.
 */
using System.IO;
using System.Collections.Generic;
using System;

using Ixvera.Proglibs.Dus;
using Ixvera.IFace.Bur2i;
namespace Ixvera.Ctlrsvc.Bur
{

    /// <summary>
    /// Class that implements the API for correct running of a Backup and Restore session
    /// </summary>
    public class BackupRestore
    {
        /// <summary>
        /// Variable used to specify whether a reboot is needed after a restore to complete the process
        /// </summary>
        private static bool smRebootRequired = false;

        public BackupRestore()
        {
            Dus.Trace2("Constructor");
        }

        /// <summary>
        /// The steps must run in order because each one consumes files the previous one left in
        /// restoreWorkingDir, and a failure at any step except step 3 skips the rest. systemMark is
        /// the running system's mark number. cleanItemsConfidential is used only when the backup is
        /// flagged as holding confidential information.
        /// </summary>
        public RestoreResult PrepareRestoreBackupImpl(string restoreWorkingDir, RestoreType restoreType, string backupFileName, List<string> cleanItemsConfidential, List<string> restoreItems, int systemMark, string accountingLogDir)
        {
            RestoreResult result = RestoreResult.Ok;

            // Within this class the flag is only ever set to true, so after one successful prepare
            // every further call in the same process returns RebootNotDone without touching the
            // working directory.
            if (smRebootRequired == true)
            {
                Dus.Trace2("REBOOT REQUIRED due to a previous restore of a client");
                result = RestoreResult.RebootNotDone;
            }
            else
            {
                Dus.Trace2("STEP 1: Unzip the backup into: " + restoreWorkingDir);

                BurBackupZipFile burBackupZipFile = new BurBackupZipFile();
                if (!File.Exists(backupFileName))
                {
                    Dus.Trace2("zip file not present: " + backupFileName);
                    result = RestoreResult.FileNotFound;
                }
                else
                {
                    Dus.Trace2("cleanDirectory: " + restoreWorkingDir);
                    // Emptied before unzipping so files from an earlier attempt cannot mix with
                    // this backup's contents.
                    BurHelper.CleanDirectory(restoreWorkingDir);
                    if (burBackupZipFile.UnZipAll(backupFileName, restoreWorkingDir) == false)
                    {
                        // there are no file for restore
                        Dus.Trace2("Can't unzip: " + backupFileName);
                        result = RestoreResult.InternalError;
                    }
                    else
                    {
                        BurIdentification bi = new BurIdentification(restoreWorkingDir);
                        IdentificationSet identSetBackup;
                        int remStructureVersion = -1;
                        int systemMarkNumber = 0;

                        // A true return is handled as failure, as in BackupProperties.
                        if (bi.GetIdentificationSet(out identSetBackup, out systemMarkNumber, out remStructureVersion))
                        {
                            result = RestoreResult.InternalError;
                        }
                        else
                        {
                            Dus.Trace2("systemMark: " + systemMark + " backupMarkNumber: " + systemMarkNumber);
                            // A backup may be at most one mark behind the system. With systemMark
                            // 5, a mark-4 backup gives 1 and passes, a mark-3 backup gives 2 and
                            // is rejected, and a backup newer than the system gives a negative
                            // difference and is accepted.
                            if ((systemMark - systemMarkNumber) > 1)
                            {
                                Dus.Trace2("InvalidVersionError: " + systemMarkNumber);
                                result = RestoreResult.InvalidVersionError;
                            }
                            else
                            {
                                Dus.Trace2("STEP 2: Create and run the convert_rem2.cmd script to fix version mismatch in the backed-up config.xml");
                                BurConvert burConvert = new BurConvert();
                                string systemConvertFile = BurHelper.GetBurScriptPath() + "/convert.xml";
                                string cmdConvertScript = restoreWorkingDir + "\\convert_rem2.cmd";
                                // The script is generated from convert.xml in the BUR script
                                // directory, written into the working directory, then executed
                                // separately; both must succeed before permissions are touched.
                                if (burConvert.CreateConvertScript(cmdConvertScript, systemConvertFile, restoreWorkingDir) == false)
                                {
                                    Dus.Trace2("failed to create the conversion script");
                                    result = RestoreResult.InternalError;
                                }
                                else
                                {
                                    if (burConvert.RunConversionScript(cmdConvertScript) == false)
                                    {
                                        Dus.Trace2("failed to run the conversion script");
                                        result = RestoreResult.InternalError;
                                    }
                                    else
                                    {
                                        Dus.Trace2("STEP 3: Update the access rights");
                                        // may not allow users to access the files to be restore after reboot
                                        BurBackupItems bbi = new BurBackupItems(accountingLogDir);
                                        // A failure here records InternalError but does not stop
                                        // steps 4 and 5; if those succeed, the reboot flag is
                                        // still set while this call returns InternalError.
                                        if (!ChangeAccessRights(restoreWorkingDir, bbi.GetNetworkUserFiles(), "Network_USER"))
                                        {
                                            result = RestoreResult.InternalError;
                                            Dus.Trace2("failed to change to the correct rights");
                                        }

                                        Dus.Trace2("STEP 4: Create and test the restoreMergeRem.cmd script to create a config.xml to use in the second restore fase");
                                        BurRestoreRemScript burRestoreRemScript = new BurRestoreRemScript(restoreWorkingDir);
                                        string backupConfigXmlFile = restoreWorkingDir + "\\" + BurHelper.GetConfigXmlNameInBackup();
                                        // The localized input is the copy of config.xml in the bin
                                        // directory; the finishing method rebuilds that same copy
                                        // from the live config.xml before running the merge script
                                        // again.
                                        string localizedConfigXmlFile = BurHelper.GetOceroot() + "\\bin\\" + BurHelper.GetCopyOfConfigXmlName();
                                        string restoreConfigXmlFile = restoreWorkingDir + "\\" + BurHelper.GetConfigXmlName();
                                        // Created and run immediately, so a merge that would fail
                                        // is caught in this phase rather than the finishing one;
                                        // its output is the config.xml inside the working
                                        // directory.
                                        if (burRestoreRemScript.CreateRestoreRemScript(backupConfigXmlFile, localizedConfigXmlFile, restoreConfigXmlFile, restoreType, false) == false)
                                        {
                                            result = RestoreResult.InternalError;
                                            Dus.Trace2("failed to merge the backup with the config.xml");
                                        }
                                        else
                                        {
                                            if (burRestoreRemScript.RunRestoreRemScript() == false)
                                            {
                                                result = RestoreResult.InternalError;
                                                Dus.Trace2("failed to merge the backup with the config.xml");
                                            }
                                            else
                                            {
                                                Dus.Trace2("STEP 5: Create a move script (restoreMove.cmd) for the second restore phase");
                                                BurMoveScript burMoveScript = new BurMoveScript(restoreWorkingDir);

                                                // Confidential items to clean are passed only when
                                                // the backup's identification says it holds
                                                // confidential information; otherwise an empty list
                                                // is given.
                                                if (burMoveScript.CreateMoveScript(identSetBackup.ContainsConfidentialInformation ? cleanItemsConfidential : new List<string>(), restoreItems) == false)
                                                {
                                                    result = RestoreResult.InternalError;
                                                    Dus.Trace2("failed to prepare the restore");
                                                }
                                                else
                                                {
                                                    // reboot needed
                                                    smRebootRequired = true;
                                                }
                                            }
                                        }

                                    }
                                }
                            }
                        }
                    }
                }
            }
            return result;
        }

        /// <summary>
        /// Returns Ok and does nothing when the working directory or the merge script is absent,
        /// while a merge script without a move script is an error. Any non-Ok result or exception
        /// renames both scripts to their failed names and logs through Dus.Fatal.
        /// </summary>
        public RestoreResult FinishRestoreBackupBeforeRestartImpl(string restoreWorkingDir)
        {
            Dus.Trace2();
            RestoreResult result = RestoreResult.Ok;
            BurMoveScript burMoveScript = new BurMoveScript(restoreWorkingDir);
            BurRestoreRemScript burRestoreRemScript = new BurRestoreRemScript(restoreWorkingDir);
            try
            {

                if (Directory.Exists(restoreWorkingDir))
                {
                    if (burRestoreRemScript.HasRestoreRemScript())
                    {
                        Dus.Trace2("HasRestoreRemScript");
                        if (burMoveScript.HasMoveScript())
                        {
                            Dus.Trace2("HasMoveScript");
                            // save history file for restore of service history...must be done before move
                            RenameServiceHistoryAfterReboot();

                            string globalConfigXmlFile = BurHelper.GetOceroot() + "\\bin\\" + BurHelper.GetConfigXmlName();
                            string globalConfigXmlFileCopy = BurHelper.GetOceroot() + "\\bin\\" + BurHelper.GetCopyOfConfigXmlName();
                            // The old copy is deleted and the copy rebuilt from the current global
                            // config.xml, so the merge reads the configuration as it is right now.
                            BurHelper.FileDelete(globalConfigXmlFileCopy);
                            BurHelper.CopyFile(globalConfigXmlFile, globalConfigXmlFileCopy);

                            // The merge runs and its script is removed before the move, and the
                            // move only runs if the merge succeeded.
                            if (burRestoreRemScript.RunRestoreRemScript() == true)
                            {
                                // ok, it can be deleted now..not needed anymore 
                                burRestoreRemScript.RemoveScript();

                                if (burMoveScript.ExecuteMoveObjectsAfterReboot() == true)
                                {
                                    // well performed and ok, it can be deleted now..not needed anymore 
                                    burMoveScript.RemoveScript();

                                    Dus.Trace2("Successful restored performed");
                                    Dus.SDSEventLog("A backup has been restored", Dus.SDSEvent.BACKUP_OPERATION_END_SUCCEEDED);
                                }
                                else
                                {
                                    Dus.Trace2("failure while executing move script");
                                    result = RestoreResult.InternalError;
                                }
                            }
                            else
                            {
                                Dus.Trace2("failure while executing merge script");
                                result = RestoreResult.InternalError;
                            }

                        }
                        else
                        {
                            Dus.Trace2("Merge after reboot needed, but NO move after reboot possible. Both Merge and move should be available");
                            result = RestoreResult.InternalError;
                        }
                    }
                    else
                    {
                        Dus.Trace2("Merge after reboot is not needed, no restore performed");
                    }
                    // Also reached when no merge script exists; result is then still Ok and
                    // nothing is renamed.
                    if (result != RestoreResult.Ok)
                    {
                        burMoveScript.RenameScriptFileToFailed();
                        burRestoreRemScript.RenameScriptFileToFailed();
                        Dus.Fatal("Error while restoring. See SI log and restorelog for details", Dus.SDSCat.INTERNALWARNING);
                    }
                }
                else
                {
                    Dus.Trace2("No FinishRestoreBackupBeforeRestart required");
                }

            }
            catch (Exception e)
            {
                // An exception from any step, including the directory checks, becomes
                // InternalError after the same renaming as an ordinary failure.
                burMoveScript.RenameScriptFileToFailed();
                burRestoreRemScript.RenameScriptFileToFailed();
                result = RestoreResult.InternalError;
                Dus.Fatal("Unable to restore:: " + e, Dus.SDSCat.INTERNALWARNING);
            }
            return result;

        }


        /// <summary>
        /// Copies with overwrite so an .old file from an earlier restore is replaced. Any exception
        /// is logged but swallowed, so a failed copy does not stop the restore.
        /// </summary>
        private void RenameServiceHistoryAfterReboot()
        {
            // save history file for restore of service history, must be done before move
            // reason is that replace after restore is and is done by external procedures, see SFU-14750
            try
            {
                if (File.Exists(@"c:\ixvera\apps\sds\sds_history.db"))
                {
                    Dus.Trace2(@"Save previous: c:\ixvera\apps\sds\sds_history.db");
                    File.Copy(@"c:\ixvera\apps\sds\sds_history.db", @"c:\ixvera\apps\sds\sds_history.old", true);
                }
                else
                {
                    Dus.Trace2(@"c:\ixvera\apps\sds\sds_history.db not present");
                }
            }
            catch (Exception e)
            {
                Dus.Fatal("File.Copy Exception: " + e, Dus.SDSCat.INTERNALWARNING);
            }
        }

        /// <summary>
        /// For every listed path, finds its counterpart in the extracted backup by passing it
        /// through BurHelper.FilterDriveLetter and appending the result to directoryPath.
        /// Directories are handled recursively, and entries whose base name contains '*' are
        /// handled through their directory; anything else is treated as a single file. Returns
        /// false if any change fails but keeps processing the remaining entries, and entries that
        /// are absent are only traced.
        /// </summary>
        private bool ChangeAccessRights(string directoryPath, List<string> newOwnerObjects, string userId)
        {
            Dus.Trace2("ChangeAccessRights");
            bool result = true;

            foreach (string fileObject in newOwnerObjects)
            {
                Dus.Trace2("fileObject: " + fileObject);
                string objectToChange = BurHelper.FilterDriveLetter(fileObject);
                objectToChange = directoryPath + objectToChange;

                if (Directory.Exists(objectToChange))
                {
                    if (ChangeAccessRightsOfFilesInDir(objectToChange, "*", userId) == false)
                    {
                        Dus.Trace2("ERROR: directory Object: " + objectToChange);
                        result = false;
                    }
                }
                else
                {
                    string fileSubDir = "";
                    string fileSubSubDir = "";
                    string filterString = "";
                    // If splitting the path throws, the three strings stay empty; an empty
                    // filterString has no '*', so the entry falls through to the single-file
                    // branch.
                    try
                    {
                        fileSubDir = Path.GetDirectoryName(fileObject);
                        fileSubSubDir = Path.GetFileName(fileObject);
                        filterString = Path.GetFileNameWithoutExtension(fileObject);
                    }
                    catch (Exception e)
                    {
                        // error
                        Dus.Trace2("ERROR: Object analyze failed, error code = " + e);
                        result = false;
                    }
                    // For an entry such as data\*.log, GetFileName yields *.log and
                    // GetFileNameWithoutExtension yields *, which selects this branch.
                    if (filterString.Contains("*"))
                    {
                        // all files
                        Dus.Trace2("Are wildcard files " + fileObject);
                        // Built from the directory part of the raw entry, not from the filtered
                        // objectToChange.
                        string objectPath = directoryPath + fileSubDir;
                        if (Directory.Exists(objectPath))
                        {
                            if (ChangeAccessRightsOfFilesInDir(objectPath, fileSubSubDir, userId) == false)
                            {
                                Dus.Trace2("ERROR: directory Object: " + objectPath);
                                result = false;
                            }
                        }
                        else
                        {
                            Dus.Trace2("objectPath not found  " + objectPath);
                        }
                    }
                    else
                    {
                        // single file
                        if (File.Exists(fileObject))
                        {
                            Dus.Trace2("Is a file: " + fileObject);

                            // Both the original path, checked just above, and its extracted copy
                            // must exist; only the copy's rights are changed.
                            if (File.Exists(objectToChange))
                            {
                                if (ChangeAccessRightsOfFile(objectToChange, userId) == false)
                                {
                                    Dus.Trace2("ERROR: file Object: " + objectToChange);
                                    result = false;
                                }
                            }
                            else
                            {
                                Dus.Trace2(objectToChange + " Not in backup");
                            }
                        }
                        else
                        {
                            Dus.Trace2("Backup object NOT PRESENT: " + fileObject);
                        }
                    }
                }
            }
            return result;
        }
        /// <summary>
        /// The command always grants full control to BUILTIN\Users on the quoted path, and the
        /// quotes keep paths with spaces intact. Only exit code 0 counts as success; every other
        /// code, including the two traced separately, returns false.
        /// </summary>
        private bool ChangeAccessRightsOfFile(string filepathToChange, string userId)
        {
            bool result = false;
            Dus.Trace2("ChangeAccessRightsOfFile: " + filepathToChange);
            string aclCmd = "%SystemRoot%\\system32\\icacls.exe \"" + filepathToChange + "\" /grant BUILTIN\\Users:F";
            Dus.Trace2("Perform aclCmd: " + aclCmd);
            int aclResult = BurHelper.ExecuteCommandLine(aclCmd);
            switch (aclResult)
            {
                case 0:
                    result = true;
                    break;
                case 2:
                    Dus.Trace2("ERROR aclCmd error (File not found): " + aclResult);
                    break;
                case 3:
                    Dus.Trace2("ERROR aclCmd error (Path not found): " + aclResult);
                    break;
                default:
                    Dus.Trace2("ERROR aclCmd : " + aclResult);
                    break;
            }

            return result;
        }

        /// <summary>
        /// Enumerates every file under sourcePath recursively and changes each one. A failing file
        /// does not stop the rest, and an exception during enumeration returns false.
        /// </summary>
        private bool ChangeAccessRightsOfFilesInDir(string sourcePath, string filter, string userId)
        {
            bool result = true;
            Dus.Trace2("ChangeAccessRightsOfFilesInDir: " + sourcePath + " filter: " + filter);

            try
            {
                string[] files = Directory.GetFiles(sourcePath, "*.*", SearchOption.AllDirectories);

                foreach (string fileToChange in files)
                {
                    if (ChangeAccessRightsOfFile(fileToChange, userId) == false)
                    {
                        Dus.Trace2("ERROR: ChangeAccessRightsOfFile failed: " + fileToChange);
                        result = false;
                    }
                }

            }
            catch (Exception e)
            {
                // error
                Dus.Trace2("ERROR: ChangeAccessRightsOfFile failed, error code = " + e);
                result = false;
            }

            return result;
        }


    }
}
