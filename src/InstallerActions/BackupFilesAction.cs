/*
 * Backs up a list of files and folders into a mirror of their paths under BackupDirectory, and can
 * put the files back later. Do copies each file, or only creates the matching folder for a
 * directory entry, and records each success in copyHistory and BackupPathList in the same order.
 * Undo walks copyHistory and moves backed-up files back over their sources. Progress goes through
 * Processor between StartPercent and EndPercent, with Undo reporting from the end back to the
 * start. SourcePathList and BackupDirectory must be set before Do runs.
 */
namespace InstInterface.InstallerActions {
  public class BackupFilesAction : InstallerAction {
    private string backupDirectory;
    private System.Collections.Generic.List<System.IO.FileSystemInfo> sourcePathList;
    /// <summary>
    /// Holds only entries that were created or copied, so Undo never touches sources that were
    /// skipped or whose copy failed.
    /// </summary>
    private readonly System.Collections.Generic.List<BackupFilesAction.FileCopyHistory> copyHistory = new System.Collections.Generic.List<BackupFilesAction.FileCopyHistory>();
    private readonly System.Collections.Generic.List<System.IO.FileSystemInfo> backupPathList = new System.Collections.Generic.List<System.IO.FileSystemInfo>();

    public BackupFilesAction() {
    }

    public override string Name {
      get {
        return StringDecryptor.Get(413692915);
      }
    }

    public string BackupDirectory {
      get {
        return backupDirectory;
      }
      set {
        backupDirectory = value;
      }
    }

    public System.Collections.Generic.List<System.IO.FileSystemInfo> SourcePathList {
      get {
        return sourcePathList;
      }
      set {
        sourcePathList = value;
      }
    }

    /// <summary>
    /// Exposes the list itself, so callers see entries as Do adds them.
    /// </summary>
    public System.Collections.Generic.List<System.IO.FileSystemInfo> BackupPathList {
      get {
        return backupPathList;
      }
    }

    public override bool Do() {
      Processor.ReportProgress(StringDecryptor.Get(413692915), StartPercent, true);
      try {
        for (int index = 0; index < SourcePathList.Count; index++) {
          // A directory entry creates the mirrored folder only; its contents are copied only if
          // they are listed as their own entries.
          if (SourcePathList[index] is System.IO.DirectoryInfo) {
            if (!System.IO.Directory.Exists(SourcePathList[index].FullName)) {
              // A missing source folder is logged as a warning and skipped, not treated as a
              // failure.
              Logger.WriteW(string.Format(StringDecryptor.Get(413692892), Name, SourcePathList[index].FullName));
            } else {
              // The drive prefix, the part of the root before its separator ("C:", nothing for "/"),
              // is dropped so the source tree is rebuilt under the backup folder. For example
              // "C:\a\b.txt" with backup folder "D:\bk" becomes "D:\bk\a\b.txt".
              string backupPath = BackupDirectory + SourcePathList[index].FullName.Remove(0, System.IO.Path.GetPathRoot(SourcePathList[index].FullName).TrimEnd(System.IO.Path.DirectorySeparatorChar).Length);
              if (!System.IO.Directory.Exists(backupPath)) {
                System.IO.Directory.CreateDirectory(backupPath);
              }
              copyHistory.Add(new BackupFilesAction.FileCopyHistory { SourcePath = new System.IO.DirectoryInfo(SourcePathList[index].FullName), BackupPath = new System.IO.DirectoryInfo(backupPath) });
              backupPathList.Add(new System.IO.DirectoryInfo(backupPath));
            }
          } else {
            string sourcePath = SourcePathList[index].FullName;
            string backupPath = BackupDirectory + SourcePathList[index].FullName.Remove(0, System.IO.Path.GetPathRoot(SourcePathList[index].FullName).TrimEnd(System.IO.Path.DirectorySeparatorChar).Length);
            string backupFolder = System.IO.Path.GetDirectoryName(backupPath);
            if (!System.IO.Directory.Exists(backupFolder)) {
              System.IO.Directory.CreateDirectory(backupFolder);
            }
            // A failed copy is logged and skipped, with no history entry and no progress report,
            // and the loop moves on to the next entry.
            try {
              System.IO.File.Copy(sourcePath, backupPath, true);
            } catch (System.Exception copyException) {
              Logger.Write(string.Format(StringDecryptor.Get(413692422), Name, copyException), copyException);
              continue;
            }
            copyHistory.Add(new BackupFilesAction.FileCopyHistory { SourcePath = new System.IO.FileInfo(sourcePath), BackupPath = new System.IO.FileInfo(backupPath) });
            backupPathList.Add(new System.IO.FileInfo(backupPath));
            // Progress is spread by index over Count - 1 steps, at least 1; with StartPercent 10,
            // EndPercent 50 and five entries, index 2 reports 10 + 40 * 2 / 4 = 30.
            Processor.ReportProgress(StringDecryptor.Get(413692528) + System.IO.Path.GetFileName(SourcePathList[index].Name), (int)(StartPercent + (double)((EndPercent - StartPercent) * index) / System.Math.Max(SourcePathList.Count - 1, 1)), false);
          }
        }
      } catch (System.Exception ex) {
        // Any other exception, such as from creating a folder, stops the loop and fails the
        // action; entries recorded before it stay in copyHistory for Undo.
        Logger.Write(StringDecryptor.Get(413692508) + Name + StringDecryptor.Get(413692580) + ex, ex);
        Processor.InstallProcessError(StringDecryptor.Get(413692606), ex.Message);
        return false;
      }
      Processor.ReportProgress(StringDecryptor.Get(413692609), EndPercent, true);
      return true;
    }

