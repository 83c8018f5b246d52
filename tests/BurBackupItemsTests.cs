/*
 * Tests BurBackupItems against a few sample paths: the create list under its two filter flags, and
 * for each RestoreType the restore list, probed with one item per group, and whether the clean
 * list holds the security file.
 */
using System.Collections.Generic;
using Ixvera.IFace.Bur2i;
using Xunit;

namespace Ixvera.Ctlrsvc.Bur.Tests
{
    public class BurBackupItemsTests
    {
        private const string MSecurityFile = "\\ixvera\\apps\\loginaudit\\log.txt";
        private const string MTpResource = "H:\\USER\\PCL";

        [Fact]
        public void GetCreateBackupItems_LimitedSizeDropsSizeIntensiveItems_NoConfidentialInfoDropsSecurityFiles()
        {
            BurBackupItems items = new BurBackupItems("d:/accounting/log");

            List<string> all = items.GetCreateBackupItems(false, true);
            Assert.Contains(MTpResource, all);
            // The accounting folder goes in as d:/accounting/log and is expected back as
            // \accounting\log: the drive letter dropped and forward slashes turned into
            // backslashes.
            Assert.Contains("\\accounting\\log", all);
            Assert.Contains(MSecurityFile, all);

            // True as the first flag drops size-intensive items such as MTpResource and the
            // accounting folder but keeps the security file.
            List<string> limited = items.GetCreateBackupItems(true, true);
            Assert.DoesNotContain(MTpResource, limited);
            Assert.DoesNotContain("\\accounting\\log", limited);
            Assert.Contains(MSecurityFile, limited);

            // False as the second flag drops the security file while MTpResource stays.
            List<string> noConfidential = items.GetCreateBackupItems(false, false);
            Assert.DoesNotContain(MSecurityFile, noConfidential);
            Assert.Contains(MTpResource, noConfidential);
        }

        /// <summary>
        /// Each row says which sample item the restore type must hold: OcelotReplace holds all
        /// five, All drops the service and engine items, ReplaceColors also drops the device item,
        /// Fleet keeps only the fleet one and Engine only the engine one.
        /// </summary>
        [Theory]
        [InlineData(RestoreType.OcelotReplace, true, true, true, true, true, true)]
        [InlineData(RestoreType.All, false, false, true, true, true, true)]
        [InlineData(RestoreType.ReplaceColors, false, false, false, true, true, true)]
        [InlineData(RestoreType.Fleet, false, false, false, false, true, true)]
        [InlineData(RestoreType.Engine, false, true, false, false, false, false)]
        public void GetRestoreItems_EachRestoreTypeHasItsItems_AllButEngineCleanTheSecurityFiles(RestoreType restoreType,
            bool service, bool engine, bool userDevice, bool userColor, bool userFleet, bool cleansSecurityFiles)
        {
            BurBackupItems items = new BurBackupItems("");

            List<string> restoreItems = items.GetRestoreBackupItems(restoreType);
            Assert.Equal(service, restoreItems.Contains("\\ixvera\\logbook\\LogBookData.zip"));
            Assert.Equal(engine, restoreItems.Contains(BurHelper.GetOcerootNoDevice() + "\\eswbackup\\drumreference"));
            Assert.Equal(userDevice, restoreItems.Contains(BurHelper.GetOcerootNoDevice() + "\\SWOPT"));
            // Matched by its ending only, whatever path comes before it.
            Assert.Equal(userColor, restoreItems.Exists(item => item.EndsWith("\\color-config\\colorconfig.xml")));
            Assert.Equal(userFleet, restoreItems.Contains("\\chinook\\Templates"));
            Assert.Equal(cleansSecurityFiles, items.GetRestoreCleanItems(restoreType).Contains(MSecurityFile));
        }
    }
}
