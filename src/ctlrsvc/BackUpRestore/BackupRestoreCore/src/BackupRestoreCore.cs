/*
 * Validates, creates, restores and edits controller backup archives on behalf of the
 * IBackupRestoreCore interface, delegating most work to helper classes that each call creates
 * fresh. The class has no fields, so nothing carries over from one call to the next. The edit
 * methods (network, licenses, OTP, NTP, media editing) all follow the same sequence:
 * UnzipInWorkdir clears a fixed temporary directory and extracts the archive, single files or XML
 * attributes in the extracted tree are changed, and ZipWorkdir writes the directory back to the
 * same backup file only if every earlier step succeeded. Every edit call clears that shared
 * directory at its start, so a second edit started before the first finishes would remove the
 * first one's extracted files.
 */
using System;
using System.Collections.Generic;
using Ixvera.Proglibs.Dus;
using Ixvera.IFace.Bur2i;
using System.IO;

namespace Ixvera.Ctlrsvc.Bur
{
    /// <summary>
    /// Thin entry point with no state of its own: each interface method either forwards to a helper
    /// or applies a short extract, edit and re-pack sequence to a backup archive.
    /// </summary>
    public class BackupRestoreCore : IBackupRestoreCore
    {
        public BackupRestoreCore()
        {
            Dus.Trace2("Constructor");
        }

        #region IBackupRestoreCore Members

        /// <summary>
        /// Forwards to a new BackupProperties instance; the identification sets go into the
        /// caller's list, and the returned code reports the outcome.
        /// </summary>
        public PropertiesResult IGetBackupProperties(string backupDir, string restorePath, List<IdentificationSet> indentificationSetList)
        {
            Dus.Trace2("");
            BackupProperties backupProps = new BackupProperties();
            return backupProps.GetBackupProperties(backupDir, restorePath, indentificationSetList);
        }

        /// <summary>
        /// Decides whether a backup may be restored here by running checks in a fixed order and
        /// returning at the first failure: the backup must yield at least one identification set,
        /// its mark may be at most one below the system mark, and its system type must equal
        /// systemProductType. A serial number mismatch is only traced. If none of these checks
        /// fails, the result stays AllRestorable.
        /// </summary>
        public RestoreResult IBackupRestorable(string backupFileId, RestoreType requestedType, int remVersionSystem, int systemMark, string systemProductType, string systemSerialnumber, string systemHostName, string backupWorkingDir)
        {
            Dus.Trace2("id: " + backupFileId + "workDir: " + backupWorkingDir);
            RestoreResult returnResult = RestoreResult.AllRestorable;
            int backupMarkNumber = 0;
            int backupRemStructVersion = 0;
            List<IdentificationSet> backupIdentificationSetList = new List<IdentificationSet>();
            BackupProperties backupProps = new BackupProperties();
            // Reads the identification sets into the local list and returns the backup's mark
            // number and REM structure version through the out parameters; only the mark number is
            // checked below.
            PropertiesResult propRet = backupProps.GetBackupFileProperties(backupFileId, backupWorkingDir, backupIdentificationSetList, out backupMarkNumber, out backupRemStructVersion);
            // This check runs before the assert, so a backup that yields no identification sets
            // returns InvalidBackupId whatever propRet holds, and it guarantees the list has an
            // element for the indexing below.
            if (0 == backupIdentificationSetList.Count)
            {
                Dus.Trace2("InvalidBackupId: " + backupFileId);
                returnResult = RestoreResult.InvalidBackupId;
                return returnResult;
            }
            // Only the first identification set is compared, even if the backup contains several.
            IdentificationSet backupIdSet = backupIdentificationSetList[0];
            Dus.Assert(PropertiesResult.Success == propRet, "invalid backup: " + backupFileId);
            Dus.Trace2("systemMark: " + systemMark + " backupMarkNumber: " + backupMarkNumber);
            // Only a backup more than one mark behind is rejected. Example: systemMark 7 with
            // backupMarkNumber 6 gives 1 and passes; backupMarkNumber 5 gives 2 and returns
            // InvalidVersionError; a backup newer than the system, such as 8, gives -1 and passes.
            if (systemMark - backupMarkNumber > 1)
            {
                Dus.Trace2("InvalidVersionError: " + backupMarkNumber);
                returnResult = RestoreResult.InvalidVersionError;
                return returnResult;
            }
            // Ordinal, case-sensitive string comparison, so "abc" and "ABC" count as different
            // families; a null on both sides counts as equal.
            if (systemProductType != backupIdSet.SystemType)
            {
                Dus.Trace2("InvalidFamily: " + backupIdSet.SystemType);
                returnResult = RestoreResult.InvalidFamily;
                return returnResult;
            }
            // A different serial number only produces a trace line and returnResult stays
            // AllRestorable, so backups from another machine of the same family are accepted,
            // including factory-default backups whose serial is "0".
            if (systemSerialnumber != backupIdSet.Serialnumber)
            {
                Dus.Trace2("Warning Allow InvalidVersionError: " + backupIdSet.Serialnumber);
            }
            return returnResult;
        }

