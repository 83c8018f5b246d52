/*
 * Writes and reads a small XML file describing a backup: its REM structure version, system mark
 * number, system and controller software versions, timestamp, type strings, serial number,
 * confidentiality flag, remark and host name. The constructor fixes the file's full path once, and
 * every other method works on that path. CreateIdentificationFile builds the element tree from the
 * name constants at the bottom of the class. GetIdentificationSet and GetRemStuctureVersion load
 * the same file and find each value by a relative XPath built from those same constants, so writer
 * and readers must stay in step. Public methods catch exceptions and report failure through a bool
 * error flag or a -1 result instead of throwing.
 */
using System;
using System.Xml;
using System.Text;
using System.Globalization;
using System.IO;
using Ixvera.Proglibs.Dus;
using BackupIdentificationSet = Ixvera.IFace.Bur2i.IdentificationSet;
using BURSwVersion = Ixvera.IFace.Bur2i.SwVersion;
using BackupDateTime = Ixvera.IFace.Bur2i.DateTime;

namespace Ixvera.Ctlrsvc.Bur
{
    /// <summary>
    /// This class is used to write and read the backup identification file.
    /// </summary>
    public class BurIdentification
    {
        public BurIdentification(string identificationPathName)
        {
            Dus.Trace2("Constructor");
            // The directory and the fixed file name are joined with a plain "/", so "/data/bu"
            // gives "/data/bu/backupIdent.xml"; a trailing slash on the argument gives a double
            // slash.
            mIdentxmlFileName = identificationPathName + "/" + MIdentFileName;
        }
        /// <summary>
        /// Returns only the bare file name, not the full path built in the constructor.
        /// </summary>
        public string GetIdentFileName()
        {
            return MIdentFileName;
        }

        /// <summary>
        /// HasIdentificationFile
        /// </summary>
        /// <returns>True if the file was found.</returns>
        public bool HasIdentificationFile()
        {
            Dus.Trace2("MIdentFileName: " + mIdentxmlFileName);
            // File.Exists also returns false for an invalid path or one the process may not read,
            // so false does not strictly mean the file is absent.
            return File.Exists(mIdentxmlFileName);
        }

