/*
 * These tests cover installer steps and helpers. XmlImportSettingsAction copies settings from old
 * config files into new ones. CompositeAction runs child actions in order over a shared percent
 * range and undoes them in reverse. RegistryUtilities dumps a key tree and restores it.
 * ResourcesProvider reads both resource table entries and manifest streams. Steps report failures
 * to a shared RecordingProcessor, which the tests read back through its Errors list.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using InstInterface.InstallerActions;
using Microsoft.Win32;
using Xunit;

namespace InstInterface.Tests
{
    /// <summary>
    /// XML settings import, composed steps, registry dump, product resources.
    /// </summary>
    public class StepTests
    {
        /// <summary>
        /// Receives the errors the actions report, so tests can count and match them.
        /// </summary>
        private readonly RecordingProcessor processor = new RecordingProcessor();

        public StepTests()
        {
            Logger.LogPath = Path.GetTempFileName();
        }

        [Fact]
        public void XmlImportCopiesWholeFileOrChosenValues()
        {
            string folder = TestData.NewFolder("xml");
            Directory.CreateDirectory(folder + @"old\conf");
            Directory.CreateDirectory(folder + @"new\conf");
            File.WriteAllText(folder + @"old\app.xml", "<c><name>old</name><opt v=\"1\" /><keep>old</keep></c>");
            File.WriteAllText(folder + @"new\app.xml", "<c><name>new</name><opt v=\"2\" /><keep>new</keep></c>");
            File.WriteAllText(folder + @"old\conf\whole.xml", "<w>old</w>");
            File.WriteAllText(folder + @"new\conf\whole.xml", "<w>new</w>");
            // This entry copies only the name element's text and the opt element's v attribute.
            // The keep element is left as the new file has it.
            var values = new XmlImportSettingsAction.XmlImportConf { ConfigSearch = "app.xml" };
            values.ParamsList.Add(new XmlImportSettingsAction.ParamSearch("/c/name"));
            values.ParamsList.Add(new XmlImportSettingsAction.ParamSearch("/c/opt", "v"));
            var action = new XmlImportSettingsAction
            {
                SourceFiles = new DirectoryInfo(folder + "old").GetFiles("*", SearchOption.AllDirectories).Cast<FileSystemInfo>().ToList(),
                TargetFiles = new DirectoryInfo(folder + "new").GetFiles("*", SearchOption.AllDirectories).Cast<FileSystemInfo>().ToList()
            };
            action.ImportList.Add(values);
            // An entry without ParamsList replaces the whole target file with the source file.
            action.ImportList.Add(new XmlImportSettingsAction.XmlImportConf { ConfigSearch = "conf/whole.xml" });
            // A pattern that matches no file is passed over, and Do still succeeds.
            action.ImportList.Add(new XmlImportSettingsAction.XmlImportConf { ConfigSearch = "absent.xml" });

            Assert.True(action.Do());
            var target = new System.Xml.XmlDocument();
            target.Load(folder + @"new\app.xml");
            Assert.Equal("old", target.SelectSingleNode("/c/name").InnerText);
            Assert.Equal("1", target.SelectSingleNode("/c/opt").Attributes["v"].Value);
            Assert.Equal("new", target.SelectSingleNode("/c/keep").InnerText);
            Assert.Equal("<w>old</w>", File.ReadAllText(folder + @"new\conf\whole.xml"));

            // A second source file now matches app.xml, and Do is expected to reject that with
            // ArgumentException.
            action.SourceFiles.Add(new FileInfo(folder + @"new\app.xml"));
            Assert.Throws<ArgumentException>(() => action.Do());
        }

        [Fact]
        public void CompositeSharesRangeStopsAtFirstFailureAndUndoesBack()
        {
            var undone = new List<string>();
            Func<string, bool, CustomAction> step = (name, result) =>
                new CustomAction { CustomName = name, DoFunc = () => result, UndoFunc = () => undone.Add(name) };
            CustomAction first = step("first", true), second = step("second", false), third = step("third", true);
            second.StartPercent = 50;
            third.StartPercent = 75;
            var composite = new CompositeAction { Processor = processor, StartPercent = 20, EndPercent = 60 };
            composite.Actions.AddRange(new InstallerAction[] { first, second, third });

            Assert.False(composite.Do());
            // The 20 to 60 range is handed out in order. First gets 20 to 40, and second starts at
            // 40, replacing its preset 50, and ends at 50. Third never runs because second fails.
            Assert.Equal(new[] { 20, 40, 40, 50 }, new[] { first.StartPercent, first.EndPercent, second.StartPercent, second.EndPercent });
            // The failing child is reported once.
            Assert.Single(processor.Errors);
            composite.Undo();
            // Undo runs back from the failed step: second, then first. Third never ran, so it is
            // not undone.
            Assert.Equal(new[] { "second", "first" }, undone);

            // A custom action with no DoFunc fails.
            Assert.False(new CustomAction().Do());
            var error = new DebugErrorAction { Processor = processor };
            Assert.False(error.Do());
            // The reported error starts with the action's Name followed by a space.
            Assert.Contains(error.Name + " ", processor.Errors);
        }

        [Fact]
        public void RegistryDumpRestoresValuesAndKinds()
        {
            const string path = @"Software\InstInterfaceTests\Dump";
            using (RegistryKey key = Registry.CurrentUser.CreateSubKey(path))
            {
                key.SetValue("text", "abc", RegistryValueKind.String);
                key.SetValue("number", 42, RegistryValueKind.DWord);
                key.SetValue("big", 1L << 40, RegistryValueKind.QWord);
                key.SetValue("lines", new[] { "x", "y" }, RegistryValueKind.MultiString);
                key.SetValue("bytes", new byte[] { 1, 2 }, RegistryValueKind.Binary);
                key.SetValue("expand", @"%HOME%\bin", RegistryValueKind.ExpandString);
                key.CreateSubKey("child").SetValue("inner", "value");
            }
            RegistryUtilities.RegKeyDump dump;
            using (RegistryKey key = Registry.CurrentUser.OpenSubKey(path))
            {
                dump = RegistryUtilities.DumpKey(key);
            }
            // The whole tree is deleted before restoring, so RestoreKey has to create every key
            // and value from the dump alone.
            Registry.CurrentUser.DeleteSubKeyTree(@"Software\InstInterfaceTests");

            RegistryUtilities.RestoreKey(dump).Close();

            using (RegistryKey key = Registry.CurrentUser.OpenSubKey(path))
            {
                Assert.Equal("abc", key.GetValue("text"));
                Assert.Equal(RegistryValueKind.DWord, key.GetValueKind("number"));
                Assert.Equal(42, key.GetValue("number"));
                Assert.Equal(RegistryValueKind.QWord, key.GetValueKind("big"));
                Assert.Equal(1L << 40, key.GetValue("big"));
                Assert.Equal(new[] { "x", "y" }, key.GetValue("lines"));
                Assert.Equal(new byte[] { 1, 2 }, key.GetValue("bytes"));
                // DoNotExpandEnvironmentNames returns the raw text, proving the value was stored
                // as an expandable string and not expanded on restore.
                Assert.Equal(@"%HOME%\bin", key.GetValue("expand", null, RegistryValueOptions.DoNotExpandEnvironmentNames));
                Assert.Equal(RegistryValueKind.ExpandString, key.GetValueKind("expand"));
                Assert.Equal("value", key.OpenSubKey("child").GetValue("inner"));
            }
            Registry.CurrentUser.DeleteSubKeyTree(@"Software\InstInterfaceTests");
        }

        [Fact]
        public void ResourcesProviderReadsTableEntriesAndManifestStreams()
        {
            string folder = TestData.NewFolder("provider");
            File.WriteAllText(folder + "Raw.txt", "raw");
            // Blob is loaded into the resource table. Raw.txt is passed as a file path and is then
            // read through GetStream by name.
            TestData.LoadProductResources(new Dictionary<string, byte[]> { { "Blob", new byte[] { 3, 4 } } }, Path.GetFullPath(folder + "Raw.txt"));

            Assert.Equal(new byte[] { 3, 4 }, ResourcesProvider.GetResource("Blob"));
            // Unknown names give null rather than throwing, in both GetResource and GetStream.
            Assert.Null(ResourcesProvider.GetResource("Missing"));
            using (var reader = new StreamReader(ResourcesProvider.GetStream("Raw.txt")))
            {
                Assert.Equal("raw", reader.ReadToEnd());
            }
            Assert.Null(ResourcesProvider.GetStream("Missing"));
        }
    }
}
