/*
 * Builds one zip backup from a list of files and directories. CreateBackupCore runs four steps in
 * a fixed order into the working directory backupDataDir: it copies the requested items
 * (CreateConfigSnapshot), writes the identification file, copies convert.xml, then zips the whole
 * directory into the target file. The copy helpers pass a bool down and back up in which true
 * means failure, and the first failure stops the remaining copies. FileCopyWithLock retries a
 * source that another process holds open, and ValidateFileName/ValidateName supply the simple
 * wildcard matching used to pick files from a directory.
 */
namespace Ixvera.Ctlrsvc.Bur
{
  using System;
  using System.IO;
  using System.Collections.Generic;
  using System.Runtime.InteropServices;
  using System.Threading;
  
  using Ixvera.Proglibs.Dus;
  using Ixvera.IFace.Bur2i;

  /// <summary>
  /// Handles Create Backup
  /// </summary>
  internal class BurCreateBackup  
  {
    /// <summary>
    /// Call CreateBackupCore
    /// </summary>
    /// <param name="backupPath">backup directory path</param>
    /// <param name="backupFilename">name of the backup</param>
    /// <param name="backupItems">items to backup</param>
    /// <param name="backupDataDir">Holr backup data dir</param>
    /// <param name="systemHostName">Host name</param>
    /// <param name="systemIdentificationSet">SW identification</param>
    /// <param name="systemMarkNumber">SW Patch level number</param>
    /// <param name="systemRemStuctureVersion">=1</param>
    /// <returns>Result</returns>
    public CreateResult CreateBackupCore(string backupPath, 
                                         string backupFilename, 
                                         List<string> backupItems,
                                         string backupDataDir, 
                                         string systemHostName,
                                         IdentificationSet systemIdentificationSet, 
                                         int systemMarkNumber, 
                                         int systemRemStuctureVersion)
    {
      Dus.Trace2();

      // Starts as success; any failing step below overwrites it with CrBRS_FileCreationError, but
      // later steps still run, so the zip is attempted even after a failed copy and the result is
      // OK only if no step failed.
      CreateResult result = CreateResult.CrBRS_OK;      

      // Create Backupset in TMP directory
      if (CreateConfigSnapshot(backupDataDir, backupItems) == true)
      {
        // CreateConfigSnapshot returns true on error, not on success, so this branch is the
        // failure path.
        result = CreateResult.CrBRS_FileCreationError;
      }

      Dus.Trace2("remark: " + systemIdentificationSet.Remark);
      // Create Identification File
      BurIdentification burIdentification = new BurIdentification(backupDataDir);
      // The identification file is written into backupDataDir before zipping so that it ends up
      // inside the archive; like the snapshot, a true return here means failure.
      if (burIdentification.CreateIdentificationFile(systemIdentificationSet, 
                                                     systemMarkNumber, 
                                                     systemRemStuctureVersion) == true)
      {
        result = CreateResult.CrBRS_FileCreationError;
      }
      Dus.Trace2("identification file created: ");

      // convert.xml is copied directly into the Enginer OS (E:\)
      string srcFile = BurHelper.GetBurScriptPath() + @"\" + BurDefinitions.MConvertXmlFile;
      // The destination is the same working directory, so convert.xml is also packed into the zip.
      string destFile = backupDataDir + @"\" + BurDefinitions.MConvertXmlFile;
      try
      {
        // A missing source convert.xml is only traced and does not change the result; only an
        // exception from the copy counts as a failure.
        if (File.Exists(srcFile))
        {
          Dus.Trace2("copy: " + srcFile + " to: " + destFile);
          File.Copy(srcFile, destFile, true);
        } 
        else
        {
          Dus.Trace2("Error: can't found: " + srcFile);
        }
      }
      catch (Exception ex)
      {
        result = CreateResult.CrBRS_FileCreationError;
        Dus.Trace2("Copy Exception: " + ex);
      }

      // BackupIdentificationAndSnapshot
      string zipFileName = CreateBackupFileName(backupPath, 
                                                backupFilename, 
                                                systemHostName, 
                                                systemIdentificationSet);

      Dus.Trace2("zipFileName: " + zipFileName + " " + backupPath + " " + backupFilename);
      // The zip name comes either from the caller or from the identification data, then
      // backupDataDir is packed into it; this must run last so that every file written above is
      // included.
      BurBackupZipFile burBackupZipFile = new BurBackupZipFile();
      // Unlike the other steps, ZipAll signals success with true, hence the negation.
      if (!burBackupZipFile.ZipAll(zipFileName, backupDataDir))
      {
        result = CreateResult.CrBRS_FileCreationError;
      }

      return result;
    }

