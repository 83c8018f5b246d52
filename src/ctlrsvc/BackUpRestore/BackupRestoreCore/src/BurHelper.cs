using System;
using Ixvera.Proglibs.Dus;
using System.IO;
using System.Xml;
using System.Diagnostics;
using System.Management;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;


namespace Ixvera.Ctlrsvc.Bur
{
    public class BurHelper
    {
        /// <summary>
        /// Path caches filled on first use; null or empty means not yet computed. Every read and
        /// write goes through MObjectLock.
        /// </summary>
        private static string _mOceroot = null;
        private static string _mOcerootNoDevice = null;
        private static string _mLogPath = null;
        private static string _mScriptsPath = null;
        private static readonly object MObjectLock = new object();
        /// <summary>
        /// Delete the given directory including its content and create it again. 
        /// In the case an exception has been thrown a retry is done max 3 times 
        /// with sleep 100ms before each retry. 
        /// </summary>
        /// <param name="dirName"></param>
        public static void CleanDirectory(string dirName)
        {

            bool bSuccess = false;
            // Up to three attempts. A failed attempt sleeps 100 ms and continues, so every
            // failure, including the last, costs the delay, while success breaks out at once. If
            // the delete succeeded but the create failed, the next attempt skips the delete
            // because the directory is already gone.
            for (int i = 0; i < 3; i++)
            {
                try
                {
                    if ( Directory.Exists(dirName))
                    {
                        Dus.Trace2("Delete and remove directory:" + dirName);
                        // The recursive delete removes all files and subdirectories. A locked file
                        // or an open handle makes it throw, which leads to a retry.
                        Directory.Delete(dirName, true);
                    }

                    Dus.Trace2("CreateDirectory: " + dirName);
                    Directory.CreateDirectory(dirName);
                    bSuccess = true;
                }
                catch (Exception e)
                {
                    Dus.Trace2(String.Format("Clean directory:{0} retry count:{1}. Exception: {2}",dirName,i,e));
                    System.Threading.Thread.Sleep(100);
                    continue;
                }
                break;
            }
            // bSuccess is false here only after all three attempts failed.
            Dus.Assert(bSuccess, String.Format("Cleaning directory {0} failed!", dirName), Dus.SDSCat.SysException);
        }

        public static void CreateDirectory(string dirName)
        {
            try
            {
                // An existing directory is kept along with its content, unlike in CleanDirectory.
                if (!Directory.Exists(dirName))
                {
                    Dus.Trace2("CreateDirectory: " + dirName);
                    Directory.CreateDirectory(dirName);
                }
            }
            catch (Exception e)
            {
                Dus.Fatal("CreateDirectory Exception: " + e, Dus.SDSCat.SysException);
            }
        }

        public static void CopyFile(string sourceFile, string destFile)
        {
            try
            {
                bool overwrite = true;
                // An existing destination file is replaced.
                File.Copy(sourceFile, destFile, overwrite);
            }
            catch (Exception ex)
            {
                Dus.Fatal("ERROR CopyFile src: " + sourceFile + " des: " + destFile + " fails : " + ex);
            }
        }

        public static void StripDeviceLetter(ref string filePath)
        {
            // Precondition: filePath has at least three characters, otherwise indexing throws.
            // Only a prefix whose second character is a colon followed by a slash is removed. For
            // example, "C:\Ixvera\Repro" becomes "\Ixvera\Repro", while "C:Ixvera" stays
            // unchanged.
            if (filePath[1] == ':' && (filePath[2] == '\\' || filePath[2] == '/'))
            {
                // Strip away device C: info
                filePath = filePath.Substring(2);
            }
        }

