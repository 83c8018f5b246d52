/*
 * Builds and runs a batch script that converts a restored backup to the current system's
 * structure. CreateConvertScript reads the backup's structure version from its identification data
 * and then chooses how to select change sets. If a backup convert.xml exists, either in the
 * restore folder or as a fallback per system type, it selects every system change set that the
 * backup file does not list. Otherwise it selects ids numerically greater than the backup version,
 * plus any non-numeric ids. The selected ids are mapped to cmd texts from the system convert file
 * and written to a batch file, which RunConversionScript later executes and judges by its exit
 * code.
 */
using Ixvera.IFace.Bur2i;
using Ixvera.Proglibs.Dus;
using System;
using System.Collections.Generic;
using System.IO;
using System.Xml;

namespace Ixvera.Ctlrsvc.Bur
{
  public class BurConvert
  {
    /// <summary>
    /// Absolute XPath for the older per-version nodes, read only when a convert file has no
    /// RestoreChangeSet nodes; their id is in the value attribute.
    /// </summary>
    private const string MNodeRemStructureVersion = "/Convert/RemStructureVersion";
    private const string MNodeRemStructureVersionId = "value";
    /// <summary>
    /// Absolute XPath for change set nodes, each read for a UniqueIdStr attribute and cmd child
    /// elements.
    /// </summary>
    private const string MNodeRemRestoreChangeSet = "/Convert/RestoreChangeSet";
    private const string MNodeRemRestoreChangeSetId = "UniqueIdStr";
    /// <summary>
    /// Relative XPath, evaluated under each change set node to collect its command texts.
    /// </summary>
    private const string MNodeCmd = "cmd";

    //********************************************************
    public bool CreateConvertScript(string generatedScriptName, string systemConvertFile, string workingRestorePath)
    {
      Dus.Trace2("CreateConversionScript: " + workingRestorePath);

      // Default location of the convert.xml that came with the backup; FixMarkConversions may
      // redirect this to a fallback path.
      string backupConvertFile = workingRestorePath + "\\convert.xml";
      int backupRemStructureVersion = -1;
      // This fails when there is no identification file or the version reads as -1; in that case
      // no script is written and false is returned.
      bool success = GetRemStructureVersion(workingRestorePath, out backupRemStructureVersion);

      if(success)
      {
        // Must run before the File.Exists check below, because it can replace backupConvertFile
        // with a per-system-type copy.
        FixMarkConversions(workingRestorePath, ref backupConvertFile, backupRemStructureVersion);

        // The list comparison needs the backup's own change set ids; without a backup convert
        // file, the numeric version comparison is used instead.
        if(File.Exists(backupConvertFile))
        {
          success = CreateScriptViaList(generatedScriptName, systemConvertFile, backupConvertFile, workingRestorePath);
        }
        else
        {
          success = CreateScriptTraditional(generatedScriptName, systemConvertFile, workingRestorePath, backupRemStructureVersion);
        }
      }
      return success;
    }

    //********************************************************
    public bool RunConversionScript(string convertScriptFilename)
    {
      Dus.Trace2("RunConversionScript: " + convertScriptFilename);
      bool retVal = true;

      // A copy of the script is kept in the log directory before it is run.
      BurHelper.SaveCopyInLogdir(convertScriptFilename);
      // The path is quoted so that a path containing spaces runs as one command.
      int returnValue = BurHelper.ExecuteCommandLine("\"" + convertScriptFilename + "\"");
      if(returnValue != 0)
      {
        // Code 2 is only traced and returns false, while any other non-zero code also writes a
        // fatal log entry.
        if(returnValue == 2)
        { // Unsupported mark version
          Dus.Trace2("system is returning invalid version error");
          retVal = false;
        }
        else
        { // Other convert error
          Dus.Trace2("system is returning:" + returnValue);

          Dus.Fatal("Error while running convert script. See convertlog for details", Dus.SDSCat.sdszologbur);
          retVal = false;
        }
      }
      return retVal;
    }

