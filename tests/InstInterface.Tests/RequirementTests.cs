/*
 * These tests run each requirement check against the real machine, then compare its flags with
 * facts the test reads for itself. Those flags are IsAvailable, BreakProccess, WarningText,
 * NeedReboot and IsWarning. Every check is set up through its properties and evaluated by Define
 * before any flag is read. Checks that install software run a recorder installer from product
 * resources. The log that installer writes shows which installs really ran, and with what
 * parameters.
 */
using System;
using System.Collections.Generic;
using System.IO;
using InstInterface.Requirements;
using Microsoft.Win32;
using Xunit;

namespace InstInterface.Tests
{
    /// <summary>
    /// Requirement checks, judged against this machine.
    /// </summary>
    public class RequirementTests
    {
        /// <summary>
        /// Path of the log the recorder installer writes. Tests read it to count installer runs and
        /// to see the parameters each run got.
        /// </summary>
        private readonly string log;

        public RequirementTests()
        {
            // Logger output goes to a new temporary file for each test instance, so messages from
            // one test don't mix with another's.
            Logger.LogPath = Path.GetTempFileName();
            log = TestData.NewRecorderLog();
        }

        [Fact]
        public void OsVersionChecksAgreeWithThisMachine()
        {
            var min = new MinOSVersionRequirement { Version = MinOSVersionRequirement.OSNamesEnum.Windows7OrWindows2008R2, ServicePack = 1 };
            min.Define();
            // The OS reports its service pack in the high 16 bits of the revision.
            bool met = Environment.OSVersion.Version >= new Version(6, 1, 7600, 1 << 16);
            Assert.Equal(met, min.IsAvailable);
            // A met requirement leaves WarningText null. An unmet one sets it.
            Assert.Equal(met, min.WarningText == null);

            var xp = new WindowsXPRequirement { MinVersion = "7" };
            xp.Define();
            // Only a major version of 5 is expected to fail this check and to stop the process.
            bool isFive = Environment.OSVersion.Version.Major == 5;
            Assert.Equal(!isFive, xp.IsAvailable);
            Assert.Equal(isFive, xp.BreakProccess);
            Assert.Equal(isFive, xp.WarningText != null);
        }

        [Fact]
        public void FreeSpaceCheckPassesSmallNeedAndBreaksOnTooLargeOne()
        {
            var small = new AmountOfFreeMemoryRequirement { NeedFreeMemory = 1 };
            small.Define();
            Assert.True(small.IsAvailable);

            // No machine is expected to have int.MaxValue units free, so the check must fail. The
            // failure also stops the process and carries a warning.
            var huge = new AmountOfFreeMemoryRequirement { NeedFreeMemory = int.MaxValue };
            huge.Define();
            Assert.False(huge.IsAvailable);
            Assert.True(huge.BreakProccess);
            Assert.NotNull(huge.WarningText);
        }

        [Fact]
        public void DotNetFrameworkIsFoundOrInstalledAndJudgedByExitCode()
        {
            const string ndp = @"SOFTWARE\Microsoft\NET Framework Setup\NDP";
            // These values are written under the machine hive before any check runs. The v4 check
            // below is expected to find the framework here and not run the installer.
            using (RegistryKey full = Registry.LocalMachine.CreateSubKey(ndp + @"\v4\Full"))
            {
                full.SetValue("Install", 1);
                full.SetValue("Release", 461808);
            }
            using (RegistryKey setup = Registry.LocalMachine.CreateSubKey(ndp + @"\v3.0\Setup"))
            {
                setup.SetValue("InstallSuccess", 1);
            }
            // A version key without its Install value does not stop the scan.
            Registry.LocalMachine.CreateSubKey(ndp + @"\v2.0.50727").Close();
            // The recorder is registered as netfx.exe. Each check that finds its version missing
            // runs it with the given Parameters.
            TestData.LoadProductResources(new Dictionary<string, byte[]> { { "netfx.exe", TestData.Recorder() } });
            // Exit codes here stop at 255, so 101 stands for a reboot code such as 3010.
            Func<string, string, DotNetFrameworkRequirement> check = (version, parameters) =>
            {
                var requirement = new DotNetFrameworkRequirement
                {
                    VersionDotNet = version,
                    ResourceName = "netfx.exe",
                    Parameters = parameters,
                    SuccessCodes = new List<int> { 0, 101 },
                    RebootCodes = new List<int> { 101 }
                };
                // Define does all the work: it reads the registry and, when the version is
                // missing, runs the installer and sorts its exit code by SuccessCodes and
                // RebootCodes.
                requirement.Define();
                return requirement;
            };
            try
            {
                Assert.True(check(".NETFramework,Version=v4.7.2", "exit=5").IsAvailable);
                // The v4\Full values written above satisfy the 4.7.2 check. The installer never
                // runs, even though its parameters ask for exit 5, so the log stays empty.
                Assert.Empty(File.ReadAllLines(log));

                // No v3.5 key exists, so each v3.5 check below runs the installer once.
                Assert.True(check("v3.5", "exit=0").IsAvailable);
                DotNetFrameworkRequirement reboot = check("v3.5", "exit=101");
                Assert.True(reboot.NeedReboot);
                Assert.True(reboot.BreakProccess);
                // Exit 101 is in both lists, so the install counts as needing a reboot. The
                // requirement still reports as not available and stops the process.
                Assert.False(reboot.IsAvailable);
                DotNetFrameworkRequirement failed = check("v3.5", "exit=5");
                Assert.False(failed.IsAvailable);
                Assert.True(failed.BreakProccess);
                // One log line per installer run: exit=0, exit=101 and exit=5.
                Assert.Equal(3, File.ReadAllLines(log).Length);

                // With NoAddSoftware set, the missing framework is reported as available without
                // running anything.
                var skipped = new DotNetFrameworkRequirement { VersionDotNet = "v3.5", NoAddSoftware = true };
                skipped.Define();
                Assert.True(skipped.IsAvailable);
            }
            finally
            {
                // Removes the registry keys created at the start of this test, even when an
                // assertion fails.
                Registry.LocalMachine.DeleteSubKeyTree(@"SOFTWARE\Microsoft\NET Framework Setup");
            }
        }