    /// <summary>
    /// Copies log and configuration data items to backup. 
    /// </summary>     
    /// <param name="destinationPath">Saveset name (E:\Cache\cachemountpoint)</param>
    /// <param name="backupObjects">Log and Configuration data items for backup</param>      
    /// <returns>false-no error, true-error</returns>
    private bool CreateConfigSnapshot(string destinationPath, List<string> backupObjects)
    {
      Dus.Trace2("CreateConfigSnapshot dest: " + destinationPath );

      // Returns true on failure; each item's copy overwrites isError, and the check at the end of
      // the loop stops at the first item that fails.
      bool isError = false;
      try 
      {
        foreach (string backupObject in backupObjects)
        {
          Dus.Trace2("createConfigSnapshot object " + backupObject);
          // Only the part before BurBackupItems.DestinationCharacter is used as the source path;
          // any later parts are ignored here.
          string[] backupObjectParts = backupObject.Split(BurBackupItems.DestinationCharacter);

          string objectName = backupObjectParts[0];
          string objectFullName;
          // A directory item is copied with the match-all filter "*", and its destination is
          // backupDataDir with the item path appended after BurHelper.FilterDriveLetter.
          if (Directory.Exists(objectName))
          {            
            Dus.Trace2("Is a DIR " + objectName );
            objectFullName = destinationPath + BurHelper.FilterDriveLetter(objectName);

            // Subdirectories are taken only when the last path segment is exactly "mpacks"
            // (ordinal, case-sensitive), e.g. D:\x\mpacks copies recursively while D:\x\Mpacks
            // copies only its top level.
            string[] objectNameParts = objectName.Split(Path.DirectorySeparatorChar);
            // only set subdir included when its the mpack dir
            isError = CopyAllFilesInDir(objectName, 
                                        objectFullName, 
                                        "*", 
                                        objectNameParts[objectNameParts.Length-1].Equals("mpacks"));
          }
          else
          {
            Dus.Trace2("Is a File " + backupObject);
            string objectPath = "";
            string objectFileName = "";
            string objectFileNameNoExtension = "";

            // stip evertyhing after the last "\" -> result D:\Log1\Log2\Log3\*.*
            try 
            {
              // The directory part becomes the source folder for wildcard items, and the file name
              // becomes the filter passed to CopyAllFilesInDir.
              objectPath = Path.GetDirectoryName(objectName);
              Dus.Trace2("objectPath: " + objectPath);

              objectFileName = Path.GetFileName(objectName);
              Dus.Trace2("objectFileName:" + objectFileName);

              objectFileNameNoExtension = Path.GetFileNameWithoutExtension(objectName);
              Dus.Trace2("objectFileNameNoExtension: " + objectFileNameNoExtension);
            }
            catch (Exception ex) 
            {
              Dus.Trace2("ERROR: Object analyze failed, error code = " + ex);
              isError = true;
            }

            // Destination folder for wildcard items; the two branches below that copy a single
            // file replace it with a name built from the full file path.
            objectFullName = destinationPath + BurHelper.FilterDriveLetter(objectPath);

            // A '*' in the name part (e.g. "trace*.log") selects the wildcard branch; a '*' only
            // in the extension (e.g. "trace.*") does not, and that item is treated as a single
            // file.
            if (objectFileNameNoExtension.Contains("*"))
            {
              // wildcard handling
              Dus.Trace2("Lock and Copy wildcard files " + objectName);
              // A missing source folder for a wildcard item is traced but not treated as an error.
              if (Directory.Exists(objectPath))
              {
                isError = CopyAllFilesInDir(objectPath, objectFullName, objectFileName, false);
              }
              else
              {
                Dus.Trace2("objectPath not found  " + objectPath);
              }
            }
            else if (objectFileNameNoExtension == "config")
            {
              // Any item whose base name is "config" is copied without the File.Exists check used
              // below, so HdlCopyFile's assertion on the source is what reports a missing file.
              Dus.Trace2("Lock and Copy config.xml " + objectName );
              objectFullName = destinationPath + BurHelper.FilterDriveLetter(objectName);
              isError = HdlCopyFile(objectName, objectFullName);
            }
            else
            {
              // Other single files are copied only if present; a missing one is traced and skipped
              // without failing the backup.
              if (File.Exists(objectName))
              {
                Dus.Trace2("Lock and Copy file: " + objectName );
                objectFullName = destinationPath + BurHelper.FilterDriveLetter(objectName);
                isError = HdlCopyFile(objectName, objectFullName);
              }
              else
              {
                Dus.Trace2("Backup object NOT FOUND: " + objectName);
              }
            }
          }

          if (isError)
          {
            break;
          }
        }
      }
      catch (Exception ex) 
      {
        Dus.Trace2("ERROR: createConfigSnapshot failed, error code = " + ex );
        // Any unexpected exception from the loop marks the whole snapshot as failed.
        isError = true;
      }

      return isError;
    }

