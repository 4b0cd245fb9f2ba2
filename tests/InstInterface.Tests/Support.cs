/*
 * Gives installer tests a fake host, a fixed product and helpers that build their inputs at run
 * time. RecordingProcessor collects whatever installer code reports, and TestProduct is a fixed
 * product wired to such a processor. TestData makes temp folders, zip archives, compiled helper
 * programs, registry keys and resource assemblies. PrepareRegistry must run before RegisterProduct
 * or CleanRegistry, because both open the Uninstall key without creating it. LoadProductResources
 * compiles through Compile and then hands the result to ResourcesProvider.Init.
 */
using System;
using System.CodeDom.Compiler;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using System.Resources;
using System.Text;
using InstInterface.InstallerActions;
using InstInterface.Requirements;
using Microsoft.CSharp;
using Microsoft.Win32;
using Xunit;

namespace InstInterface.Tests
{
    /// <summary>
    /// The host's side in tests: records every progress value, error and the final result.
    /// </summary>
    public class RecordingProcessor : IProductInstallInstructionProcessor
    {
        /// <summary>
        /// Progress values in the order they were reported; the operation name and writeToLog are
        /// dropped.
        /// </summary>
        public readonly List<int> Progress = new List<int>();
        /// <summary>
        /// Title and message joined by one space, so "T" and "m" are stored as "T m".
        /// </summary>
        public readonly List<string> Errors = new List<string>();
        /// <summary>
        /// Stays null until InstallProcessDone is called, so a test can tell an install that never
        /// finished from one that failed.
        /// </summary>
        public bool? Done;

        public string InstallPath { get; set; }
        public string ChosenPath { get; set; }
        public bool IsAbortedByUser { get; set; }

        public void ReportProgress(string operationName, int progressState, bool writeToLog = true)
        {
            Progress.Add(progressState);
        }

        public void InstallProcessError(string errorTitle, string errorMessage)
        {
            Errors.Add(errorTitle + " " + errorMessage);
        }

        public void InstallProcessDone(bool isSuccess)
        {
            Done = isSuccess;
        }
    }

    /// <summary>
    /// Has no requirements, no run-after process, no reinstall actions and a null app data path.
    /// </summary>
    public class TestProduct : SimpleInstallInstruction
    {
        public const string Manufacturer = "InstTestSoft";
        public const string UninstallerResource = "Uninstaller";

        private readonly ProductDescription description = new ProductDescription
        {
            Manufacturer = Manufacturer,
            Name = "Prod",
            TypeID = "T1",
            Version = "2.0",
            BuildDate = new DateTime(2026, 1, 2),
            BuildId = "202601020000",
            Locale = "ru"
        };

        /// <summary>
        /// With no archive given, SourceArchiveName is null; SelfDllName names the resource that
        /// holds the uninstaller.
        /// </summary>
        public TestProduct(RecordingProcessor processor, string archive = null)
        {
            InstructionProcessor = processor;
            SourceArchiveName = archive;
            SelfDllName = UninstallerResource;
            NeededShortcuts = NeededShortcutsEnum.Desctop;
            ShortcutTargetFile = "a.txt";
        }

        public override ProductDescription ProductDescription
        {
            get { return description; }
        }

        public override string ProductAppDataPath
        {
            get { return null; }
        }

        public override List<ProductRequirement> GetRequirements()
        {
            return new List<ProductRequirement>();
        }

        public override RunAfterProcessDesc GetRunAfterProcess()
        {
            return null;
        }

        protected override List<InstallerAction> ReinstallActions()
        {
            return new List<InstallerAction>();
        }

        /// <summary>
        /// Built from Manufacturer plus the description's locale, name and version, giving
        /// ...\Uninstall\InstTestSoft\ru\Prod\2.0; changing the description means changing this
        /// too.
        /// </summary>
        public static string CatalogKey
        {
            get { return @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\" + Manufacturer + @"\ru\Prod\2.0"; }
        }

        /// <summary>
        /// Name, locale and version joined by spaces; CleanRegistry deletes this same "Prod ru 2.0"
        /// key.
        /// </summary>
        public const string UninstallEntry = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\Prod ru 2.0";
    }

