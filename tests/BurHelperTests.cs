/*
 * Tests BurHelper's XML updates on the small config file that NewConfigXml writes, reading results
 * back through BurHelper or XmlDocument, and the helpers for checking config lines, running a
 * command line and setting the host name.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading.Tasks;
using System.Xml;
using Xunit;

namespace Ixvera.Ctlrsvc.Bur.Tests
{
    /// <summary>
    /// The XML updates that IUpdateCustomerNetwork, IUpdateOtp, IUpdateNtp and IUpdateMediaEditing rest on
    /// (they read workingDir + "\\" + name, which only Windows joins), and the public helpers.
    /// </summary>
    public class BurHelperTests
    {
        private const string MUserAccounts = "RES_ROOT/RES_CTLRSVC_SETTINGS/RES_AA/RES_LIST_USER_ACCOUNTS/RES_USER_ACCOUNT";

        /// <summary>
        /// Writes a fresh file in a new directory on each call, so tests can change it freely: NTP
        /// off, two user accounts a and b with OTP off, and an empty RES_VDL_SETTINGS.
        /// </summary>
        private static string NewConfigXml()
        {
            string configXml = Path.Combine(TestSetup.NewDir(), "backup.xml");
            File.WriteAllText(configXml, "<RES_ROOT><RES_SERVICES_SETTINGS><ATTR_NTP_CLIENT_ENABLED>REM_FALSE</ATTR_NTP_CLIENT_ENABLED></RES_SERVICES_SETTINGS>"
                + "<RES_CTLRSVC_SETTINGS><RES_AA><RES_LIST_USER_ACCOUNTS>"
                + "<RES_USER_ACCOUNT><ATTR_USER_NAME>a</ATTR_USER_NAME><ATTR_USE_OTP>REM_FALSE</ATTR_USE_OTP></RES_USER_ACCOUNT>"
                + "<RES_USER_ACCOUNT><ATTR_USER_NAME>b</ATTR_USER_NAME><ATTR_USE_OTP>REM_FALSE</ATTR_USE_OTP></RES_USER_ACCOUNT>"
                + "</RES_LIST_USER_ACCOUNTS></RES_AA></RES_CTLRSVC_SETTINGS><RES_VDL_SETTINGS /></RES_ROOT>");
            return configXml;
        }

        [Fact]
        public void UpdateAttributeFromXmlFile_SetsAPresentAttribute_FailsOnAMissingOne()
        {
            string configXml = NewConfigXml();

            Assert.True(BurHelper.UpdateAttributeFromXmlFile(configXml, "ATTR_NTP_CLIENT_ENABLED", "RES_ROOT/RES_SERVICES_SETTINGS", "REM_TRUE"));
            Assert.True(BurHelper.GetPersistAttrBool(configXml, "ATTR_NTP_CLIENT_ENABLED", "RES_ROOT/RES_SERVICES_SETTINGS"));
            // ATTR_PRINTER_NAME is absent from this file, so the update must report failure.
            Assert.False(BurHelper.UpdateAttributeFromXmlFile(configXml, "ATTR_PRINTER_NAME", "RES_ROOT/RES_SERVICES_SETTINGS", "host"));
        }

        [Fact]
        public void UpdateAllAttributeFromXmlFile_SetsTheAttributeOfEveryUserAccount()
        {
            string configXml = NewConfigXml();

            Assert.True(BurHelper.UpdateAllAttributeFromXmlFile(configXml, "ATTR_USE_OTP", "REM_TRUE", MUserAccounts, "ATTR_USER_NAME"));
            XmlDocument config = new XmlDocument();
            config.Load(configXml);
            // The path constant has no leading slash; adding one selects from the document root.
            XmlNodeList otpNodes = config.SelectNodes("/" + MUserAccounts + "/ATTR_USE_OTP");
            // Two accounts give two nodes, both of which must now hold REM_TRUE.
            Assert.Equal(2, otpNodes.Count);
            Assert.All(otpNodes.Cast<XmlNode>(), node => Assert.Equal("REM_TRUE", node.InnerText));
        }

        [Fact]
        public void UpdateAttributeFromXmlFileIfPresent_SucceedsAndLeavesTheFileWhereTheAttributeIsAbsent()
        {
            string configXml = NewConfigXml();
            string before = File.ReadAllText(configXml);

            // RES_VDL_SETTINGS exists but is empty, so the attribute is missing; the call must
            // still succeed and leave the file text unchanged.
            Assert.True(BurHelper.UpdateAttributeFromXmlFileIfPresent(configXml, "ATTR_MEDIA_EDITING_ENABLED", "RES_ROOT/RES_VDL_SETTINGS", "REM_TRUE"));
            Assert.Equal(before, File.ReadAllText(configXml));
        }

        [Fact]
        public void ValidateBackupValuesInConfigXml_ReturnsTheOffendingLine()
        {
            string[] validValues = { "Backup=Yes", "Backup=No" };
            string configFile = Path.Combine(TestSetup.NewDir(), "config.ini");
            File.WriteAllLines(configFile, new[] { "[Settings]", "Backup=Yes", "Backup=No" });
            Assert.True(BurHelper.ValidateBackupValuesInConfigXml(configFile, validValues, out string errorLine));
            // On success the error line is empty, not null.
            Assert.Equal("", errorLine);

            File.WriteAllLines(configFile, new[] { "[Settings]", "Backup=Yes", "  Backup=Maybe", "Backup=Never" });
            Assert.False(BurHelper.ValidateBackupValuesInConfigXml(configFile, validValues, out errorLine));
            // Only the first bad line comes back, as written with its leading spaces; Backup=Never
            // is also invalid but not reported, and the [Settings] header fails neither run.
            Assert.Equal("  Backup=Maybe", errorLine);
        }

        [Fact]
        public void ExecuteCommandLine_ReadsALargeStandardErrorWithoutHanging()
        {
            // cmd.exe reports a missing script on standard error: here more than a pipe holds
            Task<int> run = Task.Run(() => BurHelper.ExecuteCommandLine("\"" + new string('x', 100000) + ".cmd\""));

            // Wait returns false after 30 seconds if the run hangs, which fails the test.
            Assert.True(run.Wait(TimeSpan.FromSeconds(30)));
            // The missing script is expected to give exit code 1.
            Assert.Equal(1, run.Result);
        }

        [Fact]
        public void SetHostName_RefusesAnEmptyName_AndKeepsTheCurrentOne()
        {
            Assert.False(BurHelper.SetHostName(""));
            // Setting the name the machine already has must succeed, and leaves the host name as
            // it was.
            Assert.True(BurHelper.SetHostName(Dns.GetHostName()));
        }
    }
}