        [Fact]
        public void RedistributableRunsBundledOrArchivedInstaller()
        {
            TestData.LoadProductResources(new Dictionary<string, byte[]>
            {
                { "vc.exe", TestData.Recorder() },
                { "pack", TestData.Zip("x64/vc2.exe", TestData.Recorder()) }
            });
            var plain = new RedistributableRequirement { ResourceName = "vc.exe", Parameters = "exit=0 plain", OnlyForx64 = true, SuccessCodes = new List<int> { 0 } };
            plain.Define();
            Assert.True(plain.IsAvailable);
            // Only one line is logged, so the bundled installer ran exactly once with the given
            // parameters.
            Assert.Equal(new[] { "exit=0 plain" }, File.ReadAllLines(log));

            // ResourcesFromArchive is static. Set to true, a ResourceName such as pack\x64\vc2.exe
            // picks the x64/vc2.exe entry inside the zip resource named pack.
            RedistributableRequirement.ResourcesFromArchive = true;
            try
            {
                var archived = new RedistributableRequirement { ResourceName = @"pack\x64\vc2.exe", Parameters = "exit=2 archived", SuccessCodes = new List<int> { 0 }, Link = "link" };
                archived.Define();
                // Exit code 2 is not in SuccessCodes, so the install fails and the process stops.
                // The Link value comes back as ExternalLink.
                Assert.False(archived.IsAvailable);
                Assert.True(archived.BreakProccess);
                Assert.Equal("link", archived.ExternalLink);
                Assert.Contains("exit=2 archived", File.ReadAllLines(log));
            }
            finally
            {
                // Cleared in finally because the flag is static and would change later tests.
                RedistributableRequirement.ResourcesFromArchive = false;
            }
        }

        [Fact]
        public void RunningProcessChecksFailOrWarnWhileProcessRuns()
        {
            string folder = TestData.NewFolder("running");
            var blocker = TestData.StartSleeper(folder, "insttestproc");
            var bitGuard = TestData.StartSleeper(folder, "eventlog");
            var running = new RunningProcessRequirement { ProcessName = "insttestproc" };
            var warning = new BitGuardWarningRequirement();
            running.Define();
            // Both checks are evaluated while the sleepers run. The assertions after the kills
            // read results fixed at Define time.
            warning.Define();
            blocker.Kill();
            bitGuard.Kill();
            blocker.WaitForExit();
            bitGuard.WaitForExit();
            Assert.False(running.IsAvailable);
            Assert.NotNull(running.WarningText);
            Assert.True(warning.IsAvailable);
            // A sleeper named eventlog makes this check warn. It is only a warning, so IsAvailable
            // stays true.
            Assert.True(warning.IsWarning);

            // New instances are needed because results are fixed by Define. These are evaluated
            // after both sleepers have exited.
            running = new RunningProcessRequirement { ProcessName = "insttestproc" };
            warning = new BitGuardWarningRequirement();
            running.Define();
            warning.Define();
            Assert.True(running.IsAvailable);
            Assert.False(warning.IsWarning);
        }

        [Fact]
        public void WmiIsReportedUnusableUnderMono()
        {
            var wmi = new WMIRequirement();
            wmi.Define();
            Assert.False(wmi.IsAvailable);
            // The check is expected to fail and to name wmi in its warning.
            Assert.Contains("wmi", wmi.WarningText);
        }
    }
}
