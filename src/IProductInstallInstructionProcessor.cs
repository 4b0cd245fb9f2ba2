/*
 * Host side of an instruction: install paths, user abort flag, and progress, error and completion
 * reporting.
 */
namespace InstInterface
{
	public interface IProductInstallInstructionProcessor
	{
		string InstallPath { get; set; }
		string ChosenPath { get; set; }
		bool IsAbortedByUser { get; set; }
		void ReportProgress(string operationName, int progressState, bool writeToLog = true);
		void InstallProcessError(string errorTitle, string errorMessage);
		void InstallProcessDone(bool isSuccess);
	}
}