        public static string FilterDriveLetter(string path)
        {
            string newPath = path;

            // Same three-character precondition. Example: "d:\data\x" becomes
            // "\__DRIVE_LETTER__D\data\x". The letter is upper-cased and the colon dropped, so the
            // result no longer reads as a drive path.
            if (path[1] == ':' && (path[2] == '\\' || path[2] == '/'))
            {
                string devLetter = path.Substring(0, path.IndexOf(":"));
                newPath = "\\__DRIVE_LETTER__" + devLetter.ToUpper() + path.Substring(path.IndexOf(":")+1);
            }
            Dus.Trace2("FilterDriveLetter: " + path + " to: " + newPath);
            return newPath;
        }


        /// <summary>
        /// This function adds the default device letter to the path if not
        /// present. The actual device used will not be evaluated further.We now assume the
        /// first device has id c:.
        /// </summary>
        /// <param name="filePath"></param>
        public static void ConcatDefaultDeviceLetter(ref string filePath)
        {
            // Precondition: at least two characters. Any path whose second character is not a
            // colon gets the prefix. For example, "\Ixvera" becomes "c:\Ixvera", and "ab" becomes
            // "c:ab".
            if (filePath[1] != ':')
            {
                filePath = "c:" + filePath;
            }
        }

        public static void ToForwardSlash(ref string source)
        {
            source = source.Replace("\\", "/");
        }

        public static string GetOceroot()
        {
            lock (MObjectLock)
            {
                // The environment is read only once per process, so later changes to OCEROOT are
                // not seen. An unset or empty variable falls back to the default below.
                if (string.IsNullOrEmpty(_mOceroot))
                {
                    _mOceroot = Environment.GetEnvironmentVariable("OCEROOT");
                    
                    // Check result from environment variable. If is not,
                    // set it to a default value
                    if(string.IsNullOrEmpty(_mOceroot)) {
                        _mOceroot = "C:\\Ixvera\\Repro";
                    }
                }
            }
            return _mOceroot;
        }

        public static string GetOcerootNoDevice()
        {
            lock (MObjectLock)
            {
                // lock is re-entrant for the owning thread, so calling GetOceroot while
                // MObjectLock is held does not deadlock. With the default root this caches
                // "\Ixvera\Repro".
                if (string.IsNullOrEmpty(_mOcerootNoDevice))
                {
                    _mOcerootNoDevice = GetOceroot();
                    StripDeviceLetter(ref _mOcerootNoDevice);
                }
            }
            return _mOcerootNoDevice;
        }

        public static string GetLogPath()
        {
            lock (MObjectLock)
            {
                if (string.IsNullOrEmpty(_mLogPath))
                {
                    _mLogPath = GetOceroot();
                    // With the default root this is "C:\Ixvera\Repro\log\diagnostic".
                    _mLogPath += "\\log\\diagnostic";
                }
            }
            return _mLogPath;
        }

        public static string GetBurScriptPath()
        {
            lock (MObjectLock)
            {
                if (string.IsNullOrEmpty(_mScriptsPath))
                {
                    _mScriptsPath = GetOceroot();
                    // With the default root this is "C:\Ixvera\Repro\bur\scripts".
                    _mScriptsPath += "\\bur\\scripts";
                }
            }
            return _mScriptsPath;
        }

        public static string XsltErrorToStr(int error)
        {
            // Only codes 1 to 11 have texts. Zero, negative values and anything above 11 fall to
            // the default.
            switch(error) {
                    
                case 1:
                    return "1: no argument";
                case 2:
                    return "2: too many parameters";
                case 3:
                    return "3: unknown option";
                case 4:
                    return "4: failed to parse the stylesheet";
                case 5:
                    return "5: error in the stylesheet";
                case 6:
                    return "6: error in one of the documents";
                case 7:
                    return "7: unsupported xsl:output method";
                case 8:
                    return "8: string parameter contains both quote and double-quotes";
                case 9:
                    return "9: internal processing error";
                case 10:
                    return "10: processing was stopped by a terminating message";
                case 11:
                    return "11: could not write the result to the output file";
                default:
                    return "Unkonw xslt error";
            }  
        }

