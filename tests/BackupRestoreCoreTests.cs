/*
 * Each test drives IBackupRestoreCore through TestSetup helpers that make fresh directories,
 * identification sets and backup zips, then checks the result from outside: opening the zip,
 * loading its XML or reading attributes back through BurHelper. Most tests touch only
 * TestSetup.NewDir folders and share no files; the network and recovery tests use fixed backslash
 * paths and clean them up in finally blocks.
 */
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Xml;
using Ixvera.IFace.Bur2i;
using Xunit;

namespace Ixvera.Ctlrsvc.Bur.Tests
{
    /// <summary>
    /// The jobs of IBackupRestoreCore but the restore, through new BackupRestoreCore() as a caller uses it.
    /// </summary>
    public class BackupRestoreCoreTests
    {
        /// <summary>
        /// xUnit makes a new instance of the test class for every test, so each test gets its own
        /// BackupRestoreCore.
        /// </summary>
        private readonly IBackupRestoreCore mCore = new BackupRestoreCore();

        [Fact]
        public void ICreateBackup_ZipsIdentificationAndCallersConfig_NamedFromIdentificationSetWithoutFileName()
        {
            string backupDir = TestSetup.NewDir();
            TestSetup.CreateBackup(backupDir, null, "familyOld");
            TestSetup.CreateBackup(backupDir, null, "familyA"); // the same name: it replaces the first

            // The expected name holds no family, so both calls above write this one file; the
            // family read back below tells which call wrote it last.
            string zipFile = Path.Combine(backupDir, "CFG_1234_2026121_13456_v1.2.3.4_host.zip");
            using (ZipArchive zip = ZipFile.OpenRead(zipFile))
            {
                using (StreamReader reader = new StreamReader(zip.GetEntry("backup.xml").Open()))
                {
                    // Any reformatting of the configuration on its way into the zip fails this
                    // text comparison.
                    Assert.Equal(TestSetup.MBackupXml, reader.ReadToEnd());
                }
                XmlDocument ident = new XmlDocument();
                ident.Load(zip.GetEntry("backupIdent.xml").Open());
                // familyA, not familyOld, shows that the second backup replaced the first.
                Assert.Equal("familyA", ident.SelectSingleNode("/BackupIdentification/SystemType").InnerText);
                Assert.Equal("5", ident.SelectSingleNode("/BackupIdentification/SystemMarkNumber").InnerText);
                Assert.Equal("3", ident.SelectSingleNode("/BackupIdentification/RemStructureVersion").InnerText);
            }
        }

        [Fact]
        public void CreateBackupCore_BacksUpEveryFileOfAStarDotStarItem_AndFailsWhereTheZipCantBeWritten()
        {
            string sourceDir = TestSetup.NewDir();
            File.WriteAllText(Path.Combine(sourceDir, "a.trc"), "a");
            File.WriteAllText(Path.Combine(sourceDir, "b.log"), "b");
            string backupDataDir = TestSetup.NewDir();
            List<string> backupItems = new List<string> { sourceDir + "/*.*" };

            Assert.Equal(CreateResult.CrBRS_OK, new BurCreateBackup().CreateBackupCore(TestSetup.NewDir(), "backup.zip", backupItems,
                backupDataDir, "host", TestSetup.NewIdentificationSet("familyA"), 5, 3));
            // Copies sit under backupDataDir followed by the whole source path, joined by plain
            // concatenation: a sourceDir of /tmp/x puts them in backupDataDir/tmp/x. Sorting the
            // names makes the order GetFiles returns irrelevant.
            Assert.Equal(new[] { "a.trc", "b.log" }, Directory.GetFiles(backupDataDir + sourceDir).Select(Path.GetFileName).OrderBy(name => name));

            // The backup folder is a subfolder that was never created, and there are no items to
            // copy, so the expected error comes from the zip that can't be written there.
            Assert.Equal(CreateResult.CrBRS_FileCreationError, new BurCreateBackup().CreateBackupCore(Path.Combine(TestSetup.NewDir(), "missing"), "backup.zip",
                new List<string>(), TestSetup.NewDir(), "host", TestSetup.NewIdentificationSet("familyA"), 5, 3));
        }