    /// <summary>
    /// Create backup file name if it is not defined.
    /// </summary>
    /// <param name="backupPath">path to backup file</param>
    /// <param name="backupFilename">backup file name</param>     
    /// <param name="hostName">Engines host name</param>
    /// <param name="systemIdentificationSet">Identification-Set</param>    
    /// <returns>Backup file name</returns>
    private string CreateBackupFileName(string backupPath, 
                                        string backupFilename, 
                                        string hostName, 
                                        IdentificationSet systemIdentificationSet)
    {      
      // backupPath must be non-null; backupFilename may be empty, in which case a name is
      // generated.
      Dus.Assert(backupPath != null, "backupPath cannot be null.");

      Dus.Trace2("CreateBackupFileName backupPath: " + backupPath + " backupFilename: " + backupFilename);
      if (String.IsNullOrEmpty(backupFilename))
      {
        // The generated name is
        // ConfigType_Serialnumber_YMD_HMS_vVersion.Release.Level.Patch_host.zip; each time part is
        // appended in its own string form with no separator between year, month and day or between
        // hours, minutes and seconds.
        backupFilename = systemIdentificationSet.ConfigType;            
        backupFilename += "_";               
        backupFilename += systemIdentificationSet.Serialnumber;                
        backupFilename += "_";                
        backupFilename += systemIdentificationSet.TimeStamp.Year;                
        backupFilename += systemIdentificationSet.TimeStamp.Month;                
        backupFilename += systemIdentificationSet.TimeStamp.Day; 
        backupFilename += "_";                
        backupFilename += systemIdentificationSet.TimeStamp.Hours;                
        backupFilename += systemIdentificationSet.TimeStamp.Minutes;                
        backupFilename += systemIdentificationSet.TimeStamp.Seconds;                
        backupFilename += "_v";
        backupFilename += systemIdentificationSet.SystemSwVersion.Version;                
        backupFilename += "."; 
        backupFilename += systemIdentificationSet.SystemSwVersion.Release;                
        backupFilename += "."; 
        backupFilename += systemIdentificationSet.SystemSwVersion.Level;                
        backupFilename += "."; 
        backupFilename += systemIdentificationSet.SystemSwVersion.Patch; 
        backupFilename += "_";
        backupFilename += hostName;      
        backupFilename += ".zip";
      }

      // Stays empty if Path.Combine throws and Dus.Fatal returns.
      string fileName = "";      

      try 
      {
        // If backupFilename is itself rooted, Path.Combine returns it unchanged and backupPath is
        // ignored.
        fileName = Path.Combine(backupPath, backupFilename);
      }
      catch (Exception ex) 
      {
        Dus.Fatal("Path.Combine Exception: " + ex);
      }

      Dus.Trace2("fileName: " + fileName);
      return fileName;
    }

