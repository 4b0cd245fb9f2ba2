/*
 * These tests drive the static SilentInstallerService, several Utils helpers and the product
 * description and instruction helpers. SilentInstallerService keeps its options in static fields,
 * so each test sets what it needs and Dispose puts them back. CheckSaleID and GetUpdatedProduct
 * both read a SaleID stored in the current user's registry. Its key is built from the locale, the
 * product name and the version of a ProductDescription. The file helpers work in a fresh test
 * folder and on process environment variables.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Text;
using Microsoft.Win32;
using Xunit;

namespace InstInterface.Tests
{
    /// <summary>
    /// Silent install service, utilities, product descriptions.
    /// </summary>
    public class ServiceTests : IDisposable
    {
        /// <summary>
        /// Test SaleID in the upper-case form that ValidateParams keeps.
        /// </summary>
        private const string Guid = "0A1B2C3D-4E5F-6071-8293-A4B5C6D7E8F9";
        /// <summary>
        /// Registry key for locale ru and product Prod. Each version's SaleID sits in a subkey
        /// named after that version.
        /// </summary>
        private const string SaleIdKey = @"SOFTWARE\CyneRex\ru\Prod";

        public ServiceTests()
        {
            Logger.LogPath = Path.GetTempFileName();
        }

        public void Dispose()
        {
            // Turning silent mode off before ValidateParams makes it reset SaleID, install path
            // and install type, as the last part of the first test shows. UpdatingVersion and the
            // stored SaleID key are cleared by hand.
            SilentInstallerService.IsSilentMode = false;
            SilentInstallerService.ValidateParams();
            SilentInstallerService.UpdatingVersion = string.Empty;
            Registry.CurrentUser.DeleteSubKeyTree(SaleIdKey, false);
        }

        private static ProductDescription Product(string version)
        {
            // TypeID is derived from the version, so two products of different versions never
            // share one.
            return new ProductDescription { Name = "Prod", Locale = "ru", Version = version, TypeID = "T" + version };
        }

        [Fact]
        public void ValidateParamsClearsInconsistentSilentOptionsAndResetsOutsideSilentMode()
        {
            SilentInstallerService.IsSilentMode = true;
            SilentInstallerService.InputLogin = "user";
            SilentInstallerService.IsHiddenWindow = true;
            SilentInstallerService.WaitUserAction = true;
            SilentInstallerService.SaleID = Guid.ToLowerInvariant();
            // In silent mode, a login without a password is emptied and WaitUserAction is switched
            // off alongside the hidden window. A lower-case SaleID is cleared, while the
            // upper-case form set next survives.
            SilentInstallerService.ValidateParams();
            Assert.Equal(string.Empty, SilentInstallerService.InputLogin);
            Assert.False(SilentInstallerService.WaitUserAction);
            Assert.Equal(string.Empty, SilentInstallerService.SaleID);

            SilentInstallerService.SaleID = Guid;
            SilentInstallerService.InputLogin = "user";
            SilentInstallerService.InputPassword = "secret";
            SilentInstallerService.ValidateParams();
            Assert.Equal(Guid, SilentInstallerService.SaleID);
            Assert.Equal("secret", SilentInstallerService.InputPassword);

            SilentInstallerService.IsSilentMode = false;
            SilentInstallerService.InputInstallPath = @"\x";
            SilentInstallerService.SilentInstallationType = SilentInstallationType.UpdateOldest;
            // Outside silent mode, ValidateParams resets the silent options whatever their values.
            SilentInstallerService.ValidateParams();
            Assert.Equal(string.Empty, SilentInstallerService.SaleID);
            Assert.Equal(string.Empty, SilentInstallerService.InputInstallPath);
            Assert.Equal(SilentInstallationType.Default, SilentInstallerService.SilentInstallationType);
        }

        [Fact]
        public void GetUpdatedProductChoosesModeStatusAndPage()
        {
            var installed = new List<ProductDescription> { Product("10.0"), Product("9.0") };
            ProductInstructionStatusEnum status;
            PageName page;

            SilentInstallerService.SilentInstallationType = SilentInstallationType.InstallStandAlone;
            // A stand-alone install ignores the installed list. It returns no product, the Install
            // status and the install path page.
            Assert.Null(SilentInstallerService.GetUpdatedProduct(installed, new Version(11, 0), out status, out page));
            Assert.Equal(ProductInstructionStatusEnum.Install, status);
            Assert.Equal(PageName.InstallPathPage, page);

            SilentInstallerService.SilentInstallationType = SilentInstallationType.UpdateOldest;
            // UpdateOldest picks 9.0, the lower of the two installed versions, and goes to the
            // login page.
            Assert.Equal("9.0", SilentInstallerService.GetUpdatedProduct(installed, new Version(11, 0), out status, out page).Version);
            Assert.Equal(ProductInstructionStatusEnum.Update, status);
            Assert.Equal(PageName.LoginPage, page);

            SilentInstallerService.SaleID = Guid;
            // With a SaleID set and nothing stored in the registry, CheckSaleID fails. No product
            // is chosen and the status falls back to Install.
            Assert.Null(SilentInstallerService.GetUpdatedProduct(installed, new Version(11, 0), out status, out page));
            Assert.Equal(ProductInstructionStatusEnum.Install, status);
            SilentInstallerService.SaleID = string.Empty;

            SilentInstallerService.SilentInstallationType = SilentInstallationType.UpdateByVersion;
            SilentInstallerService.UpdatingVersion = "10.0";
            // UpdateByVersion picks the installed product whose version equals UpdatingVersion. A
            // newer offered version, 11.0 against 10.0, gives Update.
            Assert.Equal("10.0", SilentInstallerService.GetUpdatedProduct(installed, new Version(11, 0), out status, out page).Version);
            Assert.Equal(ProductInstructionStatusEnum.Update, status);
            SilentInstallerService.GetUpdatedProduct(installed, new Version(10, 0), out status, out page);
            // An offered version equal to the chosen one, 10.0 against 10.0, gives Reinstall.
            Assert.Equal(ProductInstructionStatusEnum.Reinstall, status);
            Assert.Equal(PageName.LoginPage, page);

            SilentInstallerService.SilentInstallationType = SilentInstallationType.Default;
            // In Default mode with a single installed product, that product, 9.0, is updated.
            Assert.Equal("9.0", SilentInstallerService.GetUpdatedProduct(installed.Skip(1).ToList(), new Version(11, 0), out status, out page).Version);
            Assert.Equal(ProductInstructionStatusEnum.Update, status);
        }

        [Fact]
        public void CheckSaleIdComparesWithStoredValue()
        {
            // An empty SaleID passes without reading the registry.
            Assert.True(SilentInstallerService.CheckSaleID(Product("2.0")));
            SilentInstallerService.SaleID = Guid;
            Assert.False(SilentInstallerService.CheckSaleID(Product("2.0")));
            using (RegistryKey key = Registry.CurrentUser.CreateSubKey(SaleIdKey + @"\2.0"))
            {
                key.SetValue("SaleID", Guid);
            }
            using (RegistryKey key = Registry.CurrentUser.CreateSubKey(SaleIdKey + @"\3.0"))
            {
                key.SetValue("SaleID", "other");
            }
            // The stored value for version 2.0 matches SaleID. The value for 3.0 differs, so that
            // product fails.
            Assert.True(SilentInstallerService.CheckSaleID(Product("2.0")));
            Assert.False(SilentInstallerService.CheckSaleID(Product("3.0")));
        }

        [Fact]
        public void ListHelpersCloneCompareJoinAndSplit()
        {
            var source = new List<int[]> { new[] { 1 }, new[] { 2 } };
            List<int[]> clones = Utils.Clones(source);
            // Clones copies each element: the arrays are new objects but hold equal contents.
            Assert.NotSame(source[0], clones[0]);
            Assert.Equal(source, clones);

            Assert.True(Utils.Compare(new List<int> { 1, 2 }, new List<int> { 1, 2 }));
            Assert.False(Utils.Compare(new List<int> { 1, 2 }, new List<int> { 1, 3 }));
            Assert.False(Utils.Compare(new List<int> { 1 }, new List<int> { 1, 2 }));
            // Two nulls count as equal. Null against an empty list, or lists of different length,
            // count as unequal.
            Assert.True(Utils.Compare<int>(null, null));
            Assert.False(Utils.Compare(new List<int>(), null));

            Assert.Equal("1;2", Utils.JoinToString(new List<int> { 1, 2 }, ";"));
            // Empty pieces between separators are dropped, so "a,,b" gives two items.
            Assert.Equal(new[] { "a", "b" }, Utils.SplitToList("a,,b", ","));
        }

        [Fact]
        public void FileHelpersDetectEncodingCopyTreesAndFindProgramFiles()
        {
            string folder = TestData.NewFolder("utils");
            File.WriteAllBytes(folder + "bom.txt", new byte[] { 0xEF, 0xBB, 0xBF, (byte)'a' });
            File.WriteAllBytes(folder + "plain.txt", new byte[] { (byte)'a' });
            // The three bytes EF BB BF are the UTF-8 byte order mark. A file without them is read
            // with the system default code page.
            Assert.Equal(Encoding.UTF8, Utils.DetectEncodingUtf8OrAnsi(folder + "bom.txt"));
            Assert.Equal(Encoding.Default, Utils.DetectEncodingUtf8OrAnsi(folder + "plain.txt"));

            Directory.CreateDirectory(folder + @"src\sub");
            Directory.CreateDirectory(folder + @"src\cache");
            File.WriteAllText(folder + @"src\a.txt", "a");
            File.WriteAllText(folder + @"src\b.log", "b");
            File.WriteAllText(folder + @"src\sub\c.txt", "c");
            File.WriteAllText(folder + @"src\cache\d.txt", "d");
            // Only .txt files are copied, recursively, and the cache folder is skipped. So
            // sub\c.txt arrives, while b.log and cache\d.txt do not.
            Utils.Copy(folder + "src", folder + "dst", ".txt", "cache");
            Assert.Equal("c", File.ReadAllText(folder + @"dst\sub\c.txt"));
            Assert.True(File.Exists(folder + @"dst\a.txt"));
            Assert.False(File.Exists(folder + @"dst\b.log"));
            Assert.False(Directory.Exists(folder + @"dst\cache"));

            Environment.SetEnvironmentVariable("ProgramFiles(x86)", @"\x86");
            Environment.SetEnvironmentVariable("ProgramFiles", @"\native");
            // On a 64-bit OS the ProgramFiles(x86) variable is returned, otherwise ProgramFiles.
            Assert.Equal(Environment.Is64BitOperatingSystem ? @"\x86" : @"\native", Utils.ProgramFilesx86());
        }

        [Fact]
        public void ProductDescriptionAndInstructionHelpers()
        {
            var product = new TestProduct(new RecordingProcessor { InstallPath = @"\progs" });
            // ToString is name, locale in parentheses, then version. Without a locale a fixed
            // label takes the locale's place.
            Assert.Equal("Prod (ru) 2.0", product.ProductDescription.ToString());
            Assert.Equal("Prod (Все языки) 2.0", new ProductDescription { Name = "Prod", Version = "2.0" }.ToString());
            // Install path is built as InstallPath\locale\name\version.
            Assert.Equal(@"\progs\ru\Prod\2.0", product.InstallProductPath);

            using (var bitmap = new Bitmap(3, 2))
            using (var stream = new MemoryStream())
            {
                bitmap.Save(stream, ImageFormat.Png);
                // A 3×2 PNG encoded to Base64 must decode back to an image of the same size.
                Image image = product.Base64ToImage(Convert.ToBase64String(stream.ToArray()));
                Assert.Equal(new Size(3, 2), image.Size);
            }

            product.AddCustomParam("key", "one");
            product.AddCustomParam("key", "two");
            product.AddCustomParam("", "ignored");
            // A repeated key overwrites the earlier value, and an empty key is neither stored nor
            // found.
            Assert.Equal("two", product.GetCustomParam("key"));
            Assert.Null(product.GetCustomParam("unknown"));
            Assert.Null(product.GetCustomParam(""));

            var other = new TestProduct(new RecordingProcessor());
            other.ProductDescription.TypeID = "T2";
            // The two products differ only in TypeID, and T2 sorts after this one's TypeID.
            Assert.True(product.CompareTo(other) < 0);
            Assert.Equal(0, product.CompareTo(new TestProduct(new RecordingProcessor())));
            // Comparing with an object that is not an instruction returns -1.
            Assert.Equal(-1, product.CompareTo("not an instruction"));
        }
    }
}
