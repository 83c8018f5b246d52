using System.Collections.Generic;
using System.IO;
using Ixvera.Proglibs.Dus;

namespace Ixvera.Ctlrsvc.Bur
{
    /// <summary>
    /// The restoreMove.cmd script that puts the restored items back in place after the restart
    /// </summary>
    public class BurMoveScript : BurScriptFile
    {
        public BurMoveScript(string restoreWorkingDir) : base(restoreWorkingDir, "restoreMove.cmd")
        {
            Dus.Trace2("Constructor");
        }

        /// <summary>
        /// Write the script that deletes the clean items, moves the merged config.xml in place and
        /// copies each restore item that is in the backup back to where it goes.
        /// </summary>
        /// <param name="cleanItems">Items to delete from the system, wildcards allowed</param>
        /// <param name="restoreItems">Items as backed up, each optionally followed by DestinationCharacter and where it goes back to</param>
        /// <returns>True if the script was written.</returns>
        public bool CreateMoveScript(List<string> cleanItems, List<string> restoreItems)
        {
            Dus.Trace2("CreateMoveScript: " + mRestoreWorkingDir);
            List<string> scriptLines = new List<string>();
            scriptLines.Add("echo Start of restore move script >> " + MRestoreLogFile);
            foreach (string cleanItem in cleanItems)
            {
                AddCommand(scriptLines, "del /F /Q \"" + cleanItem + "\"");
            }
            AddCommand(scriptLines, "move /Y \"" + mRestoreWorkingDir + "\\" + BurHelper.GetConfigXmlName() + "\" \""
                + BurHelper.GetOceroot() + "\\bin\\" + BurHelper.GetConfigXmlName() + "\"");
            foreach (string restoreItem in restoreItems)
            {
                string[] itemParts = restoreItem.Split(BurBackupItems.DestinationCharacter);
                string backupItem = itemParts[0].Trim();
                string targetItem = itemParts.Length > 1 ? itemParts[1].Trim() : backupItem;
                string copyInBackup = mRestoreWorkingDir + BurHelper.FilterDriveLetter(backupItem);
                if (Directory.Exists(copyInBackup))
                {
                    AddCommand(scriptLines, "xcopy \"" + copyInBackup + "\" \"" + targetItem + "\" /E /I /Y");
                }
                else if (File.Exists(copyInBackup) || (backupItem.Contains("*") && Directory.Exists(Path.GetDirectoryName(copyInBackup))))
                {
                    AddCommand(scriptLines, "copy /Y \"" + copyInBackup + "\" \"" + targetItem + "\"");
                }
                else
                {
                    Dus.Trace2(copyInBackup + " Not in backup");
                }
            }
            scriptLines.Add("echo End of restore move script >> " + MRestoreLogFile);
            scriptLines.Add("exit 0");
            scriptLines.Add("");
            scriptLines.Add(":error");
            scriptLines.Add("echo Error encountered, end of script >> " + MRestoreLogFile);
            scriptLines.Add("exit 1");
            return WriteScript(scriptLines);
        }

        /// <summary>
        /// Run the move script.
        /// </summary>
        /// <returns>True if the script ended with exit code 0.</returns>
        public bool ExecuteMoveObjectsAfterReboot()
        {
            return RunScript() == 0;
        }

        /// <summary>
        /// True if the move script exists.
        /// </summary>
        public bool HasMoveScript()
        {
            return HasScript();
        }

        private void AddCommand(List<string> scriptLines, string command)
        {
            scriptLines.Add("echo " + command + " >> " + MRestoreLogFile);
            scriptLines.Add(command + " >> " + MRestoreLogFile + " 2>&1");
            scriptLines.Add("if errorlevel 1 goto error");
            scriptLines.Add("");
        }
    }
}