    public void FixMarkConversions(string restoreWorkingDir, ref string backupConvertXmlFile, int backupRemStructureVersion)
    {
      Dus.Trace2("FixMarkConvertions: " + restoreWorkingDir);

      
      // A fallback is looked up only when the backup lacks its own convert.xml; an existing file
      // is used as is.
      if (!File.Exists(backupConvertXmlFile))
      {
        BurIdentification burIdentification = new BurIdentification(restoreWorkingDir);
        int remStructureVersion = 0;
        int systemMarkNumber = 0;
        IdentificationSet idSet;
        if (!burIdentification.GetIdentificationSet(out idSet, out systemMarkNumber, out remStructureVersion))
        {
          // The path is built from the script path, the backup's system type and the backup
          // structure version; for example, version 12 gives <scripts>/<type>/12/convert.xml.
          backupConvertXmlFile = BurHelper.GetBurScriptPath()  + "/" + idSet.SystemType +"/" + backupRemStructureVersion + "/convert.xml";
          Dus.Trace2("Use convert.xml as fix" + backupConvertXmlFile);  
        }
        else
        {
          Dus.Trace2("Error in reading the backup IdentificationSet" + restoreWorkingDir);
        }
      }
      else
      {
        Dus.Trace2("Use convert.xml: " + backupConvertXmlFile);  
      }
    }

    //********************************************************
    bool CreateScriptTraditional(string generatedScriptName, string systemConvertFile, string workingRestorePath, int backupRemStructureVersion)
    {
      Dus.Trace2("CreateScriptTraditional: ");
      bool success = false;

      // Retrieve restoreChangesSets from file
      List<string> restoreChangeSetIds = new List<string>();
      // Ids come from the system convert file; if loading fails, the later steps are skipped and
      // false is returned.
      success = GetRestoreChangeSetsFromConvertXml(systemConvertFile, ref restoreChangeSetIds);

      List<string> restoreChangeSetsToRun = new List<string>();
      if(success)
      {
        foreach (string restoreChangeSetId in restoreChangeSetIds)
        {
          int restoreChangeSetNr = 0;
          // Ids that don't parse as integers are always added, since they can't be compared with
          // the backup version.
          try
          {
            restoreChangeSetNr = Convert.ToInt32(restoreChangeSetId);
          }
          catch (Exception e)
          {
            Dus.Trace2(restoreChangeSetId + " ToInt32 Exception: " + e);
            Dus.Trace2(restoreChangeSetId + " add string id restoreChangeSetsToRun");
            restoreChangeSetsToRun.Add(restoreChangeSetId);
          }
          
          // For example, with backup version 5 and ids 4, 5, 6 and 7, only 6 and 7 are selected.
          if (restoreChangeSetNr > backupRemStructureVersion)
          {
            Dus.Trace2(restoreChangeSetId + " add integer id restoreChangeSetsToRun");
            restoreChangeSetsToRun.Add(restoreChangeSetId);
          }
        }
      }

      // Retrieve the commands that need to run from the ordered list
      List<string> commands = new List<string>();
      if (success)
      {
        // Commands follow the order of the system file, not the order of restoreChangeSetsToRun.
        success = GetConversionCmds(systemConvertFile, restoreChangeSetsToRun, ref commands);
        foreach(string cmd in commands){
          Dus.Trace2("cmd: " + cmd);
        }
      }
      if(success)
      {
        success = FormatConvertScript(commands, generatedScriptName, workingRestorePath);
      }
      return success;
    }

