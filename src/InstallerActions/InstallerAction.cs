/*
 * Defines the base for installer steps: each has a Name, a Do that reports success as a bool, an
 * Undo, and a percent range for progress sent to an optional Processor. RegisterFiles and
 * UnRegisterFiles keep a per-product text file of installed paths, found through a Files subkey
 * under the product's HKEY_CURRENT_USER key. RegisterFiles appends path and tag pairs, creating
 * the file and storing its path on first use. UnRegisterFiles removes pairs for given items and
 * deletes the file when none are left.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Microsoft.Win32;

namespace InstInterface.InstallerActions
{
    public abstract class InstallerAction
    {
        #region Fields
        private IProductInstallInstructionProcessor processor;
        private IProductInstallInstruction product;
        /// <summary>
        /// StartPercent and EndPercent bound the progress a step reports; derived actions read them
        /// and may change them, as ExtractFilesAction.Undo does.
        /// </summary>
        private int startPercent;
        private int endPercent;
        #endregion

        #region Properties
        public abstract string Name { get; }
        #endregion

        #region Public Methods
        public abstract bool Do();

        public abstract void Undo();
        #endregion

        #region Constructors
        protected InstallerAction()
        {
        }
        #endregion

        #region Properties
        public virtual IProductInstallInstructionProcessor Processor
        {
            get { return processor; }
            set { processor = value; }
        }

        public virtual IProductInstallInstruction Product
        {
            get { return product; }
            set { product = value; }
        }

        public int StartPercent
        {
            get { return startPercent; }
            set { startPercent = value; }
        }

        public int EndPercent
        {
            get { return endPercent; }
            set { endPercent = value; }
        }
        #endregion

        #region Protected Methods
        protected bool RegisterFiles(List<FileSystemInfo> pathList, int startPercent, int endPercent)
        {
            try
            {
                //Build product version
                string productVersion = string.Format(Resources.productVersionFormat, Product.ProductDescription.Locale,
                                                      Product.ProductDescription.Name, Product.ProductDescription.Version);
                //Report registring list
                if (Processor != null)
                {
                    Processor.ReportProgress(Resources.RegisterFiles, startPercent, true);
                }
                //Open product key
                RegistryKey productKey =
                    Registry.CurrentUser.OpenSubKey(Resources.SoftwareRegPath + Product.ProductDescription.Manufacturer + @"\" +
                                                     productVersion, true);

                //Store list
                using (productKey)
                {
                    // A null list still counts as success, with nothing stored.
                    if(pathList != null)
                    {
                        // The product key must already exist: OpenSubKey returns null otherwise
                        // and this call throws, which the catch reports as a failure.
                        using (RegistryKey fileListKey = productKey.CreateSubKey(Resources.FilesRegSubKey))
                        {
                            string fileName = fileListKey.GetValue(null) as string;
                            // On first registration the list file goes into a folder built from
                            // Processor.InstallPath and the product description, and its path is
                            // stored as the subkey's default value for later runs and for
                            // GetFileListAction.
                            if (string.IsNullOrEmpty(fileName))
                            {
                                string installDir = Path.GetFullPath(string.Format(Resources.InstallFilesPathFormat,
                                    Processor.InstallPath, Product.ProductDescription.Locale, Product.ProductDescription.Name,
                                    Product.ProductDescription.Version, Resources.FilesName));
                                fileName = Path.Combine(installDir, Resources.DefaultFileListName);

                                if (!Directory.Exists(installDir))
                                {
                                    Directory.CreateDirectory(installDir);
                                }
                                fileListKey.SetValue(null, fileName);
                            }

                            // Appending keeps entries from earlier registrations; each item takes
                            // two lines, its full path and then DirectoryTag or FileTag, the
                            // pairing GetFileListAction and UnRegisterFiles rely on.
                            using (StreamWriter writeFile = File.AppendText(fileName))
                            {
                                foreach (FileSystemInfo item in pathList)
                                {
                                    writeFile.WriteLine(item.FullName);
                                    writeFile.WriteLine(item is DirectoryInfo ? Resources.DirectoryTag : Resources.FileTag);
                                }
                            }
                        }
                    }                    
                }
            }
            catch (Exception e)
            {
                Logger.Write("Failed on " + Name + ": " + e, e);
                if (Processor != null)
                {
                    Processor.InstallProcessError(Resources.RegisterFilesError, e.Message);
                }
                return false;
            }
            if (Processor != null)
            {
                Processor.ReportProgress(Resources.RegisterFilesDone, endPercent, true);
            }
            return true;
        }

        /// <summary>
        /// Errors are only logged and there is no result, so an Undo calling it always goes on to
        /// its own cleanup.
        /// </summary>
        protected void UnRegisterFiles(List<FileSystemInfo> pathList)
        {
            try
            {
                //Build product version
                string productVersion = string.Format(Resources.productVersionFormat, Product.ProductDescription.Locale,
                                                      Product.ProductDescription.Name, Product.ProductDescription.Version);

                //Open product key
                using (RegistryKey fileListKey = Registry.CurrentUser.OpenSubKey(Resources.SoftwareRegPath + Product.ProductDescription.Manufacturer + @"\" +
                                                                                  productVersion + @"\" + Resources.FilesRegSubKey,
                                                                                  true))
                {
                    // A missing Files subkey makes fileListKey null; the exception is logged and
                    // nothing changes.
                    string fileName = fileListKey.GetValue(null) as string;
                    if (!string.IsNullOrEmpty(fileName))
                    {
                        if (File.Exists(fileName))
                        {
                            //Read list
                            var itemsList = new List<string>(File.ReadAllLines(fileName));
                            //Find and delete value
                            foreach (FileSystemInfo pathItem in pathList)
                            {
                                var fsItem = pathItem;
                                // Compares the exact full path against every line and takes only
                                // the first hit, so each item removes one pair even if its path
                                // was registered twice.
                                int index = itemsList.FindIndex(delegate(string s) { return s == fsItem.FullName; });
                                if (index >= 0)
                                {
                                    itemsList.RemoveAt(index);
                                    // The second RemoveAt takes the tag line that moved up into
                                    // index: for [a, F, b, D] and item b, index 2 is removed
                                    // twice, leaving [a, F].
                                    itemsList.RemoveAt(index);
                                }
                            }
                            //Write list
                            if (itemsList.Count > 0)
                            {
                                File.WriteAllLines(fileName, itemsList.ToArray());
                            }
                            else
                            {
                                // An emptied list removes the file and clears the stored path, so
                                // the next RegisterFiles starts a new file.
                                File.Delete(fileName);
                                fileListKey.SetValue(null, string.Empty);
                            }
                        }
                        else
                        {
                            // A stored path whose file is gone is cleared the same way.
                            fileListKey.SetValue(null, string.Empty);
                        }
                    }
                }
            }
            catch (Exception e)
            {
                Logger.Write("Failed on " + Name + ": " + e, e);
            }
            if (Processor != null)
            {
                // Reported even when the update failed.
                Processor.ReportProgress(Resources.DelRegFilesDone, StartPercent, true);
            }
        }
        #endregion
    }
}