        /// <summary>
        /// Creates a backup identification file.
        /// </summary>
        /// <param name="identificationSet">Contains the data that needs to be placed in the identification file.
        /// </param>
        /// <returns>True if an error occurred.</returns>
        public bool CreateIdentificationFile(BackupIdentificationSet identificationSet,
            int systemMarkNumber, int remStuctureVersion)
        {
            Dus.Trace2("CreateIdentificationFile: " + mIdentxmlFileName);
            // The flag is inverted: true means writing failed, false means success.
            bool error = false;
            try
            {
                using XmlTextWriter xmlWriter = new XmlTextWriter(mIdentxmlFileName, Encoding.UTF8);

                // Passing true makes the XML declaration say standalone="yes".
                xmlWriter.WriteStartDocument(true);
                // Formatting is set before any element is written, so every element of the file is
                // indented by two spaces.
                xmlWriter.Formatting = Formatting.Indented;
                xmlWriter.Indentation = 2;

                // Child order here is only the file layout; the readers look up each element by
                // name, so the order is not needed for reading.
                xmlWriter.WriteStartElement(MBackupIdentification);
                {                
                    WriteElementWithValue(MRemStructureVersion, remStuctureVersion, xmlWriter);

                    // Always written here, but GetIdentificationSet treats it as optional because
                    // files without this element must still load.
                    WriteElementWithValue(MSystemMarkNumber, systemMarkNumber, xmlWriter);
                    
                    xmlWriter.WriteStartElement(MSystemSwVersion);
                    {
                        // Nested under SystemSwVersion, the reader finds these as
                        // "SystemSwVersion/Version" and so on, so element names and nesting must
                        // match the MXpath constants.
                        WriteElementWithValue(MVersion, identificationSet.SystemSwVersion.Version, xmlWriter);
                        WriteElementWithValue(MRelease, identificationSet.SystemSwVersion.Release, xmlWriter);
                        WriteElementWithValue(MLevel, identificationSet.SystemSwVersion.Level, xmlWriter);
                        WriteElementWithValue(MPatch, identificationSet.SystemSwVersion.Patch, xmlWriter);
                    }
                    xmlWriter.WriteEndElement(); // end systemSwVersion
                    
                    xmlWriter.WriteStartElement(MControllerSwVersion);
                    {
                        WriteElementWithValue(MVersion, identificationSet.ControllerSwVersion.Version, xmlWriter);
                        WriteElementWithValue(MRelease, identificationSet.ControllerSwVersion.Release, xmlWriter);
                        WriteElementWithValue(MLevel, identificationSet.ControllerSwVersion.Level, xmlWriter);
                        WriteElementWithValue(MPatch, identificationSet.ControllerSwVersion.Patch, xmlWriter);
                    }
                    xmlWriter.WriteEndElement(); // end controllerSwVersion

                    xmlWriter.WriteStartElement(MTimeStamp);
                    {
                        // Each timestamp part is written as its own integer element rather than as
                        // one formatted date string.
                        WriteElementWithValue(MYear, identificationSet.TimeStamp.Year, xmlWriter);
                        WriteElementWithValue(MMonth, identificationSet.TimeStamp.Month, xmlWriter);
                        WriteElementWithValue(MDay, identificationSet.TimeStamp.Day, xmlWriter);
                        WriteElementWithValue(MHours, identificationSet.TimeStamp.Hours, xmlWriter);
                        WriteElementWithValue(MMinutes, identificationSet.TimeStamp.Minutes, xmlWriter);
                        WriteElementWithValue(MSeconds, identificationSet.TimeStamp.Seconds, xmlWriter);
                    }

                    xmlWriter.WriteEndElement(); // end timeStamp
                   
                    WriteElementWithValue(MSystemType, identificationSet.SystemType, xmlWriter);
                    WriteElementWithValue(MConfigType, identificationSet.ConfigType, xmlWriter);
                    WriteElementWithValue(MSerialNumber, identificationSet.Serialnumber, xmlWriter);
                    // The bool overload writes "True" or "False", the only two strings
                    // ConvertToBool accepts when reading.
                    WriteElementWithValue(MContainsConfidentialInfo, 
                        identificationSet.ContainsConfidentialInformation, xmlWriter);
                    // The reader treats UserRemark and HostName as optional and gets "" when they
                    // are absent.
                    WriteElementWithValue(MUserRemark, identificationSet.Remark, xmlWriter);
                    WriteElementWithValue(MHostName, identificationSet.Hostname, xmlWriter);
                }
                xmlWriter.WriteEndElement(); // end backupIdentification

                xmlWriter.WriteEndDocument();
                xmlWriter.Close();
            }
            catch (Exception reason)
            {
                // Any exception, such as one from opening the file for writing, ends here and
                // turns into a true return.
                Dus.Trace2("CreateIdentificationFile fails: " + reason);
                error = true;
            }
            return error;
        }

        /// <summary>
        /// Get the remStrucrureVersion from the identification file.
        /// </summary>
        /// <returns>The remstructureVersion, if not successfull the returnvalue is -1</returns>
        public int GetRemStuctureVersion()
        {
            // Stays -1 if loading, lookup or conversion throws.
            int remStuctureVersion = -1;

            try
            {
                Dus.Trace2("xmlFileName: " + mIdentxmlFileName);

                XmlDocument xmlDocument = new XmlDocument();
                // Load throws for a missing or malformed file; the catch below then leaves the
                // result at -1.
                xmlDocument.Load(mIdentxmlFileName);

                // The leading slash makes the path absolute, so only a root element named
                // BackupIdentification matches; every later lookup is relative to this node.
                XmlNode identNode = xmlDocument.SelectSingleNode(MXpathBackupIdentification);
                Dus.Assert(identNode != null, "identNode cannot be null.");

                // If GetXpathValue hands back "" the conversion throws FormatException, which the
                // catch turns into the -1 result.
                remStuctureVersion = Convert.ToInt32(GetXpathValue(identNode, MRemStructureVersion));
            }
            catch (Exception reason)
            {
                Dus.Trace2("GetIdentificationSet fails: " + reason);
            }
            return remStuctureVersion;
        }