        /// <summary>
        /// Builds the list of items to save from the size and confidentiality flags, then hands
        /// that list and all identification data unchanged to BurCreateBackup.CreateBackupCore.
        /// </summary>
        public CreateResult ICreateBackup(string backupDestinationPath, string backupFilename, bool isLimitedSizeBackup, bool hasConfidentialInfoInBackup, string backupDataDir, string accountingLogDir, string systemHostName, IdentificationSet systemIdentificationSet, int systemMarkNumber, int systemRemStuctureVersion)
         {
            Dus.Trace2("");
            // The accounting log directory is given to BurBackupItems, presumably so the item
            // lists can include paths inside it.
            BurBackupItems bbItems = new BurBackupItems(accountingLogDir);
            List<string> itemsToSave = bbItems.GetCreateBackupItems(isLimitedSizeBackup, hasConfidentialInfoInBackup);
            BurCreateBackup burCreatebackup = new BurCreateBackup();
            return burCreatebackup.CreateBackupCore(backupDestinationPath, backupFilename, itemsToSave, backupDataDir, systemHostName, systemIdentificationSet, systemMarkNumber, systemRemStuctureVersion);
        }

        /// <summary>
        /// Creates a backup like ICreateBackup, but reads the host name, identification data, mark
        /// number and structure version from the given config XML instead of taking them from the
        /// caller.
        /// </summary>
        public CreateResult ICreateFactoryDefaultBackup(string backupDestinationPath, string backupFilename, string backupDataDir, string configXmlFilePath)
        {
            Dus.Trace2("configXmlFilePath: " + configXmlFilePath);
            // Every value below comes from an attribute in the config file, located by attribute
            // name and the node path given as the third argument.
            string accountingLogDir = BurHelper.GetPersistAttrStr(configXmlFilePath, "ATTR_ACCOUNTING_LOG_DIRECTORY", "RES_ROOT/RES_CTLRSVC_SETTINGS/RES_AA/RES_ACCOUNTING_SETTINGS");
            string systemHostName = BurHelper.GetPersistAttrStr(configXmlFilePath, "ATTR_PRINTER_NAME", "RES_ROOT/RES_SERVICES_SETTINGS");
            IdentificationSet systemIdentificationSet = new IdentificationSet();
            // Fills the fresh identification set in place; the set is then passed to
            // CreateBackupCore.
            FillIdentificationSetWithSystemData(configXmlFilePath, systemIdentificationSet, systemHostName);
            int systemMark = BurHelper.GetPersistAttrInt(configXmlFilePath, "ATTR_SYSTEM_MARK_NUMBER", "RES_ROOT/RES_SERVICES_SETTINGS");
            int systemRemStuctureVersion = BurHelper.GetPersistAttrInt(configXmlFilePath, "ATTR_REM_STRUCTURE_VERSION", "RES_ROOT/RES_SERVICES_SETTINGS");
            Dus.Trace2("systemRemStuctureVersion: " + systemRemStuctureVersion);
            BurBackupItems bbItems = new BurBackupItems(accountingLogDir);
            // These flags are fixed, so a factory-default backup is never size limited and always
            // includes confidential items. This matches ContainsConfidentialInformation = true set
            // in FillIdentificationSetWithSystemData.
            bool isLimitedSizeBackup = false;
            bool hasConfidentialInfoInBackup = true;
            List<string> itemsToSave = bbItems.GetCreateBackupItems(isLimitedSizeBackup, hasConfidentialInfoInBackup);
            BurCreateBackup burCreatebackup = new BurCreateBackup();
            return burCreatebackup.CreateBackupCore(backupDestinationPath, backupFilename, itemsToSave, backupDataDir, systemHostName, systemIdentificationSet, systemMark, systemRemStuctureVersion);
        }

