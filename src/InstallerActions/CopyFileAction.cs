/*
 * Copies one file from FilePath to CopyFilePath, replacing any existing target, and reports
 * progress at the start and end of its range. Undo deletes the target file.
 */
using System;
using System.IO;

namespace InstInterface.InstallerActions
{
    public class CopyFileAction : InstallerAction
    {
        private string _sSourcePath, _sDestinationPath;

        #region Constructors

        public CopyFileAction()
        {
        }

        #endregion

        #region Properties

        public override string Name
        {
            get { return "Копирование файлов"; }
        }

        public string FilePath
        {
            get { return _sSourcePath; }
            set { _sSourcePath = value; }
        }

        public string CopyFilePath
        {
            get { return _sDestinationPath; }
            set { _sDestinationPath = value; }
        }

        #endregion

        #region InstallerAction Members

        public override bool Do()
        {
            try
            {
                Processor.ReportProgress("Копируем файлы...", StartPercent, true);
                // The third argument lets an existing destination be replaced.
                File.Copy(FilePath, CopyFilePath, true);
                Processor.ReportProgress("Файлы успешно скопированы", EndPercent, true);
                return true;
            }
            catch (Exception e)
            {
                // Any failure is logged, reported through the Processor when one is set, and
                // turned into a false result.
                Logger.Write(string.Format("{0} Undo exception: {1}", Name, e), e);
                if (Processor != null)
                {
                    Processor.InstallProcessError("Ошибка при установки " + Name + ".", e.Message);
                }
                return false;
            }
        }

        public override void Undo()
        {
            try
            {
                // The target is deleted whether or not Do copied it, so a file that was already
                // there before Do is removed as well. A failure here is only logged.
                File.Delete(CopyFilePath);
            }
            catch (Exception e)
            {
                Logger.Write(string.Empty, e);
            }
            Processor.ReportProgress("Удалили копию файлов", StartPercent, true);
        }

        #endregion
    }
}