        /// <summary>
        /// Gets the backup identification for the backup.
        /// </summary>
        /// <param name="identificationSet">Contains the data that is read from the identification file.</param>
        /// <returns>True if an error occurred.</returns>
        public bool GetIdentificationSet(out BackupIdentificationSet identificationSet,
            out int systemMarkNumber, out int remStuctureVersion)
        {
            bool error = false;
            // All out values get defaults before the try so they are assigned even when reading
            // fails; 0 for the mark number means none was read or derived.
            identificationSet = new BackupIdentificationSet();
            remStuctureVersion = -1;
            systemMarkNumber = 0;

            try
            {
                Dus.Trace2("xmlFileName: " + mIdentxmlFileName);

                XmlDocument xmlDocument = new XmlDocument();
                xmlDocument.Load(mIdentxmlFileName);

                XmlNode identNode = xmlDocument.SelectSingleNode(MXpathBackupIdentification);
                Dus.Assert(identNode != null, "identNode cannot be null.");

                // Lookups are relative to identNode; element names below are prefixed with a
                // parent path such as "SystemSwVersion/".
                remStuctureVersion = Convert.ToInt32(GetXpathValue(identNode, MRemStructureVersion));

                BURSwVersion systemSwVersion = new BURSwVersion();
                // For example "SystemSwVersion/" + "Version" gives the path
                // "SystemSwVersion/Version".
                systemSwVersion.Version = Convert.ToInt32(GetXpathValue(identNode, MXpathSystemSwVersion
                    + MVersion));
                systemSwVersion.Release = Convert.ToInt32(GetXpathValue(identNode, MXpathSystemSwVersion
                    + MRelease));
                systemSwVersion.Level = Convert.ToInt32(GetXpathValue(identNode, MXpathSystemSwVersion
                    + MLevel));
                systemSwVersion.Patch = Convert.ToInt32(GetXpathValue(identNode, MXpathSystemSwVersion
                    + MPatch));
                identificationSet.SystemSwVersion = systemSwVersion;

                BURSwVersion controllerSwVersion = new BURSwVersion();
                controllerSwVersion.Version = Convert.ToInt32(GetXpathValue(identNode, MXpathControllerSwVersion
                    + MVersion));
                controllerSwVersion.Release = Convert.ToInt32(GetXpathValue(identNode, MXpathControllerSwVersion
                    + MRelease));
                controllerSwVersion.Level = Convert.ToInt32(GetXpathValue(identNode, MXpathControllerSwVersion
                    + MLevel));
                controllerSwVersion.Patch = Convert.ToInt32(GetXpathValue(identNode, MXpathControllerSwVersion
                    + MPatch));
                identificationSet.ControllerSwVersion = controllerSwVersion;

                BackupDateTime backupDateTime = new BackupDateTime();
                // Timestamp parts come from paths such as "TimeStamp/Year"; each must hold an
                // integer or Convert.ToInt32 throws.
                backupDateTime.Year = Convert.ToInt32(GetXpathValue(identNode, MXpathDateTimeTimeStamp + MYear));
                backupDateTime.Month = Convert.ToInt32(GetXpathValue(identNode, MXpathDateTimeTimeStamp + MMonth));
                backupDateTime.Day = Convert.ToInt32(GetXpathValue(identNode, MXpathDateTimeTimeStamp + MDay));
                backupDateTime.Hours = Convert.ToInt32(GetXpathValue(identNode, MXpathDateTimeTimeStamp + MHours));
                backupDateTime.Minutes = Convert.ToInt32(GetXpathValue(identNode, MXpathDateTimeTimeStamp
                    + MMinutes));
                backupDateTime.Seconds = Convert.ToInt32(GetXpathValue(identNode, MXpathDateTimeTimeStamp
                    + MSeconds));
                identificationSet.TimeStamp = backupDateTime;

                // These three strings are required and go through GetXpathValue, unlike the
                // optional fields below.
                identificationSet.SystemType = GetXpathValue(identNode, MSystemType);
                identificationSet.ConfigType = GetXpathValue(identNode, MConfigType);
                identificationSet.Serialnumber = GetXpathValue(identNode, MSerialNumber);
                // Defaults to true, so a file without the ContainsConfidentialInfo element is
                // treated as holding confidential information.
                identificationSet.ContainsConfidentialInformation = true;
                string optional = GetOptionalXpathValue(identNode, MContainsConfidentialInfo);
                if (String.IsNullOrEmpty(optional) == false)
                {
                    identificationSet.ContainsConfidentialInformation = ConvertToBool(optional);
                }
                // Remark and Hostname become "" when their elements are absent.
                identificationSet.Remark = GetOptionalXpathValue(identNode, MUserRemark);
                identificationSet.Hostname = GetOptionalXpathValue(identNode, MHostName);

                // Read as optional; when present it is parsed directly, so "5" gives 5, and the
                // controller version is not consulted.
                string optionalMark = GetOptionalXpathValue(identNode, MSystemMarkNumber);
                if (String.IsNullOrEmpty(optionalMark) == false)
                {
                    systemMarkNumber = Convert.ToInt32(optionalMark);
                }
                else
                {
                    Dus.Trace2("No markNumber in backup: " + mIdentxmlFileName
                            + " controllerSwVersion.Version: " + controllerSwVersion.Version);
                    // before v16.5 there is no system mark number element in backupIdent.xml, 
                    // get it from controller version + release number (controller version date)
                    if (controllerSwVersion.Version == 16)
                    {
                        // Only controller version 16 is mapped: 16.3 or 16.4 gives 4, 16.5 gives
                        // 5, any other release except 0 to 2 gives 5 through default, and any
                        // other version leaves the mark at 0.
                        switch (controllerSwVersion.Release)
                        {
                            // Releases 0 to 2 keep the default mark number 0.
                            case 0:
                            case 1:
                            case 2:
                            {
                                break;
                            }
                            case 3:
                            case 4:
                            {
                                Dus.Trace2("A controllerSwVersion.Version value " +
                                        "16.3.x.x or 16.4.x.x must be a mark4");
                                systemMarkNumber = 4;
                                break;
                            }
                            case 5:
                            {
                                Dus.Trace2("A controllerSwVersion.Version value 16.5.x.x must be a mark5");
                                systemMarkNumber = 5;
                                break;
                            }
                            // Catches every release not listed above, including values above 5 and
                            // negative ones, for example 16.7 gives mark 5.
                            default:
                            {
                                Dus.Trace2("A controllerSwVersion.Version value 16."
                                        + controllerSwVersion.Release + " must be a mark5");
                                systemMarkNumber = 5;
                                break;
                            }
                        }
                    }
                }
            }
            catch (Exception reason)
            {
                Dus.Trace2("GetIdentificationSet fails: " + reason);
                // Out values already parsed before the exception keep those values; the rest keep
                // their defaults.
                error = true;
            }
            return error;
        }

