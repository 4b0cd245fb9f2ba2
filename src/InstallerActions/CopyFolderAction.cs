/*
 * Copies the files of FolderPath into CopyFolderPath and, unless NotCopySubDirectories is set, the
 * files of every subfolder too, filtering each file by name through WhiteList and BlackList. Each
 * file actually copied is recorded in _lsDstPathList, which Undo uses to delete it. A missing
 * source folder is only logged as a warning and still counts as success.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace InstInterface.InstallerActions
{
    public class CopyFolderAction : InstallerAction
    {
        #region Constructors

        public CopyFolderAction()
        {
        }

        #endregion

        #region Properties

        /// <summary>
        ///     Путь к папке откуда копировать.
        /// </summary>
        public string FolderPath
        {
            get { return _sFolderPath; }
            set { _sFolderPath = value; }
        }

        /// <summary>
        ///     Путь к папке куда копировать.
        /// </summary>
        public string CopyFolderPath
        {
            get { return _sDestinationPath; }
            set { _sDestinationPath = value; }
        }

        /// <summary>
        ///     Белый список. Если он заполнен то в папку будут скопированы только файлы перечисленные в нем.
        /// </summary>
        public List<string> WhiteList
        {
            get { return _lsWhiteList; }
            set { _lsWhiteList = value; }
        }

        /// <summary>
        ///Черный список. Все файлы из него будут проигнорированны.
        /// </summary>
        public List<string> BlackList
        {
            get { return _lsBlackList; }
            set { _lsBlackList = value; }
        }

        /// <summary>
        ///     Если файлы из папки назначения будут конфликтовать с копируемыми файлами,то будет происходить перезапись файла на
        ///     копируемый если имеет значение True.
        /// </summary>
        public bool Overwrite
        {
            get { return _bOverwrite; }
            set { _bOverwrite = value; }
        }

        /// <summary>
        ///     Определяет копировать ли подпапки папки.
        /// </summary>
        public bool NotCopySubDirectories
        {
            get { return _bNotCopySubFolders; }
            set { _bNotCopySubFolders = value; }
        }

        #endregion

        // ReSharper disable once InconsistentNaming
        public override string Name
        {
            get { return "Копирование папки"; }
        }

        public override bool Do()
        {
            try
            {
                if (Directory.Exists(FolderPath))
                {
                    Processor.ReportProgress(string.Format("Копируем папку {0} в {1} ...", FolderPath, CopyFolderPath),
                                             StartPercent, true);

                    if(!Directory.Exists(CopyFolderPath))
                    {
                        Directory.CreateDirectory(CopyFolderPath);
                    }

                    // Сохраняем список путей всех скопированных файлов, чтобы потом можно было удалить их при откате
                  _lsDstPathList = new List<string>();

                    //Скопируем файлы
                    foreach (var filePath in Directory.GetFiles(FolderPath))
                    {
                        var fileName = Path.GetFileName(filePath);
                        // Destination paths are built with a backslash separator.
                        var dstPath = string.Format("{0}\\{1}", CopyFolderPath, fileName);

                        // Names are compared by exact, case-sensitive string equality. An empty
                        // WhiteList or BlackList has no effect, and a name that appears in both
                        // lists is skipped.
                        if (WhiteList != null && WhiteList.Count > 0 && !WhiteList.Contains(fileName)) continue;
                        if (BlackList != null && BlackList.Count > 0 && BlackList.Contains(fileName)) continue;

                        // With Overwrite off, a file already at the destination is left alone and
                        // not recorded, so Undo will not delete it.
                        if (!Overwrite && File.Exists(dstPath)) continue;

                        if (File.Exists(filePath))
                        {
                            File.Copy(filePath, dstPath, true);
                            //сохраняем копию в список
                            _lsDstPathList.Add(dstPath);
                        }
                    }

                    // Скопируем папки
                    if (!NotCopySubDirectories)
                    {
                        // Breadth-first walk: the queue starts with the direct subfolders of
                        // FolderPath, and each dequeued folder adds its own subfolders before its
                        // files are copied.
                        Queue<string> queue = new Queue<string>(Directory.GetDirectories(FolderPath));

                        while (queue.Count > 0)
                        {
                            string currentDir = queue.Dequeue();
                            // The foreach body is only the Enqueue line. The braced block below is
                            // a plain block that runs once for each dequeued folder and handles
                            // currentDir itself.
                            foreach (string subDir in Directory.GetDirectories(currentDir))
                                queue.Enqueue(subDir);
                            {
                                // Strips the source prefix to get the folder's path relative to
                                // FolderPath. Example: FolderPath C:\src with currentDir
                                // C:\src\a\b gives a\b, which is then placed under CopyFolderPath.
                                // Replace is case-sensitive and removes every occurrence of the
                                // prefix.
                                string relativeLocation = FolderPath.EndsWith(Path.DirectorySeparatorChar.ToString()) ? currentDir.Replace(FolderPath, string.Empty) : currentDir.Replace(FolderPath + Path.DirectorySeparatorChar, string.Empty);
                                string targetDirectory = Path.Combine(CopyFolderPath, relativeLocation);

                                if (!Directory.Exists(targetDirectory))
                                {
                                    // Created subfolders are not recorded, so Undo does not remove
                                    // them.
                                    Directory.CreateDirectory(targetDirectory);
                                }

                                    //Скопируем файлы
                                foreach (var filePath in Directory.GetFiles(currentDir))
                                {
                                    var fileName = Path.GetFileName(filePath);
                                    var dstPath = string.Format("{0}\\{1}", targetDirectory, fileName);

                                    // The same name filters apply at every depth and match on the
                                    // bare file name only.
                                    if (WhiteList != null && WhiteList.Count > 0 && !WhiteList.Contains(fileName)) continue;
                                    if (BlackList != null && BlackList.Count > 0 && BlackList.Contains(fileName)) continue;

                                    if (!Overwrite && File.Exists(dstPath)) continue;

                                    if (File.Exists(filePath))
                                    {
                                        File.Copy(filePath, dstPath, true);
                                        //сохраняем копию в список
                                        _lsDstPathList.Add(dstPath);
                                    }
                                }
                            }
                        }
                    }
                }
                else
                {
                    Logger.Write(string.Format("{0}: ошибка при копировании, папки {1} не существует!",
                                               Name, FolderPath), Logger.MessageStatus.Warning);
                }

                Processor.ReportProgress(string.Format("Скопировали папку {0} в {1} ...", FolderPath, CopyFolderPath),
                                         EndPercent, true);
                // Also reached when the source folder is missing, so a missing folder never fails
                // the install.
                return true;
            }
            catch (Exception e)
            {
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
                // If Do never reached the copy step, the list is still null. The resulting
                // exception is caught and logged below, and progress is still reported.
                foreach (var str in _lsDstPathList)
                {
                    if (File.Exists(str)) File.Delete(str);
                }

                // The destination is removed only when it is empty. It is not empty if any
                // subfolders were created under it, because those are not deleted here.
                if (Directory.Exists(CopyFolderPath) && 
                    Directory.GetFiles(CopyFolderPath).Length == 0 && 
                    Directory.GetDirectories(CopyFolderPath).Length == 0)
                {
                    Directory.Delete(CopyFolderPath);
                }
            }
            catch (Exception e)
            {
                Logger.Write(string.Empty, e);
            }
            Processor.ReportProgress("Скопированы файлы удалены", StartPercent, true);
        }

        private string _sFolderPath;
        private string _sDestinationPath;
        private List<string> _lsWhiteList;
        private List<string> _lsBlackList;
        private bool _bOverwrite;
        private bool _bNotCopySubFolders;
        private List<string> _lsDstPathList;
    }
}
