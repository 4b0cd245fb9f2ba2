/*
 * Reads a product's install folder and its list of installed files and folders from
 * HKEY_CURRENT_USER into PathList. Do opens the product key and takes the install folder value. It
 * then reads the list either from the text file named by the Files subkey's default value or from
 * that subkey's own values. Processor must be set, as it is used without a null check.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Microsoft.Win32;

namespace InstInterface.InstallerActions
{
    public class GetFileListAction : InstallerAction
    {
        private string installDir;
        private string registryPath;
        

        #region Properties
        public override string Name
        {
            get { return Resources.getFilesList; }
        }

        /// <summary>
        /// Holds the result of the last Do and is cleared at the start of each run.
        /// </summary>
        private readonly List<FileSystemInfo> pathList = new List<FileSystemInfo>();
        public List<FileSystemInfo> PathList
        {
            get { return pathList; }
        }

        public string InstallDir
        {
            get { return installDir; }
        }

        public string RegistryPath
        {
            get { return registryPath; }
            set { registryPath = value; }
        }
        #endregion

        #region Constructors
        public GetFileListAction()
        {
            RegistryPath = string.Empty;
        }
        #endregion

        #region Public Methods
        public override bool Do()
        {
            try
            {
                //Report get files list begin
                Processor.ReportProgress(Resources.gettingFileList, StartPercent, true);

                pathList.Clear();
                RegistryKey key;
                // A non-empty RegistryPath replaces the path built from the product's
                // manufacturer, locale, name and version.
                string productRegPath = string.IsNullOrEmpty(RegistryPath) ? (Resources.SoftwareRegPath + Product.ProductDescription.Manufacturer + @"\" + Product.ProductDescription.Locale + @"\" + Product.ProductDescription.Name + @"\" + Product.ProductDescription.Version) : RegistryPath;
                //Open product key
                using (key = Registry.CurrentUser.OpenSubKey(productRegPath, false))
                {
                    //Read install dir from registry
                    installDir = key.GetValue(Resources.InstallRegKeyName) as string;
                }

                //Open files list
                using (key = Registry.CurrentUser.OpenSubKey(productRegPath + @"\" + Resources.FilesRegSubKey, false))
                {
                    // The default value names the list file; a missing key makes OpenSubKey return
                    // null, and the resulting exception ends in the catch below as a failure.
                    string path = key.GetValue(null) as string;
                    if (!string.IsNullOrEmpty(path))
                    {
                        if (File.Exists(path))
                        {
                            string[] lines = File.ReadAllLines(path);
                            // Lines come in pairs as RegisterFiles writes them: a full path, then
                            // a tag line where DirectoryTag marks a folder and any other tag a
                            // file. An odd line count makes lines[i + 1] throw, which fails the
                            // action.
                            for (int i = 0; i < lines.Length; i += 2)
                            {
                                pathList.Add(
                                    ((lines[i + 1] == Resources.DirectoryTag)
                                        ? (FileSystemInfo) new DirectoryInfo(lines[i])
                                        : new FileInfo(lines[i])));
                            }
                            // The list file and its folder are appended after the listed items,
                            // since the file does not list itself.
                            pathList.Add(new DirectoryInfo(Path.GetDirectoryName(path)));
                            pathList.Add(new FileInfo(path));
                        }
                    }
                    else
                    {
                        // Without a list file, each value name is a path and its data is the tag.
                        foreach (string valueName in key.GetValueNames())
                        {
                            pathList.Add(((key.GetValue(valueName) as string == Resources.DirectoryTag)
                                ? (FileSystemInfo) new DirectoryInfo(valueName)
                                : new FileInfo(valueName)));
                        }
                    }
                }
            }
            catch (Exception exc)
            {
                Logger.Write("Failed on " + Name + ": " + exc, exc);
                Processor.InstallProcessError(Resources.InstalFailedMsg + Name + Resources.FailedCommentMsg, exc.Message);
                return false;
            }
            return true;
        }

        /// <summary>
        /// Reading changes nothing, so there is nothing to reverse.
        /// </summary>
        public override void Undo()
        {
        }
        #endregion
    }
}
