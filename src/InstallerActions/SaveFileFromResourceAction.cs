/*
 * Writes a named resource from ResourcesProvider to FilePath and, when NeedRegister is set,
 * registers that single file through the inherited RegisterFiles. Undo deletes the file and then
 * unregisters it. Errors in Do are logged, reported to the processor if one is present, and return
 * false.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace InstInterface.InstallerActions
{
    public class SaveFileFromResourceAction : InstallerAction
    {
        private string resourceName;
        private string filePath;
        private bool needRegister;

        public SaveFileFromResourceAction()
          : base()
        {
        }

        public override string Name
        {
            get
            {
                return "pathSaveFileFromResource";
            }
        }

        public string ResourceName
        {
            get
            {
                return this.resourceName;
            }
            set
            {
                this.resourceName = value;
            }
        }

        public string FilePath
        {
            get
            {
                return this.filePath;
            }
            set
            {
                this.filePath = value;
            }
        }

        public bool NeedRegister
        {
            get
            {
                return this.needRegister;
            }
            set
            {
                this.needRegister = value;
            }
        }

        public override bool Do()
        {
            try
            {
                byte[] resource = ResourcesProvider.GetResource(this.ResourceName);
                System.IO.File.WriteAllBytes(this.FilePath, resource);
                // Registration uses EndPercent as both progress bounds, and its result becomes the
                // result of Do. If it returns false, the written file stays in place.
                if (this.NeedRegister)
                    return this.RegisterFiles(new List<FileSystemInfo>()
          {
            new System.IO.FileInfo(this.FilePath)
          }, this.EndPercent, this.EndPercent);
                return true;
            }
            catch (Exception ex)
            {
                Logger.Write(string.Format("pathSaveFileInfo", this.Name, ex), ex);
                Processor?.InstallProcessError("descSave" + this.Name +
                                               "error", ex.Message);
                return false;
            }
        }

        public override void Undo()
        {
            try
            {
                // Deletion comes before unregistering inside one try, so a failed delete skips the
                // unregister call. Unregistering runs whether or not NeedRegister was set.
                System.IO.File.Delete(this.FilePath);
                this.UnRegisterFiles(new List<FileSystemInfo>()
        {
          new System.IO.FileInfo(this.FilePath)
        });
            }
            catch (Exception ex)
            {
                Logger.Write(string.Empty, ex);
            }
        }
    }
}