        /// <summary>
        /// Invariant culture keeps the digits and minus sign independent of the current culture, so
        /// the reader's Convert.ToInt32 can parse them.
        /// </summary>
        private void WriteElementWithValue(string element, int value, XmlTextWriter writer)
        {
            writer.WriteStartElement(element);
            writer.WriteString(value.ToString(CultureInfo.InvariantCulture));
            writer.WriteEndElement();
        }

        /// <summary>
        /// The writer escapes XML special characters in the text.
        /// </summary>
        private void WriteElementWithValue(string element, string value, XmlTextWriter writer)
        {
            writer.WriteStartElement(element);
            writer.WriteString(value);
            writer.WriteEndElement();
        }

        /// <summary>
        /// Writes the same MBoolValueTrue and MBoolValueFalse strings that ConvertToBool compares
        /// against.
        /// </summary>
        private void WriteElementWithValue(string element, bool value, XmlTextWriter writer)
        {
            writer.WriteStartElement(element);
            if (value == true)
            {
                writer.WriteString(MBoolValueTrue);
            }
            else
            {
                writer.WriteString(MBoolValueFalse);
            }
            writer.WriteEndElement();
        }

        /// <summary>
        /// Matching is exact and case-sensitive, so "true" or " True" goes to Dus.Fatal; false is
        /// returned if control comes back from it.
        /// </summary>
        private bool ConvertToBool(string value)
        {
            bool result = false;
            if (value == MBoolValueTrue)
            {
                result = true;
            }
            else if (value == MBoolValueFalse)
            {
                result = false;
            }
            else
            {
                Dus.Fatal("Invalid value: " + value);
            }
            return result;
        }

