// Stand-in for Ixvera.IFace.Bur2i, the interface types shared with the calling i2 side, which can't be had here.
// Only the members that BackupRestoreCore uses.
namespace Ixvera.IFace.Bur2i
{
    public class IdentificationSet
    {
        public SwVersion SystemSwVersion { get; set; }
        public SwVersion ControllerSwVersion { get; set; }
        public DateTime TimeStamp { get; set; }
        public string SystemType { get; set; }
        public string ConfigType { get; set; }
        public string Serialnumber { get; set; }
        public string Remark { get; set; }
        public string Hostname { get; set; }
        public string BackupId { get; set; }
        public bool ContainsConfidentialInformation { get; set; }
    }

    public class SwVersion
    {
        public int Version { get; set; }
        public int Release { get; set; }
        public int Level { get; set; }
        public int Patch { get; set; }
    }

    public class DateTime
    {
        public int Year { get; set; }
        public int Month { get; set; }
        public int Day { get; set; }
        public int Hours { get; set; }
        public int Minutes { get; set; }
        public int Seconds { get; set; }
    }

    public enum CreateResult { CrBRS_OK, CrBRS_FileCreationError }

    public enum RestoreType { OcelotReplace, All, ReplaceColors, Fleet, Engine }

    public enum RestoreResult { Ok, AllRestorable, InvalidBackupId, InvalidVersionError, InvalidFamily, RebootNotDone, FileNotFound, InternalError }

    public enum PropertiesResult { Ok, FileNotFound, InvalidIdentification, Success = Ok }
}
