/*
 * Registers the files in FileList as one installer step. Do passes the list to the inherited
 * RegisterFiles with StartPercent as both progress bounds and returns its result. Undo passes the
 * same list to UnRegisterFiles, so FileList must be set before either method runs.
 */
using System.Collections.Generic;
using System.IO;

namespace InstInterface.InstallerActions
{
    public class RegisterFilesAction : InstallerAction
    {
        private List<FileSystemInfo> fileList;

        public RegisterFilesAction()
          : base()
        {
        }

        public override string Name
        {
            get
            {
                return "pathRegister";
            }
        }

        public List<FileSystemInfo> FileList
        {
            get
            {
                return this.fileList;
            }
            set
            {
                this.fileList = value;
            }
        }

        public override bool Do()
        {
            return this.RegisterFiles(this.FileList, this.StartPercent, this.StartPercent);
        }

        public override void Undo()
        {
            this.UnRegisterFiles(this.FileList);
        }
    }
}
