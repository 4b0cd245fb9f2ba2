/*
 * Creates .lnk shortcuts through the Windows Script Host COM shell, either on the desktop or in a
 * Programs menu folder named after the product's manufacturer and name. Each shortcut created, and
 * the product folder when this action makes it, is recorded in FileList. Undo reads that list to
 * delete files first and folders after.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace InstInterface.InstallerActions
{
    public class CreateShortcutsAction : InstallerAction
    {
        public CreateShortcutsAction()
        {
        }

        // ReSharper disable once InconsistentNaming
        public override string Name
        {
            get { return "Создание ярлыков"; }
        }

        public List<FileSystemInfo> FileList
        {
            get { return _lsfiFileList; }
        }

        public List<ProductShortcut> ShortcutsForCreate
        {
            get { return _lsldShortcutList; }
            set { _lsldShortcutList = value; }
        }

        public override bool Do()
        {
            try
            {
                // With no shortcut list there is nothing to do, which counts as success.
                if (ShortcutsForCreate == null) return true;
                foreach (var sc in ShortcutsForCreate)
                {
                    // A shortcut whose Destination matches neither checked value is skipped
                    // without notice.
                    if (sc.Destination == ShortcutDestinationEnum.Desctop)
                    {
                        var desktopDir = Environment.GetFolderPath(Environment.SpecialFolder.Desktop);

                        // The Windows Script Host shell object (the WScript.Shell coclass).
                        var shell = new IWshRuntimeLibrary.WshShell();

                        var windowsAppLink = desktopDir + "\\" + (sc.Name + ".lnk");
                        var shortCut = (IWshRuntimeLibrary.IWshShortcut)shell.CreateShortcut(windowsAppLink);

                        shortCut.TargetPath = sc.TargetPath;
                        shortCut.WindowStyle = 1;
                        shortCut.IconLocation = sc.IconLocation;
                        // The working directory is the folder of the target, so the started
                        // program sees its own folder as current.
                        shortCut.WorkingDirectory = Path.GetDirectoryName(sc.TargetPath);
                        shortCut.Save();
                        // Recorded only after Save, so a shortcut that failed to save is not
                        // deleted on rollback.
                        FileList.Add(new FileInfo(windowsAppLink));
                    }

                    if (sc.Destination == ShortcutDestinationEnum.ProgramsMenu)
                    {
                        var progDir = Environment.GetFolderPath(Environment.SpecialFolder.Programs) + "\\"
                                          + Product.ProductDescription.Manufacturer + "\\"
                                          + Product.ProductDescription.Name + "\\";
                        if (!Directory.Exists(progDir))
                        {
                            Directory.CreateDirectory(progDir);
                            // The folder is recorded only when it is created here, so Undo does
                            // not touch a folder that already existed.
                            _lsfiFileList.Add(new DirectoryInfo(progDir));
                        }

                        var shell = new IWshRuntimeLibrary.WshShell();

                        var windowsAppLink = progDir + "\\" + (sc.Name + ".lnk");
                        var shortCut = (IWshRuntimeLibrary.IWshShortcut)shell.CreateShortcut(windowsAppLink);

                        shortCut.TargetPath = sc.TargetPath;
                        shortCut.WindowStyle = 1;
                        shortCut.IconLocation = sc.IconLocation;
                        shortCut.WorkingDirectory = Path.GetDirectoryName(sc.TargetPath);
                        shortCut.Save();
                        FileList.Add(new FileInfo(windowsAppLink));
                    }
                }
            }
            catch (Exception e)
            {
                Logger.Write("Ошибка в " + Name + ": " + e, e);
                // No error is sent to the Processor here. Shortcuts made before the failure stay
                // in FileList for Undo.
                return false;
            }
            return true;
        }

        public override void Undo()
        {
            //Удаление списка файлов
            foreach (var file in FileList.OfType<FileInfo>())
                try
                {
                    File.Delete(file.FullName);
                }
                catch (Exception e)
                {
                    Logger.Write("Ошибка в " + Name + ": " + e, e);
                }
            //Удаление директорий
            foreach (var dir in FileList.OfType<DirectoryInfo>())
                try
                {
                    // Directories go last so the shortcuts inside them are already gone. Without
                    // recursion a folder that still holds other files is not removed, and that is
                    // only logged.
                    Directory.Delete(dir.FullName);
                }
                catch (Exception e)
                {
                    Logger.Write("Ошибка в " + Name + ": " + e, e);
                }
        }

        private readonly List<FileSystemInfo> _lsfiFileList = new List<FileSystemInfo>();
        private List<ProductShortcut> _lsldShortcutList;
    }
}