    //********************************************************
    bool CreateScriptViaList(string generatedScriptName, string systemConvertFile, string backupConvertFile, string workingRestorePath)
    {
      Dus.Trace2("CreateScriptViaList: " + generatedScriptName + " ");
      bool success = false;

      // Retrieve restoreChangesSets from file
      List<string> restoreChangeSetIds = new List<string>();
      success = GetRestoreChangeSetsFromConvertXml(systemConvertFile, ref restoreChangeSetIds);

      List<string> backupChangeSetIds = new List<string>();
      if(success)
      {
        // Both lists are read with the same reader, so obsolete RemStructureVersion files work on
        // either side.
        success = GetRestoreChangeSetsFromConvertXml(backupConvertFile, ref backupChangeSetIds);
      }

      List<string> restoreChangeSetsToRun = new List<string>();
      if(success)
      {
        foreach (string restoreChangeSetId in restoreChangeSetIds)
        {
          // Ids are compared as exact strings; for example, system ids A, B, C against backup ids
          // A, B select only C.
          if (!backupChangeSetIds.Contains(restoreChangeSetId))
          {
            Dus.Trace2(restoreChangeSetId + " added to restoreChangeSetsToRun");
            restoreChangeSetsToRun.Add(restoreChangeSetId);
          }
        }
      }

      // Retrieve the commands that need to run from the ordered list
      List<string> commands = new List<string>();
      if(success)
      {
        Dus.Trace2("remVersions to convert: ");
        foreach(string restoreChangeSetId in restoreChangeSetsToRun){
          Dus.Trace2("RestoreChangeSet: " + restoreChangeSetId);
        }

        success = GetConversionCmds(systemConvertFile, restoreChangeSetsToRun, ref commands);
        foreach(string cmd in commands){
          Dus.Trace2("cmd: " + cmd);
        }
      }
      if(success)
      {
        success = FormatConvertScript(commands, generatedScriptName, workingRestorePath);
      }
      return success;
    }

    //********************************************************
    bool GetRestoreChangeSetsFromConvertXml(string convertXmlFile, ref List<string> conversionList)
    {
      Dus.Trace2("GetRestoreChangeSetsFromConvertXml: " + convertXmlFile);
      bool retVal;
      // Ids are appended to the caller's list, which is not cleared first; on an exception the
      // method returns false but keeps any ids already added.
      try
      {
        XmlDocument doc = new XmlDocument();
        doc.Load(convertXmlFile);

        XmlNodeList remNodes = doc.SelectNodes(MNodeRemRestoreChangeSet);
        bool useObsolete = false;
        // If neither node kind exists, the list stays empty and the result is still true, which
        // leads to a script with no commands.
        if(remNodes.Count == 0)
        {
          remNodes = doc.SelectNodes(MNodeRemStructureVersion);
          if(remNodes.Count != 0)
          {
            useObsolete = true;
            Dus.Trace2("Use obsolete NodeRemStructureVersion");
          }
        } 

        foreach (XmlNode node in remNodes)
        {
          string nodeId;
          if(useObsolete)
          {
            // A node without the expected attribute throws here, and the catch turns that into a
            // false result.
            nodeId = node.Attributes[MNodeRemStructureVersionId].Value;
            Dus.Trace2("Use obsolete NodeRemStructureVersionId: " + nodeId);  
          }
          else
          {
            nodeId = node.Attributes[MNodeRemRestoreChangeSetId].Value;
          }
          conversionList.Add(nodeId);
        }
        retVal = true;
      }
      catch (Exception e)
      {
        retVal = false;
        Dus.Trace2("GetRestoreChangeSetsFromConvertXml Exception: " + e);
      }

      Dus.Trace2(conversionList.Count + " idValues in list");
      return retVal;
    }

    //********************************************************
    bool GetConversionCmds(string systemConvertFile, List<string> remVersions, ref List<string> cmdList)
    {
      Dus.Trace2("GetConversionCmdsFromConvertXml: " + systemConvertFile);
      bool retVal = false;
      try
      {
        XmlDocument doc = new XmlDocument();
        doc.Load(systemConvertFile);

        // Only RestoreChangeSet nodes are searched, so a file that has only obsolete
        // RemStructureVersion nodes yields no commands.
        XmlNodeList remNodes = doc.SelectNodes(MNodeRemRestoreChangeSet);

        foreach (XmlNode nodeRem in remNodes)
        {
          string remId = nodeRem.Attributes[MNodeRemRestoreChangeSetId].Value;
          // Nodes are visited in document order; a change set id that appears twice contributes
          // its commands twice.
          if (remVersions.Contains(remId))
          {
            XmlNodeList cmdNodes = nodeRem.SelectNodes(MNodeCmd);
            foreach (XmlNode cmdNode in cmdNodes)
            {
              // The text goes into the batch file unchanged, so commands can use the variables set
              // in the script header, such as %binPath% and %restorePath%.
              string cmd = cmdNode.InnerText;
              cmdList.Add(cmd);
            }
          }
        }
        retVal = true;
      }
      catch (Exception e)
      {
        retVal = false;
        Dus.Trace2("GetConversionCmdsFromConvertXml Exception: " + e);
      }
      Dus.Trace2(cmdList.Count + " commands in list");
      return retVal;
    }

