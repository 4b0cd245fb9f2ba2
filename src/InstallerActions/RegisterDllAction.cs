/*
 * Copies the library LibName from LibDirectory into one or two folders named by an environment
 * variable plus resource suffixes, and runs a registration program on each copy. Do handles the
 * first folder always and the second only when it exists, stopping at the first failure. copyLib
 * deletes old copies, copies the library and starts the program with the target path in quotes. It
 * accepts only a zero exit code within about ten seconds.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading;

namespace InstInterface.InstallerActions
{
    public class RegisterDllAction : InstallerAction
    {
        #region Fields
        private string libName;
        private string libDirectory;
        #endregion

        #region Constructors
        public RegisterDllAction()
        {
        }
        #endregion

        #region Properties
        public override string Name
        {
            get { return Resources.RegisterDllAction; }
        }

        public string LibName
        {
            get { return libName; }
            set { libName = value; }
        }

        public string LibDirectory
        {
            get { return libDirectory; }
            set { libDirectory = value; }
        }
        #endregion

        #region Public Methods
        public override bool Do()
        {
            // If the environment variable is unset, GetEnvironmentVariable returns null and only
            // the resource suffix remains as the path.
            string EntryManager = Environment.GetEnvironmentVariable(Resources.KspDllEnvVarialbe) + Resources.EntryManager;
            string AssemblyPatch = Environment.GetEnvironmentVariable(Resources.KspDllEnvVarialbe) + Resources.AssemblyPatch;
            if (!copyLib(EntryManager, LibDirectory, LibName))
            {
                return false;
            }
            if (Directory.Exists(AssemblyPatch))
            {
                if (!copyLib(AssemblyPatch, LibDirectory, LibName))
                {
                    return false;
                }
            }
            return true;
        }
        #endregion

        #region Private Methods
        private bool copyLib(string path, string sourceDir, string libname)
        {
            var libs = new List<string>();
            // LibName serves as a search pattern, so wildcards in it match several files; a
            // missing folder throws here, outside any try, and the exception leaves Do.
            libs.AddRange(Directory.GetFiles(path, libname, SearchOption.TopDirectoryOnly));
            //Delete files
            foreach (string libItem in libs)
            {
                try
                {
                    File.Delete(libItem);
                }
                catch (Exception exc)
                {
                    Logger.Write(string.Empty, exc);
                }
            }
            //Copy lib
            try
            {
                // Paths are joined by plain concatenation, so sourceDir and path must end with a
                // separator.
                File.Copy(sourceDir + libname, path + libname, true);
            }
            catch (Exception exc)
            {
                // The user is shown only the resource message; the exception details go to the
                // log.
                Processor.InstallProcessError(Resources.CopyLibError, string.Empty);
                Logger.Write(Resources.CopyLibProcessExpWarn + exc, exc);
                return false;
            }
            //Run register process
            var psi = new ProcessStartInfo
             {
                 WindowStyle = ProcessWindowStyle.Hidden,
                 FileName = Resources.RegisterLibProcess,
                 UseShellExecute = false,
                 Arguments = Resources.RegisterLibProcessArgs + "\"" + path + libname + "\""
             };
            Process process = null;
            try
            {
                // Process.Start can return null when no new process is started; that case becomes
                // an exception so it shares the error path.
                process = Process.Start(psi);
                if (process == null)
                {
                    throw new Exception(Resources.CunstructLibProcessErr);
                }
            }
            catch (Exception exc)
            {
                Processor.InstallProcessError(Resources.RunRegisterLibWarn, string.Empty);
                Logger.Write(Resources.StartLibProcessExpWarn + exc, exc);
                return false;
            }

            //Wait 10 sec to be ready
            for (int i = 0; i < 10; i++)
            {
                // Sleeps before each check, so an exit is noticed in one-second steps and the wait
                // lasts at most about ten seconds.
                Thread.Sleep(1000);
                if (process.HasExited)
                {
                    break;
                }
            }

            if (!process.HasExited)
            {
                try
                {
                    // A program still running is killed and the step fails, even if it would have
                    // finished later.
                    process.Kill();
                }
                catch (Exception exc)
                {
                    Logger.Write(string.Empty, exc);
                }
                Processor.InstallProcessError(Resources.RegisterLibNotExited, string.Empty);
                Logger.WriteE(Resources.RunRegisterLibWarn);
                return false;
            }
            // Only exit code 0 counts as success.
            if (process.ExitCode != 0)
            {
                Processor.InstallProcessError(Resources.LibProcessExitWarn, string.Empty);
                Logger.WriteE(Resources.LibProcessExitErr + process.ExitCode.ToString());
                return false;
            }
            return true;
        }
        /// <summary>
        /// Copies and registrations are left in place.
        /// </summary>
        public override void Undo()
        {
        }
        #endregion
    }
}
