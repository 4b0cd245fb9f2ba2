/*
 * Installs license files by building a chain of child actions and running them as one composite.
 * For each license it queues three actions: a save of the license bytes to an archive path, an
 * extraction of that archive into the archive's own folder with registration of the extracted
 * files, and a named marker action that does nothing and returns true. Before running, the
 * composite receives this action's product, processor and progress range, and its result is
 * returned. Undo does nothing.
 */
using System.Collections.Generic;
using System.IO;

namespace InstInterface.InstallerActions
{
    public class SetLicensesAction : InstallerAction
    {
        private List<ILicense> licenses;
        private string customInstallDir;
        private ProductDescription customProduct;
        private string customSaveDir;
        private string localExtractDirectory;
        /// <summary>
        /// The composite is created once and keeps its queued actions for the life of this object;
        /// each call to Do adds further actions to it.
        /// </summary>
        private CompositeAction compositeAction = new CompositeAction();

        public SetLicensesAction()
          : base()
        {
        }

        public override string Name
        {
            get
            {
                return "pathSetLicense";
            }
        }

        public List<ILicense> Licenses
        {
            get
            {
                return this.licenses;
            }
            set
            {
                this.licenses = value;
            }
        }

        public string CustomInstallDir
        {
            get
            {
                return this.customInstallDir;
            }
            set
            {
                this.customInstallDir = value;
            }
        }

        public ProductDescription CustomProduct
        {
            get
            {
                return this.customProduct;
            }
            set
            {
                this.customProduct = value;
            }
        }

        public string CustomSaveDir
        {
            get
            {
                return this.customSaveDir;
            }
            set
            {
                this.customSaveDir = value;
            }
        }

        public string LocalExtractDirectory
        {
            get
            {
                return this.localExtractDirectory;
            }
            set
            {
                this.localExtractDirectory = value;
            }
        }

        public override bool Do()
        {
            // Licenses must be set before Do. Null entries are only logged as errors and skipped.
            foreach (ILicense license in this.Licenses)
            {
                if (license == null)
                {
                    Logger.WriteE("messNullLicense");
                }
                else
                {
                    string archivePath;
                    // Without CustomSaveDir, the path is built from the Resources.pathLicenses
                    // template, filled with the install path, the product's locale, name and
                    // version, and LocalExtractDirectory. The processor's install path and the
                    // product's description take precedence; CustomInstallDir and CustomProduct
                    // are used only when Processor or Product is null.
                    if (string.IsNullOrEmpty(this.CustomSaveDir))
                    {
                        string installPath = this.Processor == null ? this.CustomInstallDir : this.Processor.InstallPath;
                        ProductDescription productDescription = this.Product == null ? this.CustomProduct : this.Product.ProductDescription;
                        archivePath = string.Format(Resources.pathLicenses, installPath,
                            productDescription.Locale, productDescription.Name,
                            productDescription.Version, this.LocalExtractDirectory);
                    }
                    else
                    {
                        archivePath = this.CustomSaveDir;
                    }
                    this.compositeAction.Actions.Add(new SaveFileAction()
                    {
                        SavePath = archivePath,
                        FileContent = license.Content
                    });
                    // The target folder is the directory part of archivePath, so the archive is
                    // unpacked next to itself.
                    this.compositeAction.Actions.Add(new ExtractFilesAction()
                    {
                        TargetDir = Path.GetDirectoryName(archivePath),
                        ArchivePath = archivePath,
                        NeedRegister = true,
                        FilesOnly = true
                    });
                    this.compositeAction.Actions.Add(new CustomAction()
                    {
                        CustomName = "lastActSetLicense",
                        DoFunc = (() => true)
                    });
                }
            }
            this.compositeAction.Product = this.Product;
            this.compositeAction.Processor = this.Processor;
            this.compositeAction.StartPercent = this.StartPercent;
            this.compositeAction.EndPercent = this.EndPercent;
            return this.compositeAction.Do();
        }

        public override void Undo()
        {
        }
    }
}
