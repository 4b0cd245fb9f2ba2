/*
 * Tests actions that copy a file, a list of files or a folder, back up and restore, save bytes or
 * a resource, and set licences. xUnit builds a new instance for each test, so each one gets its
 * own log file, a prepared registry, a fresh folder holding src\a.txt, src\skip.txt and
 * src\sub\b.txt, and a processor whose install and chosen paths are progs\. Dispose cleans the
 * registry afterwards. Several tests register a TestProduct first and then check that copied paths
 * appear in TestData.FileList.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using InstInterface.InstallerActions;
using Xunit;

namespace InstInterface.Tests
{
    /// <summary>
    /// Copy, back up, save and licence actions.
    /// </summary>
    public class FileActionTests : System.IDisposable
    {
        private readonly string folder;
        private readonly RecordingProcessor processor;

        public FileActionTests()
        {
            // GetTempFileName yields a new empty file, so this class does not write into another
            // test's log.
            Logger.LogPath = Path.GetTempFileName();
            TestData.PrepareRegistry();
            folder = TestData.NewFolder("files");
            // The trailing backslash matters: the licence test appends locale, name and version to
            // it directly.
            processor = new RecordingProcessor { InstallPath = folder + @"progs\", ChosenPath = folder + @"progs\" };
            Directory.CreateDirectory(folder + @"src\sub");
            File.WriteAllText(folder + @"src\a.txt", "a");
            File.WriteAllText(folder + @"src\skip.txt", "skip");
            File.WriteAllText(folder + @"src\sub\b.txt", "b");
        }

        public void Dispose()
        {
            TestData.CleanRegistry();
        }

        [Fact]
        public void CopyFileCopiesOverwritesAndUndoes()
        {
            // The old text shows that the copy overwrites an existing target.
            File.WriteAllText(folder + "dst.txt", "old");
            var action = new CopyFileAction { Processor = processor, FilePath = folder + @"src\a.txt", CopyFilePath = folder + "dst.txt" };

            Assert.True(action.Do());
            Assert.Equal("a", File.ReadAllText(folder + "dst.txt"));
            // Undo is expected to remove the copy, not bring back the old text.
            action.Undo();
            Assert.False(File.Exists(folder + "dst.txt"));

            // A missing source must make Do return false and report an error.
            action.FilePath = folder + "missing.txt";
            Assert.False(action.Do());
            Assert.NotEmpty(processor.Errors);
        }

        [Fact]
        public void CopyFilesCopiesRenamesSkipsMissingRegistersAndUndoes()
        {
            TestProduct product = TestData.RegisterProduct(processor);
            // This entry is in both RelativePathList and RelativeMissList, so its absence is
            // expected to be skipped rather than fail the action.
            var missing = new FileInfo("missing.txt");
            Directory.CreateDirectory(folder + @"src\sub\deep");
            File.WriteAllText(folder + @"src\sub\deep\d.txt", "d");
            var action = new CopyFilesAction
            {
                Processor = processor,
                Product = product,
                SourceDir = folder + "src",
                TargetDir = folder + "dst",
                RelativePathList = new List<FileSystemInfo> { new DirectoryInfo("sub"), new DirectoryInfo(@"sub\deep"), new FileInfo("a.txt"), new FileInfo(@"sub\b.txt"), new FileInfo(@"sub\deep\d.txt"), missing },
                RelativeMissList = new List<FileSystemInfo> { missing },
                WithRenameList = new List<CopyFilesAction.FileWithRename> { new CopyFilesAction.FileWithRename { FileInfo = new FileInfo("skip.txt"), NewName = "renamed.txt" } },
                NeedRegister = true,
                EndPercent = 100
            };

            Assert.True(action.Do());
            Assert.Equal("b", File.ReadAllText(folder + @"dst\sub\b.txt"));
            Assert.Equal("d", File.ReadAllText(folder + @"dst\sub\deep\d.txt"));
            Assert.Equal("skip", File.ReadAllText(folder + @"dst\renamed.txt"));
            // With EndPercent 100, progress must pass through 50 on the way.
            Assert.Contains(50, processor.Progress);
            // NeedRegister adds the full path of every copied file to the product's file list.
            Assert.Contains(Path.GetFullPath(folder + @"dst\a.txt"), TestData.FileList());

            action.Undo();
            // The action created dst, so Undo is expected to remove it entirely.
            Assert.False(Directory.Exists(folder + "dst"));
        }

        [Fact]
        public void CopyFolderFiltersKeepsExistingAndUndoes()
        {
            // Overwrite is not set here, so this pre-existing a.txt must keep its text.
            Directory.CreateDirectory(folder + "dst");
            File.WriteAllText(folder + @"dst\a.txt", "kept");
            var action = new CopyFolderAction
            {
                Processor = processor,
                FolderPath = folder + "src",
                CopyFolderPath = folder + "dst",
                BlackList = new List<string> { "skip.txt" }
            };

            Assert.True(action.Do());
            Assert.Equal("kept", File.ReadAllText(folder + @"dst\a.txt"));
            Assert.False(File.Exists(folder + @"dst\skip.txt"));
            Assert.Equal("b", File.ReadAllText(folder + @"dst\sub\b.txt"));
            // Undo removes what was copied but leaves a.txt, which the action did not write.
            action.Undo();
            Assert.False(File.Exists(folder + @"dst\sub\b.txt"));
            Assert.True(File.Exists(folder + @"dst\a.txt"));

            // With only a white-listed name and no subfolders, skip.txt must be the only entry in
            // the target.
            var whiteOnly = new CopyFolderAction
            {
                Processor = processor,
                FolderPath = folder + "src",
                CopyFolderPath = folder + "white",
                WhiteList = new List<string> { "skip.txt" },
                Overwrite = true,
                NotCopySubDirectories = true
            };
            Assert.True(whiteOnly.Do());
            Assert.Equal(new[] { "skip.txt" }, Directory.GetFileSystemEntries(folder + "white").Select(Path.GetFileName));
        }

        [Fact]
        public void BackupCopiesWithoutDrivePrefixAndUndoRestores()
        {
            var file = new FileInfo(folder + @"src\a.txt");
            var dir = new DirectoryInfo(folder + @"src\sub");
            var action = new BackupFilesAction
            {
                Processor = processor,
                BackupDirectory = folder + "bk",
                SourcePathList = new List<FileSystemInfo> { file, dir }
            };

            Assert.True(action.Do());
            // The backup path is the backup folder's full path followed directly by the source's
            // full path, so a source /t/src/a.txt with backup /t/bk is expected at
            // /t/bk/t/src/a.txt.
            Assert.Equal("a", File.ReadAllText(Path.GetFullPath(folder + "bk") + file.FullName));
            Assert.True(Directory.Exists(Path.GetFullPath(folder + "bk") + dir.FullName));

            // The file changes and the folder disappears, so Undo has to bring both back from the
            // backup.
            File.WriteAllText(file.FullName, "changed");
            Directory.Delete(dir.FullName, true);
            action.Undo();
            Assert.Equal("a", File.ReadAllText(file.FullName));
            Assert.True(dir.Exists);
        }

        [Fact]
        public void SaveFileWritesUndoesAndReportsBadPath()
        {
            var action = new SaveFileAction { Processor = processor, SavePath = folder + "saved.bin", FileContent = new byte[] { 1, 2 } };
            Assert.True(action.Do());
            Assert.Equal(new byte[] { 1, 2 }, File.ReadAllBytes(folder + "saved.bin"));
            action.Undo();
            Assert.False(File.Exists(folder + "saved.bin"));

            // The parent folders don't exist; Do must fail, so it does not create them.
            action.SavePath = folder + @"no\such\folder\saved.bin";
            Assert.False(action.Do());
            Assert.NotEmpty(processor.Errors);
        }

        [Fact]
        public void SaveFileFromResourceWritesRegistersAndUndoes()
        {
            // Resources are looked up by name, here "Data".
            TestData.LoadProductResources(new Dictionary<string, byte[]> { { "Data", new byte[] { 7, 8, 9 } } });
            TestProduct product = TestData.RegisterProduct(processor);
            string path = Path.GetFullPath(folder + "res.bin");
            var action = new SaveFileFromResourceAction { Processor = processor, Product = product, ResourceName = "Data", FilePath = path, NeedRegister = true };

            Assert.True(action.Do());
            Assert.Equal(new byte[] { 7, 8, 9 }, File.ReadAllBytes(path));
            Assert.Contains(path, TestData.FileList());
            action.Undo();
            Assert.False(File.Exists(path));

            // An unknown resource name must make Do fail and report an error.
            action.ResourceName = "NoSuchResource";
            Assert.False(action.Do());
            Assert.NotEmpty(processor.Errors);
        }

        [Fact]
        public void SetLicensesSavesAndExtractsEachLicenceInsideProductFolder()
        {
            TestProduct product = TestData.RegisterProduct(processor);
            // The product folder is InstallPath plus locale, name and version (ru\Prod\2.0), with
            // LocalExtractDirectory below it.
            string licenceDir = processor.InstallPath + @"ru\Prod\2.0\lic\";
            Directory.CreateDirectory(licenceDir);
            var action = new SetLicensesAction
            {
                Processor = processor,
                Product = product,
                LocalExtractDirectory = "lic",
                Licenses = new List<ILicense>
                {
                    new License { Name = "one", Content = TestData.Zip("one.lic", "1") },
                    null,
                    new License { Name = "two", Content = TestData.Zip("keys/two.lic", "2") }
                }
            };

            Assert.True(action.Do());
            // The licences are saved as Licenses.zip and extracted flat, so keys/two.lic lands as
            // two.lic directly in the folder.
            Assert.True(File.Exists(licenceDir + "Licenses.zip"));
            Assert.Equal("1", File.ReadAllText(licenceDir + "one.lic"));
            Assert.Equal("2", File.ReadAllText(licenceDir + "two.lic"));
            Assert.Contains(Path.GetFullPath(licenceDir + "two.lic"), TestData.FileList());
        }
    }
}
