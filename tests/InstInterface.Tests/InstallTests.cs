/*
 * Runs a TestProduct end to end through DoActions: install, uninstall with and without removing
 * the product folder, install-root choice for an update, reinstall, rollback after a failure, and
 * shortcuts. The constructor resets the registry, loads the uninstaller resource, writes
 * product.zip holding a.txt and sub/b.txt, and points a RecordingProcessor at progs\. Dispose
 * cleans the registry and clears SilentInstallerService.InputInstallPath, a static that the update
 * test sets and that would otherwise carry into later tests.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using InstInterface.InstallerActions;
using Microsoft.Win32;
using Xunit;

namespace InstInterface.Tests
{
    /// <summary>
    /// Install, uninstall, update and reinstall, rollback, shortcuts.
    /// </summary>
    public class InstallTests : IDisposable
    {
        private readonly string root;
        private readonly string archive;
        private readonly RecordingProcessor processor;

        public InstallTests()
        {
            Logger.LogPath = Path.GetTempFileName();
            // Both calls run so each test starts from the same registry state, whatever the
            // previous test left behind.
            TestData.PrepareRegistry();
            TestData.CleanRegistry();
            TestData.LoadProductResources(new Dictionary<string, byte[]> { { TestProduct.UninstallerResource, TestData.UninstallerZip() } });
            string folder = TestData.NewFolder("install");
            archive = folder + "product.zip";
            File.WriteAllBytes(archive, TestData.Zip("a.txt", "alpha", "sub/b.txt", "beta"));
            root = folder + @"progs\";
            processor = new RecordingProcessor { InstallPath = root, ChosenPath = root };
        }

        public void Dispose()
        {
            TestData.CleanRegistry();
            SilentInstallerService.InputInstallPath = string.Empty;
        }

        /// <summary>
        /// Each call builds a new product that shares this class's processor, so later assertions
        /// can read its errors and progress.
        /// </summary>
        private TestProduct Install()
        {
            var product = new TestProduct(processor, archive) { Status = ProductInstructionStatusEnum.Install };
            product.DoActions();
            return product;
        }

        [Fact]
        public void InstallRegistersExtractsAndCreatesUninstaller()
        {
            // The first install on a profile that has no per-user Uninstall key yet.
            RegistryUtilities.RegKeyDump saved;
            // The whole Uninstall key is dumped before it is deleted and restored in finally, so
            // other entries survive even if Install throws.
            using (RegistryKey uninstall = Registry.CurrentUser.OpenSubKey(TestData.UninstallKey))
            {
                saved = RegistryUtilities.DumpKey(uninstall);
            }
            Registry.CurrentUser.DeleteSubKeyTree(TestData.UninstallKey);
            try
            {
                Install();
            }
            finally
            {
                RegistryUtilities.RestoreKey(saved).Close();
            }

            // A clean run has no errors, calls done with true and ends at 100 percent.
            Assert.Empty(processor.Errors);
            Assert.True(processor.Done);
            Assert.Equal(100, processor.Progress.Last());
            // Registry data and the uninstaller go under root\locale\name\version, while the
            // archive itself is extracted to root\Prod.
            string productDir = root + @"ru\Prod\2.0\";
            using (RegistryKey catalog = Registry.CurrentUser.OpenSubKey(TestProduct.CatalogKey))
            {
                Assert.Equal("T1", catalog.GetValue("ProductType"));
                Assert.Equal("2.0", catalog.GetValue("ProductVersion"));
                Assert.Equal("ru", catalog.GetValue("ProductLocale"));
                // BuildDate is stored as the string form of DateTime.ToBinary.
                Assert.Equal(new DateTime(2026, 1, 2).ToBinary().ToString(), catalog.GetValue("BuildDate").ToString());
                Assert.Equal("202601020000", catalog.GetValue("BuildId"));
                Assert.Equal(productDir, catalog.GetValue("InstallDir"));
            }
            using (RegistryKey entry = Registry.CurrentUser.OpenSubKey(TestProduct.UninstallEntry))
            {
                Assert.Equal("Prod ru 2.0", entry.GetValue("DisplayName"));
                Assert.Equal(productDir, entry.GetValue("InstallLocation"));
                Assert.Equal(productDir + @"Uninstall\Uninstall.exe", entry.GetValue("UninstallString"));
                Assert.Equal("2.0", entry.GetValue("DisplayVersion"));
                Assert.Equal(TestProduct.Manufacturer, entry.GetValue("Publisher"));
            }
            Assert.Equal("alpha", File.ReadAllText(root + @"Prod\a.txt"));
            Assert.Equal("beta", File.ReadAllText(root + @"Prod\sub\b.txt"));
            Assert.Equal("dll", File.ReadAllText(productDir + @"Uninstall\Uninstall.exe"));
            Assert.Equal("pdb", File.ReadAllText(productDir + "start.pdb"));

            string[] list = TestData.FileList();
            // Every installed file is registered by its full path.
            foreach (string path in new[] { @"Prod\a.txt", @"Prod\sub\b.txt", @"ru\Prod\2.0\Uninstall\Uninstall.exe",
                                            @"ru\Prod\2.0\Uninstall\Uninstall.dll", @"ru\Prod\2.0\start.pdb" })
            {
                Assert.Contains(Path.GetFullPath(root + path), list);
            }
            // Folders are registered as well, possibly with a trailing "/", so it is trimmed
            // before comparing.
            Assert.Contains(list, line => line.TrimEnd('/') == Path.GetFullPath(root + @"Prod\sub"));
            Assert.Contains(list, line => line.TrimEnd('/') == Path.GetFullPath(root + @"ru\Prod\2.0\Uninstall"));
        }

        [Fact]
        public void UninstallRemovesFilesFoldersAndRegistryEntries()
        {
            Install();
            var uninstaller = new RecordingProcessor { InstallPath = root, ChosenPath = root };
            // The uninstall uses a new processor and a product with no archive; the flag also
            // removes the product folder.
            var product = new TestProduct(uninstaller)
            {
                Status = ProductInstructionStatusEnum.Uninstall,
                UninstallIsDeleteFromProgramFiles = true
            };

            product.DoActions();

            Assert.True(uninstaller.Done);
            Assert.False(Directory.Exists(root + "Prod"));
            Assert.False(Directory.Exists(root + @"ru\Prod\2.0"));
            Assert.Null(Registry.CurrentUser.OpenSubKey(TestProduct.CatalogKey));
            Assert.Null(Registry.CurrentUser.OpenSubKey(TestProduct.UninstallEntry));

            // An uninstall entry whose catalog key is already gone is still removed.
            TestProduct registered = TestData.RegisterProduct(uninstaller);
            // Even with the catalog key already gone, unregistering must succeed and remove the
            // uninstall entry.
            Registry.CurrentUser.DeleteSubKeyTree(TestProduct.CatalogKey);
            Assert.True(new UnregisterProductAction { Product = registered, Processor = uninstaller }.Do());
            Assert.Null(Registry.CurrentUser.OpenSubKey(TestProduct.UninstallEntry));
        }

        [Fact]
        public void UninstallKeepsProductFolderWithoutFlag()
        {
            Install();
            var product = new TestProduct(new RecordingProcessor { InstallPath = root, ChosenPath = root })
            {
                Status = ProductInstructionStatusEnum.Uninstall
            };

            // Without the flag, the installed files go but the product folder stays.
            product.DoActions();

            Assert.False(File.Exists(root + @"Prod\a.txt"));
            Assert.True(Directory.Exists(root + @"ru\Prod\2.0"));
        }

        [Fact]
        public void UpdateTakesInstallRootFromUpdatedProductAndReinstallSetsDeleteFlag()
        {
            // In the old style the root is the parent of InstallDir, so D:\Games\Prod gives
            // D:\Games\.
            var updated = new ProductDescription { Name = "Prod", InstallDir = @"D:\Games\Prod", OldInstallStyle = true };
            var product = new TestProduct(processor) { Status = ProductInstructionStatusEnum.Update, UpdatedProduct = updated };
            product.DoActions();
            Assert.Equal(@"D:\Games\", processor.InstallPath);

            updated.OldInstallStyle = false;
            // In the new style three levels (locale, name, version) are stripped, so
            // D:\Programs\ru\Prod\1.0\ gives D:\Programs\.
            updated.InstallDir = @"D:\Programs\ru\Prod\1.0\";
            product.DoActions();
            Assert.Equal(@"D:\Programs\", processor.InstallPath);
            // The en locale here differs from the product's ru, yet the root is still found, so
            // the locale level is not matched against the product.
            updated.InstallDir = @"\tmp\u\progs\en\Prod\1.0\";
            product.DoActions();
            Assert.Equal(@"\tmp\u\progs\", processor.InstallPath);

            // Once an install path was given, an update keeps the processor's path instead of
            // deriving one.
            SilentInstallerService.InputInstallPath = @"E:\Chosen";
            processor.InstallPath = @"E:\Chosen";
            product.DoActions();
            Assert.Equal(@"E:\Chosen", processor.InstallPath);

            // A reinstall is expected to turn on the delete-from-program-files flag.
            product.Status = ProductInstructionStatusEnum.Reinstall;
            product.DoActions();
            Assert.True(product.UninstallIsDeleteFromProgramFiles);
        }

        [Fact]
        public void FailedInstallIsRolledBack()
        {
            // Extraction fails on the missing archive after registration, so errors are reported,
            // done is never called and the uninstall entry already exists.
            var product = new TestProduct(processor, archive + ".missing") { Status = ProductInstructionStatusEnum.Install };

            product.DoActions();
            Assert.NotEmpty(processor.Errors);
            Assert.Null(processor.Done);
            Assert.NotNull(Registry.CurrentUser.OpenSubKey(TestProduct.UninstallEntry));

            // Rollback reports done with false and undoes both registration and extraction.
            product.RollbackActions();
            Assert.False(processor.Done);
            Assert.False(Directory.Exists(root + "Prod"));
            Assert.Null(Registry.CurrentUser.OpenSubKey(TestProduct.CatalogKey));
            Assert.Null(Registry.CurrentUser.OpenSubKey(TestProduct.UninstallEntry));
        }

        [Fact]
        public void ShortcutsAreCreatedAndRegisteredOrUndoneOnFailure()
        {
            string desktop = Environment.GetFolderPath(Environment.SpecialFolder.Desktop);
            // The desktop is deleted afterwards only if this test created it.
            bool madeDesktop = !Directory.Exists(desktop);
            Directory.CreateDirectory(desktop);
            string link = Path.Combine(desktop, "Prod.lnk");
            try
            {
                TestProduct product = Install();
                ProductShortcut.CreateShortcuts(product, processor, product.ProductShortcuts);
                // The link holds Name=value lines; root already ends in a backslash, so the
                // expected target keeps the doubled separator.
                Assert.Contains("TargetPath=" + root + @"\Prod\a.txt", File.ReadAllLines(link));
                Assert.Contains(link, TestData.FileList());

                File.Delete(link);
                // With the registry cleaned, registering the shortcut fails, and CreateShortcuts
                // is expected to remove the link it just made.
                TestData.CleanRegistry();
                ProductShortcut.CreateShortcuts(product, processor, product.ProductShortcuts);
                Assert.False(File.Exists(link));
            }
            finally
            {
                File.Delete(link);
                if (madeDesktop)
                {
                    Directory.Delete(desktop, true);
                }
            }
        }
    }
}