        /// <summary>
        /// Fills the given identification set from the config file, the product version of a DLL on
        /// disk and the current UTC time. The outer catch reports any exception through Dus.Fatal;
        /// fields set before the failing step keep their new values and later fields are left as
        /// they were.
        /// </summary>
        private void FillIdentificationSetWithSystemData(string configXmlFilePath, IdentificationSet identificationSet, string systemHostName)
        {
            try
            {
                int controllerSwVersionVersion = BurHelper.GetPersistAttrInt(configXmlFilePath, "ATTR_VERSION_NUMBER", "RES_ROOT/RES_SERVICES_SETTINGS/RES_SOFTWARE_INFO");
                int controllerSwVersionRelease = BurHelper.GetPersistAttrInt(configXmlFilePath, "ATTR_RELEASE_NUMBER", "RES_ROOT/RES_SERVICES_SETTINGS/RES_SOFTWARE_INFO");
                int controllerSwVersionLevel = BurHelper.GetPersistAttrInt(configXmlFilePath, "ATTR_LEVEL_NUMBER", "RES_ROOT/RES_SERVICES_SETTINGS/RES_SOFTWARE_INFO");
                int controllerSwVersionPatch = BurHelper.GetPersistAttrInt(configXmlFilePath, "ATTR_PATCH_NUMBER", "RES_ROOT/RES_SERVICES_SETTINGS/RES_SOFTWARE_INFO");

                // The system software version is built from four separate integer attributes under
                // RES_SOFTWARE_INFO.
                SwVersion systemSwVersion = new SwVersion() { Version = controllerSwVersionVersion, Release = controllerSwVersionRelease, Level = controllerSwVersionLevel, Patch = controllerSwVersionPatch };
                identificationSet.SystemSwVersion = systemSwVersion;

                // Starts at 0.0.0.0. These zeros are what gets stored if reading the file version
                // below throws and Dus.Fatal then returns to this method.
                SwVersion controllerSwVersion = new SwVersion() { Version = 0, Release = 0, Level = 0, Patch = 0 };
                try
                {
                    string ctlrServerRawDllFname = "c:\\ixvera\\repro\\bin\\x64\\ConfigCS.server.dll";
                    System.Diagnostics.FileVersionInfo ctlrServerRawDllVersion = System.Diagnostics.FileVersionInfo.GetVersionInfo(ctlrServerRawDllFname);
                    controllerSwVersion.Version = ctlrServerRawDllVersion.ProductMajorPart;
                    controllerSwVersion.Release = ctlrServerRawDllVersion.ProductMinorPart;
                    controllerSwVersion.Level = ctlrServerRawDllVersion.ProductBuildPart;
                    controllerSwVersion.Patch = ctlrServerRawDllVersion.ProductPrivatePart;
                }
                catch (Exception ex)
                {
                    Dus.Fatal("FileVersionInfo fails: " + ex);
                }
                identificationSet.ControllerSwVersion = controllerSwVersion;
                Dus.Trace2("controllerSwVersion: " + controllerSwVersion);

                // Taken in UTC and copied field by field into the interface's own DateTime type,
                // keeping whole seconds and dropping milliseconds.
                System.DateTime currentTimestamp = System.DateTime.UtcNow;
                Ixvera.IFace.Bur2i.DateTime timestamp = new Ixvera.IFace.Bur2i.DateTime() { Year = currentTimestamp.Year, Month = currentTimestamp.Month, Day = currentTimestamp.Day
                                                    , Hours = currentTimestamp.Hour, Minutes = currentTimestamp.Minute, Seconds = currentTimestamp.Second};
                identificationSet.TimeStamp = timestamp;
                identificationSet.SystemType = BurHelper.GetPersistAttrStr(configXmlFilePath, "ATTR_FAMILY_TYPE", "RES_ROOT/RES_SYSTEM_SETTINGS");
                Dus.Trace2("GetFamilyType: " + identificationSet.SystemType);
                identificationSet.ConfigType = BurHelper.GetPersistAttrStr(configXmlFilePath, "ATTR_CONFIG_TYPE", "RES_ROOT/RES_CTLRSVC_SETTINGS/RES_SYSTEMCONFIG");
                Dus.Trace2("GetConfigType: " + identificationSet.ConfigType);
                // A fixed serial "0" and remark mark the set as factory default. IBackupRestorable
                // only traces a serial mismatch, so this serial does not block a later restore.
                identificationSet.Serialnumber = "0";
                identificationSet.Remark = "factory default";
                identificationSet.ContainsConfidentialInformation = true;
                identificationSet.Hostname = systemHostName;
            }
            catch (Exception ex)
            {
                Dus.Fatal("GetIdentificationSetFromSystem fails: " + ex);
            }
        }

        


