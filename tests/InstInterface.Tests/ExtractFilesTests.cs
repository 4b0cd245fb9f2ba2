/*
 * Checks ExtractFilesAction against small archives written into a fresh folder. Extract writes
 * data.zip and returns an action aimed at a target subfolder that reports to a RecordingProcessor.
 * The tests cover undoing nested folders, keeping files the action did not write, a target under
 * Windows\Temp, unreadable archives and entries that escape the target.
 */
using System.IO;
using Xunit;

namespace InstInterface.Tests
{
    public class ExtractFilesTests
    {
        private readonly string folder = TestData.NewFolder("extract");
        private readonly RecordingProcessor processor = new RecordingProcessor();

        /// <summary>
        /// The arguments alternate entry name and text, so ("a.txt", "a") is one file; folder names
        /// end in "/" and get empty text.
        /// </summary>
        private InstallerActions.ExtractFilesAction Extract(params string[] namesAndTexts)
        {
            File.WriteAllBytes(folder + "data.zip", TestData.Zip(namesAndTexts));
            return new InstallerActions.ExtractFilesAction
            {
                ArchivePath = folder + "data.zip",
                TargetDir = folder + @"target\",
                Processor = processor,
                EndPercent = 100
            };
        }

        [Fact]
        public void UndoRemovesNestedFoldersItCreated()
        {
            var action = Extract("a.txt", "a", "sub/", "", "sub/deeper/", "", "sub/deeper/b.txt", "b");
            Assert.True(action.Do());
            Assert.Equal("b", File.ReadAllText(folder + @"target\sub\deeper\b.txt"));

            // Every folder under target was made by the action, so Undo is expected to remove the
            // whole tree.
            action.Undo();

            Assert.False(Directory.Exists(folder + "target"));
        }

        [Fact]
        public void UndoWithoutProcessorLeavesFilesItDidNotWrite()
        {
            Directory.CreateDirectory(folder + "target");
            File.WriteAllText(folder + @"target\mine.txt", "mine");
            var action = Extract("mine.txt", "new", "a.txt", "a", "b.txt", "b");
            // With Overwrite off, the existing mine.txt keeps its text, and even without a
            // processor Undo must remove only what the action wrote.
            action.Overwrite = false;
            action.Processor = null;

            Assert.True(action.Do());
            action.Undo();

            Assert.Equal("mine", File.ReadAllText(folder + @"target\mine.txt"));
            Assert.False(File.Exists(folder + @"target\b.txt"));
        }

        [Fact]
        public void TargetUnderWindowsTempIsKept()
        {
            var action = Extract("a.txt", "a");
            action.TargetDir = folder + @"Windows\Temp\target\";

            Assert.True(action.Do());
            Assert.Equal("a", File.ReadAllText(folder + @"Windows\Temp\target\a.txt"));
        }

        [Fact]
        public void ArchiveIsOpenedForReadingAndDamagedOneFails()
        {
            var action = Extract("a.txt", "a");
            // Do must succeed while another read handle is open, so the archive has to be opened
            // for reading.
            using (File.OpenRead(folder + "data.zip"))
            {
                Assert.True(action.Do());
            }

            // The archive is no longer readable, so Do must fail and report an error.
            File.WriteAllText(folder + "data.zip", "not a zip");
            Assert.False(action.Do());
            Assert.NotEmpty(processor.Errors);
        }

        [Fact]
        public void EntryOutsideTargetFolderIsRefused()
        {
            // "../evil.txt" would land one level above the target; it must be refused with nothing
            // written there.
            var action = Extract("../evil.txt", "x");

            Assert.False(action.Do());
            Assert.NotEmpty(processor.Errors);
            Assert.False(File.Exists(folder + "evil.txt"));
        }
    }
}
