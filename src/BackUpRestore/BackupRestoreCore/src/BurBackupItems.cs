/*
 * Builds the path lists used to back up and restore a device's settings, logs, colour data and
 * security files, and picks which of them apply to a given backup or restore type. The constructor
 * first fills small category lists and then copies them into five group lists (service, engine,
 * user device, user colour, user fleet), so the same string can sit in a category and in a group.
 * GetCreateBackupItems joins the groups and then removes whole categories by string value, while
 * the restore methods pick groups or the security category by RestoreType. Colour and media paths
 * hang off a PDL directory that is read from environment variables once and cached.
 */
using System;
using System.Collections.Generic;
using Ixvera.IFace.Bur2i;
using Ixvera.Proglibs.Dus;
using RestoreType = Ixvera.IFace.Bur2i.RestoreType;

namespace Ixvera.Ctlrsvc.Bur
{
    public class BurBackupItems
    {
        /// <summary>
        /// Separates a source path from its destination inside one item string, as in the engine
        /// backup entry, where the text after this character names where the data goes.
        /// </summary>
        public const string DestinationCharacter = ">";

        /// <summary>
        /// Cached results of GetPdlDir and GetColorDir; empty until first asked for, then reused
        /// for the object's lifetime.
        /// </summary>
        private string _mPdlDir;
        private string _mColorDir;
        /// <summary>
        /// Group lists handed out by the public getters; several are built by copying the category
        /// lists below, so those must be filled first.
        /// </summary>
        private readonly List<string> _mServiceBackupItems = new List<string>();
        private readonly List<string> _mEngineSettingsFiles = new List<string>();
        private readonly List<string> _mUserDeviceBackupItems = new List<string>();
        private readonly List<string> _mUserColorBackupItems = new List<string>();
        private readonly List<string> _mUserFleetBackupsItems = new List<string>();
        /// <summary>
        /// Paths also reported through GetNetworkUserFiles; filled as a side list by the fleet,
        /// accounting and setup initialisers.
        /// </summary>
        private readonly List<string> _mNetworkUserFiles = new List<string>();

        /// <summary>
        /// Category lists used both as building blocks for the groups and as removal sets when a
        /// backup is filtered.
        /// </summary>
        private readonly List<string> _mTpResourceObjects = new List<string>();
        private readonly List<string> _mTpSettingObjects = new List<string>();

        private readonly List<string> _mColorFiles = new List<string>();
        private readonly List<string> _mColorDeviceCalibrationFiles = new List<string>();
        private readonly List<string> _mMediaPackFiles = new List<string>();
        private readonly List<string> _mAccountingLogDirs = new List<string>();
        private readonly List<string> _mSecurityFiles = new List<string>();

        /// <summary>
        /// The call order is required: security, colour, calibration, media pack, setup and
        /// resource lists, plus the accounting directory, must exist before the group initialisers
        /// copy them; calling InitServiceBackupItems earlier would leave it without the resource
        /// and accounting entries. Colour paths are resolved here, so PDLROOT and PDL_ROOTDISK are
        /// read at construction time.
        /// </summary>
        public BurBackupItems(string accountingLogDir)
        {
            Dus.Trace2("Constructor");
            InitSecurityBackupFiles();
            InitColorFiles();
            InitColorCalibrationFiles();
            InitMediaPackFiles();
            InitTpSettingsObjects();
            InitTpResourceObject();
            InitAccountingLogDirs(accountingLogDir);
            InitEngineBackupFiles();
            InitUserFleetBackupItems();
            InitUserDeviceBackupItems();
            InitUserColorBackupItems();
            InitServiceBackupItems();
        }

        /// <summary>
        /// Returns a new list, so callers may change it freely. Removal goes by string value, which
        /// matches because the groups hold strings copied from the categories; for example, a
        /// limited backup drops the accounting directory from the service items and the setup
        /// pattern from the fleet items, while engine and user-device entries always stay.
        /// </summary>
        public List<string> GetCreateBackupItems(bool isLimitedSizeBackup, bool hasConfidentialInfoInBackup)
        {
            var createItems = new List<string>();
            createItems.AddRange(_mServiceBackupItems);
            createItems.AddRange(_mEngineSettingsFiles);
            createItems.AddRange(_mUserDeviceBackupItems);
            createItems.AddRange(_mUserColorBackupItems);
            createItems.AddRange(_mUserFleetBackupsItems);

            // Security files reach this list only through the fleet group, so this takes them out
            // of that part.
            if (!hasConfidentialInfoInBackup)
            {
                RemoveFromList(ref createItems, _mSecurityFiles);
            }

            if (isLimitedSizeBackup)
            {
                // remove size intensive items
                RemoveFromList(ref createItems, _mTpSettingObjects);
                RemoveFromList(ref createItems, _mTpResourceObjects);
                RemoveFromList(ref createItems, _mAccountingLogDirs);
                RemoveFromList(ref createItems, _mColorFiles);
                RemoveFromList(ref createItems, _mColorDeviceCalibrationFiles);
                RemoveFromList(ref createItems, _mMediaPackFiles);
            }

            return createItems;
        }