        #region Prepare Restore

        /// <summary>
        /// Chooses which items to restore and which to clean according to restoreType, then passes
        /// both lists, the backup name and the system mark to
        /// BackupRestore.PrepareRestoreBackupImpl, which does the actual preparation.
        /// </summary>
        public RestoreResult IPrepareRestoreBackup(string restoreDataDir, string backupFileName, RestoreType restoreType, string accountingLogDir, int systemMark)
        {
            Dus.Trace2("-> REC restoreBackup: " + backupFileName + " " + restoreType);
            BurBackupItems bbItems = new BurBackupItems(accountingLogDir);
            List<string> itemsToRestore = bbItems.GetRestoreBackupItems(restoreType);
            List<string> cleanItems = bbItems.GetRestoreCleanItems(restoreType);
            BackupRestore backupRestore = new BackupRestore();
            return backupRestore.PrepareRestoreBackupImpl(restoreDataDir, restoreType, backupFileName, cleanItems, itemsToRestore, systemMark, accountingLogDir);
        }

        #endregion Prepare Restore
        #region Finish Restore

        /// <summary>
        /// Second stage of a restore, run after IPrepareRestoreBackup on the same restoreDataDir;
        /// it forwards to BackupRestore.FinishRestoreBackupBeforeRestartImpl.
        /// </summary>
        public RestoreResult IFinishRestoreBackupBeforeRestart(string restoreDataDir)
        {
            Dus.Trace2("");
            BackupRestore backupRestore = new BackupRestore();
            return backupRestore.FinishRestoreBackupBeforeRestartImpl(restoreDataDir);
        }
        #endregion Finish Restore


        /// <summary>
        /// Returns true only when MoveHansiBackupMk4ToMk5 reports true and the copy below succeeds.
        /// Later steps can only turn ret to false, never back to true, and the copy is attempted
        /// even when the move failed.
        /// </summary>
        public bool IActivateHansiPlastRecovery()
        {
            Dus.Trace2("ActivateHansiPlastRecovery");
            bool ret = BurHelper.MoveHansiBackupMk4ToMk5();
            string hansiPlastBackupFname = "e:\\hansiplast\\backup.zip";
            // The copy target lies under the directory returned by BurHelper.GetOceroot; an
            // existing file there is overwritten.
            string restoreFname = BurHelper.GetOceroot() + "\\hansiplast\\restore\\backup.zip";
            try
            {
                if (File.Exists(hansiPlastBackupFname))
                {
                    File.Copy(hansiPlastBackupFname, restoreFname, true);
                }
                else
                {
                    ret = false;
                    Dus.Trace2("Error: ActivateHansiPlastRecovery not possible , can't found: " + hansiPlastBackupFname);
                }
            }
            catch (Exception ex)
            {
                ret = false;
                Dus.Trace2("Copy Exception: " + ex);
            }
            return ret;
        }

