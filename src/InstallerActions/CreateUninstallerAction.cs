/*
 * Installs the uninstaller by loading four steps into a CompositeAction held in a field and
 * running it within this action's progress range. The steps extract the uninstall archive into an
 * Uninstall subfolder with registration, replace Uninstall.exe with a copy of Uninstall.dll, copy
 * start.pdb up into the install folder, and register the two resulting files. Keeping the
 * composite in a field lets Undo roll back the steps that ran.
 */
using System.Collections.Generic;
using System.IO;

namespace InstInterface.InstallerActions
{
    public class CreateUninstallerAction : InstallerAction
    {
        private readonly CompositeAction _caUninstallerInstall = new CompositeAction();
        private string _sUninstallResourceName;
        private string _sUninstallDllName;

        public CreateUninstallerAction()
        {
        }

        // ReSharper disable once InconsistentNaming
        public override string Name
        {
            get { return "Создание раздела для деинсталлятора"; }
        }

        public string UninstallResourceName
        {
            get { return _sUninstallResourceName; }
            set { _sUninstallResourceName = value; }
        }

        public string UninstallDllName
        {
            get { return _sUninstallDllName; }
            set { _sUninstallDllName = value; }
        }

        public override bool Do()
        {
            // No separator is inserted after Processor.InstallPath, so it must end with one.
            // Example: InstallPath C:\Prog\ with locale ru, name App and version 1.0 gives
            // C:\Prog\ru\App\1.0.
            var installPath = string.Format(@"{0}{1}\{2}\{3}", Processor.InstallPath, Product.ProductDescription.Locale,
                                            Product.ProductDescription.Name, Product.ProductDescription.Version);
            var extractFilesAction = new ExtractFilesAction
                                         {
                                             ArchiveResource = UninstallResourceName,
                                             NeedRegister = true,
                                             TargetDir = installPath + @"\Uninstall",
                                         };

            var uninstallPath = installPath + @"\Uninstall\Uninstall.exe";

            // StartPercent 80 is a fraction of this action's range and is rescaled by the
            // composite. Example: for a range of 40..60 this step starts at 40 + (int)(20 * 80 /
            // 100.0) = 56. Its undo does nothing.
            var copyCustomAction = new CustomAction
                                       {
                                           CustomName = "Заменяем деинсталлятор деинсталлятором-библиотекой",
                                           StartPercent = 80,
                                           DoFunc = () =>
                                                        {
                                                            try
                                                            {
                                                                // Deleting first and then copying with overwrite
                                                                // replaces the extracted executable. Any failure
                                                                // returns false, which the composite turns into an
                                                                // error report.
                                                                File.Delete(uninstallPath);
                                                                File.Copy(installPath + @"\Uninstall\Uninstall.dll",
                                                                          uninstallPath, true);
                                                            }
                                                            catch
                                                            {
                                                                return false;
                                                            }
                                                            return true;
                                                        },
                                           UndoFunc = () => { return; },
                                       };

            var fileCopyAction = new CopyFileAction
                                     {
                                         FilePath = installPath + @"\Uninstall\start.pdb",
                                         CopyFilePath = installPath + @"\start.pdb"
                                     };

            // Starts at 90 percent of the range and, as the last step, runs to this action's
            // EndPercent.
            var registerFilesAction = new RegisterFilesAction
                                          {
                                              StartPercent = 90,
                                              FileList =
                                                  new List<FileSystemInfo>
                                                      {
                                                          new FileInfo(uninstallPath),
                                                          new FileInfo(installPath + @"\start.pdb")
                                                      },
                                          };

            _caUninstallerInstall.Product = Product;
            _caUninstallerInstall.Processor = Processor;
            _caUninstallerInstall.StartPercent = StartPercent;
            _caUninstallerInstall.EndPercent = EndPercent;
            // Cleared before adding so that a repeated Do does not also run steps from an earlier
            // call.
            _caUninstallerInstall.Actions.Clear();
            _caUninstallerInstall.Actions.Add(extractFilesAction);
            _caUninstallerInstall.Actions.Add(copyCustomAction);
            _caUninstallerInstall.Actions.Add(fileCopyAction);
            _caUninstallerInstall.Actions.Add(registerFilesAction);
            return _caUninstallerInstall.Do();
        }

        public override void Undo()
        {
            // Before any Do the composite has no steps, so Math.Min(0, -1) leaves its loop empty.
            // After a failure it undoes from the failing step back to the first.
            _caUninstallerInstall.Undo();
        }
    }
}
