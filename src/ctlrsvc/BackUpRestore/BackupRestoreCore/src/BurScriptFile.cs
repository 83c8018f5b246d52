using System;
using System.Collections.Generic;
using System.IO;
using Ixvera.Proglibs.Dus;

namespace Ixvera.Ctlrsvc.Bur
{
    /// <summary>
    /// Base of the .cmd scripts that a restore writes into its working directory and runs, written like convert_rem2.cmd
    /// </summary>
    public class BurScriptFile
    {
        /// <summary>
        /// cmd expands this when the script runs, from the logPath set line that WriteScript writes
        /// at the top of every script.
        /// </summary>
        protected const string MRestoreLogFile = "%logPath%\\restorelog.trc";
        protected readonly string mRestoreWorkingDir;
        private readonly string mScriptFileName;

        protected BurScriptFile(string restoreWorkingDir, string scriptName)
        {
            mRestoreWorkingDir = restoreWorkingDir;
            // The name is joined with a backslash, not Path.Combine, so it is a Windows path. The
            // tests build script names the same way.
            mScriptFileName = restoreWorkingDir + "\\" + scriptName;
        }

        /// <summary>
        /// Delete the script.
        /// </summary>
        public void RemoveScript()
        {
            BurHelper.FileDelete(mScriptFileName);
        }

        /// <summary>
        /// Rename the script, where it exists, to its name with "_failed" appended.
        /// </summary>
        public void RenameScriptFileToFailed()
        {
            // The rename happens only where the script exists, so calling this after RemoveScript
            // does nothing.
            if (HasScript())
            {
                BurHelper.RenameToFailed(mScriptFileName);
            }
        }

        protected bool HasScript()
        {
            Dus.Trace2("HasScript: " + mScriptFileName);
            return File.Exists(mScriptFileName);
        }

        /// <summary>
        /// Write the script: the set lines of convert_rem2.cmd followed by the given lines.
        /// </summary>
        /// <returns>True if the script was written.</returns>
        protected bool WriteScript(List<string> scriptLines)
        {
            Dus.Trace2("WriteScript: " + mScriptFileName);
            bool isSuccess = true;
            try
            {
                // false overwrites: writing the script again replaces the earlier one instead of
                // appending to it.
                using (StreamWriter sw = new StreamWriter(mScriptFileName, false))
                {
                    sw.WriteLine("@echo off");
                    // These set lines have to come before the caller's lines, which use %binPath%,
                    // %scriptsPath% and %logPath%.
                    sw.WriteLine("set binPath=" + Path.Combine(BurHelper.GetOceroot(), "bin", "x64"));
                    sw.WriteLine("set restorePath=" + mRestoreWorkingDir);
                    sw.WriteLine("set scriptsPath=" + BurHelper.GetBurScriptPath());
                    sw.WriteLine("set logPath=" + BurHelper.GetLogPath());
                    sw.WriteLine("");
                    foreach (string line in scriptLines)
                    {
                        sw.WriteLine(line);
                    }
                }
            }
            catch (Exception e)
            {
                // Any exception while writing gives false instead of reaching the caller.
                isSuccess = false;
                Dus.Trace2("WriteScript Exception: " + e);
            }
            return isSuccess;
        }

        /// <summary>
        /// Save a copy of the script in the log directory and run it.
        /// </summary>
        /// <returns>The exit code of the script.</returns>
        protected int RunScript()
        {
            Dus.Trace2("RunScript: " + mScriptFileName);
            // The copy is saved before the run, so the log directory holds the script whatever its
            // outcome.
            BurHelper.SaveCopyInLogdir(mScriptFileName);
            // The name is quoted so that a working directory containing spaces stays one argument.
            return BurHelper.ExecuteCommandLine("\"" + mScriptFileName + "\"");
        }
    }
}
