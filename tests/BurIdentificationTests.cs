/*
 * Round-trips a backup identification through BurIdentification: CreateIdentificationFile writes
 * an ident file into a folder, and GetIdentificationSet reads back the set, system mark number and
 * RemStructureVersion. Both calls return false on success. The theory removes the mark from the
 * written XML and checks what is read in its place.
 */
using System.IO;
using System.Text.Json;
using System.Xml;
using Ixvera.IFace.Bur2i;
using Xunit;

namespace Ixvera.Ctlrsvc.Bur.Tests
{
    public class BurIdentificationTests
    {
        [Fact]
        public void CreateIdentificationFile_IsReadBack()
        {
            IdentificationSet written = TestSetup.NewIdentificationSet("familyA");
            written.ContainsConfidentialInformation = false;
            BurIdentification burIdentification = new BurIdentification(TestSetup.NewDir());

            // The two numbers are the system mark number and RemStructureVersion, expected back
            // unchanged as 5 and 3.
            Assert.False(burIdentification.CreateIdentificationFile(written, 5, 3));
            Assert.False(burIdentification.GetIdentificationSet(out IdentificationSet read, out int systemMarkNumber, out int remStructureVersion));
            // Serializing both sides compares every public property value instead of object
            // references.
            Assert.Equal(JsonSerializer.Serialize(written), JsonSerializer.Serialize(read));
            Assert.Equal(5, systemMarkNumber);
            Assert.Equal(3, remStructureVersion);
        }

        /// <summary>
        /// Release 4 reads back as mark 4, 5 as 5 and 7 as 5, so in these cases the mark stays at 5
        /// above release 5.
        /// </summary>
        [Theory]
        [InlineData(4, 4)]
        [InlineData(5, 5)]
        [InlineData(7, 5)]
        public void GetIdentificationSet_WithoutSystemMarkNumber_TakesItFromTheControllerVersion(int controllerRelease, int expectedMark)
        {
            string dir = TestSetup.NewDir();
            IdentificationSet written = TestSetup.NewIdentificationSet("familyA");
            written.ControllerSwVersion.Release = controllerRelease;
            BurIdentification burIdentification = new BurIdentification(dir);
            // Mark 9 is written so that, once the element is removed, the value read back can only
            // come from the controller release.
            Assert.False(burIdentification.CreateIdentificationFile(written, 9, 3));
            string identFile = dir + "/" + burIdentification.GetIdentFileName();
            XmlDocument ident = new XmlDocument();
            ident.Load(identFile);
            XmlNode markNode = ident.SelectSingleNode("/BackupIdentification/SystemMarkNumber");
            markNode.ParentNode.RemoveChild(markNode);
            ident.Save(identFile);

            Assert.False(burIdentification.GetIdentificationSet(out IdentificationSet read, out int systemMarkNumber, out int remStructureVersion));
            Assert.Equal(expectedMark, systemMarkNumber);
        }
    }
}
