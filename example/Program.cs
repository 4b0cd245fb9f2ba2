/*
 * Runs a console install or uninstall of a demo product through the installer library. Main checks
 * the arguments, points the logger and resources at this assembly, and makes sure the per-user
 * Uninstall key and the desktop folder exist. It then builds a ConsoleProcessor and a DemoProduct
 * wired to it. Every requirement is checked before any action runs. After DoActions, Main reads
 * Succeeded, which only InstallProcessDone sets, to decide between rolling back and, for an
 * install, creating shortcuts. Exit code 2 means bad arguments, 1 a blocking requirement or failed
 * run, and 0 success.
 */
using System;
using System.Collections.Generic;
using System.IO;
using InstInterface;
using InstInterface.InstallerActions;
using InstInterface.Requirements;
using Microsoft.Win32;

namespace Example
{
    /// <summary>
    /// The host's part: prints progress and errors, and remembers how the run ended.
    /// </summary>
    internal class ConsoleProcessor : IProductInstallInstructionProcessor
    {
        /// <summary>
        /// Main sets both paths to the last command-line argument, which is the install root in
        /// both command forms.
        /// </summary>
        public string InstallPath { get; set; }
        public string ChosenPath { get; set; }
        public bool IsAbortedByUser { get; set; }
        /// <summary>
        /// Succeeded defaults to false, so a run that never reaches InstallProcessDone counts as
        /// failed and Main rolls it back.
        /// </summary>
        public bool Succeeded { get; private set; }

        /// <summary>
        /// The percent is right-aligned in three columns, so progress 5 with "Copy" prints "[  5%]
        /// Copy".
        /// </summary>
        public void ReportProgress(string operationName, int progressState, bool writeToLog = true)
        {
            Console.WriteLine("[{0,3}%] {1}", progressState, operationName);
        }

        /// <summary>
        /// Errors go to standard error so they stay apart from the progress lines on standard
        /// output.
        /// </summary>
        public void InstallProcessError(string errorTitle, string errorMessage)
        {
            Console.Error.WriteLine("ERROR: {0} {1}", errorTitle, errorMessage);
        }

        public void InstallProcessDone(bool isSuccess)
        {
            Succeeded = isSuccess;
        }
    }

    /// <summary>
    /// A product extracted from the archive given on the command line.
    /// </summary>
    internal class DemoProduct : SimpleInstallInstruction
    {
        /// <summary>
        /// This fixed identity is what the ProductDescription override hands to the library.
        /// </summary>
        private readonly ProductDescription description = new ProductDescription
        {
            Manufacturer = "DemoSoft",
            Name = "Demo",
            TypeID = "DEMO",
            Version = "1.0.0",
            BuildDate = new DateTime(2026, 12, 1),
            BuildId = "202612010000",
            Locale = "en"
        };

        /// <summary>
        /// Main passes a null archive for an uninstall, where nothing is extracted; the shortcut is
        /// a desktop link to readme.txt.
        /// </summary>
        public DemoProduct(string archive)
        {
            SourceArchiveName = archive;
            SelfDllName = "Uninstaller";
            NeededShortcuts = NeededShortcutsEnum.Desctop;
            ShortcutTargetFile = "readme.txt";
        }

        public override ProductDescription ProductDescription
        {
            get { return description; }
        }

        public override string ProductAppDataPath
        {
            get { return null; }
        }

        /// <summary>
        /// A new list is built on each call; Main checks the items in this order and stops at the
        /// first one whose BreakProccess is set.
        /// </summary>
        public override List<ProductRequirement> GetRequirements()
        {
            return new List<ProductRequirement>
            {
                new AmountOfFreeMemoryRequirement { NeedFreeMemory = 1 },
                new RunningProcessRequirement { ProcessName = "Demo" }
            };
        }

        public override RunAfterProcessDesc GetRunAfterProcess()
        {
            return null;
        }

        /// <summary>
        /// A reinstall runs the same action list as an install.
        /// </summary>
        protected override List<InstallerAction> ReinstallActions()
        {
            return InstallActions();
        }
    }

    internal static class Program
    {
        private static int Main(string[] args)
        {
            // Install needs exactly three arguments and uninstall exactly two, so "uninstall
            // C:\root" gives args.Length 2; any other count or first word prints usage.
            bool install = args.Length == 3 && args[0] == "install";
            bool uninstall = args.Length == 2 && args[0] == "uninstall";
            if (!install && !uninstall)
            {
                Console.Error.WriteLine("usage: Example.exe install <archive.zip> <installRoot>");
                Console.Error.WriteLine("       Example.exe uninstall <installRoot>");
                return 2;
            }
            Logger.LogPath = Path.Combine(Path.GetTempPath(), "Example.log");
            ResourcesProvider.Init(typeof(Program).Assembly);
            // What every Windows machine has: the per-user Uninstall key and a desktop folder.
            Registry.CurrentUser.CreateSubKey(@"Software\Microsoft\Windows\CurrentVersion\Uninstall").Close();
            Directory.CreateDirectory(Environment.GetFolderPath(Environment.SpecialFolder.Desktop));

            // The last argument is the root in both forms: args[2] for an install, args[1] for an
            // uninstall.
            var processor = new ConsoleProcessor { InstallPath = args[args.Length - 1], ChosenPath = args[args.Length - 1] };
            var product = new DemoProduct(install ? args[1] : null) { InstructionProcessor = processor };
            foreach (ProductRequirement requirement in product.GetRequirements())
            {
                // Define must run first, because IsAvailable and BreakProccess are read right
                // after it.
                requirement.Define();
                Console.WriteLine("{0}: {1}", requirement.Name, requirement.IsAvailable);
                if (requirement.BreakProccess)
                {
                    Console.Error.WriteLine(requirement.WarningText);
                    return 1;
                }
            }

            // Status and the delete flag must be set before DoActions, which chooses its actions
            // from them.
            product.Status = install ? ProductInstructionStatusEnum.Install : ProductInstructionStatusEnum.Uninstall;
            product.UninstallIsDeleteFromProgramFiles = uninstall;
            product.DoActions();
            if (!processor.Succeeded)
            {
                // Rollback runs only when the processor did not record a success.
                product.RollbackActions();
                return 1;
            }
            if (install)
            {
                // Shortcuts are made only after a successful install, never after an uninstall.
                ProductShortcut.CreateShortcuts(product, processor, product.ProductShortcuts);
            }
            return 0;
        }
    }
}
