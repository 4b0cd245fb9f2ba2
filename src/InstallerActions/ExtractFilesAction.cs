/*
 * Unpacks a zip archive, read from a file path or from an embedded resource, into TargetDir, and
 * records each folder it creates and each file it writes in PathList. Do walks the entries in
 * order and checks that each resolved path stays under TargetDir. It reports progress between
 * StartPercent and EndPercent and stops early when the user aborts. After a complete run it can
 * hand PathList to RegisterFiles. Undo unregisters the list if that run completed, then deletes
 * the recorded files and, deepest first, the recorded folders.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;

namespace InstInterface.InstallerActions
{
    public class ExtractFilesAction : InstallerAction
    {
        #region Fields
        /// <summary>
        /// Percent last reported for a file; Undo takes it as the top of its own countdown, so
        /// deletion progress starts where extraction stopped.
        /// </summary>
        private int beforePercent;
        /// <summary>
        /// Set only after every entry was processed without error or abort; Undo unregisters files
        /// only when it is true, since RegisterFiles can only have run after that point.
        /// </summary>
        private bool fDone;
        private string archivePath;
        private string archiveResource;
        private string targetDir;
        /// <summary>
        /// Folders created and files written by the last Do, in creation order; Undo and
        /// RegisterFiles both read it.
        /// </summary>
        private readonly List<FileSystemInfo> pathList = new List<FileSystemInfo>();
        private bool needRegister;
        private bool filesOnly;
        private bool overwrite;
        private bool fromStream; 
        #endregion

        #region Constructors
        /// <summary>
        /// By default existing files are replaced and a resource archive is loaded as bytes rather
        /// than as a stream.
        /// </summary>
        public ExtractFilesAction()
        {
            Overwrite = true;
            FromStream = false;
        }
        #endregion

        #region Properties
        public override string Name
        {
            get { return Resources.ExtractFilesAction; }
        }

        /// <summary>
        /// When non-empty, this file is opened and ArchiveResource is ignored.
        /// </summary>
        public string ArchivePath
        {
            get { return archivePath; }
            set { archivePath = value; }
        }

        public string ArchiveResource
        {
            get { return archiveResource; }
            set { archiveResource = value; }
        }

        public string TargetDir
        {
            get { return targetDir; }
            set { targetDir = value; }
        }

        public List<FileSystemInfo> PathList
        {
            get { return pathList; }
        }

        public bool NeedRegister
        {
            get { return needRegister; }
            set { needRegister = value; }
        }

        /// <summary>
        /// When true, folder structure is dropped and every file lands directly in TargetDir under
        /// its bare name, so entries sharing a name in different folders end up at one path.
        /// </summary>
        public bool FilesOnly
        {
            get { return filesOnly; }
            set { filesOnly = value; }
        }

        /// <summary>
        /// Without a Processor the action can never be aborted.
        /// </summary>
        private bool IsAborted()
        {
            return (Processor != null && Processor.IsAbortedByUser);
        }

        public bool Overwrite
        {
            get { return overwrite; }
            set { overwrite = value; }
        }

        /// <summary>
        /// Chooses how a resource archive is loaded: true asks ResourcesProvider for a stream,
        /// false loads the whole resource into a MemoryStream.
        /// </summary>
        public bool FromStream
        {
            get { return fromStream; }
            set { fromStream = value; }
        }
        #endregion

        #region Public Methods
        public override bool Do()
        {
            // Only the current run's items may be undone or registered, so the previous run's list
            // is dropped first.
            pathList.Clear();

            //Directory exists to extract
            if (!Directory.Exists(TargetDir))
            {
                Directory.CreateDirectory(TargetDir);
                // Recorded only when created here, so Undo never removes a target folder that
                // existed before.
                PathList.Add(new DirectoryInfo(TargetDir));
            }

            if (IsAborted())
            {
                return false;
            }

            //Report begin extract files
            if (Processor != null)
            {
                Processor.ReportProgress(Resources.ExtractingFiles, StartPercent, true);
            }

            string path;

            //Open resource
            try
            {
                // If GetArchiveStream returns null after its own error report, the ZipArchive
                // constructor throws and the catch below reports a second error.
                using (Stream reader = GetArchiveStream())
                using (ZipArchive archive = new ZipArchive(reader, ZipArchiveMode.Read))
                {
                    int i = 0;
                    // Directory entries have an empty Name, so total counts only files; it is the
                    // progress denominator and is used only inside the file branch, where it
                    // cannot be zero.
                    int total = archive.Entries.Count(a => !string.IsNullOrEmpty(a.Name));
                    int j = 0;

                    //For each entry in archive
                    while (j < archive.Entries.Count)
                    {
                        ZipArchiveEntry entry = archive.Entries[j++];
                        bool isFile = !string.IsNullOrEmpty(entry.Name);

                        //Build path
                        if (!FilesOnly)
                        {
                            path = TargetDir + @"\" + entry.FullName;
                            // IsInsideFolder resolves '..' segments through Path.GetFullPath, so
                            // an entry that climbs out of TargetDir is refused and the whole
                            // extraction fails.
                            if (!IsInsideFolder(path, TargetDir))
                            {
                                throw new IOException("Archive entry is outside the target folder: " + entry.FullName);
                            }

                            //Create folders
                            if (!isFile && !Directory.Exists(path))
                            {
                                Directory.CreateDirectory(path);
                                PathList.Add(new DirectoryInfo(path));
                            }
                        }
                        else
                        {
                            // Only the bare file name is kept; for a folder entry it is empty, so
                            // the path is TargetDir plus a separator, which passes the check and
                            // is then skipped as a non-file.
                            path = TargetDir + @"\" + entry.Name;
                            if (!IsInsideFolder(path, TargetDir))
                            {
                                throw new IOException("Archive entry is outside the target folder: " + entry.FullName);
                            }
                        }

                        if (isFile)
                        {
                            // Zip entry names use forward slashes; converting them gives one form
                            // of path for the second containment check and for FileInfo.
                            path = path.Replace("/", @"\");
                            if (!IsInsideFolder(path, TargetDir.Replace("/", @"\")))
                            {
                                throw new IOException("Archive entry is outside the target folder: " + entry.FullName);
                            }

                            //Report extracting
                            beforePercent = (int)(StartPercent + ((double)i / total) * (EndPercent - StartPercent));
                            if (Processor != null)
                            {
                                Processor.ReportProgress(Resources.ExtractingFile + Path.GetFileName(path), beforePercent, false);
                            }

                            FileInfo file = new FileInfo(path);
                            // Archives may hold files without separate folder entries, and
                            // FilesOnly skips folder entries entirely, so a missing parent is
                            // created here.
                            string folder = Path.GetDirectoryName(path);
                            if (!Directory.Exists(folder))
                            {
                                Directory.CreateDirectory(folder);
                                PathList.Add(new DirectoryInfo(folder));
                            }

                            // With Overwrite off an existing file is kept and not added to
                            // PathList, so Undo leaves it alone.
                            if (Overwrite || !file.Exists)
                            {
                                using (FileStream writer = file.Create())
                                {
                                    using (Stream entryStream = entry.Open())
                                    {
                                        entryStream.CopyTo(writer);
                                    }
                                }
                                PathList.Add(file);
                            }
                            i++;

                            // Returning inside the using blocks disposes the archive and stream;
                            // fDone stays false, so Undo deletes what was written but does not
                            // unregister.
                            if (IsAborted())
                            {
                                return false;
                            }
                        }
                    }
                    if (IsAborted())
                    {
                        return false;
                    }
                }
            }
            catch (Exception exc)
            {
                Logger.Write("Failed on " + Name + ": " + exc, exc);
                if (Processor != null)
                {
                    Processor.InstallProcessError(Resources.ExtractFilesError, exc.Message);
                }
                return false;
            }

            // Set before registration, so a failed RegisterFiles still lets Undo unregister and
            // delete.
            fDone = true;
            //Report end extract files
            if (Processor != null)
            {
                Processor.ReportProgress(Resources.ExtractFilesEnd, EndPercent, true);
            }
            //Register Files into Registry
            if (NeedRegister && Product != null)
            {
                // Both percents are EndPercent, so registration gets no progress range of its own;
                // its result becomes the result of Do.
                return RegisterFiles(PathList, EndPercent, EndPercent);
            }
            return true;
        }

        /// <summary>
        /// Appending a separator to the normalized folder stops prefix matches on sibling folders:
        /// for folder C:\App, C:\App2\a.dll is outside while C:\app\a.dll is inside, as case is
        /// ignored. The folder itself with a trailing separator counts as inside.
        /// </summary>
        private static bool IsInsideFolder(string path, string folder)
        {
            string root = Path.GetFullPath(folder).TrimEnd('\\', '/') + Path.DirectorySeparatorChar;
            return Path.GetFullPath(path).StartsWith(root, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// ArchivePath wins over ArchiveResource; resource failures are reported here and become a
        /// null return, while a failing file open throws to the caller's catch.
        /// </summary>
        private Stream GetArchiveStream()
        {
            //Try as file
            if (!string.IsNullOrEmpty(ArchivePath))
            {
                return File.OpenRead(ArchivePath);
            }
            //Try as resource
            try
            {
                if (FromStream)
                {
                    return ResourcesProvider.GetStream(ArchiveResource);
                }
                return new MemoryStream(ResourcesProvider.GetResource(ArchiveResource));
            }
            catch (Exception e)
            {
                Logger.Write("Failed on " + Name + ": " + e, e);
                if (Processor != null)
                {
                    Processor.InstallProcessError(Resources.ArchiveResourceError, e.Message);
                }
                return null;
            }
        }

        public override void Undo()
        {
            if (fDone)
            {
                // Runs only after a complete Do; it removes this run's entries from the stored
                // list, not the files themselves.
                UnRegisterFiles(PathList);
            }
            if (PathList == null || PathList.Count == 0)
            {
                return;
            }
            // Turns EndPercent into the top of a descending range from the last extraction percent
            // down to StartPercent, replacing the configured value.
            EndPercent = beforePercent;
            int i;
            List<FileInfo> fileList = new List<FileInfo>(PathList.FindAll(delegate(FileSystemInfo fileInfo) { return (fileInfo is FileInfo); }).Cast<FileInfo>());
            List<DirectoryInfo> dirList = new List<DirectoryInfo>(PathList.FindAll(delegate(FileSystemInfo fileInfo) { return (fileInfo is DirectoryInfo); }).Cast<DirectoryInfo>());
            for (i = 0; i < fileList.Count; i++)
            {
                try
                {
                    File.Delete(fileList[i].FullName);
                }
                catch (Exception e)
                {
                    Logger.Write("Failed on " + Name + ": " + e, e);
                }
                // Counts down: with StartPercent 10, EndPercent 40 and four files, the deletions
                // report 40, 30, 20 and 10; with a single file the formula would divide by zero,
                // so StartPercent is used.
                beforePercent = fileList.Count > 1
                    ? (int)(StartPercent + (double)((EndPercent - StartPercent) * (fileList.Count - 1 - i)) / (fileList.Count - 1))
                    : StartPercent;
                if (Processor != null)
                {
                    Processor.ReportProgress(Resources.DeletingFile + Path.GetFileName(fileList[i].Name) + "...", beforePercent, false);
                }
            }
            // Longest paths first, so deeper folders are deleted before their parents.
            dirList.Sort(delegate(DirectoryInfo info1, DirectoryInfo info2)
            {
                return info2.FullName.Length.CompareTo(info1.FullName.Length);
            });
            for (int j = 0; j < dirList.Count; j++)
            {
                try
                {
                    // Directory.Delete without recursion throws on a folder that still holds
                    // files, such as ones kept because Overwrite was off; the error is logged and
                    // that folder stays.
                    Directory.Delete(dirList[j].FullName);
                }
                catch (Exception e)
                {
                    Logger.Write("Failed on " + Name + ": " + e, e);
                }
            }
        }
        #endregion
    }
}