        /// <summary>
        /// Each type takes a different set of groups, from OcelotReplace (the same five groups as a
        /// backup, without filtering) down to Fleet alone; Engine takes only the engine group. An
        /// unknown type is reported through Dus.Fatal and, if that call returns, yields an empty
        /// list.
        /// </summary>
        public List<string> GetRestoreBackupItems(RestoreType restoreType)
        {
            var restoreItems = new List<string>();
            switch (restoreType)
            {
                case RestoreType.OcelotReplace:
                    restoreItems.AddRange(_mServiceBackupItems);
                    restoreItems.AddRange(_mEngineSettingsFiles);
                    restoreItems.AddRange(_mUserDeviceBackupItems);
                    restoreItems.AddRange(_mUserColorBackupItems);
                    restoreItems.AddRange(_mUserFleetBackupsItems);
                    break;
                case RestoreType.All:
                    restoreItems.AddRange(_mUserDeviceBackupItems);
                    restoreItems.AddRange(_mUserColorBackupItems);
                    restoreItems.AddRange(_mUserFleetBackupsItems);
                    break;
                case RestoreType.ReplaceColors:
                    restoreItems.AddRange(_mUserColorBackupItems);
                    restoreItems.AddRange(_mUserFleetBackupsItems);
                    break;
                case RestoreType.Fleet:
                    restoreItems.AddRange(_mUserFleetBackupsItems);
                    break;
                case RestoreType.Engine:
                    restoreItems.AddRange(_mEngineSettingsFiles);
                    break;
                default:
                    Dus.Fatal("Error unsupported type: " + restoreType, Dus.SDSCat.HOST_MSG_ERR);
                    break;
            }
            return restoreItems;
        }

        /// <summary>
        /// Gives the security files for every listed type except Engine, which gets an empty list;
        /// an unknown type goes to Dus.Fatal as in GetRestoreBackupItems.
        /// </summary>
        public List<string> GetRestoreCleanItems(RestoreType restoreType)
        {
            var restoreCleanItems = new List<string>();
            switch (restoreType)
            {
                case RestoreType.OcelotReplace:
                case RestoreType.All:
                case RestoreType.Fleet:
                case RestoreType.ReplaceColors:
                    restoreCleanItems.AddRange(_mSecurityFiles);
                    break;
                case RestoreType.Engine:
                    break;
                default:
                    Dus.Fatal("Error unsupported type: " + restoreType);
                    break;
            }
            return restoreCleanItems;
        }

        /// <summary>
        /// Hands out the field itself, not a copy, so changes made by the caller alter what later
        /// calls return.
        /// </summary>
        public List<string> GetNetworkUserFiles()
        {
            return _mNetworkUserFiles;
        }

        public static string GetLicenseFileName()
        {
            return BurHelper.GetOcerootNoDevice() + "\\SWOPT\\ocelmgrd.lic";
        }

        /// <summary>
        /// Besides fixed log, database and schedule files, this group takes every resource folder
        /// and the accounting directory, both of which GetCreateBackupItems strips again for
        /// limited-size backups.
        /// </summary>
        private void InitServiceBackupItems()
        {
            Dus.Trace2("InitServiceBackupItems");
            _mServiceBackupItems.Add("\\ixvera\\logbook\\LogBookData.zip");
            _mServiceBackupItems.Add("\\ixvera\\logbook\\ProductLogbook.xml");
            _mServiceBackupItems.Add("\\ixvera\\apps\\sds\\sds_history.db");
            _mServiceBackupItems.Add("\\ixvera\\repro\\remote\\Schedule.xml");
            _mServiceBackupItems.AddRange(_mTpResourceObjects);
            _mServiceBackupItems.AddRange(_mAccountingLogDirs);
        }

        private void InitUserDeviceBackupItems()
        {
            Dus.Trace2("InitUserDeviceBackupItems");
            _mUserDeviceBackupItems.Add(BurHelper.GetOcerootNoDevice() + "\\ACC\\ACCID\\*.csv");
            _mUserDeviceBackupItems.Add(BurHelper.GetOcerootNoDevice() + "\\SWOPT");
            _mUserDeviceBackupItems.Add(BurHelper.GetOcerootNoDevice() + "\\media\\mediacatalog.xml");
        }