        /// <summary>
        /// Unpacks the backup, optionally sets a new host name in both the config XML and the
        /// identification file, optionally forces DHCP, and re-packs only if every requested change
        /// succeeded.
        /// </summary>
        public bool IUpdateCustomerNetwork(string backupFileName, string newHostName, bool forceDhcp)
        {
            Dus.Trace2("IUpdateCustomerNetwork " + newHostName + " forceDhcp: " + forceDhcp);
            string workingDir = "e:\\ixvera\\repro\\backupmanagement\\tmp";
            bool isSuccess = UnzipInWorkdir(backupFileName, workingDir);
            if (isSuccess)
            {
                string configXmlInBackup = workingDir + "\\" + BurHelper.GetConfigXmlNameInBackup();
                Dus.Trace2("configXmlInBackup: " + configXmlInBackup);
                BurIdentification burIdentification = new BurIdentification(workingDir);
                string identFileInBackup = workingDir + "\\" + burIdentification.GetIdentFileName();
                Dus.Trace2("identFileInBackup: " + identFileInBackup);
                // An empty or null name leaves the host name untouched and does not count as a
                // failure.
                if (String.IsNullOrEmpty(newHostName))
                {
                    Dus.Trace2("config.xml: ATTR_PRINTER_NAME unchanged");
                }
                else if (BurHelper.UpdateAttributeFromXmlFile(configXmlInBackup, "ATTR_PRINTER_NAME", "RES_ROOT/RES_SERVICES_SETTINGS", newHostName))
                {
                    Dus.Trace2("config.xml: ATTR_PRINTER_NAME changed to: " + newHostName);
                }
                else
                {
                    isSuccess = false;
                }

                // The identification file is changed only if it already has a HostName attribute.
                // A missing attribute, like an empty name, goes to the trace branch and is not
                // treated as an error.
                if (!String.IsNullOrEmpty(newHostName) && BurHelper.HasAttributeInXmlFile(identFileInBackup, "HostName", "BackupIdentification"))
                {
                    if (BurHelper.UpdateAttributeFromXmlFile(identFileInBackup, "HostName", "BackupIdentification", newHostName))
                    {
                        Dus.Trace2("Ident: HostName changed to: " + newHostName);
                    }
                    else
                    {
                        isSuccess = false;
                    }
                }
                else
                {
                    Dus.Trace2("No need to update: " + identFileInBackup);
                }
                // forceDhcp can only switch DHCP on, and only for the adapter node with id '0';
                // passing false leaves the attribute as it is and never writes REM_FALSE.
                if (!forceDhcp)
                {
                    Dus.Trace2("config.xml: ATTR_DHCP_ENABLED unchanged");
                }
                else if (BurHelper.UpdateAttributeFromXmlFile(configXmlInBackup, "ATTR_DHCP_ENABLED", "RES_ROOT/RES_SERVICES_SETTINGS/RES_LIST_NETWORK_ADAPTERS/RES_NETWORK_ADAPTER[@id='0']", "REM_TRUE"))
                {
                    Dus.Trace2("config.xml: ATTR_DHCP_ENABLED changed to: REM_TRUE");
                }
                else
                {
                    isSuccess = false;
                }
            }
            // On any failure the archive is not re-packed, so the backup file keeps its old
            // content and the extracted files stay in the working directory until the next
            // UnzipInWorkdir clears it.
            if (isSuccess)
            {
                isSuccess = ZipWorkdir(backupFileName, workingDir);
            }
            Dus.Trace2("success: " + isSuccess);
            return isSuccess;
        }