        /// <summary>
        /// store restore.xml and end xml for user evaluation later
        /// on if errors happen. Copy file if exists
        /// </summary>
        /// <param name="srcFileName"></param>
        public static void SaveCopyInLogdir(string srcFileName)
        {
            string logPath = GetLogPath();
           
            try
            {
                if (File.Exists(srcFileName))
                {
                    string destFileName = Path.GetFileName(srcFileName);
                    string dstPathName = Path.Combine(logPath, destFileName);
                    // Only the file name is kept. Sources with the same name from different
                    // directories therefore overwrite each other in the log directory, and the
                    // last copy wins.
                    File.Copy(srcFileName, dstPathName, true);
                }
                else
                {
                    Dus.Fatal("SaveCopyInLogdir file not exists: " + srcFileName, Dus.SDSCat.SysException);
                }
            }
            catch (Exception e)
            {
                Dus.Fatal("SaveCopyInLogdir error: " + e, Dus.SDSCat.SysException);
            }
        }

        /// <summary>
        /// Rename the given file to its name with "_failed" appended.
        /// An existing "_failed" file is deleted first.
        /// </summary>
        public static void RenameToFailed(string srcFileName)
        {
            // The suffix goes after the extension, so "restore.xml" becomes "restore.xml_failed".
            string dstFileName = srcFileName + "_failed";  
            try
            {
                // File.Move does not overwrite, so a leftover "_failed" file has to go first.
                // File.Delete on a missing file does not throw.
                File.Delete(dstFileName);
                if (File.Exists(srcFileName))
                {
                    File.Move(srcFileName, dstFileName);
                }
                else
                {
                    Dus.Fatal("Unknown  file error: " + srcFileName, Dus.SDSCat.SysException);
                }

            }
            catch (Exception e)
            {
                Dus.Fatal("Unable to rename: " + srcFileName + "To: " + dstFileName + e, Dus.SDSCat.SysException);
            }
        }

        public static void FileDelete (string fileName)
        {
            try
            {
                File.Delete(fileName);
            }
            catch(Exception e)
            {
                Dus.Fatal("Delete exception: " + fileName + e, Dus.SDSCat.SysException);
            }     
        }

        /// <summary>
        /// Simple help function is to hide ProcessStartInfo related code from higher levels
        /// Will return process exit, -999(c++ exit code -1 to 232) is a other than process return
        /// </summary>
        /// <param name="cmdLine"></param>
        public static int ExecuteCommandLine(string cmdLine)
        {
            Dus.Trace2("ExecuteCommandLine: " + cmdLine);
            ProcessStartInfo psi = new ProcessStartInfo();

            psi.WindowStyle = ProcessWindowStyle.Hidden;
            psi.CreateNoWindow = true;

            // Must be false, or redirecting stdout and stderr is not allowed.
            psi.UseShellExecute = false;
            // cmd.exe /C runs the line through the shell and then exits. Redirections and pipes in
            // cmdLine are interpreted by cmd, and quoting of paths with spaces is up to the
            // caller.
            psi.FileName = "cmd.exe";
            psi.Arguments = "/C " + cmdLine;

            psi.RedirectStandardOutput = true;
            psi.RedirectStandardError = true;
            // Stays -999 when starting the process or reading its output throws, which tells
            // callers that no real exit code was obtained.
            int exitCode = -999; 
            // exception may be thrown
            try
            {
                using (Process process = Process.Start(psi))
                {
                    // read standard error alongside standard output: a full pipe would block the command
                    Task<string> retStdErrorTask = process.StandardError.ReadToEndAsync();
                    string retStdOut   = process.StandardOutput.ReadToEnd();
                    string retStdError = retStdErrorTask.Result;
                    if (retStdOut.Length != 0)
                    {
                        Dus.Trace2("ExecuteCommandLine stdout: " + retStdOut);
                    }
                    if (retStdError.Length != 0)
                    {
                        Dus.Trace2("ExecuteCommandLine stderror: " + retStdError);
                    }
                    // Both streams have been read to the end by now. The wait makes sure ExitCode
                    // is available before it is read.
                    process.WaitForExit();   
                    exitCode = process.ExitCode;
                }
            }
            catch (Exception e)
            {
                Dus.Fatal("ExecuteCommandLine : " + cmdLine + " FAILS " + e, Dus.SDSCat.SysException);
            }
            // trace exit values
            if (exitCode != 0)
            {
                Dus.Trace2("ExecuteCommandLine ExitCode: " + exitCode);
            }
            return exitCode;
        }

