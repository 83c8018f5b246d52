using System.Collections.Generic;
using Ixvera.Proglibs.Dus;

using BurIdentificationSet = Ixvera.IFace.Bur2i.IdentificationSet;
using Ixvera.IFace.Bur2i;

namespace Ixvera.Ctlrsvc.Bur
{
    /// <summary>
    /// Backup and Restore interface between i2 and controller.
    /// </summary>
    public interface IBackupRestoreCore
    {
        /// <summary>
        /// Gets the backup properties e.g. required version and type.
        /// </summary>
        /// <param name="backupDir">The backup directory</param>
        /// <param name="restorePath">The path where the restoredata should be.</param>
        /// <returns>PropertiesResult</returns>
        PropertiesResult IGetBackupProperties(string backupDir, string restorePath, List<BurIdentificationSet> indentificationSetList);

        /// <summary>
        /// Check if the backup can be restored to the machine
        /// </summary>
        /// <param name="backupFileId">The backup file id</param>
        /// <param name="requestedType">The restore type requested to check the backup against.</param>
        /// <param name="remVersionSystem">Remote structure version of the system</param>
        /// <param name="systemMark">The system mark number</param>
        /// <returns>Result that indicates result of checking results.</returns>
        RestoreResult IBackupRestorable(string backupFileId, RestoreType requestedType,
                int remVersionSystem, int systemMark, string systemProductType, 
                string systemSerialnumber, string systemHostName, string backupWorkingDir);

        /// <summary>
        /// Create a backup.
        /// </summary>
        /// <param name="backupDestinationPath">The backup destination path e.g. /var/local/system/backup/config</param>
        /// <param name="backupFilename">The backup filename e.g. ConfigBackup_xxx.tgz</param>
        /// <param name="isLimitedSizeBackup">Is limited size backup e.g used for auto export backup</param>
        /// <param name="hasConfidentialInfoInBackup">Does the backup contain confidential information</param>
        /// <param name="systemIdentificationSet">The system identification set</param>
        /// <param name="systemMarkNumber">The system mark number</param>
        /// <returns>Result that indicates result of creation.</returns>
        CreateResult ICreateBackup(string backupDestinationPath, string backupFilename,
            bool isLimitedSizeBackup, bool hasConfidentialInfoInBackup, string backupDataDir,
            string accountingLogDir, string systemHostName,
            BurIdentificationSet systemIdentificationSet,
            int systemMarkNumber, int systemRemStuctureVersion);

        /// <summary>
        /// Create a factory default backup.
        /// </summary>
        /// <param name="backupDestinationPath">The backup destination path e.g. /var/local/system/backup/config</param>
        /// <param name="backupFilename">The backup filename e.g. ConfigBackup_xxx.tgz</param>
        /// <param name="backupDataDir">The data dir to constuct the data to backup from</param>
        /// <param name="configXmlFilePath">The path to a configuration file(s) the backup contains to be used by restore.</param>
        /// <returns>Result that indicates result of creation.</returns>
        /// <remarks>This method is used for creating backups that contains the next restart restore configuration</remarks>
        CreateResult ICreateFactoryDefaultBackup(string backupDestinationPath, string backupFilename,
            string backupDataDir, string configXmlFilePath);

        /// <summary>
        /// Prepare the restore backup.
        /// </summary>
        /// <param name="restoreDataDir">Restore data directory e.g /var/local/system/backup/restore/config
        /// </param>
        /// <param name="backupFileName">The backup file e.g ConfigBackup_xxx.tgz</param>
        /// <param name="restoreType">The type of the restore backup</param>
        /// <param name="accountingLogDir">the accountinglog directory</param>
        /// <param name="systemMark">The system markNumber</param>
        /// <returns>Result that indicates result of preparation.</returns>
        /// <remarks><para>Depending on the restoretype that shall be prepared different paths on disk will be
        /// restored to.</para>
        /// <para>In case of a system restore (e.g. system bu) the IPrepareRestoreBackup method can not restart
        /// 'old' services that have been stopped in the PrepareRestoreBackup callback, except for the Cro
        /// service and the unzip process that is needed to execute the unzip. After the backup has been unzipped
        /// and the needed backup files overwrite the 'old' files, the controller will be restarted. However,
        /// if the restore goes wrong, the restore can't be cancelled and the controller and therefore the backup
        /// will be screwed up.</para>
        /// </remarks>
        RestoreResult IPrepareRestoreBackup(string restoreDataDir, string backupFileName, RestoreType restoreType,
            string accountingLogDir, int systemMark);

        /// <summary>
        /// Finish the restore backup before restart is invoked This method invokes some rollback/cleanup of the restore.
        /// </summary>
        /// <param name="restoreDataDir">Restore data directory e.g /var/local/system/backup/restore/config
        /// </param>
        /// <returns>Result that indicates if error occured in prepare and finish backup prepare.</returns>
        RestoreResult IFinishRestoreBackupBeforeRestart(string restoreDataDir);


        /// <summary>
        /// Activate the plast recovery.
        /// </summary>
        bool IActivateHansiPlastRecovery();

        /// <summary>
        /// Updates the customer network settings like hostname.
        /// </summary>
        /// <param name="newHostName">The new hostname or empty string if hostname shall remain unchanged.</param>
        /// <param name="forceDhcp">Force DHCP.</param>
        /// <returns>True if everything went well.</returns>
        bool IUpdateCustomerNetwork(string backupFilePath, string newHostName, bool forceDhcp);

        /// <summary>
        /// Updates the license file with the parametrized license file.
        /// </summary>
        /// <param name="newLicenseFile">Full path to license file. If newLicenseFile is empty license will not be updated.</param>
        bool IUpdateLicenses(string backupFilePath, string newLicenseFile);

        /// <summary>
        /// Enables or disables OTP.
        /// </summary>
        /// <param name="enableValue">True if OTP shall be enabled, false otherwise.</param>
        bool IUpdateOtp(string backupFileName, bool enableValue);

        /// <summary>
        /// Enables or disables NTP.
        /// </summary>
        /// <param name="enableValue">True if NTP shall be enabled, false otherwise.</param>
        bool IUpdateNtp(string backupFileName, bool enableValue);

        /// <summary>
        /// Enables or disables Media Editing.
        /// </summary>
        /// <param name="enableValue">True if MediaEditing shall be enabled, false otherwise.</param>
        bool IUpdateMediaEditing(string backupFileName, bool enableValue);
    }
}
