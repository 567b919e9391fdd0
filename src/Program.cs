using System;
using System.ComponentModel;
using System.Threading;
using SyncInstaller.Controller;

namespace SyncInstaller
{
    /// <summary>
    /// Console start: SyncInstaller.exe [FOLDER]. Installs into FOLDER, or without it into the
    /// folder of the earlier install, printing each progress report.
    /// </summary>
    public static class Program
    {
        public static int Main(string[] args)
        {
            var configuration = Configuration.Instance;
            configuration.ApplicationFilesLocation = args.Length > 0 ? args[0] : Configuration.GetExistingApplicationFilesLocation();
            configuration.InstallWorker.ProgressChanged += (sender, e) =>
            {
                var progress = (Configuration.WorkerProgress) e.UserState;
                Console.WriteLine($"{e.ProgressPercentage,3}% {progress.StepMajor} | {progress.StepMinor}");
            };

            var result = Install(configuration).Result;
            Console.WriteLine(result.Passed ? "Install passed." : "Install failed: " + result.Message);
            return result.Passed ? 0 : 1;
        }

        /// <summary>
        /// Runs InstallWorker and waits for RunWorkerCompleted. The worker's events are raised on its
        /// own thread, in the order they are reported, so each report sees the steps of its moment.
        /// </summary>
        public static Configuration.WorkerProgress Install(Configuration configuration)
        {
            Configuration.WorkerProgress progress = null;
            var completed = new ManualResetEventSlim();
            RunWorkerCompletedEventHandler onCompleted = (sender, e) =>
            {
                progress = (Configuration.WorkerProgress) e.Result;
                completed.Set();
            };
            configuration.InstallWorker.RunWorkerCompleted += onCompleted;

            var previousContext = SynchronizationContext.Current;
            SynchronizationContext.SetSynchronizationContext(new WorkerThreadContext());
            configuration.InstallWorker.RunWorkerAsync();
            SynchronizationContext.SetSynchronizationContext(previousContext);

            completed.Wait();
            configuration.InstallWorker.RunWorkerCompleted -= onCompleted;
            return progress;
        }

        private sealed class WorkerThreadContext : SynchronizationContext
        {
            public override void Post(SendOrPostCallback d, object state)
            {
                d(state);
            }
        }
    }
}