    /// <summary>
    /// Test data made at run time under a temp folder, with Windows-style paths.
    /// </summary>
    public static class TestData
    {
        /// <summary>
        /// Relative to HKEY_CURRENT_USER; both PrepareRegistry and CleanRegistry use it.
        /// </summary>
        public const string UninstallKey = @"Software\Microsoft\Windows\CurrentVersion\Uninstall";

        /// <summary>An empty folder \tmp\inst-test\name\ (Windows-style, with a trailing backslash).</summary>
        public static string NewFolder(string name)
        {
            // Any existing folder of that name is deleted with its contents first, so each test
            // starts empty.
            string folder = @"\tmp\inst-test\" + name + @"\";
            if (Directory.Exists(folder))
            {
                Directory.Delete(folder, true);
            }
            Directory.CreateDirectory(folder);
            return folder;
        }

        /// <summary>A zip archive of entry names, each followed by its text or bytes.</summary>
        public static byte[] Zip(params object[] namesAndContents)
        {
            using (var stream = new MemoryStream())
            {
                using (var archive = new ZipArchive(stream, ZipArchiveMode.Create))
                {
                    // Arguments pair up as name, then content, so Zip("a.txt", "hi") yields one
                    // entry a.txt holding two UTF-8 bytes; an odd count makes the last index run
                    // past the end.
                    for (int i = 0; i < namesAndContents.Length; i += 2)
                    {
                        // A byte array is used as is; anything else is cast to string, which
                        // throws for other types.
                        byte[] content = namesAndContents[i + 1] as byte[] ?? Encoding.UTF8.GetBytes((string)namesAndContents[i + 1]);
                        using (Stream entry = archive.CreateEntry((string)namesAndContents[i]).Open())
                        {
                            entry.Write(content, 0, content.Length);
                        }
                    }
                }
                // Read only after the ZipArchive is disposed, since disposal writes the central
                // directory and an earlier copy would not be a complete zip.
                return stream.ToArray();
            }
        }

        /// <summary>
        /// Compiled once and kept for the whole process, so every call returns the same bytes.
        /// </summary>
        private static byte[] recorder;

