/*
 * Runs a program shipped as an embedded resource: Do writes the resource bytes into a temporary
 * folder, starts the file with Parameters, waits for it to exit and checks the exit code. The
 * temporary folder is deleted afterwards whether the run succeeded or not. Processor must be set,
 * as it is used without a null check.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;

namespace InstInterface.InstallerActions
{
    public class InstallProgramAction : InstallerAction
    {
        #region Fields
        private string resourceName;
        private string parameters;
        /// <summary>
        /// Accepted exit codes; when null or empty, any exit code counts as success.
        /// </summary>
        public List<int> SuccessCodes;
        #endregion

        #region Constructors
        public InstallProgramAction()
        {
        }
        #endregion

        #region Properties
        public string ResourceName
        {
            get { return resourceName; }
            set { resourceName = value; }
        }

        public string Parameters
        {
            get { return parameters; }
            set { parameters = value; }
        }

        public override string Name
        {
            get { return Resources.InstallProgramAction; }
        }
        #endregion

        #region Public Methods
        public override bool Do()
        {
            Processor.ReportProgress(Resources.InstallProgramAction, StartPercent, true);
            //Try to create temp dir
            string folder = string.Format(Resources.addFolderToTemp, Path.GetTempPath());
            // This runs before the try, so a failure to create the folder is thrown to the caller
            // instead of reported.
            if (!Directory.Exists(folder))
            {
                Directory.CreateDirectory(folder);
            }
            //Write resource
            try
            {
                byte[] buffer = ResourcesProvider.GetResource(ResourceName);
                string fileName = string.Format(Resources.filearray, folder, ResourceName);
                File.WriteAllBytes(fileName, buffer);
                //Create and run process
                var psi = new ProcessStartInfo {FileName = fileName, Arguments = Parameters};
                int exitCode;
                using (var p = new Process {StartInfo = psi})
                {
                    p.Start();
                    // Blocks with no time limit until the program exits.
                    p.WaitForExit();
                    exitCode = p.ExitCode;
                }
                if (SuccessCodes != null && SuccessCodes.Count > 0)
                {
                    if (!SuccessCodes.Contains(exitCode))
                    {
                        // An exit code outside the list becomes an exception, so it takes the same
                        // failure path as a write or start error.
                        throw new Exception(Resources.bannedExitCodeFormat);
                    }
                }
            }
            catch (Exception e)
            {
                Logger.Write("Failed on " + Name + ": " + e, e);
                Processor.InstallProcessError(Resources.InstallProgramError, e.Message);
                return false;
            }
            finally
            {
                //Try to delete temp files
                try
                {
                    // Runs after both success and failure, and the recursive delete also removes
                    // the written program; a failed delete is only logged and does not change the
                    // result.
                    if (Directory.Exists(folder))
                    {
                        Directory.Delete(folder, true);
                    }
                }
                catch (Exception exc)
                {
                    Logger.Write(Resources.TempFilesError + folder + ": " + exc, exc);
                }
            }
            Processor.ReportProgress(Resources.TempFilesDeleted, EndPercent, true);
            return true;
        }

        public override void Undo()
        {
        }
        #endregion
    }
}
