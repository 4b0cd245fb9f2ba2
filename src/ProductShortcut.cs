/*
 * Holds the settings for one shortcut and creates a batch of shortcuts for a product.
 * CreateShortcuts runs two actions in order: the first creates the shortcuts and the second
 * registers files. The register action is given the create action's FileList when it is built,
 * before the create action has run. If either step fails, the steps done so far are undone, the
 * later one first. The method returns no result, so the caller cannot tell whether it succeeded.
 */
using InstInterface.InstallerActions;
using System.Collections.Generic;

namespace InstInterface
{
    public class ProductShortcut
    {
        #region .ctor

        public ProductShortcut()
        { }

        #endregion

        #region .prop

        private string name;
        public string Name
        {
            get
            {
                return name;
            }
            set
            {
                name = value;
            }
        }

        private string targetPath;
        public string TargetPath
        {
            get
            {
                return targetPath;
            }
            set
            {
                targetPath = value;
            }
        }

        private string iconLocation;
        public string IconLocation
        {
            get
            {
                return iconLocation;
            }
            set
            {
                iconLocation = value;
            }
        }

        private ShortcutDestinationEnum destination;
        public ShortcutDestinationEnum Destination
        {
            get
            {
                return destination;
            }
            set
            {
                destination = value;
            }
        }

        #endregion

        #region static

        public static void CreateShortcuts(IProductInstallInstruction instruction, IProductInstallInstructionProcessor processor, List<ProductShortcut> shortcuts)
        {
            var createAction = new CreateShortcutsAction
            {
                Product = instruction,
                Processor = processor,
                ShortcutsForCreate = shortcuts,
            };  
            var addToRegDirAction = new RegisterFilesAction()
            {
                Product = instruction,
                Processor = processor,
                FileList = createAction.FileList
            };

            // If creation fails, only its own Undo runs, because the register action has not been
            // attempted yet.
            if (!createAction.Do())
            {
                createAction.Undo();
                return;
            }

            // If registration fails, both actions are undone, the register action first, so the
            // creation step is rolled back as well.
            if (!addToRegDirAction.Do())
            {
                addToRegDirAction.Undo();
                createAction.Undo();
                return;
            }

            return;
        }

        #endregion
        
    }
}
