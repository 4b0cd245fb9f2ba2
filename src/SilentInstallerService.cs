/*
 * Holds process-wide silent-install settings as static state, checks them, and decides which
 * installed version a silent run acts on. The properties are filled first; ValidateParams then
 * repairs or clears them. GetUpdatedProduct later reads SilentInstallationType, UpdatingVersion
 * and SaleID to pick a target product, a status and the next page. CheckSaleID ties a candidate to
 * the SaleID stored in the current user's registry, and ExitWithError sets HasError, which also
 * turns IsSilentMode off. Because all state is static, every caller in the process shares one
 * configuration.
 */
using InstInterface.InstallerActions;

using Microsoft.Win32;

using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows.Forms;

namespace InstInterface
{
    public static class SilentInstallerService
    {
        /// <summary>
        /// Accepts only upper-case hex in 8-4-4-4-12 groups without braces, since no IgnoreCase
        /// option is set; a lower-case GUID fails ValidateParams and clears SaleID.
        /// </summary>
        private static readonly Regex GUID_PATTERN = new Regex(@"^[\dA-F]{8}-(?:[\dA-F]{4}-){3}[\dA-F]{12}$", RegexOptions.Compiled);

        private static bool _isSilentMode;
        public const string LICENSE_AGREEMENT_LINK = "https://cynerex.com/terms-of-service/";

        private static SilentInstallationType _silentInstallationType = SilentInstallationType.Default;
        private static string _inputLogin = string.Empty;
        private static string _inputPassword = string.Empty;
        private static string _inputInstallPath = string.Empty;
        private static string _updatingVersion = string.Empty;
        private static string _saleID = string.Empty;
        private static bool _waitUserAction;
        private static bool _acceptLicense;
        /// <summary>
        /// Starts true, unlike the other flags, and ValidateParams never resets it.
        /// </summary>
        private static bool _activateHardware = true;
        private static bool _isHiddenWindow = false;
        private static bool _hasError;

        public static bool IsSilentMode
        {
            // Reads false as soon as HasError is set, even if silent mode was requested, so code
            // that tests it after a non-fatal error takes the non-silent path.
            get { return _isSilentMode && !HasError; }
            set { _isSilentMode = value; }
        }

        public static SilentInstallationType SilentInstallationType
        {
            get { return _silentInstallationType; }
            set { _silentInstallationType = value; }
        }

        public static string InputLogin
        {
            get { return _inputLogin; }
            set { _inputLogin = value; }
        }

        public static string InputPassword
        {
            get { return _inputPassword; }
            set { _inputPassword = value; }
        }

        public static string InputInstallPath
        {
            get { return _inputInstallPath; }
            set { _inputInstallPath = value; }
        }

        public static string UpdatingVersion
        {
            get { return _updatingVersion; }
            set { _updatingVersion = value; }
        }

        public static string SaleID
        {
            get { return _saleID; }
            set { _saleID = value; }
        }

        public static bool WaitUserAction
        {
            get { return _waitUserAction; }
            set { _waitUserAction = value; }
        }

        public static bool AcceptLicense
        {
            get { return _acceptLicense; }
            set { _acceptLicense = value; }
        }

        public static bool ActivateHardware
        {
            get { return _activateHardware; }
            set { _activateHardware = value; }
        }

        public static bool IsHiddenWindow
        {
            get { return _isHiddenWindow; }
            set { _isHiddenWindow = value; }
        }

        public static bool HasError
        {
            get { return _hasError; }
            set { _hasError = value; }
        }

