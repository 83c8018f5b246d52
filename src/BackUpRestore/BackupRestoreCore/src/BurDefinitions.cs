namespace Ixvera.Ctlrsvc.Bur
{
  /// <summary>
  /// Backup and Restore definitions
  /// </summary>
  public class BurDefinitions
  {
    // BU
    public const string MConvertXmlFile  = "convert.xml";
    /// <summary>
    /// Relative path with no leading separator, unlike the directory constants below that start
    /// with a backslash.
    /// </summary>
    public const string MConvertXmlDir   = "bur\\scripts";
    public const string MFactoryDefaultDir   = "\\bur\\factory";
    public const string MFactoryDefaultSaveSetFile = "factorySaveset2.zip";
    
    // gets created on E:\systembackup\Recpvery.zip...
    public const string MHansiBeagleBackupFile = "beagle.zip";
    public const string MHansiRecoveryBackupFile = "backup.zip";
    // where the restore data get stored
    public const string MHansiPlastBackupDir    = "\\hansiplast";
    // hot fixes and folat update recovery/ones/.../Hansiplast/restore
    public const string MHansiPlastDoRestoreDir = "\\hansiplast\\restore";
    // restored Software is in hansiplast...
    public const string MNewHansiBackupPath = "e:\\hansiplast";
    public const string MOldHansiBackupPath = "u:\\restore";
    
    // new workfolder for Backup Management
    public const string MBackupManagementDir   = "e:\\ixvera\\repro\\backupmanagement";
    /// <summary>
    /// Subfolder of MBackupManagementDir, so the two literals must be changed together.
    /// </summary>
    public const string MRestoreWorkingDir     = "e:\\ixvera\\repro\\backupmanagement\\restoredata";
  }
}