        /// <summary>
        /// Used for required elements. InnerText joins all text below the found node. A missing
        /// node or an XPath exception is reported through Dus.Fatal, and "" is returned if control
        /// comes back, which makes a later Convert.ToInt32 throw.
        /// </summary>
        private string GetXpathValue(XmlNode node, string xpathExpression)
        {
            string result = "";

            try
            {
                XmlNode valueNode = node.SelectSingleNode(xpathExpression);

                if (valueNode != null)
                {
                    result = valueNode.InnerText;
                }
                else
                {
                    Dus.Fatal("Can't find: " + xpathExpression);
                }
            }
            catch (Exception reason)
            {
                Dus.Fatal("Exception: " + xpathExpression + " : " + reason);
            }
            return result;
        }

        /// <summary>
        /// Gets an optional xpath value
        /// </summary>
        /// <returns>"" if optional xpath value is not found</returns>
        private string GetOptionalXpathValue(XmlNode node, string xpathExpression)
        {
            string result = "";

            try
            {
                XmlNode valueNode = node.SelectSingleNode(xpathExpression);

                if (valueNode != null)
                {
                    result = valueNode.InnerText;
                }
                else
                {
                    Dus.Trace2(xpathExpression + " NOT found");
                }
            }
            catch (Exception reason)
            {
                Dus.Fatal("Exception: " + xpathExpression + " : " + reason);
            }
            return result;
        }

        /// <summary>
        /// Shared by the constructor's path and GetIdentFileName.
        /// </summary>
        private const string MIdentFileName = "backupIdent.xml";

        private const string MBackupIdentification = "BackupIdentification";
        /// <summary>
        /// The absolute root path; the three constants below end in "/" so an element name can be
        /// appended to form a child path.
        /// </summary>
        private const string MXpathBackupIdentification = "/BackupIdentification";
        private const string MXpathSystemSwVersion = "SystemSwVersion/";
        private const string MXpathControllerSwVersion = "ControllerSwVersion/";
        private const string MXpathDateTimeTimeStamp = "TimeStamp/";

        private const string MSystemType = "SystemType";
        private const string MConfigType = "ConfigType";
        private const string MSerialNumber = "SerialNumber";
        private const string MContainsConfidentialInfo = "ContainsConfidentialInfo";
        private const string MUserRemark = "UserRemark";
        private const string MHostName = "HostName";
        private const string MRemStructureVersion = "RemStructureVersion";
        private const string MSystemMarkNumber = "SystemMarkNumber";

        private const string MControllerSwVersion = "ControllerSwVersion";
        private const string MSystemSwVersion = "SystemSwVersion";
        private const string MVersion = "Version";
        private const string MRelease = "Release";
        private const string MLevel = "Level";
        private const string MPatch = "Patch";

        private const string MTimeStamp = "TimeStamp";
        private const string MYear = "Year";
        private const string MMonth = "Month";
        private const string MDay = "Day";
        private const string MHours = "Hours";
        private const string MMinutes = "Minutes";
        private const string MSeconds = "Seconds";

        /// <summary>
        /// Shared by the bool writer and ConvertToBool; files written with any other strings would
        /// no longer parse.
        /// </summary>
        private const string MBoolValueTrue = "True";
        private const string MBoolValueFalse = "False";

        /// <summary>
        /// Set once in the constructor; every file access in the class uses this full path.
        /// </summary>
        private readonly string mIdentxmlFileName;
    }
}