        /// <summary>
        /// Picks the existing product a silent run should act on and returns it, or null, setting
        /// updateStatus and nextPageName as out values. The outputs start as Unknown and Empty, and
        /// they stay that way whenever ExitWithError returns instead of ending the process.
        /// </summary>
        public static ProductDescription GetUpdatedProduct(List<ProductDescription> otherProducts, Version instProdVersion, out ProductInstructionStatusEnum updateStatus, out PageName nextPageName)
        {
            updateStatus = ProductInstructionStatusEnum.Unknown;
            nextPageName = PageName.Empty;
            ProductDescription result = null;
            switch (SilentInstallationType)
            {
                case SilentInstallationType.Default:
                    Logger.Write("UPDATE SILENT MODE: the default parameters selected (update or install)");
                    List<ProductDescription> suitableProducts = new List<ProductDescription>();
                    foreach (var p in otherProducts)
                        if (CheckSaleID(p))
                            suitableProducts.Add(p);
                    // More than one candidate with a matching SaleID is ambiguous; with an empty
                    // SaleID every product counts, so two installed versions already trigger this.
                    if (suitableProducts.Count > 1)
                    {
                        ExitWithError("Found several compatible versions for update. Please set the -oldest or -version[=#] parameter explicitly. See another instructions at https://cynerex.com/en/support/knownbugs/updatingbuilder_zml", false);
                        break;
                    }
                    // With zero or one candidate, control falls into the oldest-version rule
                    // below.
                    goto case SilentInstallationType.UpdateOldest;
                case SilentInstallationType.UpdateOldest:
                    Logger.Write("UPDATE SILENT MODE: update the oldest version (if possible)");
                    foreach (var p in otherProducts.OrderBy(val => new Version(val.Version)))
                    {
                        if (!CheckSaleID(p))
                        {
                            Logger.Write("Found the version " + p.Version + ": skip (new installation SaleID does not match with product directory)");
                            continue;
                        }

                        Logger.Write("Found the version " + p.Version);
                        updateStatus = ProductInstructionStatusEnum.Update;
                        result = p;
                        nextPageName = PageName.LoginPage;
                        break;
                    }
                    // No match means a fresh install, routed to the path page instead of login.
                    if (result == null)
                    {
                        Logger.Write("UPDATE: no previous version found. Install this instruction");
                        updateStatus = ProductInstructionStatusEnum.Install;
                        nextPageName = PageName.InstallPathPage;
                    }
                    break;
                case SilentInstallationType.InstallStandAlone:
                    Logger.Write("UPDATE SILENT MODE: install mode (stand alone)");
                    updateStatus = ProductInstructionStatusEnum.Install;
                    nextPageName = PageName.InstallPathPage;
                    break;
                case SilentInstallationType.UpdateByVersion:
                    Logger.Write("UPDATE SILENT MODE: update to the specified version");
                    var destinationUpdateProduct = otherProducts.Where(val => new Version(val.Version) == new Version(UpdatingVersion)).FirstOrDefault();
                    if (destinationUpdateProduct == null)
                        ExitWithError("The version you selected for update (" + UpdatingVersion + ") does not exist on your computer.", false);
                    else
                    {
                        if (instProdVersion > new Version(destinationUpdateProduct.Version))
                        {
                            Logger.Write("The specified version is an OLD version.");
                            Logger.Write("Found the version " + destinationUpdateProduct.Version);
                            updateStatus = ProductInstructionStatusEnum.Update;
                        }
                        else
                        {
                            Logger.Write("The specified version is an NEW version.");
                            Logger.Write("Found the version " + destinationUpdateProduct.Version + " of product. Perform replacement (reinstall) of the product.");
                            updateStatus = ProductInstructionStatusEnum.Reinstall;
                        }
                        nextPageName = PageName.LoginPage;
                        result = destinationUpdateProduct;
                    }
                    break;
                default:
                    ExitWithError("Undefined error when choosing the installation mode.", false);
                    break;
            }
            return result;
        }

