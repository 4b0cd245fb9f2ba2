/*
 * Deletes a list of files and then directories as an installer step, reporting progress for each
 * file. Each failure is logged and never stops the step. Undo does nothing, so removed items are
 * not brought back.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace InstInterface.InstallerActions
{
    public class RemoveFilesAction : InstallerAction
    {
        private int currentPercent;
        private List<FileSystemInfo> pathList;

        public RemoveFilesAction()
          : base()
        {
        }

        public override string Name
        {
            get
            {
                return "pathRemove";
            }
        }

        public List<FileSystemInfo> PathList
        {
            get
            {
                return this.pathList;
            }
            set
            {
                this.pathList = value;
            }
        }

        public override bool Do()
        {
            // A null or empty list succeeds at once, without any progress report.
            if (this.PathList == null || this.PathList.Count == 0)
                return true;
            this.currentPercent = this.StartPercent;
            List<FileInfo> fileInfoList = new List<FileInfo>(this.PathList.FindAll(e => e.GetType() == typeof(FileInfo)).Cast<FileInfo>());
            List<DirectoryInfo> directoryInfoList = new List<DirectoryInfo>(this.PathList.FindAll(e => e.GetType() == typeof(DirectoryInfo)).Cast<DirectoryInfo>());
            for (int index = 0; index < fileInfoList.Count; ++index)
            {
                try
                {
                    File.Delete(fileInfoList[index].FullName);
                }
                catch (Exception ex)
                {
                    Logger.Write("info" + Name + "error" + ex.ToString(), ex);
                }
                // Progress runs linearly from StartPercent at the first file to EndPercent at the
                // last. With StartPercent 10, EndPercent 50 and five files, index 2 gives 10 +
                // 40*2/4 = 30. Max(1, ...) lets a single file report StartPercent instead of
                // dividing by zero.
                currentPercent = (int)(StartPercent + (double)((EndPercent - StartPercent) * index) / Math.Max(1, fileInfoList.Count - 1));
                this.Processor.ReportProgress("delList" + Path.GetFileName(fileInfoList[index].Name), this.currentPercent, true);
            }
            // Longest paths come first, so nested folders are deleted before their parents.
            // Directory.Delete without the recursive flag removes only empty folders; a non-empty
            // one is logged and left in place.
            directoryInfoList.Sort((left, right) => right.FullName.Length.CompareTo(left.FullName.Length));
            for (int index = 0; index < directoryInfoList.Count; ++index)
            {
                try
                {
                    Directory.Delete(directoryInfoList[index].FullName);
                }
                catch (Exception ex)
                {
                    Logger.Write("info" + Name + "error" + ex.ToString(), ex);
                }
            }
            this.Processor.ReportProgress("descRemove", this.EndPercent, true);
            return true;
        }

        public override void Undo()
        {
        }
    }
}