        /// <summary>
        /// Retrieve local software information
        /// </summary>
        /// <param name="fileName"></param>
        /// <param name="attr"></param>
        /// <param name="resourcePath"></param>
        /// <returns></returns>
        public static string GetPersistAttrStr(string fileName, string attr, string resourcePath)
        {
            bool success = false;
            string strRet = GetAttributeFromXmlFile(fileName, attr, resourcePath, out success);
            Dus.Assert(success, resourcePath + " " + attr + " not found");

            return strRet;
        }

        public static int GetPersistAttrInt(string fileName, string attr, string resourcePath)
        {
            // Non-numeric text makes Convert.ToInt32 throw FormatException, and values outside the
            // int range throw OverflowException. Neither is caught here. Empty text yields 0.
            string strRet = GetPersistAttrStr(fileName, attr, resourcePath);
            int retValue = 0;
            if (!string.IsNullOrEmpty(strRet))
            {
                retValue = Convert.ToInt32(strRet);
            }
            else
            {
                Dus.Trace2("No string found for: " + attr + " " + resourcePath);
            }

            return retValue;
        }
        
        public static bool GetPersistAttrBool(string fileName, string attr, string resourcePath)
        {
            bool success = false;
            string strRet = GetAttributeFromXmlFile(fileName, attr, resourcePath, out success);
            Dus.Assert(success, resourcePath + " " + attr + " not found");

            // Only the exact, case-sensitive text "REM_TRUE" counts as true. The empty result of a
            // failed lookup gives false.
            return strRet == "REM_TRUE";
        }

        /// <summary>
        /// Read xml checking resourcePath and read the attributeName from it.
        /// Return value never null, but can be "";
        /// </summary>
        /// <param name="xmlDocument"></param>
        /// <param name="attributeName"></param>
        /// <param name="nodeName"></param>
        /// <returns></returns>
        public static string GetAttributeFromXmlFile(string xmlDocument, string attributeName, string nodeName, out bool success)
        {
            // Any exception, including a missing file, malformed XML or an invalid XPath, leaves
            // "" and success false.
            string attributeValue = "";
            success = false;
            try
            {
                // Instanciate a new XmlDocument object.
                XmlDocument docXML = new XmlDocument();

                // Load XML data from the file specified in the FileName property.
                docXML.Load(xmlDocument);
                // nodeName is an absolute XPath from the document root, so "a/b" selects "/a/b".
                // attributeName is then evaluated relative to that node and may name a child
                // element, or an XML attribute with "@". The returned value is its InnerText.
                XmlNode identNode = docXML.SelectSingleNode("/" + nodeName);
                Dus.Assert(identNode != null, "cannot find identNode: " + nodeName);

                // Find the node from document, which matched the specifies Xpath expression
                XmlNode node = identNode.SelectSingleNode(attributeName);

                if (node != null)
                    {
                        attributeValue = node.InnerText;
                        success = true;
                    }
                else
                    {
                        Dus.Trace2("Can't find attribute: "  + attributeName);
                    }
                }
            catch (Exception e)
            {
                Dus.Trace2("Exception: " + attributeName + " : " + e);
            }

            return attributeValue;
        }