    public override void Undo() {
      Processor.ReportProgress(StringDecryptor.Get(413692202), EndPercent, true);
      try {
        foreach (BackupFilesAction.FileCopyHistory history in copyHistory) {
          // The type stored in BackupPath picks the branch; for a folder, only a missing source
          // folder is recreated and nothing is copied back into it.
          if (history.BackupPath is System.IO.DirectoryInfo) {
            if (!history.SourcePath.Exists) {
              System.IO.Directory.CreateDirectory(history.SourcePath.FullName);
            }
          } else {
            string sourceFolder = System.IO.Path.GetDirectoryName(history.SourcePath.FullName);
            if (!System.IO.Directory.Exists(sourceFolder)) {
              System.IO.Directory.CreateDirectory(sourceFolder);
            }
            // File.Move throws if the source path exists, so the source is removed first.
            System.IO.File.Delete(history.SourcePath.FullName);
            // Moving rather than copying means the backup file no longer exists once it is
            // restored.
            System.IO.File.Move(history.BackupPath.FullName, history.SourcePath.FullName);
          }
        }
      } catch (System.Exception ex) {
        // A failure stops the restore partway, so later entries stay unrestored and the closing
        // progress report is skipped.
        Logger.Write(StringDecryptor.Get(413692508) + Name + StringDecryptor.Get(413692580) + ex, ex);
        return;
      }
      Processor.ReportProgress(StringDecryptor.Get(413692211), StartPercent, true);
    }

    /// <summary>
    /// One backup record; Do stores the same FileSystemInfo subtype, FileInfo or DirectoryInfo, in
    /// both paths.
    /// </summary>
    public class FileCopyHistory {
      private System.IO.FileSystemInfo sourcePath;
      private System.IO.FileSystemInfo backupPath;

      public FileCopyHistory() {
      }

      public System.IO.FileSystemInfo SourcePath {
        get {
          return sourcePath;
        }
        set {
          sourcePath = value;
        }
      }

      public System.IO.FileSystemInfo BackupPath {
        get {
          return backupPath;
        }
        set {
          backupPath = value;
        }
      }
    }
  }
}