        /// <summary>
        /// Replaces the license file inside the extracted backup with newLicenseFile, overwriting
        /// the existing one. The backup is re-packed only if the new file exists and the copy
        /// succeeds.
        /// </summary>
        public bool IUpdateLicenses(string backupFileName, string newLicenseFile)
        {
            Dus.Trace2("IUpdateLicenses " + newLicenseFile);
            string workingDir = "e:\\ixvera\\repro\\backupmanagement\\tmp";
            bool isSuccess = UnzipInWorkdir(backupFileName, workingDir);
            if (isSuccess)
            {
                string licenseFileInBackup = workingDir + "\\" + BurBackupItems.GetLicenseFileName();
                Dus.Trace2("licenseFileInBackup: " + licenseFileInBackup);
                try
                {
                    if (File.Exists(newLicenseFile))
                    {
                        File.Copy(newLicenseFile, licenseFileInBackup, true);
                    }
                    else
                    {
                        isSuccess = false;
                        Dus.Trace2("LicenseFile not present: " + newLicenseFile);
                    }
                }
                catch (Exception ex)
                {
                    isSuccess = false;
                    Dus.Trace2("Copy Exception: " + ex);
                }
            }
            if (isSuccess)
            {
                isSuccess = ZipWorkdir(backupFileName, workingDir);
            }
            Dus.Trace2("success: " + isSuccess);
            return isSuccess;
        }
        /// <summary>
        /// Sets ATTR_USE_OTP to the same value on every user account node through
        /// UpdateAllAttributeFromXmlFile, then re-packs the backup only if the update reports
        /// success.
        /// </summary>
        public bool IUpdateOtp(string backupFileName, bool enableValue)
        {
            Dus.Trace2("IUpdateOtp to" + enableValue);
            // The config XML stores booleans as the strings REM_TRUE and REM_FALSE, so the bool
            // argument is mapped to one of those before writing.
            string enableStr = "REM_FALSE";
            if (enableValue)
            {
                enableStr = "REM_TRUE";
            }
            string workingDir = "e:\\ixvera\\repro\\backupmanagement\\tmp";
            bool isSuccess = UnzipInWorkdir(backupFileName, workingDir);
            if (isSuccess)
            {
                string configXmlInBackup = workingDir + "\\" + BurHelper.GetConfigXmlNameInBackup();
                Dus.Trace2("configXmlInBackup: " + configXmlInBackup);
                if (BurHelper.UpdateAllAttributeFromXmlFile(configXmlInBackup, "ATTR_USE_OTP", enableStr, "RES_ROOT/RES_CTLRSVC_SETTINGS/RES_AA/RES_LIST_USER_ACCOUNTS/RES_USER_ACCOUNT", "ATTR_USER_NAME"))
                {
                    Dus.Trace2("config.xml: ATTR_USE_OTP changed to: " + enableStr);
                }
                else
                {
                    isSuccess = false;
                }
            }
            if (isSuccess)
            {
                isSuccess = ZipWorkdir(backupFileName, workingDir);
            }
            Dus.Trace2("success: " + isSuccess);
            return isSuccess;
        }
        /// <summary>
        /// Same extract, update, re-pack sequence as IUpdateOtp, but for the single
        /// ATTR_NTP_CLIENT_ENABLED attribute under RES_SERVICES_SETTINGS.
        /// </summary>
        public bool IUpdateNtp(string backupFileName, bool enableValue)
        {
            Dus.Trace2("IUpdateNtp to" + enableValue);
            string enableStr = "REM_FALSE";
            if (enableValue)
            {
                enableStr = "REM_TRUE";
            }
            string workingDir = "e:\\ixvera\\repro\\backupmanagement\\tmp";
            bool isSuccess = UnzipInWorkdir(backupFileName, workingDir);
            if (isSuccess)
            {
                string configXmlInBackup = workingDir + "\\" + BurHelper.GetConfigXmlNameInBackup();
                Dus.Trace2("configXmlInBackup: " + configXmlInBackup);
                if (BurHelper.UpdateAttributeFromXmlFile(configXmlInBackup, "ATTR_NTP_CLIENT_ENABLED", "RES_ROOT/RES_SERVICES_SETTINGS", enableStr))
                {
                    Dus.Trace2("config.xml: ATTR_NTP_CLIENT_ENABLED changed to: " + enableStr);
                }
                else
                {
                    isSuccess = false;
                }
            }
            if (isSuccess)
            {
                isSuccess = ZipWorkdir(backupFileName, workingDir);
            }
            Dus.Trace2("success: " + isSuccess);
            return isSuccess;
        }
        /// <summary>
        /// Writes the same value to six VDL settings. Each update is attempted even after an
        /// earlier one fails, because every if only clears isSuccess and does not return; any
        /// single failure still stops the re-pack.
        /// </summary>
        public bool IUpdateMediaEditing(string backupFileName, bool enableValue)
        {
            Dus.Trace2("IUpdateMediaEditing to" + enableValue);
            string enableStr = "REM_FALSE";
            if (enableValue)
            {
                enableStr = "REM_TRUE";
            }
            string workingDir = "e:\\ixvera\\repro\\backupmanagement\\tmp";
            bool isSuccess = UnzipInWorkdir(backupFileName, workingDir);
            if (isSuccess)
            {
                string configXmlInBackup = workingDir + "\\" + BurHelper.GetConfigXmlNameInBackup();
                Dus.Trace2("configXmlInBackup: " + configXmlInBackup);

                //for FACTORY_DEFAULT VDL attribute may be not present
                if (!BurHelper.UpdateAttributeFromXmlFileIfPresent(configXmlInBackup, "ATTR_MEDIA_EDITING_ENABLED", "RES_ROOT/RES_VDL_SETTINGS", enableStr))
                {
                    isSuccess = false;
                }
                if (!BurHelper.UpdateAttributeFromXmlFileIfPresent(configXmlInBackup, "ATTR_CREATE_NEW_MEDIA_ENABLED", "RES_ROOT/RES_VDL_SETTINGS", enableStr))
                {
                    isSuccess = false;
                }
                if (!BurHelper.UpdateAttributeFromXmlFileIfPresent(configXmlInBackup, "ATTR_OPTIMISE_MEDIA_ENABLED", "RES_ROOT/RES_VDL_SETTINGS", enableStr))
                {
                    isSuccess = false;
                }
                if (!BurHelper.UpdateAttributeFromXmlFileIfPresent(configXmlInBackup, "ATTR_DELETE_MEDIA_ENABLED", "RES_ROOT/RES_VDL_SETTINGS", enableStr))
                {
                    isSuccess = false;
                }
                if (!BurHelper.UpdateAttributeFromXmlFileIfPresent(configXmlInBackup, "ATTR_MOVE_TEMPORARY_MEDIA_TO_CATALOG_ENABLED", "RES_ROOT/RES_VDL_SETTINGS", enableStr))
                {
                    isSuccess = false;
                }
                if (!BurHelper.UpdateAttributeFromXmlFileIfPresent(configXmlInBackup, "ATTR_COMPLETE_PARTIAL_MEDIA_ENABLED", "RES_ROOT/RES_VDL_SETTINGS", enableStr))
                {
                    isSuccess = false;
                }
            }
            if (isSuccess)
            {
                isSuccess = ZipWorkdir(backupFileName, workingDir);
            }
            Dus.Trace2("success: " + isSuccess);
            return isSuccess;
        }

