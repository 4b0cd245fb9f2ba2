/*
 * Builds native images of a set of libraries by running a bundled ngen executable over them. Do
 * queues four steps in a CompositeAction: write the executable from a resource into TempNgenDir,
 * extract the library archive into a subfolder, run the executable once per extracted file, and
 * start a thread that deletes TempNgenDir. The steps share only TempNgenDir and
 * ArchiveResourceDll, which fix where the executable and libraries are written and looked up. Undo
 * removes the temporary folder.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;

namespace InstInterface.InstallerActions
{
    public class InstallDllAction : InstallerAction
    {
        #region Fields
        /// <summary>
        /// Runs the queued steps in order and receives this action's Product, Processor and
        /// progress range.
        /// </summary>
        private readonly CompositeAction actions = new CompositeAction();
        /// <summary>
        /// If left empty, Do sets it to a folder under the user's temp path.
        /// </summary>
        public string TempNgenDir;
        public string ArchiveResourceNgen = @"NGen.Install";
        public string ArchiveResourceDll = @"Libs";
        #endregion

        #region Constructors
        public InstallDllAction()
        {
        }
        #endregion

        #region Properties
        public override string Name
        {
            get { return Resources.NgenInstallDllAction; }
        }
        #endregion

        #region Public Methods
        public override bool Do()
        {
            if (string.IsNullOrEmpty(TempNgenDir))
            {
                TempNgenDir = Path.Combine(Path.GetTempPath(), Resources.NgenDirName);
            }
            actions.Actions.Add(new CustomAction { CustomName = Resources.CADWriteNgenFile, DoFunc = DoCADWriteNgenFile });
            // The archive resource name doubles as the extraction subfolder name, which
            // DoCADExecuteNgenAction scans.
            actions.Actions.Add(new ExtractFilesAction { ArchiveResource = ArchiveResourceDll, Overwrite = true, TargetDir = Path.Combine(TempNgenDir, ArchiveResourceDll) });
            actions.Actions.Add(new CustomAction { CustomName = Resources.CADExecuteNgenAction, DoFunc = DoCADExecuteNgenAction });
            actions.Actions.Add(new CustomAction { CustomName = Resources.CADdeleteNgenCacheAction, DoFunc = DoCADdeleteTempNgenCache });

            actions.Product = Product;
            actions.Processor = Processor;
            actions.StartPercent = StartPercent;
            actions.EndPercent = EndPercent;
            return actions.Do();
        }

        /// <summary>
        /// Removes the whole temporary folder with the executable and extracted libraries; errors
        /// are logged and otherwise ignored.
        /// </summary>
        public override void Undo()
        {
            try
            {
                if (Directory.Exists(TempNgenDir))
                {
                    Directory.Delete(TempNgenDir, true);
                }
            }
            catch (Exception exc)
            {
                Logger.Write(string.Empty, exc);
            }
        }
        #endregion

        #region Private Methods
        private bool DoCADWriteNgenFile()
        {
            try
            {
                //Extract ngen
                byte[] buffer = ResourcesProvider.GetResource(ArchiveResourceNgen);
                // DoCADExecuteNgenAction looks for the executable at Path.Combine(TempNgenDir,
                // NgenExeName), so this format must yield that same path.
                var ngenPath = string.Format(Resources.NgenPathFormat, TempNgenDir, Resources.NgenExeName);
                if (!Directory.Exists(TempNgenDir))
                {
                    Directory.CreateDirectory(TempNgenDir);
                }
                File.WriteAllBytes(ngenPath, buffer);
            }
            catch (Exception exc)
            {
                Logger.Write(string.Format(Resources.SaveNgenAssemblyErrorFormat, exc), exc);
            }
            // Errors are only logged; a missing executable is caught by the next step, which then
            // returns false.
            return true;
        }

        private bool DoCADExecuteNgenAction()
        {
            Process ngec;
            string ngen = Path.Combine(TempNgenDir, Resources.NgenExeName);
            string dir = Path.Combine(TempNgenDir, ArchiveResourceDll);
            // Either being missing means an earlier step failed, so nothing is run and the
            // composite receives false.
            if (!Directory.Exists(dir) || !File.Exists(ngen))
            {
                return false;
            }
            // Only top-level files are processed; a failure for one file is logged and the loop
            // goes on, so once this point is reached the step returns true.
            foreach (string fileName in Directory.GetFiles(dir))
            {
                try
                {
                    ProcessStartInfo psi = new ProcessStartInfo
                     {
                         FileName = ngen,
                         Arguments = string.Format(Resources.NgenArgsFormat, fileName),
                         CreateNoWindow = true,
                         UseShellExecute = false,
                         RedirectStandardOutput = true
                     };
                    ngec = new Process { StartInfo = psi };
                    if (Processor != null)
                    {
                        // Progress stays at StartPercent for every file; only the message changes.
                        Processor.ReportProgress(string.Format(Resources.NgenReportFormat, Path.GetFileName(fileName)),
                                                 StartPercent, false);
                    }

                    ngec.Start();
                    // Standard output is read to its end before waiting, so a child filling the
                    // redirected output pipe is never left blocked.
                    string output = string.Empty;
                    try
                    {
                        output = new StreamReader(ngec.StandardOutput.BaseStream).ReadToEnd();
                    }
                    catch (Exception exc)
                    {
                        Logger.Write(string.Empty, exc);
                    }
                    ngec.WaitForExit();

                    if (ngec.ExitCode != 0)
                    {
                        Logger.WriteE(string.Format(Resources.NgenExitCodeErrorFormat, fileName, output));
                    }
                }
                catch (Exception e)
                {
                    Logger.Write(string.Format(Resources.NgenExitCodeErrorFormat, fileName, e), e);
                }
            }
            return true;
        }

        private bool DoCADdeleteTempNgenCache()
        {
            // The deletion runs on its own thread so the step does not wait for it; a new Thread
            // is a foreground thread by default, so the process stays alive until the deletion
            // ends.
            Thread worker = new Thread(DeleteTempNgenCache);
            worker.Start();
            return true;
        }

        private void DeleteTempNgenCache()
        {
            //Delete ngen dir
            try
            {
                if (Directory.Exists(TempNgenDir))
                {
                    Directory.Delete(TempNgenDir, true);
                }
            }
            catch (Exception exc)
            {
                Logger.Write(string.Empty, exc);
            }
        }
        #endregion
    }
}
