/*
 * Runs the installer end to end the way the console does: each test sets the shared singleton's
 * target folder, calls Program.Install, and then reads back the files, the values under the
 * machine's Classes key and the event log. Every test gets a fresh folder under one per-run temp
 * folder. The constructor removes both file-type keys, so no earlier test's registration reaches
 * the next. Progress percentages are gathered by a handler that each test instance attaches and
 * detaches, because the worker is shared and would otherwise keep calling handlers of earlier
 * instances.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Microsoft.Win32;
using SyncInstaller.Controller;
using Xunit;

namespace SyncInstaller.Tests
{
    /// <summary>
    /// Runs the install as Program does, against Mono's registry and event log. The tests share the
    /// singleton and the registry, so they stay in this one class, which xunit runs one test at a time.
    /// </summary>
    public class ConfigurationTests : IDisposable
    {
        private const string CLASSES_KEY = @"SOFTWARE\Classes\";
        private const string OPEN_COMMAND_KEY = CLASSES_KEY + @"DorlavexSyncFile\shell\open\command";
        /// <summary>
        /// Static, so the static constructor and every instance share one folder; the GUID keeps
        /// repeated runs apart.
        /// </summary>
        private static readonly string s_runFolder = Path.Combine(Path.GetTempPath(), "SyncInstaller.Tests", Guid.NewGuid().ToString("N"));

        private readonly List<int> _percentages = new List<int>();
        private readonly string _testFolder = Path.Combine(s_runFolder, Guid.NewGuid().ToString("N"));
        private readonly string _installFolder;

        /// <summary>
        /// Runs once, before any instance exists, so it comes ahead of the constructor's first
        /// registry call.
        /// </summary>
        static ConfigurationTests()
        {
            // Mono fixes the registry's folder at its first use, so this run gets one of its own.
            Environment.SetEnvironmentVariable("MONO_REGISTRY_PATH", Path.Combine(s_runFolder, "registry"));
        }

        public ConfigurationTests()
        {
            _installFolder = Path.Combine(_testFolder, "My Sync");
            Directory.CreateDirectory(_testFolder);
            // The event log lives inside the test folder, so Dispose removes the event source that
            // the install creates along with everything else.
            Environment.SetEnvironmentVariable("MONO_EVENTLOG_TYPE", "local:" + Path.Combine(_testFolder, "eventlog"));
            using (var classesKey = Registry.LocalMachine.CreateSubKey(CLASSES_KEY))
            {
                // Passing false makes a missing key a no-op instead of an exception, which the
                // first test of a run needs.
                classesKey.DeleteSubKeyTree("DorlavexSyncFile", false);
                classesKey.DeleteSubKeyTree(".sync", false);
            }
            Configuration.Instance.InstallWorker.ProgressChanged += RecordProgress;
        }

        public void Dispose()
        {
            Configuration.Instance.InstallWorker.ProgressChanged -= RecordProgress;
            Directory.Delete(_testFolder, true);
        }

        [Fact]
        public void InstallIntoNewFolderUnpacksSyncAndRegistersIt()
        {
            var progress = Install(_installFolder);

            Assert.True(progress.Result.Passed, progress.Result.Message);
            // Ordinal ordering puts "Sync.exe" before "sync.ico" because uppercase S sorts before
            // lowercase s; without it the listing order would not be fixed.
            Assert.Equal(new[] {"Sync.exe", "sync.ico"}, Directory.GetFiles(_installFolder).Select(Path.GetFileName).OrderBy(name => name, StringComparer.Ordinal));
            // Checks that no zip is left anywhere under the test folder after the install.
            Assert.Empty(Directory.GetFiles(_testFolder, "*.zip", SearchOption.AllDirectories));
            Assert.Equal("DorlavexSyncFile", ClassesValue(".sync"));
            Assert.Equal(Path.Combine(_installFolder, "sync.ico"), ClassesValue(@"DorlavexSyncFile\DefaultIcon"));
            Assert.Equal("\"" + Path.Combine(_installFolder, "Sync.exe") + "\" -o \"%1\"", ClassesValue(@"DorlavexSyncFile\shell\open\command"));
            // The location read back ends with a separator, in the same form as the other tests
            // expect from an open command.
            Assert.Equal(_installFolder + Path.DirectorySeparatorChar, Configuration.GetExistingApplicationFilesLocation());
            Assert.Equal("Decimal", ClassesValue(@"DorlavexSyncFile\DefaultSpreadsheetNumberColumnHandling"));
            Assert.True(EventLog.SourceExists("Sync"));
            Assert.All(_percentages, percentage => Assert.InRange(percentage, 0, 100));
            // The last report must be exactly 100, so progress ends complete.
            Assert.Equal(100, _percentages.Last());
        }

        /// <summary>
        /// The earlier Sync.exe stands in the install folder itself, or in another folder that is
        /// found from the open command. A rerun keeps the stored value, though the new Sync.exe has no version.
        /// </summary>
        [Theory]
        [InlineData("8.0.4", "Earlier", "Text")]
        [InlineData("8.0.5", "My Sync", "Decimal")]
        public void HandlingFollowsTheEarlierSyncVersionAndIsKeptOnRerun(string earlierVersion, string earlierFolderName, string expectedHandling)
        {
            // The trailing separator matches the form read from the open command. For "My Sync"
            // this is the install folder itself.
            var earlierFolder = Path.Combine(_testFolder, earlierFolderName) + Path.DirectorySeparatorChar;
            WriteSyncExecutable(earlierFolder, earlierVersion);
            using (var openCommandKey = Registry.LocalMachine.CreateSubKey(OPEN_COMMAND_KEY))
            {
                // Unquoted, unlike the command the install writes, so the earlier location is also
                // found from a bare path.
                openCommandKey.SetValue("", Path.Combine(earlierFolder, "Sync.exe") + " -o \"%1\"");
            }

            Assert.True(Install(_installFolder).Result.Passed);
            Assert.Equal(expectedHandling, ClassesValue(@"DorlavexSyncFile\DefaultSpreadsheetNumberColumnHandling"));

            // On this second run the open command already points at the new install, yet the
            // stored value must stay the same.
            Assert.True(Install(_installFolder).Result.Passed);
            Assert.Equal(expectedHandling, ClassesValue(@"DorlavexSyncFile\DefaultSpreadsheetNumberColumnHandling"));
        }

        [Fact]
        public void ExistingLocationComesFromMachineThenUserThenFallback()
        {
            // With no open command in either hive, the fallback is returned; Path.Combine gives
            // the platform's separator.
            Assert.Equal(Path.Combine("c:\\", "ixtetor", "Sync"), Configuration.GetExistingApplicationFilesLocation());
            try
            {
                using (var userKey = Registry.CurrentUser.CreateSubKey(OPEN_COMMAND_KEY))
                {
                    userKey.SetValue("", "/user/Sync/Sync.exe -o \"%1\"");
                }
                Assert.Equal("/user/Sync/", Configuration.GetExistingApplicationFilesLocation());

                // Once both hives hold a command, the machine value takes precedence over the user
                // value.
                using (var machineKey = Registry.LocalMachine.CreateSubKey(OPEN_COMMAND_KEY))
                {
                    machineKey.SetValue("", "/machine/Sync/Sync.exe -o \"%1\"");
                }
                Assert.Equal("/machine/Sync/", Configuration.GetExistingApplicationFilesLocation());
            }
            finally
            {
                // Only the user hive is cleaned here; the machine key is removed by the next
                // test's constructor.
                Registry.CurrentUser.DeleteSubKeyTree(CLASSES_KEY + "DorlavexSyncFile", false);
            }
        }

        [Fact]
        public void InstallIntoAnExistingFileFailsWithTheError()
        {
            // A file at the install path blocks the folder, and the failure must come back as a
            // result naming the path rather than as an exception.
            File.WriteAllText(_installFolder, "");

            var progress = Install(_installFolder);

            Assert.False(progress.Result.Passed);
            Assert.Contains(_installFolder, progress.Result.Message);
        }

        private static object ClassesValue(string subKey)
        {
            using (var key = Registry.LocalMachine.OpenSubKey(CLASSES_KEY + subKey))
            {
                // A missing key yields null; the empty name reads the key's default value.
                return key?.GetValue("");
            }
        }

        /// <summary>
        /// Reuses Program.Install, so each test waits for RunWorkerCompleted just as the console
        /// does.
        /// </summary>
        private static Configuration.WorkerProgress Install(string folder)
        {
            Configuration.Instance.ApplicationFilesLocation = folder;
            return Program.Install(Configuration.Instance);
        }

        /// <summary>
        /// Compiles an empty Sync.exe whose file version is the given one, with Mono's C# compiler.
        /// </summary>
        private static void WriteSyncExecutable(string folder, string fileVersion)
        {
            Directory.CreateDirectory(folder);
            var source = Path.Combine(folder, "Sync.cs");
            File.WriteAllText(source, $"[assembly: System.Reflection.AssemblyFileVersion(\"{fileVersion}\")] class Sync {{ static void Main() {{}} }}");
            // mcs runs directly without the shell, and a nonzero exit code stops the test before
            // any install starts.
            using (var compiler = Process.Start(new ProcessStartInfo("mcs", $"-out:\"{Path.Combine(folder, "Sync.exe")}\" \"{source}\"") {UseShellExecute = false}))
            {
                compiler.WaitForExit();
                Assert.Equal(0, compiler.ExitCode);
            }
        }

        private void RecordProgress(object sender, System.ComponentModel.ProgressChangedEventArgs e)
        {
            // Reports arrive in the order they are raised, so the list's last entry is the final
            // report.
            _percentages.Add(e.ProgressPercentage);
        }
    }
}