        /// <summary>
        /// Check existence of attribute and node.
        /// </summary>
        /// <param name="xmlDocument"></param>
        /// <param name="attributeName"></param>
        /// <param name="nodeName"></param>
        /// <returns></returns>
        public static bool HasAttributeInXmlFile(  string xmlDocument,   
                                                        string attributeName,
                                                        string nodeName)
        {
            // Any exception gives false, so an unreadable file looks the same as a missing node.
            bool found = false;
            try
            {
                // Instanciate a new XmlDocument object.
                XmlDocument docXML = new XmlDocument();

                // Load XML data from the file specified in the FileName property.
                docXML.Load(xmlDocument);

                XmlNode identNode = docXML.SelectSingleNode("/" + nodeName);
                Dus.Assert(identNode != null, "cannot find identNode: "  + nodeName);

                XmlNode node = identNode.SelectSingleNode(attributeName);

                if (node != null)
                {
                    found = true;
                }
                else
                {
                    Dus.Trace2(nodeName + " attribute: "  + attributeName + " not found");
                }
            }
            catch (Exception e)
            {
                Dus.Trace2("Exception: " + attributeName + " : " + e);
            }

            return found;
        }

        /// <summary>
        /// Read xml checking nodeName, set the attributeName in it to newValue and save the file.
        /// Returns true on success.
        /// </summary>
        /// <param name="xmlFileName"></param>
        /// <param name="attributeName"></param>
        /// <param name="nodeName"></param>
        /// <param name="newValue"></param>
        /// <returns></returns>
        public static bool UpdateAttributeFromXmlFile(string xmlFileName,   
                                                        string attributeName,
                                                        string nodeName,
                                                        string newValue)
        {
            bool success = false;
            try
            {
                // Instanciate a new XmlDocument object.
                XmlDocument docXML = new XmlDocument();

                // Load XML data from the file specified in the FileName property.
                docXML.Load(xmlFileName);

                XmlNode identNode = docXML.SelectSingleNode("/" + nodeName);
                Dus.Assert(identNode != null, "cannot find identNode: "  + nodeName);

                XmlNode node = identNode.SelectSingleNode(attributeName);
                if (node != null)
                {
                    node.InnerText = newValue;
                    // The file is written back only when the node exists; otherwise it is left
                    // untouched. Setting InnerText replaces all content of the node with a single
                    // text node.
                    docXML.Save(xmlFileName);
                    success = true;
                }
                else
                {
                    Dus.Trace2("Can't find attribute: "  + attributeName);
                }
            }
            catch (Exception e)
            {
                Dus.Trace2("Exception: " + attributeName + " : " + e);
            }

            return success;
        }

        public static bool UpdateAttributeFromXmlFileIfPresent(string xmlFileName,   
                                                        string attributeName,
                                                        string nodeName,
                                                        string newValue)
        {
            // A missing node counts as success; only a failed update returns false. The file is
            // loaded twice, once to check and once to update.
            bool success = true;
            if (HasAttributeInXmlFile(xmlFileName,attributeName, nodeName))
            {
                success = UpdateAttributeFromXmlFile(xmlFileName, attributeName, nodeName, newValue);
            }
            else
            {
                Dus.Trace2(attributeName + " not found in " + xmlFileName);
            }
            return success;
        }