        [Fact]
        public void IUpdateCustomerNetwork_SetsDhcpOnlyWhenForced_AndKeepsTheHostNameWhenEmpty()
        {
            // the config.xml that the code reads: workingDir + "\\" + name, one flat name in the current folder on Linux
            const string workingDir = "e:\\ixvera\\repro\\backupmanagement\\tmp";
            // Built with a backslash, not Path.Combine, so the test writes and reads the same file
            // the core uses on either platform.
            string configXmlInBackup = workingDir + "\\" + BurHelper.GetConfigXmlNameInBackup();
            const string adapterPath = "RES_ROOT/RES_SERVICES_SETTINGS/RES_LIST_NETWORK_ADAPTERS/RES_NETWORK_ADAPTER[@id='0']";
            string backup = TestSetup.CreateBackup(TestSetup.NewDir(), "backup.zip", "familyA");
            File.WriteAllText(configXmlInBackup, "<RES_ROOT><RES_SERVICES_SETTINGS><ATTR_PRINTER_NAME>host</ATTR_PRINTER_NAME><RES_LIST_NETWORK_ADAPTERS>"
                + "<RES_NETWORK_ADAPTER id='0'><ATTR_DHCP_ENABLED>REM_FALSE</ATTR_DHCP_ENABLED></RES_NETWORK_ADAPTER></RES_LIST_NETWORK_ADAPTERS></RES_SERVICES_SETTINGS></RES_ROOT>");
            try
            {
                // An empty name with the flag false must succeed yet change nothing: the name
                // stays host and DHCP stays off.
                Assert.True(mCore.IUpdateCustomerNetwork(backup, "", false));
                Assert.Equal("host", BurHelper.GetPersistAttrStr(configXmlInBackup, "ATTR_PRINTER_NAME", "RES_ROOT/RES_SERVICES_SETTINGS"));
                Assert.False(BurHelper.GetPersistAttrBool(configXmlInBackup, "ATTR_DHCP_ENABLED", adapterPath));

                // A new name with the flag true changes both: the name becomes newhost and DHCP
                // turns on.
                Assert.True(mCore.IUpdateCustomerNetwork(backup, "newhost", true));
                Assert.Equal("newhost", BurHelper.GetPersistAttrStr(configXmlInBackup, "ATTR_PRINTER_NAME", "RES_ROOT/RES_SERVICES_SETTINGS"));
                Assert.True(BurHelper.GetPersistAttrBool(configXmlInBackup, "ATTR_DHCP_ENABLED", adapterPath));
            }
            finally
            {
                File.Delete(configXmlInBackup);
                // Directory.Delete throws when workingDir is absent, so this cleanup also expects
                // the core to have created that folder during the calls.
                Directory.Delete(workingDir, true);
            }
        }

        [Fact]
        public void IGetBackupProperties_ReadsEveryBackupInAFolder_AndRefusesAZipWithoutIdentification()
        {
            string backupDir = TestSetup.NewDir();
            string first = TestSetup.CreateBackup(backupDir, "first.zip", "familyA");
            string second = TestSetup.CreateBackup(backupDir, "second.zip", "familyB");
            List<IdentificationSet> sets = new List<IdentificationSet>();

            Assert.Equal(PropertiesResult.Ok, mCore.IGetBackupProperties(backupDir, TestSetup.NewDir(), sets));
            // BackupId must equal the path CreateBackup returned; both paths share backupDir, so
            // sorting puts first.zip before second.zip whatever order the folder is read in.
            Assert.Equal(new[] { first + " familyA", second + " familyB" }, sets.Select(set => set.BackupId + " " + set.SystemType).OrderBy(id => id));

            string dataDir = TestSetup.NewDir();
            File.WriteAllText(Path.Combine(dataDir, "backup.xml"), TestSetup.MBackupXml);
            string noIdentZip = Path.Combine(TestSetup.NewDir(), "noident.zip");
            // A zip made straight from a folder holding only backup.xml has no backupIdent.xml
            // entry.
            ZipFile.CreateFromDirectory(dataDir, noIdentZip);
            Assert.Equal(PropertiesResult.InvalidIdentification, mCore.IGetBackupProperties(noIdentZip, TestSetup.NewDir(), new List<IdentificationSet>()));
        }