    /// <summary>
    /// Backup Handling - copy all files in a directory
    /// </summary>
    /// <param name="sourcePath">Source directory path</param>
    /// <param name="destinationPath">Destination directory path</param>
    /// <param name="filter">File name filter</param>
    /// <param name="subdirinclusive">if TRUE => sub directories are included</param>
    /// <returns>false: no errors, true: error -> stops backup process</returns>
    private bool CopyAllFilesInDir(string sourcePath, string destinationPath, string filter, bool subdirinclusive)
    {
      Dus.Trace2("CopyAllFilesInDir: " + sourcePath + " dest: " + destinationPath + " filter: " + filter);
      bool isError = false;

      try 
      {
        // Lists files with "*.*"; the caller's filter is applied per file through
        // ValidateFileName, and recursion into subfolders depends only on subdirinclusive.
        string[] pathFiles = Directory.GetFiles(sourcePath,"*.*",subdirinclusive ? SearchOption.AllDirectories : SearchOption.TopDirectoryOnly);
        foreach (string pathFile in pathFiles)
        {
          if (File.GetAttributes(pathFile).HasFlag(FileAttributes.Directory))
          {
            string[] sourcePathTokens = sourcePath.Split(Path.DirectorySeparatorChar);
            string subSourceDirectory = sourcePathTokens[sourcePathTokens.Length-1];

            if (!subSourceDirectory.Equals(".") && !subSourceDirectory.Equals(".."))
            {
              if (subdirinclusive)
              {
                // two step file name handling to avoid multiple \\ in the file name
                Dus.Trace2("Recursively copying: " + pathFile + "  to:  " + 
                  destinationPath + "\\" + subSourceDirectory);
                isError = CopyAllFilesInDir(pathFile, destinationPath + "\\" + subSourceDirectory, filter, subdirinclusive);
              }
            } // else -> just ignore subevertyhing
          }
          else
          {
            // Only files whose name and extension match the filter are copied; the others are
            // skipped silently.
            if (ValidateFileName(pathFile, filter))
            {
              // The destination is found by replacing sourcePath with destinationPath in the full
              // file path, so relative subfolders are kept, e.g. D:\a\mpacks\p\f.txt becomes
              // dest\p\f.txt when sourcePath is D:\a\mpacks.
              isError = HdlCopyFile(pathFile, pathFile.Replace(sourcePath, destinationPath));              
            }
          }

          // Stops at the first failed file; files already copied stay in the destination.
          if (isError)
          {
            break;
          }
        }
      }
      catch (Exception ex) 
      {
        Dus.Trace2("ERROR: CopyAllFilesInDir failed, error code = " + ex);
        // An exception while listing or reading attributes (e.g. a missing source folder) is
        // reported as failure, not rethrown.
        isError = true;
      }
      
      return isError;
    }

