/*
 * Writes a one-line backup.xml into a backupdata subfolder of the folder given as the only
 * argument. It then makes three calls on one backup/restore core, in order: create example.zip,
 * read its identification sets, and ask whether it can be restored. Each result is printed.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Ixvera.IFace.Bur2i;

namespace Ixvera.Ctlrsvc.Bur.Example
{
    /// <summary>
    /// Makes a backup of a small backup.xml in the folder named on the command line, reads its properties
    /// and checks that it can be restored, through IBackupRestoreCore as the controller's service calls it.
    /// </summary>
    public static class Program
    {
        public static int Main(string[] args)
        {
            // Any argument count other than one prints usage and returns 1 before anything is
            // written to disk.
            if (args.Length != 1)
            {
                Console.WriteLine("usage: Example <folder>");
                return 1;
            }
            string backupDataDir = Path.Combine(args[0], "backupdata");
            // CreateDirectory accepts an existing folder and WriteAllText replaces an earlier
            // backup.xml, so the example can be rerun on the same folder.
            Directory.CreateDirectory(backupDataDir);
            File.WriteAllText(Path.Combine(backupDataDir, "backup.xml"),
                "<RES_ROOT><RES_SERVICES_SETTINGS><ATTR_PRINTER_NAME>printer1</ATTR_PRINTER_NAME></RES_SERVICES_SETTINGS></RES_ROOT>");
            // The time stamp keeps only whole UTC fields down to seconds, so milliseconds are
            // dropped.
            System.DateTime now = System.DateTime.UtcNow;
            IdentificationSet systemIdentificationSet = new IdentificationSet
            {
                SystemSwVersion = new SwVersion { Version = 1, Release = 2, Level = 3, Patch = 4 },
                ControllerSwVersion = new SwVersion { Version = 16, Release = 5, Level = 0, Patch = 0 },
                TimeStamp = new Ixvera.IFace.Bur2i.DateTime { Year = now.Year, Month = now.Month, Day = now.Day, Hours = now.Hour, Minutes = now.Minute, Seconds = now.Second },
                SystemType = "familyA",
                ConfigType = "example",
                Serialnumber = "1234",
                Remark = "example backup",
                Hostname = "printer1",
                ContainsConfidentialInformation = false
            };
            IBackupRestoreCore core = new BackupRestoreCore();

            CreateResult createResult = core.ICreateBackup(args[0], "example.zip", false, false, backupDataDir, "", "printer1",
                systemIdentificationSet, 5, 1);
            Console.WriteLine("ICreateBackup: " + createResult);

            // This path is built from the same folder and name passed to ICreateBackup, so the
            // next two calls read the file just created.
            string backupFile = Path.Combine(args[0], "example.zip");
            List<IdentificationSet> identificationSets = new List<IdentificationSet>();
            PropertiesResult propertiesResult = core.IGetBackupProperties(backupFile, Path.Combine(args[0], "properties"), identificationSets);
            Console.WriteLine("IGetBackupProperties: " + propertiesResult);
            // The list starts empty, so this prints only the sets that IGetBackupProperties added.
            foreach (IdentificationSet identificationSet in identificationSets)
            {
                Console.WriteLine("  " + identificationSet.BackupId + ": " + identificationSet.SystemType + ", " + identificationSet.ConfigType
                    + ", " + identificationSet.Hostname + ", " + identificationSet.Remark);
            }

            RestoreResult restoreResult = core.IBackupRestorable(backupFile, RestoreType.All, 1, 5, "familyA", "1234", "printer1",
                Path.Combine(args[0], "restorable"));
            Console.WriteLine("IBackupRestorable: " + restoreResult);
            // Returns 0 whatever the three results were, so failures appear only in the printed
            // output.
            return 0;
        }
    }
}