        /// <summary>
        /// A small program that appends its arguments as one line to the file named by INST_TEST_LOG,
        /// writes as many characters to standard output as INST_TEST_OUT says, and exits with N
        /// when its first argument is exit=N (else 0).
        /// </summary>
        public static byte[] Recorder()
        {
            if (recorder == null)
            {
                // A fresh GUID in the name keeps each compile from clashing with files left by
                // earlier runs.
                string path = Path.Combine(Path.GetTempPath(), "inst-test", "Recorder-" + Guid.NewGuid().ToString("N") + ".exe");
                Directory.CreateDirectory(Path.GetDirectoryName(path));
                // The source has "static int Main", so Compile builds an exe. Run with arguments
                // "exit=3 a", it logs the line "exit=3 a" and exits with 3.
                recorder = File.ReadAllBytes(Compile(@"using System; using System.IO;
                    class Recorder { static int Main(string[] args) {
                        File.AppendAllText(Environment.GetEnvironmentVariable(""INST_TEST_LOG""), string.Join("" "", args) + ""\n"");
                        Console.Write(new string('x', int.Parse(Environment.GetEnvironmentVariable(""INST_TEST_OUT"") ?? ""0"")));
                        return args.Length > 0 && args[0].StartsWith(""exit="") ? int.Parse(args[0].Substring(5)) : 0; } }", path));
            }
            return recorder;
        }

        /// <summary>Points INST_TEST_LOG at a new empty file and returns its path.</summary>
        public static string NewRecorderLog()
        {
            // GetTempFileName creates the empty file. The variable is set on this process, so
            // processes started afterwards inherit it.
            string log = Path.GetTempFileName();
            Environment.SetEnvironmentVariable("INST_TEST_LOG", log);
            return log;
        }

        /// <summary>Starts a copy of the native sleep program under the given name.</summary>
        public static System.Diagnostics.Process StartSleeper(string folder, string name)
        {
            Directory.CreateDirectory(folder);
            // A full path lets the copy be started by its location.
            string program = Path.Combine(Path.GetFullPath(folder), name);
            // Overwrite is on so the same name can be reused across tests.
            File.Copy("/bin/sleep", program, true);
            // The argument 60 keeps it alive for a minute, so the caller must end it.
            var process = System.Diagnostics.Process.Start(program, "60");
            // The short pause gives the process time to start before the test looks for it.
            System.Threading.Thread.Sleep(300);
            return process;
        }

        public static byte[] UninstallerZip()
        {
            // Three entries whose contents are just the short texts "exe", "dll" and "pdb".
            return Zip("Uninstall.exe", "exe", "Uninstall.dll", "dll", "start.pdb", "pdb");
        }

        /// <summary>Creates what every Windows machine holds and the code opens without creating.</summary>
        public static void PrepareRegistry()
        {
            // CreateSubKey also opens a key that already exists; Close releases the handle at
            // once.
            Registry.CurrentUser.CreateSubKey(UninstallKey).Close();
        }

        public static void CleanRegistry()
        {
            // Opened writable so subkeys can be deleted; if the key is missing this is null and
            // the next line throws.
            using (RegistryKey key = Registry.CurrentUser.OpenSubKey(UninstallKey, true))
            {
                // Passing false means a missing subtree is not an error, so cleanup also works
                // after a test that stopped early.
                key.DeleteSubKeyTree(TestProduct.Manufacturer, false);
                key.DeleteSubKeyTree("Prod ru 2.0", false);
            }
        }

        /// <summary>Writes the test product's registry entries, as an install's first action does.</summary>
        public static TestProduct RegisterProduct(RecordingProcessor processor)
        {
            var product = new TestProduct(processor);
            // The action must report success; otherwise the assertion fails the test here.
            Assert.True(new RegisterProductAction { Product = product, Processor = processor }.Do());
            return product;
        }

        public static string[] FileList()
        {
            using (RegistryKey key = Registry.CurrentUser.OpenSubKey(TestProduct.CatalogKey + @"\Files"))
            {
                // The Files key's default value is the path of a text file listing one entry per
                // line.
                return File.ReadAllLines((string)key.GetValue(null));
            }
        }

        /// <summary>
        /// Bumped on each LoadProductResources call so folder and dll names differ between calls.
        /// </summary>
        private static int counter;

        /// <summary>
        /// Compiles C# source with CodeDom into an assembly (a .exe when it has a Main), embedding
        /// the given resource files.
        /// </summary>
        public static string Compile(string source, string outputPath, params string[] resources)
        {
            var parameters = new CompilerParameters
            {
                GenerateExecutable = source.Contains("static int Main"),
                OutputAssembly = outputPath
            };
            // Only System.dll is referenced, so sources that need other assemblies fail to
            // compile.
            parameters.ReferencedAssemblies.Add("System.dll");
            parameters.EmbeddedResources.AddRange(resources);
            CompilerResults results = new CSharpCodeProvider().CompileAssemblyFromSource(parameters, source);
            if (results.Errors.HasErrors)
            {
                // Every compiler error is put on its own line in the exception message.
                throw new InvalidOperationException(string.Join("\n", results.Errors.Cast<CompilerError>().Select(e => e.ToString())));
            }
            return outputPath;
        }

        /// <summary>
        /// Builds a product assembly whose table InstInterface.Properties.Resources holds the given
        /// byte arrays, plus any raw manifest resources, and hands it to ResourcesProvider.
        /// </summary>
        public static Assembly LoadProductResources(IDictionary<string, byte[]> entries, params string[] manifestFiles)
        {
            string folder = Path.Combine(Path.GetTempPath(), "inst-test", "resources" + ++counter + "-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            // Named so that a ResourceManager with base name InstInterface.Properties.Resources
            // finds the embedded table.
            string table = Path.Combine(folder, "InstInterface.Properties.Resources.resources");
            using (var writer = new ResourceWriter(table))
            {
                foreach (KeyValuePair<string, byte[]> entry in entries)
                {
                    // Each value is stored as a byte array object; disposing the writer writes the
                    // file.
                    writer.AddResource(entry.Key, entry.Value);
                }
            }
            // The table is embedded first, followed by any raw manifest files.
            string dll = Compile("public class ProductResources {}", Path.Combine(folder, "Product" + counter + ".dll"),
                new[] { table }.Concat(manifestFiles).ToArray());
            Assembly assembly = Assembly.LoadFrom(dll);
            ResourcesProvider.Init(assembly);
            return assembly;
        }
    }
}
