/*
 * Installs a prepared list of files and folders from SourceDir into TargetDir and records each
 * item it creates, so Undo removes only those. Do creates TargetDir if needed, then the
 * DirectoryInfo entries of RelativePathList, then copies its FileInfo entries, then the
 * WithRenameList entries under new names, and can register the results afterwards. Progress rises
 * from StartPercent toward EndPercent as entries are created, and Undo runs it back down as files
 * are deleted. _bSuccess marks a completed copy, so files are unregistered on rollback only in
 * that case.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace InstInterface.InstallerActions
{
    public class CopyFilesAction : InstallerAction
    {
        #region FileWithRename

        /// <summary>
        /// Pairs a source entry, relative to SourceDir, with the file name it gets in TargetDir.
        /// </summary>
        public class FileWithRename
        {
            private FileSystemInfo _fileinfoFile;
            private string _sNewName;

            public FileSystemInfo FileInfo
            {
                get { return _fileinfoFile; }
                set { _fileinfoFile = value; }
            }

            public string NewName
            {
                get { return _sNewName; }
                set { _sNewName = value; }
            }
        }

        #endregion

        public CopyFilesAction()
        {
        }

        // ReSharper disable once InconsistentNaming
        public override string Name
        {
            get { return "Копирование файлов"; }
        }

        public string SourceDir
        {
            get { return _sSourceDir; }
            set { _sSourceDir = value; }
        }

        public List<FileSystemInfo> RelativePathList
        {
            get { return _lsfiRelativePathList; }
            set { _lsfiRelativePathList = value; }
        }

        public List<FileSystemInfo> RelativeMissList
        {
            get { return _lsfiRelativeMissList; }
            set { _lsfiRelativeMissList = value; }
        }

        public List<FileWithRename> WithRenameList
        {
            get { return _lswrWithRenameList; }
            set { _lswrWithRenameList = value; }
        }

        public string TargetDir
        {
            get { return _sTargerDir; }
            set { _sTargerDir = value; }
        }

        public bool NeedRegister
        {
            get { return _bNeedRegister; }
            set { _bNeedRegister = value; }
        }

        /// <summary>
        /// Everything Do created, in creation order. Undo and the registration step both read it.
        /// </summary>
        public List<FileSystemInfo> PathList
        {
            get { return _lsPathList; }
        }

        #region InstallerAction Members

        public override bool Do()
        {
            // Reset at the start so a failed run is not treated as a finished one on Undo.
            _bSuccess = false;

            try
            {
                //создание файлов и папок
                Processor.ReportProgress("Создание файлов и папок...", StartPercent, true);

                var countCreated = 0;

                if (!Directory.Exists(TargetDir))
                {
                    // TargetDir is recorded only when this action created it, so Undo never
                    // deletes a folder that existed before.
                    Directory.CreateDirectory(TargetDir);
                    _lsPathList.Add(new DirectoryInfo(TargetDir));
                }

                //создание папок
                foreach (var elem in RelativePathList)
                {
                    // Folders are made in a first pass so each file's parent exists before the
                    // copy pass. Directories that are already present are neither counted nor
                    // recorded.
                    if (elem is DirectoryInfo)
                    {
                        // Paths are joined from the entry's string form, so entries are expected
                        // to hold paths relative to both SourceDir and TargetDir.
                        var path = TargetDir + "\\" + elem;
                        if (!Directory.Exists(path))
                        {
                            Directory.CreateDirectory(path);
                            countCreated++;
                            // Both passes count against the full list size. Example: StartPercent
                            // 10, EndPercent 50 and 4 entries, with 2 created so far, give 10 +
                            // 2/4 * 40 = 30.
                            _iCurrentPercent = (int) (StartPercent + (double) countCreated/RelativePathList.Count*
                                                      (EndPercent - StartPercent));
                            Processor.ReportProgress(
                                @"Создание файлов и папок..." + path.Replace('/', '\\').Replace(@"\\", "\\"),
                                _iCurrentPercent, false);
                            _lsPathList.Add(new DirectoryInfo(path));
                        }
                    }
                }

                //копирование файлов
                foreach (var elem in RelativePathList)
                {
                    if (elem is FileInfo)
                    {
                        var srcPath = SourceDir + "\\" + elem;
                        var destPath = TargetDir + "\\" + elem;

                        // Если файл из белого списка отсутствует, пропускаем его
                        if (!File.Exists(srcPath) && RelativeMissList.Find(r => r == elem) != null) continue;

                        // A missing source is skipped only when that same FileInfo object is in
                        // RelativeMissList, since == compares references here. Any other missing
                        // file makes File.Copy throw and the action fail.
                        File.Copy(srcPath, destPath, true);
                        countCreated++;
                        _iCurrentPercent = (int) (StartPercent + (double) countCreated/RelativePathList.Count*
                                                  (EndPercent - StartPercent));
                        Processor.ReportProgress(
                            @"Создание файлов и папок..." + elem.Name.Replace('/', '\\').Replace(@"\\", "\\"),
                            _iCurrentPercent, false);
                        // Recorded only after a successful copy, so a file whose copy threw is not
                        // deleted on rollback.
                        _lsPathList.Add(new FileInfo(TargetDir + "\\" + elem));
                    }
                }

                if (WithRenameList != null)
                {
                    foreach (var elem in WithRenameList)
                    {
                        // Entries that are not files, including null ones, are skipped.
                        if (!(elem.FileInfo is FileInfo)) continue;

                        var srcPath = SourceDir + "\\" + elem.FileInfo;
                        var destPath = TargetDir + "\\" + elem.NewName;

                        // Если файл из белого списка отсутствует, пропускаем его
                        if (!File.Exists(srcPath) && RelativeMissList.Find(r => r == elem.FileInfo) != null) continue;

                        File.Copy(srcPath, destPath, true);
                        // Renamed files do not advance the count; each one simply reports
                        // EndPercent.
                        _iCurrentPercent = EndPercent;
                        Processor.ReportProgress(
                            @"Создание файлов и папок..." + elem.FileInfo.Name.Replace('/', '\\').Replace(@"\\", "\\"),
                            _iCurrentPercent, false);
                        _lsPathList.Add(new FileInfo(destPath));
                    }
                }
            }
            catch (Exception e)
            {
                Logger.Write("Ошибка в " + Name + ": " + e, e);
                // Items created before the failure stay in PathList for Undo, and _bSuccess stays
                // false.
                Processor.InstallProcessError("Ошибка при создании файлов и папок", e.Message);
                return false;
            }

            _bSuccess = true;
            Processor.ReportProgress("Установка файлов завершена.", EndPercent, true);

            if (NeedRegister)
            {
                // Registration gets EndPercent as both bounds, because the copy has already used
                // the whole range. If it returns false the action fails, with the files left in
                // place for Undo.
                if (!RegisterFiles(PathList, EndPercent, EndPercent))
                {
                    return false;
                }
            }

            return true;
        }

        public override void Undo()
        {
            if (_bSuccess)
            {
                UnRegisterFiles(PathList);
            }

            // Пока запись в журнал не сделана, откатывать установку нечего
            if (PathList == null || PathList.Count == 0) return;
            // Undo's progress starts from where Do last reported, so a partial run rolls back only
            // the part of the bar it filled.
            EndPercent = _iCurrentPercent;

            //Удаление списка файлов
            var fileList =
                new List<FileInfo>(from info in PathList where info is FileInfo select (FileInfo) info);
            for (var i = 0; i < fileList.Count; i++)
            {
                try
                {
                    File.Delete(fileList[i].FullName);
                }
                catch (Exception e)
                {
                    Logger.Write("Ошибка в " + Name + ": " + e, e);
                }
                // Counts down linearly from EndPercent to StartPercent. Example: 10..50 with 5
                // files reports 50 at i = 0, 40 at i = 1 and 10 at i = 4. A single file reports
                // StartPercent.
                _iCurrentPercent = fileList.Count > 1
                                       ? (int) (StartPercent + (double) ((EndPercent - StartPercent)*(fileList.Count - 1 - i))/
                                                (fileList.Count - 1))
                                       : StartPercent;
                Processor.ReportProgress("Удаляем файл " + Path.GetFileName(fileList[i].Name) + ".", _iCurrentPercent,
                                         false);
            }

            //Удаление директорий
            var dirList =
                new List<DirectoryInfo>(from info in PathList where info is DirectoryInfo select (DirectoryInfo) info);
            // An ordinal descending sort, so children are deleted before their parent folder.
            dirList.Sort((d1, d2) => String.Compare(d2.FullName, d1.FullName, StringComparison.Ordinal));
            for (var i = 0; i < dirList.Count; i++)
            {
                try
                {
                    // Without recursion only empty folders are removed. A folder that still holds
                    // other content stays, and the error is logged.
                    Directory.Delete(dirList[i].FullName);
                }
                catch (Exception e)
                {
                    Logger.Write("Ошибка в " + Name + ": " + e, e);
                }
            }
            Processor.ReportProgress("Завершение удаления файлов", StartPercent, true);
        }

        #endregion

        private readonly List<FileSystemInfo> _lsPathList = new List<FileSystemInfo>();
        private int _iCurrentPercent;
        private bool _bSuccess;
        private string _sSourceDir;
        private List<FileSystemInfo> _lsfiRelativePathList;
        private List<FileSystemInfo> _lsfiRelativeMissList;
        private List<FileWithRename> _lswrWithRenameList;
        private string _sTargerDir;
        private bool _bNeedRegister;
    }
}