    //********************************************************
    bool FormatConvertScript(List<string> commands, string generatedScriptName, string restoreWorkingDir)
    {
      Dus.Trace2("FormatConvertScript");
      bool retVal = true;
      try
      {
        // FileMode.Create overwrites any existing script of the same name.
        using (FileStream fs = new FileStream(generatedScriptName, FileMode.Create, FileAccess.Write))
        {
          using (StreamWriter sw = new StreamWriter(fs))
          {
            Dus.Trace2("FormatConvertScript start");
            sw.WriteLine("@echo off");
            // These set commands define the variables that the command texts from the convert file
            // may refer to.
            sw.WriteLine("set binPath=" + Path.Combine(BurHelper.GetOceroot(), "bin", "x64"));
            sw.WriteLine("set restorePath=" + restoreWorkingDir);
            sw.WriteLine("set scriptsPath=" + BurHelper.GetBurScriptPath());
            sw.WriteLine("set logPath=" + BurHelper.GetLogPath());
            sw.WriteLine("");
            // All output goes to convertlog2.trc in the log directory; the first echo truncates it
            // with >, and later lines append with >>.
            string logFile = "%logPath%\\convertlog2.trc";
            sw.WriteLine("echo Start of convert script > " + logFile);
            sw.WriteLine("");
            foreach (string cmd in commands)
            {
              Dus.Trace2(cmd);
              sw.WriteLine("echo " + cmd + " >> " + logFile);
              // Both stdout and stderr of each command are appended to the log.
              sw.WriteLine(cmd + " >> " + logFile + " 2>&1");
              // The first command that exits with 1 or higher jumps to :error, so the remaining
              // commands don't run and the script exits with 1.
              sw.WriteLine("if errorlevel 1 goto error");
              sw.WriteLine("");
            }
            sw.WriteLine("echo End of convert script >> " + logFile);
            // exit 0 stops execution from falling through into the :error block after a successful
            // run.
            sw.WriteLine("exit 0");
            sw.WriteLine("");
            sw.WriteLine(":error");
            sw.WriteLine("echo Error encountered, end of script >> " + logFile);
            sw.WriteLine("exit 1");
          }
        }
      }
      catch (Exception e)
      {
        retVal = false;
        Dus.Trace2("FormatConvertScript Exception: " + e);
      }
      return retVal;
    }
    //********************************************************
    bool GetRemStructureVersion(string restoreWorkingDir, out int backupRemStructureVersion)
    {
      Dus.Trace2("GetRemStructureVersion");
      bool success = true;
      // -1 marks an unread version; it is tested after the lookup, so an identification file that
      // yields -1 also counts as a failure.
      backupRemStructureVersion = -1;

      BurIdentification burIdentification = new BurIdentification(restoreWorkingDir);
      if (burIdentification.HasIdentificationFile())
      {
        backupRemStructureVersion = burIdentification.GetRemStuctureVersion();
      }
      else
      { 
          Dus.Trace2("Backup without an identification file is not supported anymore");
          success = false;
      }

      if(backupRemStructureVersion == -1)
      {
        Dus.Trace2("Can't read RemStuctureVersion in backup: ");
        success = false;
      }
      
      Dus.Trace2("backupRemStructureVersion: " + backupRemStructureVersion);
      return success;
    }
  }
}