        private void InitUserColorBackupItems()
        {
            Dus.Trace2("InitUserColorBackupItems");
            _mUserColorBackupItems.AddRange(_mColorDeviceCalibrationFiles);
            _mUserColorBackupItems.AddRange(_mColorFiles);
        }

        private void InitUserFleetBackupItems()
        {
            Dus.Trace2("InitUserFleetBackupItems");
            _mUserFleetBackupsItems.AddRange(_mMediaPackFiles);
            // The copy-scan, csv and Templates paths go into both the fleet group and the network
            // user list.
            _mUserFleetBackupsItems.Add("\\ixvera\\Repro\\VDL\\copyscan_applications.xml");
            _mNetworkUserFiles.Add("\\ixvera\\Repro\\VDL\\copyscan_applications.xml");
            _mUserFleetBackupsItems.Add("\\chinook\\*.csv");
            _mNetworkUserFiles.Add("\\chinook\\*.csv");
            _mUserFleetBackupsItems.Add("\\chinook\\Templates");
            _mNetworkUserFiles.Add("\\chinook\\Templates");
            // The only fleet entry written with a drive letter in it.
            _mUserFleetBackupsItems.Add("D:\\Wfm\\docbox\\docboxes.xml");
            _mUserFleetBackupsItems.AddRange(_mTpSettingObjects);
            // Placing the security files in the fleet group is what lets GetCreateBackupItems drop
            // them when no confidential data is wanted.
            _mUserFleetBackupsItems.AddRange(_mSecurityFiles);
        }

        private void InitEngineBackupFiles()
        {
            Dus.Trace2("InitEngineBackupFiles");
            _mEngineSettingsFiles.Add(BurHelper.GetOcerootNoDevice() + "\\eswbackup\\drumreference");
            // Produces one item of the form "source >destination": the source side uses
            // GetOcerootNoDevice while the destination side uses GetOceroot, and both halves end
            // in a space.
            _mEngineSettingsFiles.Add(BurHelper.GetOcerootNoDevice() + "\\eswbackup\\backup " +
                                      DestinationCharacter + BurHelper.GetOceroot() + "\\eswbackup\\restore ");
            _mEngineSettingsFiles.Add(BurHelper.GetOcerootNoDevice() + "\\enginebackup\\normal");
            _mEngineSettingsFiles.Add(BurHelper.GetOcerootNoDevice() + "\\enginebackup\\safe");
        }

        /// <summary>
        /// Null or empty input adds nothing, so neither the accounting list nor the network list
        /// gets an entry.
        /// </summary>
        private void InitAccountingLogDirs(string accountingLogDir)
        {
            Dus.Trace2("Init mAccountingLogDirs: " + accountingLogDir);
            if (!string.IsNullOrEmpty(accountingLogDir))
            {
                BurHelper.StripDeviceLetter(ref accountingLogDir);
                // Turns forward slashes into backslashes, e.g. "\acc/logs" becomes "\acc\logs",
                // giving the same separator as the other entries.
                accountingLogDir = accountingLogDir.Replace('/', '\\');
                Dus.Trace2("Corrected mAccountingLogDirs: " + accountingLogDir);
                _mAccountingLogDirs.Add(accountingLogDir);
                _mNetworkUserFiles.Add(accountingLogDir);
            }
        }

        /// <summary>
        /// Login audit log plus key, PEM and certificate patterns; removed from backups without
        /// confidential data and returned as clean items for restores.
        /// </summary>
        private void InitSecurityBackupFiles()
        {
            _mSecurityFiles.Add("\\ixvera\\apps\\loginaudit\\log.txt");
            _mSecurityFiles.Add("\\ixvera\\web\\base\\external\\*.key");
            _mSecurityFiles.Add("\\ixvera\\web\\base\\external\\*.pem");
            _mSecurityFiles.Add("\\ixvera\\web\\base\\external\\*.crt");
        }

        /// <summary>
        /// Every colour path takes the cached colour directory as prefix; e.g. with PDLROOT unset
        /// this one becomes "E:\ixvera\repro\cm\color-config\colorconfig.xml".
        /// </summary>
        private void InitColorFiles()
        {
            _mColorFiles.Add(GetColorDir() + "\\color-config\\colorconfig.xml");
            _mColorFiles.Add(GetColorDir() + "\\color-config\\colorstrips");
            _mColorFiles.Add(GetColorDir() + "\\color-config\\ncp");
            _mColorFiles.Add(GetColorDir() + "\\color-config\\profiles");
        }

        private void InitColorCalibrationFiles()
        {
            _mColorDeviceCalibrationFiles.Add(GetColorDir() + "\\color-config\\calibration");
            _mColorDeviceCalibrationFiles.Add(GetColorDir() + "\\color-config\\ils_conversion");
        }

