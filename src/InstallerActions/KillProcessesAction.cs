/*
 * Ends every running process whose executable lies under WorkingDirectory. Do walks all processes
 * and logs and kills each match. It skips any process whose module path cannot be read or that
 * cannot be killed. Processor must be set, as it is used without a null check.
 */
using System;
using System.Diagnostics;
using System.IO;

namespace InstInterface.InstallerActions
{
    public class KillProcessesAction : InstallerAction
    {
        private string workingDirectory;

        #region Constructors
        public KillProcessesAction()
        {
        }
        #endregion

        #region Properties
        public override string Name
        {
            get { return Resources.KillProcessesAction; }
        }

        public string WorkingDirectory
        {
            get { return workingDirectory; }
            set { workingDirectory = value; }
        }
        #endregion

        #region Public Methods
        public override bool Do()
        {
            try
            {
                Processor.ReportProgress(Resources.KillingProcesses, StartPercent, true);

                Process[] processes = Process.GetProcesses();
                foreach (var process in processes)
                {
                    try
                    {
                        // The trailing separator keeps C:\App from matching C:\App2\x.exe, and the
                        // ordinal comparison is case-sensitive. Reading MainModule throws for
                        // processes this one cannot inspect, which the inner catch logs.
                        if (process.MainModule.FileName.StartsWith(Path.GetFullPath(WorkingDirectory).TrimEnd('\\', '/') + Path.DirectorySeparatorChar, StringComparison.Ordinal))
                        {
                            Logger.Write(Resources.KillProc + process.ProcessName);
                            // Kill does not wait for the process to exit.
                            process.Kill();
                        }
                    }
                    catch (Exception exc)
                    {
                        Logger.Write(string.Empty, exc);
                    }
                }
            }
            catch (Exception exc)
            {
                Logger.Write("Failed on " + Name + ": " + exc, exc);
                Processor.InstallProcessError(Resources.ProcActionError, exc.Message);
                return false;
            }
            return true;
        }

        public override void Undo()
        {
        }
        #endregion
    }
}
