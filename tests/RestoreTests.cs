/*
 * Tests the restore path of BackupRestoreCore and the script builders under it.
 * IPrepareRestoreBackup checks the backup file and version and writes convert_rem2.cmd,
 * restoreMergeRem.cmd and restoreMove.cmd into the restore folder.
 * IFinishRestoreBackupBeforeRestart then leaves neither the merge script nor the move script
 * behind on success. BurMoveScript, BurRestoreRemScript and BurConvert are tested alone by reading
 * back the command lines they write. A successful prepare sets static state for the whole process,
 * so later prepare results depend on it.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Ixvera.IFace.Bur2i;
using Xunit;

namespace Ixvera.Ctlrsvc.Bur.Tests
{
    /// <summary>
    /// IPrepareRestoreBackup and IFinishRestoreBackupBeforeRestart, and the scripts they rest on.
    /// The scripts are named restoreWorkingDir + "\\" + name, as the code joins them.
    /// </summary>
    public class RestoreTests
    {
        /// <summary>
        /// Every logged command line carries this suffix, which appends both stdout and stderr to
        /// restorelog.trc under %logPath%; the tests find command lines by it.
        /// </summary>
        private const string MLog = " >> %logPath%\\restorelog.trc 2>&1";

        [Fact]
        public void IPrepareRestoreBackup_WritesTheScripts_ThenAnswersRebootNotDone_AndFinishRunsThem()
        {
            // a successful prepare sets the static smRebootRequired: every prepare after it answers RebootNotDone
            IBackupRestoreCore core = new BackupRestoreCore();
            // The backup carries system mark 5 and RemStructureVersion 3 from
            // TestSetup.CreateBackup.
            string backup = TestSetup.CreateBackup(TestSetup.NewDir(), "backup.zip", "familyA");
            string restoreDir = TestSetup.NewDir();

            // A missing backup file is reported before any version check.
            Assert.Equal(RestoreResult.FileNotFound, core.IPrepareRestoreBackup(restoreDir, backup + ".missing", RestoreType.All, "", 5));
            // The last argument is checked against the backup: 7 is rejected, while 6 on the next
            // line is accepted.
            Assert.Equal(RestoreResult.InvalidVersionError, core.IPrepareRestoreBackup(restoreDir, backup, RestoreType.All, "", 7));
            Assert.Equal(RestoreResult.Ok, core.IPrepareRestoreBackup(restoreDir, backup, RestoreType.All, "", 6));
            Assert.True(File.Exists(restoreDir + "\\convert_rem2.cmd"));
            Assert.True(File.Exists(restoreDir + "\\restoreMergeRem.cmd"));
            Assert.True(File.Exists(restoreDir + "\\restoreMove.cmd"));
            // The missing path now gives RebootNotDone rather than FileNotFound, so the reboot
            // check comes before the file check.
            Assert.Equal(RestoreResult.RebootNotDone, core.IPrepareRestoreBackup(restoreDir, backup + ".missing", RestoreType.All, "", 5));

            Assert.Equal(RestoreResult.Ok, core.IFinishRestoreBackupBeforeRestart(restoreDir));
            Assert.False(File.Exists(restoreDir + "\\restoreMergeRem.cmd"));
            Assert.False(File.Exists(restoreDir + "\\restoreMove.cmd"));
        }

        [Fact]
        public void IFinishRestoreBackupBeforeRestart_MergeScriptWithoutMoveScript_FailsAndRenamesIt()
        {
            string restoreDir = TestSetup.NewDir();
            // Unlike BurIdentification, the script builders return true on success; this call
            // writes only restoreMergeRem.cmd.
            Assert.True(new BurRestoreRemScript(restoreDir).CreateRestoreRemScript("b.xml", "l.xml", "r.xml", RestoreType.All, false));

            // A merge script with no move script is an error: the result is InternalError, and the
            // script is kept under a _failed suffix instead of being deleted.
            Assert.Equal(RestoreResult.InternalError, new BackupRestoreCore().IFinishRestoreBackupBeforeRestart(restoreDir));
            Assert.False(File.Exists(restoreDir + "\\restoreMergeRem.cmd"));
            Assert.True(File.Exists(restoreDir + "\\restoreMergeRem.cmd_failed"));
        }

        [Fact]
        public void IFinishRestoreBackupBeforeRestart_WithoutScripts_DoesNothing()
        {
            string restoreDir = TestSetup.NewDir();

            Assert.Equal(RestoreResult.Ok, new BackupRestoreCore().IFinishRestoreBackupBeforeRestart(restoreDir));
            // The restore folder must still be the only entry in its parent, so no file was
            // created, not even one whose backslash-joined name lands beside the folder.
            Assert.Equal(new[] { restoreDir }, Directory.GetFileSystemEntries(Path.GetDirectoryName(restoreDir)));
        }

        [Fact]
        public void CreateMoveScript_CleansMovesConfigAndCopiesBackWhatIsInTheBackup()
        {
            string restoreDir = TestSetup.NewDir();
            Directory.CreateDirectory(restoreDir + "\\chinook\\Templates");
            File.WriteAllText(restoreDir + "\\ixvera\\logbook\\ProductLogbook.xml", "");
            // FilterDriveLetter turns the drive prefix into a folder name; joined to restoreDir,
            // it gives the __DRIVE_LETTER__C path in the expected xcopy line.
            Directory.CreateDirectory(restoreDir + BurHelper.FilterDriveLetter("C:\\eswbackup\\backup"));
            // An item containing DestinationCharacter splits into the source before it and the
            // destination after it, with the padding spaces trimmed; other items are copied back
            // to their own path.
            List<string> restoreItems = new List<string> { "\\chinook\\Templates", "\\ixvera\\logbook\\ProductLogbook.xml", "\\chinook\\*.csv",
                "C:\\eswbackup\\backup " + BurBackupItems.DestinationCharacter + "C:\\Ixvera\\Repro\\eswbackup\\restore ", "\\ixvera\\apps\\sds\\sds_history.db" };

            Assert.True(new BurMoveScript(restoreDir).CreateMoveScript(new List<string> { "\\ixvera\\web\\base\\external\\*.key" }, restoreItems));

            List<string> lines = File.ReadAllLines(restoreDir + "\\restoreMove.cmd").ToList();
            // Deletes come first, then config.xml is moved into the bin folder under OCEROOT, then
            // the items follow in list order. Existing folders get xcopy /E /I /Y; the existing
            // file and the wildcard get copy /Y.
            string[] expected =
            {
                "del /F /Q \"\\ixvera\\web\\base\\external\\*.key\"" + MLog,
                "move /Y \"" + restoreDir + "\\config.xml\" \"" + BurHelper.GetOceroot() + "\\bin\\config.xml\"" + MLog,
                "xcopy \"" + restoreDir + "\\chinook\\Templates\" \"\\chinook\\Templates\" /E /I /Y" + MLog,
                "copy /Y \"" + restoreDir + "\\ixvera\\logbook\\ProductLogbook.xml\" \"\\ixvera\\logbook\\ProductLogbook.xml\"" + MLog,
                "copy /Y \"" + restoreDir + "\\chinook\\*.csv\" \"\\chinook\\*.csv\"" + MLog,
                "xcopy \"" + restoreDir + "\\__DRIVE_LETTER__C\\eswbackup\\backup\" \"C:\\Ixvera\\Repro\\eswbackup\\restore\" /E /I /Y" + MLog
            };
            // Echo lines carry the log suffix too, so they are filtered out.
            Assert.Equal(expected, lines.Where(line => line.EndsWith(MLog) && !line.StartsWith("echo")));
            Assert.Equal("if errorlevel 1 goto error", lines[lines.IndexOf(expected[0]) + 1]);
            // sds_history.db is not present in the restore folder and gets no line at all.
            Assert.DoesNotContain(lines, line => line.Contains("sds_history.db"));
        }

        [Fact]
        public void CreateRestoreRemScript_MergesWithXsltproc_OrCopiesAFactoryDefaultConfig()
        {
            string restoreDir = TestSetup.NewDir();
            BurRestoreRemScript script = new BurRestoreRemScript(restoreDir);

            // With false, the script merges: xsltproc applies restoreMergeRem.xsl to l.xml, passes
            // b.xml as the backupConfig parameter and writes r.xml.
            Assert.True(script.CreateRestoreRemScript("b.xml", "l.xml", "r.xml", RestoreType.All, false));
            Assert.Contains("\"%binPath%\\xsltproc.exe\" --stringparam backupConfig \"b.xml\" --output \"r.xml\" \"%scriptsPath%\\restoreMergeRem.xsl\" \"l.xml\"" + MLog,
                File.ReadAllLines(restoreDir + "\\restoreMergeRem.cmd"));

            // With true, the same script file is rewritten to copy b.xml over r.xml, with no
            // merge.
            Assert.True(script.CreateRestoreRemScript("b.xml", "l.xml", "r.xml", RestoreType.All, true));
            string[] lines = File.ReadAllLines(restoreDir + "\\restoreMergeRem.cmd");
            Assert.Contains("copy /Y \"b.xml\" \"r.xml\"" + MLog, lines);
            Assert.DoesNotContain(lines, line => line.Contains("xsltproc"));
            // The script exits with the last errorlevel, so its exit code shows whether the copy
            // failed.
            Assert.Equal("exit %errorlevel%", lines.Last());
        }

        [Theory]
        [InlineData(false, 2, "cmd3")] // no convert.xml in the backup: the change sets newer than its RemStructureVersion
        [InlineData(true, 5, "cmd1")] // the backup's convert.xml: the change sets that it lacks
        public void CreateConvertScript_RunsTheChangeSetsTheBackupLacks(bool hasBackupConvertXml, int remStructureVersion, string expectedCmd)
        {
            string restoreDir = TestSetup.NewDir();
            // The RemStructureVersion stored in this ident file decides which change sets run when
            // the backup has no convert.xml.
            new BurIdentification(restoreDir).CreateIdentificationFile(TestSetup.NewIdentificationSet("familyA"), 5, remStructureVersion);
            string systemConvertFile = Path.Combine(TestSetup.NewDir(), "convert.xml");
            // The system convert.xml lists change sets 1, 2 and 3 with the commands cmd1 to cmd3.
            File.WriteAllText(systemConvertFile, "<Convert><RestoreChangeSet UniqueIdStr=\"1\"><cmd>cmd1</cmd></RestoreChangeSet>"
                + "<RestoreChangeSet UniqueIdStr=\"2\"><cmd>cmd2</cmd></RestoreChangeSet><RestoreChangeSet UniqueIdStr=\"3\"><cmd>cmd3</cmd></RestoreChangeSet></Convert>");
            if (hasBackupConvertXml)
            {
                // The backup's list has sets 2 and 3 without commands, so only set 1 is missing
                // from it.
                File.WriteAllText(restoreDir + "\\convert.xml", "<Convert><RestoreChangeSet UniqueIdStr=\"2\" /><RestoreChangeSet UniqueIdStr=\"3\" /></Convert>");
            }
            string script = restoreDir + "\\convert_rem2.cmd";

            // In the first case, version 2 skips sets 1 and 2 and leaves cmd3. In the second, the
            // backup list decides, and cmd1 runs even though version 5 is above every set.
            Assert.True(new BurConvert().CreateConvertScript(script, systemConvertFile, restoreDir));
            // Each change-set command is logged to convertlog2.trc instead of restorelog.trc.
            Assert.Equal(new[] { expectedCmd + " >> %logPath%\\convertlog2.trc 2>&1" }, File.ReadAllLines(script).Where(line => line.StartsWith("cmd")));
        }
    }
}
