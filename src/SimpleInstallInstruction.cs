/*
 * Base for simple products that ship as one archive. Derived classes fill the protected fields,
 * and the overrides here turn them into installer action lists and shortcut descriptions. Install
 * registers the product, extracts into InstallPath\ProductName\ and creates an uninstaller;
 * uninstall lists files, removes them and unregisters; update supplies nothing. All paths read
 * InstructionProcessor.InstallPath when called, so the processor and its path must be set first.
 */
using InstInterface.InstallerActions;
using System.Collections.Generic;
using Microsoft.Win32;

namespace InstInterface
{
	public abstract class SimpleInstallInstruction: ProductInstallInstructionBase
	{
		protected string SourceArchiveName;
		protected string SelfDllName;
		public enum NeededShortcutsEnum
		{
			None,
			Desctop,
			ProgramsMenu,
			Both
		}

		/// <summary>
		/// None yields no shortcuts; Both yields one desktop and one programs-menu entry.
		/// </summary>
		protected NeededShortcutsEnum NeededShortcuts;
		protected string ShortcutName;
		protected string ShortcutIconFile;
		protected string ShortcutTargetFile;

		protected SimpleInstallInstruction()
		{
		}

		protected override List<InstallerAction> InstallActions()
		{
			var result = new List<InstallerAction>();
			var registerAction = new RegisterProductAction() { StartPercent = 0 };
			// The target folder is InstallPath plus the product name and a trailing backslash,
			// e.g. C:\Apps with product Foo gives C:\Apps\Foo\.
			var extractFileAction = new ExtractFilesAction() { StartPercent = 10, NeedRegister = true, ArchivePath = SourceArchiveName, TargetDir = InstructionProcessor.InstallPath + @"\" + this.ProductDescription.Name + @"\" };
			// SelfDllName serves as both the DLL name and the resource name.
			var createUninstallerAction = new CreateUninstallerAction() { StartPercent = 90, UninstallDllName = SelfDllName, UninstallResourceName = SelfDllName };

			result.Add(registerAction);
			result.Add(extractFileAction);
			result.Add(createUninstallerAction);

			return result;
		}

		protected override List<InstallerAction> UninstallActions()
		{
			var result = new List<InstallerAction>();
			var fileListAction = new GetFileListAction() { StartPercent = 0 };
			// Receives the list object the file-list action holds now, and that action comes
			// earlier in the returned order.
			var removeFileAction = new RemoveFilesAction() { StartPercent = 10, PathList = fileListAction.PathList };
			var unregisterAction = new UnregisterProductAction() { StartPercent = 90 };

			result.Add(fileListAction);
			result.Add(removeFileAction);
			result.Add(unregisterAction);

			return result;
		}

		protected override List<ProductShortcut> GetShortcuts()
		{
			var result = new List<ProductShortcut>();
			if (NeededShortcuts == NeededShortcutsEnum.Both || NeededShortcuts == NeededShortcutsEnum.Desctop)
			{
				ProductShortcut desctop = new ProductShortcut();
				desctop.Destination = ShortcutDestinationEnum.Desctop;
				// An empty ShortcutName falls back to the product name; icon and target are
				// resolved inside the product folder.
				desctop.Name = string.IsNullOrEmpty(ShortcutName) ? this.ProductDescription.Name : ShortcutName;
				desctop.IconLocation = InstructionProcessor.InstallPath + @"\" + this.ProductDescription.Name + @"\" + ShortcutIconFile;
				desctop.TargetPath = InstructionProcessor.InstallPath + @"\" + this.ProductDescription.Name + @"\" + ShortcutTargetFile;

				result.Add(desctop);
			}
			if (NeededShortcuts == NeededShortcutsEnum.Both || NeededShortcuts == NeededShortcutsEnum.ProgramsMenu)
			{
				ProductShortcut programs = new ProductShortcut();
				programs.Destination = ShortcutDestinationEnum.ProgramsMenu;
				programs.Name = string.IsNullOrEmpty(ShortcutName) ? this.ProductDescription.Name : ShortcutName;
				programs.IconLocation = InstructionProcessor.InstallPath + @"\" + this.ProductDescription.Name + @"\" + ShortcutIconFile;
				programs.TargetPath = InstructionProcessor.InstallPath + @"\" + this.ProductDescription.Name + @"\" + ShortcutTargetFile;

				result.Add(programs);
			}
			return result;
		}

		protected override List<InstallerAction> UpdateActions()
		{
			// Supplies no update actions at all.
			return new List<InstallerAction>();
		}
	}
}