        /// <summary>
        /// Read xml, set the attributeName to newValue in every node matching nodeName
        /// and save the file. Returns true on success.
        /// </summary>
        /// <param name="xmlFileName"></param>
        /// <param name="attributeName"></param>
        /// <param name="newValue"></param>
        /// <param name="nodeName"></param>
        /// <param name="attributeIdName"></param>
        /// <returns></returns>
        public static bool UpdateAllAttributeFromXmlFile(string xmlFileName,   
                                                        string attributeName,
                                                        string newValue,
                                                        string nodeName,
                                                        string attributeIdName)
        {
            bool success = false;
            try
            {
                // Instanciate a new XmlDocument object.
                XmlDocument docXML = new XmlDocument();

                // Load XML data from the file specified in the FileName property.
                docXML.Load(xmlFileName);

                Dus.Trace2("get " + nodeName);
                // SelectNodes yields an empty list rather than null when nothing matches. In that
                // case the file is still rewritten and true is returned. Matching nodes that lack
                // attributeName are skipped without a trace.
                XmlNodeList list = docXML.SelectNodes("/" + nodeName);
                Dus.Assert(list != null, "cannot find identNode: "  + nodeName);

                foreach (XmlNode xn in list)
                {
                    // attributeIdName serves only to label the trace output.
                    XmlNode identNode = xn.SelectSingleNode( attributeIdName);
                    Dus.Trace2("Update child " + identNode?.InnerText);
                    XmlNode node = xn.SelectSingleNode( attributeName);
                    if (node != null)
                    {
                        Dus.Trace2(attributeName + " " + node.InnerText );
                        node.InnerText = newValue;
                    }
                }
                docXML.Save(xmlFileName);
                success = true;
                Dus.Trace2("Ready");
            }
            catch (Exception e)
            {
                Dus.Trace2("Exception: " + attributeName + " : " + e);
            }

            return success;
        }

        /// <summary>
        /// Get name of config.xml as stored in the backup.zip
        /// </summary>
        /// <returns></returns>
        public static string GetConfigXmlNameInBackup()
        {
            return "backup.xml";
        }

        /// <summary>
        /// Get the name of config.xml which is locally in use.
        /// </summary>
        /// <returns></returns>
        public static string GetConfigXmlName()
        {
            return "config.xml";
        }

        /// <summary>
        /// Gets the name od the copied config.xml. 
        /// In case of backup, it is copied to the temp directory and used by the scripts.
        /// In case of restore, it is copied from the backup and inserted into the aphost directory in order to be used by scirpts. 
        /// </summary>
        /// <returns>name of file</returns>
        public static string GetCopyOfConfigXmlName()
        {
            return "config_copied.xml";
        }

        /// <summary>
        ///    Move the backup from u:\restore\ to e:\hansiplast\ if it is not present there yet.
        /// </summary>
        /// <returns></returns>
        public static bool MoveHansiBackupMk4ToMk5()
        {
            bool success = true;
            Dus.Trace2("ActivateHansiPlastRecovery");

            string oldHansiplastBackupFile = @"u:\restore\" + "backup.zip";
            string newHansiplastBackupFile = @"e:\hansiplast\" + "backup.zip";

            // If not present and old value present
            try
            {
                // An existing new backup is never overwritten. True covers both a completed move
                // and the case where nothing had to be moved. A missing e:\hansiplast directory
                // makes the move throw, which returns false.
                if (!File.Exists(newHansiplastBackupFile) && File.Exists(oldHansiplastBackupFile))
                {
                    Dus.Trace2("Move: " + oldHansiplastBackupFile + " To: " + newHansiplastBackupFile);

                    // Do not copy, but move
                    // Due to backup file is quite big, try to avoid that it taken twice on disk
                    File.Move(oldHansiplastBackupFile, newHansiplastBackupFile);
                }
                else
                {
                    Dus.Trace2("oldHansiplastBackupFile: " + oldHansiplastBackupFile);
                    Dus.Trace2("newHansiplastBackupFile: " + newHansiplastBackupFile);
                }
            }
            catch (Exception e)
            {
                success = false;
                Dus.Trace2("Exception Move: " + e);
            }

            return success;
        }