        [Fact]
        public void IBackupRestorable_ChecksFileFamilyAndSystemMark()
        {
            string backup = TestSetup.CreateBackup(TestSetup.NewDir(), "backup.zip", "familyA");
            string workDir = TestSetup.NewDir();

            Assert.Equal(RestoreResult.AllRestorable, mCore.IBackupRestorable(backup, RestoreType.All, 3, 6, "familyA", "other", "host", workDir));
            Assert.Equal(RestoreResult.InvalidFamily, mCore.IBackupRestorable(backup, RestoreType.All, 3, 5, "familyB", "1234", "host", workDir));
            // Same family as the restorable case, but 7 instead of 6 as the fourth argument, gives
            // InvalidVersionError.
            Assert.Equal(RestoreResult.InvalidVersionError, mCore.IBackupRestorable(backup, RestoreType.All, 3, 7, "familyA", "1234", "host", workDir));
            // A path with no file behind it gives InvalidBackupId, not FileNotFound.
            Assert.Equal(RestoreResult.InvalidBackupId, mCore.IBackupRestorable(backup + ".missing", RestoreType.All, 3, 5, "familyA", "1234", "host", workDir));
        }

        [Fact]
        public void ICreateFactoryDefaultBackup_TakesIdentificationFromConfigFile()
        {
            string configFile = Path.Combine(TestSetup.NewDir(), "config.xml");
            File.WriteAllText(configFile,
                "<RES_ROOT><RES_SERVICES_SETTINGS><ATTR_PRINTER_NAME>factoryhost</ATTR_PRINTER_NAME>"
                + "<ATTR_SYSTEM_MARK_NUMBER>5</ATTR_SYSTEM_MARK_NUMBER><ATTR_REM_STRUCTURE_VERSION>3</ATTR_REM_STRUCTURE_VERSION>"
                + "<RES_SOFTWARE_INFO><ATTR_VERSION_NUMBER>1</ATTR_VERSION_NUMBER><ATTR_RELEASE_NUMBER>2</ATTR_RELEASE_NUMBER>"
                + "<ATTR_LEVEL_NUMBER>3</ATTR_LEVEL_NUMBER><ATTR_PATCH_NUMBER>4</ATTR_PATCH_NUMBER></RES_SOFTWARE_INFO></RES_SERVICES_SETTINGS>"
                + "<RES_SYSTEM_SETTINGS><ATTR_FAMILY_TYPE>familyF</ATTR_FAMILY_TYPE></RES_SYSTEM_SETTINGS>"
                + "<RES_CTLRSVC_SETTINGS><RES_SYSTEMCONFIG><ATTR_CONFIG_TYPE>CFG</ATTR_CONFIG_TYPE></RES_SYSTEMCONFIG>"
                + "<RES_AA><RES_ACCOUNTING_SETTINGS><ATTR_ACCOUNTING_LOG_DIRECTORY /></RES_ACCOUNTING_SETTINGS></RES_AA></RES_CTLRSVC_SETTINGS></RES_ROOT>");
            string backupDir = TestSetup.NewDir();

            // The result is not checked; only reading factory.zip back judges the call.
            mCore.ICreateFactoryDefaultBackup(backupDir, "factory.zip", TestSetup.NewDir(), configFile);

            List<IdentificationSet> sets = new List<IdentificationSet>();
            Assert.Equal(PropertiesResult.Ok, mCore.IGetBackupProperties(Path.Combine(backupDir, "factory.zip"), TestSetup.NewDir(), sets));
            IdentificationSet set = Assert.Single(sets);
            // Traced: ATTR_FAMILY_TYPE familyF becomes SystemType, ATTR_CONFIG_TYPE CFG the
            // ConfigType, ATTR_PRINTER_NAME factoryhost the Hostname, and the remark is the fixed
            // text factory default.
            Assert.Equal("familyF CFG factoryhost factory default", set.SystemType + " " + set.ConfigType + " " + set.Hostname + " " + set.Remark);
        }

        [Fact]
        public void IActivateHansiPlastRecovery_CopiesTheHansiplastBackupToTheRestoreFolder()
        {
            // On Windows the drive and folder of this path must already exist for the write below;
            // elsewhere the whole string is one file name in the current folder.
            const string hansiPlastBackupFname = "e:\\hansiplast\\backup.zip";
            string restoreFname = BurHelper.GetOceroot() + "\\hansiplast\\restore\\backup.zip";
            File.WriteAllText(hansiPlastBackupFname, "backup");
            try
            {
                Assert.True(mCore.IActivateHansiPlastRecovery());
                Assert.Equal("backup", File.ReadAllText(restoreFname));
            }
            finally
            {
                File.Delete(hansiPlastBackupFname);
            }
            // With the source deleted the call must fail, though the first call's copy still sits
            // at restoreFname.
            Assert.False(mCore.IActivateHansiPlastRecovery());
        }
    }
}