        /// <summary>
        /// Normalizes the static settings after they are filled. In silent mode it repairs
        /// contradictory inputs and logs an error rather than failing; the exception is a bad
        /// version string, which ends the process. Outside silent mode, including when an earlier
        /// error already made IsSilentMode false, it resets the silent-only values and clears
        /// HasError. AcceptLicense, ActivateHardware and UpdatingVersion keep their values.
        /// </summary>
        public static void ValidateParams()
        {
            if (IsSilentMode)
            {
                // Credentials count only as a pair: one without the other clears both, so login
                // starts from scratch.
                if (!string.IsNullOrEmpty(InputLogin) && string.IsNullOrEmpty(InputPassword) ||
                    string.IsNullOrEmpty(InputLogin) && !string.IsNullOrEmpty(InputPassword))
                {
                    InputLogin = string.Empty;
                    InputPassword = string.Empty;
                    Logger.WriteE("ERROR: email field or password field is empty. Try to login scratch");
                }

                // A hidden window cannot show the message box that WaitUserAction enables in
                // ExitWithError, so waiting is turned off.
                if (IsHiddenWindow && WaitUserAction)
                {
                    Logger.WriteE("CRITICAL ERROR: the installer can't await user action in hidden mode. Install in hidden mode");
                    WaitUserAction = false;
                }

                switch (SilentInstallationType)
                {
                    case SilentInstallationType.UpdateByVersion:
                        Version version;
                        if (!Version.TryParse(UpdatingVersion, out version))
                        {
                            // Passed as fatal, so the process always exits here, even with
                            // WaitUserAction set.
                            ExitWithError("CRITICAL ERROR: wrong value of \"version\" parameter. Correct format is \"0.0.0.0\"", true);
                        }
                        break;
                    default:
                        break;
                }

                // An empty SaleID is allowed and disables the filter in CheckSaleID; a malformed
                // one is dropped, so no products get filtered out.
                if (!string.IsNullOrEmpty(SaleID) && !GUID_PATTERN.IsMatch(SaleID))
                {
                    Logger.WriteE("ERROR: Wrong format GUID SaleID: " + SaleID);
                    SaleID = string.Empty;
                    return;
                }
            }
            else
            {
                SilentInstallationType = SilentInstallationType.Default;
                WaitUserAction = false;
                IsHiddenWindow = false;
                HasError = false;
                InputLogin = string.Empty;
                InputPassword = string.Empty;
                InputInstallPath = string.Empty;
                SaleID = string.Empty;
            }
        }

        /// <summary>
        /// Tells whether an installed product belongs to the current SaleID by reading the SaleID
        /// value under a current-user key built from the product's locale, name and version. An
        /// empty SaleID accepts every product, and a missing key or value rejects it. Otherwise the
        /// string comparison is exact and case-sensitive.
        /// </summary>
        public static bool CheckSaleID(ProductDescription exProduct)
        {
            if (string.IsNullOrEmpty(SaleID))
                return true;

            string keyPath = @"SOFTWARE\CyneRex\" + exProduct.Locale + @"\" + exProduct.Name + @"\" + exProduct.Version;
            using (var saleIDSubKey = Registry.CurrentUser.OpenSubKey(keyPath))
            {
                if (saleIDSubKey == null)
                    return false;
                var currentSubKeyValue = saleIDSubKey.GetValue("SaleID");
                if (currentSubKeyValue == null)
                    return false;

                return currentSubKeyValue.ToString() == SaleID;
            }
        }

        /// <summary>
        /// Records the error, then either reports it or ends the process. With WaitUserAction set
        /// and a non-fatal error, it shows a message box and returns, so the caller continues with
        /// HasError true. Otherwise it writes to the console and exits with code -1.
        /// </summary>
        public static void ExitWithError(string error, bool fatal = false)
        {
            HasError = true;
            string errorMessage = "ERROR: " + error;
            Logger.WriteE(errorMessage);
            if (WaitUserAction && !fatal)
                MessageBox.Show(error, "ERROR", MessageBoxButtons.OK, MessageBoxIcon.Error);
            else
            {
                Console.Write(errorMessage);
                Environment.Exit(-1);
            }
        }
    }
}