        /// <summary>
        /// Modify hostname in Windows 10.
        /// Needs admin privileges.
        /// </summary>
        /// <param name="newHostName"></param>
        /// <returns></returns>
        public static bool SetHostName(string newHostName)
        {
            bool success = true;
            Dus.Trace2("newHostName: " + newHostName);
            // An empty name still goes through the host name lookup below. success being false
            // then skips the rename.
            if (String.IsNullOrEmpty(newHostName))
            {
                Dus.Trace2("ERROR no new HOST name set as parameter: ");
                success = false;
            }

            string currentHostName = "";
            try
            {
                currentHostName = Dns.GetHostName();
            }
            catch (SocketException e)
            {
                Dus.Trace2("SocketException: " + e);
                success = false;
            }
            catch (Exception e)
            {
                Dus.Trace2("Exception: " + e);
                success = false;
            }

            Dus.Trace2("currentHostName: " + currentHostName);
            if (success)
            {
                // set new HOST name, if different.
                if (currentHostName != newHostName)
                {
                    bool bHostFound = false;
                    using (ManagementClass managementClass = new ManagementClass("Win32_Computersystem"))
                    {
                        var instances = managementClass.GetInstances();
                        foreach (ManagementObject ob in instances)
                        {
                            // The WMI name is matched case-insensitively against the DNS host
                            // name.
                            if (((string)ob["Name"]).ToUpper() == currentHostName.ToUpper())
                            {
                                // found host, correct it
                                bHostFound = true;
                                ManagementBaseObject inputArgs = ob.GetMethodParameters("Rename");
                                inputArgs["Name"] = newHostName;
                                // A rename through Win32_ComputerSystem takes effect only after a
                                // restart, so Dns.GetHostName keeps returning the old name until
                                // then.
                                ManagementBaseObject output = ob.InvokeMethod("Rename", inputArgs, null);

                                // A ReturnValue of zero means success, and a null output is
                                // treated as success too.
                                if (output != null && Convert.ToUInt32(output["ReturnValue"]) != 0)
                                {
                                    Dus.Trace2("Setting the HOST name failed.");
                                    success = false;
                                }
                            }
                        }
                        if (!bHostFound)
                        {
                            Dus.Trace2("Current HOST name not found: " + currentHostName);
                            success = false;
                        }
                    }
                }
                else
                {
                    Dus.Trace2("HOST name is already : " + newHostName);
                }
            }
            return success;
        }

        /// <summary>
        /// Check every Backup= line of the given file for one of the valid values.
        /// If validation fails, the offending line is returned in errorLine.
        /// </summary>
        /// <param name="filePath"></param>
        /// <returns></returns>
        public static bool ValidateBackupValuesInConfigXml(string filePath, string[] validValues, out string errorLine)
        {
            Dus.Trace2("");
            errorLine = "";
            bool isValid = true;
            // A missing or unreadable file makes File.OpenRead throw, and that is not caught here.
            using (FileStream r = File.OpenRead(filePath))
            {
                StreamReader reader = new StreamReader(r);
                while (!reader.EndOfStream)
                {
                    string line = reader.ReadLine();
                    if (line != null)
                    {
                        string backupEntry = "Backup=";
                        // The file is scanned as plain text, not parsed as XML. Any line
                        // containing "Backup=" anywhere is checked, and it passes if a valid value
                        // occurs anywhere in that line. With validValues {"Full"}, both
                        // Backup="Full" and Backup="FullX" pass. An empty validValues array
                        // rejects every such line, while an empty string in it accepts all of
                        // them.
                        if (line.IndexOf(backupEntry) != -1)
                        {
                            bool validValueFound = false;
                            foreach (string validvalue in validValues)
                            {
                                if(line.Contains(validvalue))
                                {
                                    validValueFound = true;
                                    break;
                                }
                            }
                            if(!validValueFound)
                            {
                                Dus.Trace2("Invalid Backup value found " + line);
                                errorLine = line;
                                isValid =  false;
                                // Stops at the first invalid line and leaves later lines
                                // unchecked, so errorLine holds only that one line.
                                break;
                            }
                        }
                    }
                }
                r.Close();
            }
            Dus.Trace2(isValid.ToString());
            return isValid;
        }
    }
}
