/*
 * Contract for one product's install, update or uninstall instruction. It carries a processor, the
 * product description, a status and per-product settings such as uninstall flags, licenses,
 * shortcuts and the previous product. It also exposes hooks for the action, rollback and
 * post-action phases, and is comparable so instructions can be ordered.
 */
using System.Collections.Generic;
using InstInterface.Requirements;

namespace InstInterface
{
	public interface IProductInstallInstruction : System.IComparable
	{
		IProductInstallInstructionProcessor InstructionProcessor { get; set; }
		ProductDescription ProductDescription { get; }
		ProductInstructionStatusEnum Status { get; set; }
		bool UninstallIsDeleteFromProgramFiles { get; set; }
		bool UninstallIsDeleteFromAppData { get; set; }
		string ProductAppDataPath { get; }
		List<ILicense> Licenses { get; }
		string SaleId { get; set; }
		List<ProductShortcut> ProductShortcuts { get; }
		ProductDescription UpdatedProduct { get; set; }
		string OldExternalAssembliesPath { get; set; }

		bool ImportOldSettings { get; set; }
		bool OnlyUpdateOldVersion { get; set; }
		bool OverwriteFiles { get; set; }

		List<ProductRequirement> GetRequirements();
		void AddCustomParam(string name, string value);
		string GetCustomParam(string name);
		
		void DoCustomOperations();
		void DoActions();
		void RollbackActions();
		void PostActions();
		void UninstallPostActions();

		RunAfterProcessDesc GetRunAfterProcess();
	}
	
}