    /// <summary>
    /// Lock and copy file
    /// </summary>
    /// <param name="sourceFile">file path to source</param>
    /// <param name="destinationFile">file path to destination</param>
    /// <returns> false: no errors, true: error -> stops backup process</returns>
    private bool HdlCopyFile(string sourceFile, string destinationFile)
    {
      bool isError = false;
      Dus.Trace2("HdlCopyFile: " + sourceFile + " dest: " + destinationFile);

      // The target folder is created first, so any nested path under backupDataDir can be written.
      string destinationPath = Path.GetDirectoryName(destinationFile);

      try 
      {
        // Create directory structure - no error msgs for existing directories
        try 
        {
          Dus.Trace2("CreateDirectory: " + destinationPath);
          // CreateDirectory succeeds silently when the folder already exists; a failure here skips
          // both the delete and the copy.
          Directory.CreateDirectory(destinationPath);
        }
        catch (Exception ex) 
        {
          Dus.Trace2("Error: CreateDirectory exception: " + destinationPath + " " + ex);
          isError = true;
        }

        // Only asserts; the copy below still fails on its own if the source is gone.
        Dus.Assert(File.Exists(sourceFile), "source doesn't exist: " + sourceFile);
                
        // if error: dont delete             
        if (isError == false)
        {
          // Any earlier copy at the destination is removed before the new copy is written.
          BurHelper.FileDelete(destinationFile);

          if (isError == false)
          {
            try 
            {
              // Returns FileCopyWithLock's result directly; an exception that escapes it is turned
              // into a failure here.
              isError = FileCopyWithLock(sourceFile, destinationFile);
            }
            catch (Exception ex) 
            {
              Dus.Trace2("Error: Unable to copy file exception: " + destinationFile + " " + ex);
              isError = true;
            }
          }
        }
      }
      catch (Exception ex) 
      {
        Dus.Trace2("Error: HdlCopyFile exception: " + ex);
        isError = true;
      }

      return isError;
    }
    
    /// <summary>
    /// Copy file (no binary file copy, text, windows logs ....)
    /// </summary>
    /// <param name="sourceFile">source file name</param>
    /// <param name="destinationFile">destination file name</param>
    private bool FileCopyWithLock(string sourceFile, string destinationFile)
    {
      Dus.Trace2("FileCopyWithLock: " + sourceFile + " " + destinationFile);
      bool isError = false;

      // Up to 100 attempts 100 ms apart, so a source that stays locked is retried for about 10
      // seconds before the copy fails.
      int retryCount = 100;
      while (retryCount > 0)
      {
        try 
        {
          // Reading with FileShare.Read fails while another process has the file open for writing,
          // which is the locked case retried below.
          using (FileStream fileStreamSource = new FileStream(sourceFile, FileMode.Open, FileAccess.Read, FileShare.Read))
          {
            const int cFileCopyBuffSize = 1024*1024; // 1024*1024 = 1MB
            // OpenOrCreate keeps an existing file, so SetLength below is what resizes it to the
            // source length.
            using (FileStream fileStreamDestination = new FileStream(destinationFile, FileMode.OpenOrCreate, FileAccess.Write, FileShare.None))
            {
              // Pre-sizes the target to the source length, e.g. a 3 MB source gives a 3 MB target
              // before any data is written.
              fileStreamDestination.SetLength(fileStreamSource.Length);
              int bytesRead = -1;
              byte[] bytes = new byte[cFileCopyBuffSize];

              // Copies in 1 MB chunks until Read returns 0; a 2.5 MB file takes three writes of 1,
              // 1 and 0.5 MB.
              while ((bytesRead = fileStreamSource.Read(bytes, 0, cFileCopyBuffSize)) > 0)
              {
                Dus.Trace2("wrt: " + bytesRead + " from: " + sourceFile);
                fileStreamDestination.Write(bytes, 0, bytesRead);
              }

              fileStreamDestination.Close();
              // Setting the counter to 0 ends the retry loop after a successful copy.
              retryCount = 0;
            }                    

            fileStreamSource.Close();
          }
        }
        catch (IOException ex) 
        {
          // hansi controlsw reagiert im release zero so langsam dass das Log waehrend des Zugriff beschrieben wird...
          if (IsFileLocked(ex)) 
          {
            // Only the error codes checked in IsFileLocked are retried; the counter drops by one
            // per failed attempt.
            Dus.Trace2("retryCount: " + retryCount);
            retryCount--;
            Thread.Sleep(100);
            // The last failed attempt marks the copy as failed and ends the loop.
            if (retryCount == 0)
            {
              Dus.Trace2("ERROR: can't copy: " + sourceFile);
              isError = true;
            }
          }
          else 
          {
            // Any other I/O error fails at once without retrying.
            Dus.Trace2("ERROR: FileCopyWithLock exception: " + ex);
            isError = true;
            retryCount = 0;
          }
        }
      }

      return isError;
    }

