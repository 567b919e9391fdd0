/*
 * Installs the application by unpacking an embedded zip into a chosen folder, registering an event
 * log source, writing the .sync file association and setting a spreadsheet number handling default
 * under HKLM. Callers set ApplicationFilesLocation on the single Instance and run InstallWorker,
 * whose DoWork handler is InstallWork. InstallWork runs the steps in order and reports through a
 * WorkerProgress object that raises a progress event whenever a step label or the step count
 * changes. The outcome goes back through the event's Result as the same WorkerProgress, with
 * Passed and, on failure, the exception text.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using Ionic.Zip;
using Microsoft.Win32;
using Dorlavex.Branding;
using SyncInstaller.Properties;

namespace SyncInstaller.Controller
{
    /// <summary>
    /// A single instance is exposed through Instance. Its private constructor means no other
    /// instances can be made.
    /// </summary>
    public sealed class Configuration
    {
        private const string OPEN_COMMAND_REGISTRY_KEY = @"SOFTWARE\Classes\DorlavexSyncFile\shell\open\command";
        private const string OPEN_COMMAND_SUB_KEY = @"DorlavexSyncFile\shell\open\command";
        private const string SOFTWARE_CLASSES_REGISTRY_KEY = @"SOFTWARE\Classes\";
        private const string SPREADSHEET_NUMBER_COLUMN_HANDLING_SUB_KEY = @"DorlavexSyncFile\DefaultSpreadsheetNumberColumnHandling";
        /// <summary>
        /// Supplies the executable name used to build the install path, the zip name and the open
        /// command.
        /// </summary>
        private static readonly Brand s_brand = new ConstantBrandProvider().GetBrand();

        /// <summary>
        /// Replaced at the start of every InstallWork run and shared by the private step methods,
        /// which update its labels and counts.
        /// </summary>
        private WorkerProgress _progress;

        private Configuration()
        {
            // Progress reporting must be enabled, because BackgroundWorker.ReportProgress throws
            // InvalidOperationException when it is off, and every WorkerProgress update calls it.
            InstallWorker = new BackgroundWorker { WorkerReportsProgress = true };
            // The handler is attached only to the worker created here, so a worker assigned later
            // through the setter has no DoWork handler.
            InstallWorker.DoWork += InstallWork;
        }

        public static Configuration Instance { get; } = new Configuration();

        /// <summary>
        /// Must be set before InstallWorker runs. InstallWork builds its DirectoryInfo from it, and
        /// a null value makes that step throw, which ends in a failed Result.
        /// </summary>
        public string ApplicationFilesLocation { get; set; }
        public BackgroundWorker InstallWorker { get; set; }

        /// <summary>
        /// Looks in HKLM, then HKCU, and any registry error moves on to the next source. With
        /// neither key present, it falls back to c:\ixtetor\Sync.
        /// </summary>
        public static string GetExistingApplicationFilesLocation()
        {
            try
            {
                using (var applicationFilesRegistryKey = Registry.LocalMachine.OpenSubKey(OPEN_COMMAND_REGISTRY_KEY, false))
                {
                    if (applicationFilesRegistryKey != null)
                    {
                        // The open command is "<dir>\<exe>" -o "%1", so the part before the
                        // executable name, less its opening quote, is the folder, trailing backslash
                        // included. An empty value gives "". If the name is absent, the whole command
                        // is returned.
                        return ((string) applicationFilesRegistryKey.GetValue("", "")).Split(new[] {s_brand.Sync.SyncExecutable}, StringSplitOptions.None)[0].TrimStart('"');
                    }
                }
            }
            catch (Exception) {}

            // Same parsing as the HKLM branch, used when the machine-wide key is absent or
            // unreadable.
            try
            {
                using (var applicationFilesRegistryKey = Registry.CurrentUser.OpenSubKey(OPEN_COMMAND_REGISTRY_KEY, false))
                {
                    if (applicationFilesRegistryKey != null)
                    {
                        return ((string) applicationFilesRegistryKey.GetValue("", "")).Split(new[] {s_brand.Sync.SyncExecutable}, StringSplitOptions.None)[0].TrimStart('"');
                    }
                }
            }
            catch (Exception) {}

            return Path.Combine("c:\\", "IXTETOR".ToLower(), "Sync");
        }

        /// <summary>
        /// Returns true only if the key exists under HKLM. Its value is not read, so an existing
        /// key with any value counts as set.
        /// </summary>
        private static bool IsDefaultSpreadsheetNumberColumnHandlingSet()
        {
            using (var classesSubKey = Registry.LocalMachine.OpenSubKey(SOFTWARE_CLASSES_REGISTRY_KEY))
            {
                using (var defaultSpreadsheetNumberColumnHandlingKey = classesSubKey.OpenSubKey(SPREADSHEET_NUMBER_COLUMN_HANDLING_SUB_KEY))
                {
                    return defaultSpreadsheetNumberColumnHandlingKey != null;
                }
            }
        }

        /// <summary>
        /// Creates the key if needed and writes the mode chosen from the previous version as its
        /// default value.
        /// </summary>
        private static void SetUpDefaultSpreadsheetNumberColumnHandling(Version previousSyncVersion)
        {
            using (var classesSubKey = Registry.LocalMachine.OpenSubKey(SOFTWARE_CLASSES_REGISTRY_KEY, true))
            {
                using (var defaultSpreadsheetNumberColumnHandlingKey = classesSubKey.CreateSubKey(SPREADSHEET_NUMBER_COLUMN_HANDLING_SUB_KEY))
                {
                    defaultSpreadsheetNumberColumnHandlingKey.SetValue("", SpreadsheetNumberColumnHandlingFromSyncVersion(previousSyncVersion));
                }
            }
        }

        /// <summary>
        /// The open command written here has the form that GetExistingApplicationFilesLocation
        /// parses back into the install folder, so the two must change together.
        /// </summary>
        private static void SetUpFileAssociationInRegistry(string directoryPath)
        {
            using (var classesSubKey = Registry.LocalMachine.OpenSubKey(SOFTWARE_CLASSES_REGISTRY_KEY, true))
            {
                using (var syncExtensionKey = classesSubKey.CreateSubKey(".sync"))
                {
                    syncExtensionKey.SetValue("", "DorlavexSyncFile");
                }

                using (var defaultIconKey = classesSubKey.CreateSubKey(@"DorlavexSyncFile\DefaultIcon"))
                {
                    defaultIconKey.SetValue("", Path.Combine(directoryPath, "sync.ico"));
                }

                using (var openCommandKey = classesSubKey.CreateSubKey(OPEN_COMMAND_SUB_KEY))
                {
                    openCommandKey.SetValue("", "\"" + Path.Combine(directoryPath, s_brand.Sync.SyncExecutable) + "\" -o \"%1\"");
                }
            }
        }

        /// <summary>
        /// No previous install, or a previous version of 8.0.5 or later, gives "Decimal". For
        /// example, 8.0.4 gives "Text", while 8.0.5 and 9.1 give "Decimal".
        /// </summary>
        private static string SpreadsheetNumberColumnHandlingFromSyncVersion(Version previousSyncVersion)
        {
            if (previousSyncVersion == null || previousSyncVersion >= new Version(8, 0, 5))
            {
                return "Decimal";
            }
            return "Text";
        }

        private void CopyAndExtractFilePackage(DirectoryInfo directory)
        {
            _progress.StepMinor = "Copying file package to destination directory.";
            // The zip is named after the executable with its extension changed, so an executable
            // "X.exe" gives "X.zip" inside the target folder.
            var zipFilePath = Path.Combine(directory.FullName, Path.ChangeExtension(s_brand.Sync.SyncExecutable, "zip"));
            File.WriteAllBytes(zipFilePath, Resources.SyncZIP);
            // This method adds three minor steps in total: here, one in ExtractZipFile and one in
            // DeleteZipFile.
            _progress.NumCompletedMinorSteps++;

            ExtractZipFile(directory, zipFilePath);
            DeleteZipFile(zipFilePath);
        }

        private void CreateWindowsEventSource()
        {
            // Skipped when the "Sync" source already exists, so reinstalling does not try to
            // create it again.
            if (!EventLog.SourceExists("Sync"))
            {
                _progress.StepMinor = "Creating Windows Event Viewer source for logging Sync errors";
                EventLog.CreateEventSource("Sync", "Application");
            }
        }

        private void DeleteZipFile(string zipFilePath)
        {
            _progress.StepMinor = "Cleaning up zip file.";
            new FileInfo(zipFilePath).Delete();
            _progress.NumCompletedMinorSteps++;
        }

        private void ExtractZipFile(DirectoryInfo directory, string zipFilePath)
        {
            _progress.StepMinor = "Extracting files from zip file.";
            using (var zipFile = ZipFile.Read(zipFilePath))
            {
                // Entries are copied to a list first, and each file overwrites any existing file
                // of the same name without prompting.
                foreach (var file in zipFile.Entries.ToList())
                {
                    file.Extract(directory.FullName, ExtractExistingFileAction.OverwriteSilently);
                }
            }
            _progress.NumCompletedMinorSteps++;
        }

        private Version GetPreviousSyncVersion()
        {
            // Checks the chosen folder first and then the folder recorded in the registry. It
            // returns null when neither folder contains the executable or the file has no version.
            var syncApplicationFile = Path.Combine(ApplicationFilesLocation, s_brand.Sync.SyncExecutable);
            if (!File.Exists(syncApplicationFile))
            {
                syncApplicationFile = Path.Combine(GetExistingApplicationFilesLocation(), s_brand.Sync.SyncExecutable);
            }
            if (!File.Exists(syncApplicationFile))
            {
                return null;
            }
            var syncVersion = FileVersionInfo.GetVersionInfo(syncApplicationFile).FileVersion;
            // A version string that Version cannot parse throws here, and InstallWork's catch then
            // reports the install as failed.
            return syncVersion == null ? null : new Version(syncVersion);
        }

        private void InstallWork(object sender, DoWorkEventArgs e)
        {
            _progress = new WorkerProgress(InstallWorker);
            try
            {
                // Read before anything is written, so a key created later in this run does not
                // count as pre-existing.
                var isDefaultSpreadsheetNumberColumnHandlingSet = IsDefaultSpreadsheetNumberColumnHandlingSet();

                _progress.StepMajor = "Unpacking files";
                _progress.StepMinor = "Checking if destination directory exists.";
                var directoryInfo = new DirectoryInfo(ApplicationFilesLocation);
                if (!directoryInfo.Exists)
                {
                    _progress.StepMinor = "Creating destination directory.";
                    directoryInfo.Create();
                }
                _progress.NumCompletedMinorSteps++;

                // The old version is read only when the default is unset, and before extraction,
                // because the package unpacks into the same folder and may replace the executable
                // it is read from.
                var previousSyncVersion = isDefaultSpreadsheetNumberColumnHandlingSet ? null : GetPreviousSyncVersion();

                var directoryPath = directoryInfo.FullName;

                CopyAndExtractFilePackage(directoryInfo);
                // Counting the increments so far gives 5 of 10. The later ones bring this to 8
                // before the count is forced to 10, so the bar shows 80% and then jumps to 100%.
                _progress.NumCompletedMinorSteps++;

                CreateWindowsEventSource();
                _progress.NumCompletedMinorSteps++;

                _progress.StepMajor = "Setting up .sync File Association";
                SetUpFileAssociationInRegistry(directoryPath);

                _progress.NumCompletedMinorSteps++;

                if (!isDefaultSpreadsheetNumberColumnHandlingSet)
                {
                    _progress.StepMajor = $"Setting default spreadsheet number column handling to '{SpreadsheetNumberColumnHandlingFromSyncVersion(previousSyncVersion)}'";
                    SetUpDefaultSpreadsheetNumberColumnHandling(previousSyncVersion);
                }

                _progress.NumCompletedMinorSteps++;

                _progress.Result.Passed = true;
                // Setting the count to NumMinorSteps sends a final 100% report no matter how many
                // increments ran.
                _progress.NumCompletedMinorSteps = _progress.NumMinorSteps;
                e.Result = _progress;
            }
            catch (Exception ex)
            {
                // Any failing step stops the remaining steps. The steps already done are not
                // undone, and the caller receives Passed false with the full exception text.
                Console.Error.WriteLine(ex);
                _progress.Result.Passed = false;
                _progress.Result.Message = ex.ToString();
                e.Result = _progress;
            }
        }

        public class Result
        {
            public string Message { get; set; }
            public bool Passed { get; set; }
        }

        /// <summary>
        /// Every setter that changes a label or the completed count immediately raises a progress
        /// event carrying this object, so the handler can read StepMajor, StepMinor and Result from
        /// the event's user state.
        /// </summary>
        public class WorkerProgress
        {
            private readonly BackgroundWorker _installWorker;
            private int _numCompletedMinorSteps;
            private string _stepMajor;
            private string _stepMinor;

            public WorkerProgress(BackgroundWorker worker)
            {
                _installWorker = worker;
                // Fixed at 10, although an install run makes 8 increments before the count is
                // forced to the total.
                NumMinorSteps = 10;
                NumCompletedMinorSteps = 0;
                Result = new Result();
            }

            public int NumCompletedMinorSteps
            {
                get { return _numCompletedMinorSteps; }
                set
                {
                    _numCompletedMinorSteps = value;
                    ReportProgress();
                }
            }

            public int NumMinorSteps { get; set; }
            /// <summary>
            /// The count is cast to double so the division is not integer division. For example, 3
            /// of 10 gives 30.
            /// </summary>
            public int PercentageComplete => (int) ((double) NumCompletedMinorSteps/NumMinorSteps*100);
            public Result Result { get; set; }

            public string StepMajor
            {
                get { return _stepMajor; }
                set
                {
                    _stepMajor = value;
                    ReportProgress();
                }
            }

            public string StepMinor
            {
                get { return _stepMinor; }
                set
                {
                    _stepMinor = value;
                    ReportProgress();
                    // Each minor label change pauses the worker thread for half a second, so five
                    // label changes add at least 2.5 seconds.
                    Thread.Sleep(500);
                }
            }

            public void ReportProgress()
            {
                _installWorker.ReportProgress(PercentageComplete, this);
            }
        }
    }
}