        private void InitMediaPackFiles()
        {
            _mMediaPackFiles.Add(GetColorDir() + "\\mpacks");
        }

        private void InitTpResourceObject()
        {
            // Written with a fixed H: drive, unlike the root-relative paths built through
            // BurHelper.
            _mTpResourceObjects.Add(@"H:\USER\IMODE\INSTALL");
            _mTpResourceObjects.Add(@"H:\USER\IMODE\INSTALL\CHARSET");
            _mTpResourceObjects.Add(@"H:\USER\IMODE\INSTALL\CODEPAGE");
            _mTpResourceObjects.Add(@"H:\USER\IMODE\INSTALL\cmaptabl");
            _mTpResourceObjects.Add(@"H:\USER\IMODE\INSTALL\DBFONTIX");
            _mTpResourceObjects.Add(@"H:\USER\IMODE\INSTALL\DBFONTS");
            _mTpResourceObjects.Add(@"H:\USER\IMODE\INSTALL\OVERLAY");
            _mTpResourceObjects.Add(@"H:\USER\IMODE\INSTALL\PGSEG");
            _mTpResourceObjects.Add(@"H:\USER\IMODE\INSTALL\RESOURCE");
            _mTpResourceObjects.Add(@"H:\USER\IMODE\INSTALL\SBFONT");
            _mTpResourceObjects.Add(@"H:\USER\IMODE\INSTALL\SBFONTIX");
            _mTpResourceObjects.Add(@"H:\USER\pdf\PDFUserResources\Fonts");
            _mTpResourceObjects.Add(@"H:\USER\PCL");
            _mTpResourceObjects.Add(@"H:\USER\PCL\USERFONT");
            _mTpResourceObjects.Add(@"H:\USER\PCL\USERFORMS");
            _mTpResourceObjects.Add(@"H:\USER\PCL\USERMAC");
        }

        private void InitTpSettingsObjects()
        {
            // The same wildcard pattern goes into both lists; GetCreateBackupItems removes it from
            // the fleet group for limited-size backups.
            _mTpSettingObjects.Add(BurHelper.GetOcerootNoDevice() + "\\tpsetups\\setup*.xml");
            _mNetworkUserFiles.Add(BurHelper.GetOcerootNoDevice() + "\\tpsetups\\setup*.xml");
        }

        /// <summary>
        /// Computes once and caches: with PDLROOT set, it is passed through
        /// BurHelper.StripDeviceLetter and prefixed by PDL_ROOTDISK, or by "E:" when that is unset
        /// or empty. Without PDLROOT the fixed "E:\ixvera\repro" is used. Every branch yields a
        /// non-empty string, so later calls reuse the cache.
        /// </summary>
        private string GetPdlDir()
        {
            if (string.IsNullOrEmpty(_mPdlDir))
            {
                var pdlRoot = Environment.GetEnvironmentVariable("PDLROOT");
                if (!string.IsNullOrEmpty(pdlRoot))
                {
                    BurHelper.StripDeviceLetter(ref pdlRoot);
                    Dus.Trace2("PDLROOT: " + pdlRoot);
                    // use PDL_ROOTDISK env variable to determine where pdl files are stored, default="E:"
                    var pdlDisc = Environment.GetEnvironmentVariable("PDL_ROOTDISK");
                    if (string.IsNullOrEmpty(pdlDisc))
                    {
                        pdlDisc = "E:";
                    }
                    Dus.Trace2("PDL_ROOTDISK: " + pdlDisc);
                    _mPdlDir = pdlDisc + pdlRoot;
                }
                else
                {
                    _mPdlDir = @"E:\ixvera\repro";
                }
            }
            Dus.Trace2("mPdlDir: " + _mPdlDir);
            return _mPdlDir;
        }

        /// <summary>
        /// Appends "\cm" to the PDL directory on first use; the result is cached, so the
        /// environment is consulted only once per instance.
        /// </summary>
        private string GetColorDir()
        {
            if (string.IsNullOrEmpty(_mColorDir))
            {
                _mColorDir = GetPdlDir() + "\\cm";
            }
            Dus.Trace2("mColorDir: " + _mColorDir);
            return _mColorDir;
        }

        /// <summary>
        /// Uses List.Remove, which takes out only the first equal entry, so a path present twice
        /// would remain once; items not present are skipped without a trace line.
        /// </summary>
        private void RemoveFromList(ref List<string> currentList, List<string> removeItems)
        {
            foreach (var removeItem in removeItems)
            {
                if (currentList.Remove(removeItem))
                {
                    Dus.Trace2("rm:: " + removeItem);
                }
            }
        }
    }
}
