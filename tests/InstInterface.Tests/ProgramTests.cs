/*
 * Tests actions that run outside programs: a bundled installer, ngen over bundled libraries,
 * copying a library into game folders and registering it, and stopping processes. The bundled
 * programs are the recorder from TestData, which appends its arguments to the log that
 * NewRecorderLog returns, so each test reads back how the program was called. The shared processor
 * collects any errors.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using InstInterface.InstallerActions;
using Xunit;

namespace InstInterface.Tests
{
    /// <summary>
    /// Bundled programs, ngen, library registering, stopping processes.
    /// </summary>
    public class ProgramTests
    {
        private readonly string folder;
        private readonly string log;
        private readonly RecordingProcessor processor = new RecordingProcessor();

        public ProgramTests()
        {
            Logger.LogPath = Path.GetTempFileName();
            folder = TestData.NewFolder("programs");
            log = TestData.NewRecorderLog();
        }

        [Fact]
        public void InstallProgramRunsBundledProgramAndJudgesExitCode()
        {
            TestData.LoadProductResources(new Dictionary<string, byte[]> { { "setup.exe", TestData.Recorder() } });
            // The recorder exits with code 4; with the default SuccessCodes that still counts as
            // success.
            var action = new InstallProgramAction { Processor = processor, ResourceName = "setup.exe", Parameters = "exit=4 hello" };

            Assert.True(action.Do());
            Assert.Equal(new[] { "exit=4 hello" }, File.ReadAllLines(log));
            // The temporary InstallTemp folder must be gone once Do returns.
            Assert.False(Directory.Exists(Path.Combine(Path.GetTempPath(), "InstallTemp")));

            // Once only 0 is allowed, exit code 4 must fail and report an error.
            action.SuccessCodes = new List<int> { 0 };
            Assert.False(action.Do());
            Assert.NotEmpty(processor.Errors);
            action.Parameters = "exit=0";
            Assert.True(action.Do());
        }

        [Fact]
        public void InstallDllRunsNgenOnEachBundledLibrary()
        {
            TestData.LoadProductResources(new Dictionary<string, byte[]>
            {
                { "NGen.Install", TestData.Recorder() },
                { "Libs", TestData.Zip("a.dll", "a", "b.dll", "b") }
            });
            var action = new InstallDllAction { Processor = processor, EndPercent = 100 };

            // Each run writes more than a pipe holds to its redirected output.
            Environment.SetEnvironmentVariable("INST_TEST_OUT", "200000");
            try
            {
                Task<bool> run = Task.Run(() => action.Do());
                Assert.True(run.Wait(20000) && run.Result);
            }
            finally
            {
                Environment.SetEnvironmentVariable("INST_TEST_OUT", null);
            }

            // The runs may be logged in any order, so the lines are sorted; each one is "install"
            // followed by a library path under TempNgenDir\Libs.
            string[] lines = File.ReadAllLines(log).OrderBy(line => line).ToArray();
            Assert.Equal(2, lines.Length);
            Assert.Equal("install " + Path.Combine(action.TempNgenDir, "Libs", "a.dll"), lines[0]);
            Assert.EndsWith("b.dll", lines[1]);
            // The temp folder may be removed after Do returns, so this waits up to 50 × 100 ms = 5
            // seconds.
            for (int i = 0; i < 50 && Directory.Exists(action.TempNgenDir); i++)
            {
                Thread.Sleep(100);
            }
            Assert.False(Directory.Exists(action.TempNgenDir));
        }

        [Fact]
        public void RegisterDllCopiesIntoGameFoldersAndRunsRegisterProgram()
        {
            string stubs = AppDomain.CurrentDomain.BaseDirectory;
            // This walks up from the test's base folder until stubs/bin/regsvr32 is found.
            while (!File.Exists(Path.Combine(stubs, "stubs", "bin", "regsvr32")))
            {
                stubs = Path.GetDirectoryName(stubs.TrimEnd('/'));
            }
            string path = Environment.GetEnvironmentVariable("PATH");
            Directory.CreateDirectory(folder + @"Game Folder\EntryManager");
            Directory.CreateDirectory(folder + @"Game Folder\AssemblyPatch");
            Directory.CreateDirectory(folder + "libs");
            File.WriteAllText(folder + @"Game Folder\EntryManager\lib.dll", "old");
            File.WriteAllText(folder + @"libs\lib.dll", "new");
            Directory.CreateDirectory(folder + "failing");
            // The failing script exits with code 5.
            File.WriteAllText(folder + @"failing\regsvr32", "#!/bin/sh\nexit 5\n");
            var action = new RegisterDllAction { Processor = processor, LibDirectory = folder + @"libs\", LibName = "lib.dll" };
            try
            {
                // KSPDIR points at the game folder, where the library is expected to overwrite the
                // old EntryManager copy and to be added to AssemblyPatch. PATH uses ":" as its
                // separator.
                Environment.SetEnvironmentVariable("KSPDIR", folder + "Game Folder");
                Environment.SetEnvironmentVariable("PATH", Path.Combine(stubs, "stubs", "bin") + ":" + path);
                Assert.True(action.Do());
                Assert.Equal("new", File.ReadAllText(folder + @"Game Folder\EntryManager\lib.dll"));
                Assert.Equal("new", File.ReadAllText(folder + @"Game Folder\AssemblyPatch\lib.dll"));
                Assert.Empty(processor.Errors);

                // chmod makes the script executable; with it first on PATH, Do must fail and
                // report an error.
                System.Diagnostics.Process.Start("chmod", "+x " + Path.GetFullPath(folder + @"failing\regsvr32")).WaitForExit();
                Environment.SetEnvironmentVariable("PATH", Path.GetFullPath(folder + "failing") + ":" + path);
                Assert.False(action.Do());
                Assert.NotEmpty(processor.Errors);
            }
            finally
            {
                Environment.SetEnvironmentVariable("PATH", path);
                Environment.SetEnvironmentVariable("KSPDIR", null);
            }
        }

        [Fact]
        public void KillProcessesStopsOnlyProgramsUnderWorkingDirectory()
        {
            // Both sleepers share a name, but appOther merely starts with "app", so it must
            // survive: matching is by folder, not by text prefix.
            var inside = TestData.StartSleeper(folder + @"app\bin", "worker");
            var outside = TestData.StartSleeper(folder + "appOther", "worker");
            try
            {
                Assert.True(new KillProcessesAction { Processor = processor, WorkingDirectory = folder + "app" }.Do());
                Assert.True(inside.WaitForExit(5000));
                Assert.False(outside.WaitForExit(1000));
            }
            finally
            {
                // The outside process is still running by design, so it is killed here.
                outside.Kill();
            }
        }
    }
}
