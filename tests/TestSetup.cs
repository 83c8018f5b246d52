using System;
using System.IO;
using System.Runtime.CompilerServices;
using Ixvera.IFace.Bur2i;

namespace Ixvera.Ctlrsvc.Bur.Tests
{
    /// <summary>
    /// The system side that the tests share: OCEROOT in a temporary folder, set before BurHelper caches it,
    /// holding the shipped convert.xml in BurHelper.GetBurScriptPath() and the log folder.
    /// </summary>
    internal static class TestSetup
    {
        internal const string MBackupXml = "<RES_ROOT><RES_SERVICES_SETTINGS><ATTR_PRINTER_NAME>host</ATTR_PRINTER_NAME></RES_SERVICES_SETTINGS></RES_ROOT>";
        /// <summary>
        /// A fresh GUID per run keeps concurrent or leftover test runs from sharing files.
        /// </summary>
        private static readonly string MTestRoot = Path.Combine(Path.GetTempPath(), "bur-tests-" + Guid.NewGuid().ToString("N"));

        [ModuleInitializer]
        internal static void Init()
        {
            // This must run before any BurHelper call, because BurHelper caches OCEROOT. The
            // module initializer runs before any test touches the module.
            Environment.SetEnvironmentVariable("OCEROOT", Path.Combine(MTestRoot, "oceroot"));
            Directory.CreateDirectory(BurHelper.GetBurScriptPath());
            Directory.CreateDirectory(BurHelper.GetLogPath());
            // File.Copy throws if convert.xml was not copied to the build output, or if the target
            // already exists.
            File.Copy(Path.Combine(AppContext.BaseDirectory, "bur", "scripts", "convert.xml"), BurHelper.GetBurScriptPath() + "/convert.xml");
            // Deletes recursively so that every backup and log the tests wrote goes with it.
            AppDomain.CurrentDomain.ProcessExit += (sender, e) => Directory.Delete(MTestRoot, true);
        }

        /// <summary>
        /// A new empty folder; what the code joins onto it with "\\" lands beside it, in a folder of its own.
        /// </summary>
        internal static string NewDir()
        {
            // A new GUID parent per call keeps the "\\"-joined siblings of one directory apart
            // from those of another.
            string dir = Path.Combine(MTestRoot, Guid.NewGuid().ToString("N"), "dir");
            Directory.CreateDirectory(dir);
            return dir;
        }

        internal static IdentificationSet NewIdentificationSet(string systemType)
        {
            return new IdentificationSet
            {
                SystemSwVersion = new SwVersion { Version = 1, Release = 2, Level = 3, Patch = 4 },
                ControllerSwVersion = new SwVersion { Version = 16, Release = 5, Level = 0, Patch = 1 },
                TimeStamp = new Ixvera.IFace.Bur2i.DateTime { Year = 2026, Month = 12, Day = 1, Hours = 13, Minutes = 4, Seconds = 56 },
                SystemType = systemType,
                ConfigType = "CFG",
                Serialnumber = "1234",
                Remark = "remark",
                Hostname = "host",
                ContainsConfidentialInformation = true
            };
        }

        /// <summary>
        /// Make a backup of a small backup.xml through ICreateBackup, with system mark 5 and RemStructureVersion 3.
        /// Its result is not checked: on Linux the snapshot of the backup items fails, as Path.GetDirectoryName
        /// does not split their "\\"-joined names, and the result is CrBRS_FileCreationError; the zip is made all the same.
        /// </summary>
        /// <returns>The backup file.</returns>
        internal static string CreateBackup(string backupDestinationPath, string backupFilename, string systemType)
        {
            string backupDataDir = NewDir();
            File.WriteAllText(Path.Combine(backupDataDir, BurHelper.GetConfigXmlNameInBackup()), MBackupXml);
            new BackupRestoreCore().ICreateBackup(backupDestinationPath, backupFilename, false, true,
                backupDataDir, "", "host", NewIdentificationSet(systemType), 5, 3);
            // A null file name gives the destination folder itself rather than a file inside it.
            return Path.Combine(backupDestinationPath, backupFilename ?? "");
        }
    }
}
