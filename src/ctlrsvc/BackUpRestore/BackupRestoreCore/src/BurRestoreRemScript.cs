using System.Collections.Generic;
using Ixvera.IFace.Bur2i;
using Ixvera.Proglibs.Dus;

namespace Ixvera.Ctlrsvc.Bur
{
    /// <summary>
    /// The restoreMergeRem.cmd script that merges the backup's configuration with the local one
    /// into the config.xml of the second restore phase
    /// </summary>
    public class BurRestoreRemScript : BurScriptFile
    {
        public BurRestoreRemScript(string restoreWorkingDir) : base(restoreWorkingDir, "restoreMergeRem.cmd")
        {
            Dus.Trace2("Constructor");
        }

        /// <summary>
        /// Write the script that makes restoreConfigXmlFile with xsltproc and restoreMergeRem.xsl out of the
        /// localized and the backup configuration. A factory default backup carries the whole next restart
        /// configuration: its configuration is copied instead.
        /// </summary>
        /// <returns>True if the script was written.</returns>
        public bool CreateRestoreRemScript(string backupConfigXmlFile, string localizedConfigXmlFile, string restoreConfigXmlFile,
            RestoreType restoreType, bool isFactoryDefault)
        {
            Dus.Trace2("restoreType: " + restoreType + " isFactoryDefault: " + isFactoryDefault);
            List<string> scriptLines = new List<string>();
            // A single ">" starts the restore log afresh on each run of this script. Every later
            // line appends with ">>", and "2>&1" sends errors to the log as well.
            scriptLines.Add("echo Start of restore merge script > " + MRestoreLogFile);
            if (isFactoryDefault)
            {
                // A factory default backup already carries the whole configuration, so it is
                // copied as it is and no merge is done.
                scriptLines.Add("copy /Y \"" + backupConfigXmlFile + "\" \"" + restoreConfigXmlFile + "\" >> " + MRestoreLogFile + " 2>&1");
            }
            else
            {
                // %binPath% and %scriptsPath% come from the set lines that WriteScript puts first.
                // They are expanded only when the script runs.
                scriptLines.Add("\"%binPath%\\xsltproc.exe\" --stringparam backupConfig \"" + backupConfigXmlFile
                    + "\" --output \"" + restoreConfigXmlFile + "\" \"%scriptsPath%\\restoreMergeRem.xsl\" \""
                    + localizedConfigXmlFile + "\" >> " + MRestoreLogFile + " 2>&1");
            }
            // This hands on the error level of the copy or xsltproc line. RunRestoreRemScript
            // takes anything but 0 as a failure.
            scriptLines.Add("exit %errorlevel%");
            return WriteScript(scriptLines);
        }

        /// <summary>
        /// Run the merge script.
        /// </summary>
        /// <returns>True if the script ended with exit code 0.</returns>
        public bool RunRestoreRemScript()
        {
            int exitCode = RunScript();
            bool isSuccess = exitCode == 0;
            if (!isSuccess)
            {
                Dus.Trace2("restore merge script fails: " + BurHelper.XsltErrorToStr(exitCode));
            }
            return isSuccess;
        }

        /// <summary>
        /// True if the merge script exists.
        /// </summary>
        public bool HasRestoreRemScript()
        {
            return HasScript();
        }
    }
}