        #endregion //IBackupRestoreCore Members
        #region Internal helper

        /// <summary>
        /// Empties workingDir and extracts the whole backup into it, returning false if the file is
        /// missing, extraction reports failure or it throws. CleanDirectory runs outside the try,
        /// so an exception there reaches the caller instead of becoming false.
        /// </summary>
        private bool UnzipInWorkdir(string backupFileName, string workingDir)           
        {
            Dus.Trace2("UnzipInWorkdir " + backupFileName + " working: " + workingDir);
            BurHelper.CleanDirectory(workingDir);
            BurBackupZipFile burBkupZipFile = new BurBackupZipFile();
            bool isSuccess = true;

            try
            {
                // The existence check turns a missing backup into a plain false with its own trace
                // line, so UnZipAll is only called for a file that was present at this moment.
                if (File.Exists(backupFileName))
                {
                    Dus.Trace2("UnZipAll: " + backupFileName + " workDir: " + workingDir);
                    if (!burBkupZipFile.UnZipAll(backupFileName, workingDir))
                    {
                        isSuccess = false;
                        Dus.Trace2("Can't unzip: " + backupFileName);
                    }
                }
                else
                {
                    isSuccess = false;
                    Dus.Trace2("Backup not present: " + backupFileName);
                }
            }
            catch (Exception ex)
            {
                isSuccess = false;
                Dus.Trace2("UnZipAll Exception: " + ex);
            }
            return isSuccess;
        }

        /// <summary>
        /// Packs the whole working directory back into backupFileName, the same path it was
        /// extracted from. A false result from ZipAll or an exception both give false; the trace
        /// text "Copy Exception" is used for this zip step as well.
        /// </summary>
        private bool ZipWorkdir(string backupFileName, string workingDir)
        {
            Dus.Trace2("ZipWorkdir " + backupFileName + " working: " + workingDir);
            BurBackupZipFile burBkupZipFile = new BurBackupZipFile();
            bool isSuccess = true;
            try
            {
                if (!burBkupZipFile.ZipAll(backupFileName, workingDir))
                {
                    Dus.Trace2("Can't zip: " + backupFileName);
                    isSuccess = false;
                }
            }
            catch (Exception ex)
            {
                isSuccess = false;
                Dus.Trace2("Copy Exception: " + ex);
            }
            return isSuccess;
        }

        #endregion Internal helper
    }
}
