/*
 * Writes a byte array to SavePath as an installer step and deletes that path on Undo.
 * WriteAllBytes creates the file or overwrites an existing one. A failure is logged, reported
 * through the processor when one is set, and returns false.
 */
using System;

namespace InstInterface.InstallerActions
{
    public class SaveFileAction : InstallerAction
    {
        private string savePath;
        private byte[] fileContent;

        public SaveFileAction()
          : base()
        {
        }

        public override string Name
        {
            get
            {
                return "pathSaveFile";
            }
        }

        public string SavePath
        {
            get
            {
                return this.savePath;
            }
            set
            {
                this.savePath = value;
            }
        }

        public byte[] FileContent
        {
            get
            {
                return this.fileContent;
            }
            set
            {
                this.fileContent = value;
            }
        }

        public override bool Do()
        {
            try
            {
                System.IO.File.WriteAllBytes(this.SavePath, this.FileContent);
                return true;
            }
            catch (Exception ex)
            {
                Logger.Write(string.Format("pathSaveFileInfo", this.Name, ex), ex);
                // This null check lets the action run with no processor attached.
                if (this.Processor != null)
                    this.Processor.InstallProcessError("descSave" + this.Name + "error", ex.Message);
                return false;
            }
        }

        public override void Undo()
        {
            try
            {
                // File.Delete raises no error for a missing file, and any other error is only
                // logged.
                System.IO.File.Delete(this.SavePath);
            }
            catch (Exception ex)
            {
                Logger.Write(string.Empty, ex);
            }
        }
    }
}