    /// <summary>
    /// Check for file exception for beeing in use
    /// </summary>
    /// <param name="exception">Exception occurred</param>
    /// <returns>true if file is locked</returns>
    private bool IsFileLocked(IOException exception) 
    {
      // Keeps the low 16 bits of the HRESULT ((1 << 16) - 1 is 0xFFFF), which hold the underlying
      // Windows error code, and compares it with the two codes treated as "in use".
      int errorCode = Marshal.GetHRForException(exception) & ((1 << 16) - 1);
      return (errorCode == 32 || errorCode == 33);
    }   

    /// <summary>
    /// Evaluate if filter wildcard is included
    /// </summary>
    /// <param name="testFileName">Test filename</param>
    /// <param name="wildcardFileName">Wildcard filename</param>
    /// <returns>evaluation was successfull</returns>
    private bool ValidateFileName(string testFileName, string wildcardFileName)
    {
      bool retval = false;
      bool extensionOk = true;

      // Splits the filter and the candidate into name and extension so each part can be matched on
      // its own.
      string wildcardNameOnly = Path.GetFileNameWithoutExtension(wildcardFileName);
      string wildcardExtension = Path.GetExtension(wildcardFileName);

      string testNameOnly = Path.GetFileNameWithoutExtension(testFileName);
      string testFileExtension = Path.GetExtension(testFileName);
      
      // The name is matched with ValidateName; the extension check below is a plain equality test.
      bool filenameOk = ValidateName(testNameOnly, wildcardNameOnly);
      // if no wildcard ext or the wildcard ext .* is defined -> ok
      if (!String.IsNullOrEmpty(wildcardExtension) && wildcardExtension != ".*" && wildcardExtension != testFileExtension)
      {
        // With filter "*.log" a file "a.log" passes but "a.LOG" and "a.txt" fail; with no
        // extension or ".*" in the filter, any extension passes.
        extensionOk = false;
      }

      // Both the name and the extension must match for the file to be copied.
      if ((filenameOk == true) && (extensionOk == true))
      {
        retval = true;       
      }

      return retval;
    }

    /// <summary>
    /// Evaluate file
    /// </summary>
    /// <param name="testFileName">File name to verify</param>
    /// <param name="wildcardFileName">Wildcard Filename</param>
    /// <returns>true: name matches, false: no match</returns>
    private bool ValidateName(string testFileName, string wildcardFileName)
    {
      bool retval = false;

      // A bare "*" matches any name, including an empty one.
      if (wildcardFileName == "*")
      {                  
        retval = true;
      }
      else if (wildcardFileName.Contains("*"))
      {
        // Only the text before the first '*' is compared, as an ordinal prefix; e.g. "trace*"
        // gives prefix "trace", which matches "trace_01" but not "mytrace", and anything after the
        // '*' in the filter is not checked.
        string search = wildcardFileName.Substring(0, wildcardFileName.IndexOf("*"));
        if (testFileName.StartsWith(search, StringComparison.Ordinal))
        {
          retval = true;
        }
      }
      else if (testFileName == wildcardFileName)
      {
        // Without a '*' the name must match exactly, with case.
        retval = true;
      }

      return retval;
    }
  }
}
