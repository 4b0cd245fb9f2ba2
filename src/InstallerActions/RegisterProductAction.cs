using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Linq;

namespace InstInterface.InstallerActions
{
    /// <summary>
    /// Writes the product's registry entries under the current user. A catalog key goes below the
    /// manufacturer's Uninstall subkey, and an uninstall entry holds the display name, uninstaller
    /// path and optional links.
    /// </summary>
    public class RegisterProductAction : InstallerAction
    {
        public RegisterProductAction()
          : base()
        {
        }

        public override string Name
        {
            get
            {
                return "descRegisterProduct";
            }
        }

        public override bool Do()
        {
            try
            {
                string subkey = string.Format(Resources.keyUninstall_template, Product.ProductDescription.Name, Product.ProductDescription.Locale, Product.ProductDescription.Version);
                // The install path gets a trailing backslash so file names can be appended
                // directly. For example, "C:\Prog" becomes "C:\Prog\", and the uninstaller path is
                // that plus its file name.
                string str1 = string.Format(Resources.valueDisplayString_template, this.Processor.InstallPath.EndsWith("\\") ? this.Processor.InstallPath : this.Processor.InstallPath + "\\", Product.ProductDescription.Locale, Product.ProductDescription.Name, Product.ProductDescription.Version);
                string name = string.Format(Resources.keyCatalogRegister_template, Product.ProductDescription.Locale, Product.ProductDescription.Name, Product.ProductDescription.Version);
                this.Processor.ReportProgress("descWriteUninstall", this.StartPercent, true);
                string[] subKeyNames;
                // This key is created when missing and only read for its subkey names, and it is
                // closed before the writable handles below are opened.
                using (RegistryKey registryKey = Registry.CurrentUser.CreateSubKey(Resources.keySoftwareMicrosoftWindowsCurrentVersionUninstall))
                {
                    subKeyNames = registryKey.GetSubKeyNames();
                }
                string str2 = "SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\Uninstall\\" + Product.ProductDescription.Manufacturer;
                // The manufacturer key is opened for writing if it is listed, and created
                // otherwise.
                using (RegistryKey registryKey = new List<string>(subKeyNames).Contains(Product.ProductDescription.Manufacturer) ? Registry.CurrentUser.OpenSubKey(str2, true) : Registry.CurrentUser.CreateSubKey(str2))
                {
                    // Leftovers from an earlier install are removed before writing. Both delete
                    // calls throw when the key is absent, so a failure is only logged and a first
                    // install still proceeds.
                    try
                    {
                        registryKey.DeleteSubKeyTree(name);
                    }
                    catch (Exception ex)
                    {
                        Logger.Write(string.Empty, ex);
                    }
                    try
                    {
                        using (RegistryKey registryKey2 = Registry.CurrentUser.OpenSubKey(Resources.keySoftwareMicrosoftWindowsCurrentVersionUninstall, true))
                            registryKey2.DeleteSubKey(subkey);
                    }
                    catch (Exception ex)
                    {
                        Logger.Write(string.Empty, ex);
                    }
                    // CreateSubKey opens the key if it already exists, so the catalog values are
                    // overwritten in place.
                    using (RegistryKey registryKey2 = registryKey.CreateSubKey(name))
                    {
                        registryKey2.SetValue(Resources.valueProductType, Product.ProductDescription.TypeID);
                        registryKey2.SetValue(Resources.valueProductVersion, Product.ProductDescription.Version);
                        registryKey2.SetValue(Resources.valueProductLocale, Product.ProductDescription.Locale);
                        // This is the Int64 from DateTime.ToBinary. Readers must decode it with
                        // DateTime.FromBinary, not as ticks or a date string.
                        registryKey2.SetValue(Resources.valueBuildDate, Product.ProductDescription.BuildDate.ToBinary());
                        registryKey2.SetValue(Resources.valueBuildId, Product.ProductDescription.BuildId);
                        registryKey2.SetValue(Resources.valueInstallDir, str1);
                        // SaleId is written only when it has non-whitespace text, so readers must
                        // allow the value to be missing.
                        if (!string.IsNullOrWhiteSpace(Product.SaleId))
                            registryKey2.SetValue(Resources.valueSaleId, Product.SaleId);
                    }
                }
                using (RegistryKey registryKey = Registry.CurrentUser.OpenSubKey(Resources.keyUninstallRoot))
                {
                    subKeyNames = registryKey.GetSubKeyNames();
                    // The uninstall root is created when missing, so the product entry below
                    // always has a parent.
                    using (RegistryKey registryKey1 = (new List<string>(subKeyNames).Contains(Resources.keyMicrosoftWindows)
                                                      ? Registry.CurrentUser.OpenSubKey(Resources.keySoftwareMicrosoftWindowsCurrentVersionUninstall, true)
                                                      :
                                                      Registry.CurrentUser.CreateSubKey(Resources.keySoftwareMicrosoftWindowsCurrentVersionUninstall)))
                    {
                        using (RegistryKey registryKey2 = (new List<string>(
                                                             registryKey1.GetSubKeyNames()).Contains(subkey)
                                                          ? registryKey1.OpenSubKey(subkey, true)
                                                          : registryKey1.CreateSubKey(subkey)))
                        {
                            // The display name is the entry's own subkey name.
                            registryKey2.SetValue(Resources.valueDisplayName, subkey, RegistryValueKind.String);
                            registryKey2.SetValue(Resources.valueInstallLocation, str1);
                            // This relies on the trailing backslash added to the install path
                            // above.
                            registryKey2.SetValue(Resources.valueUninstallString, str1 + Resources.uninstExeFileName, RegistryValueKind.String);
                            if (!string.IsNullOrEmpty(subkey))
                                registryKey2.SetValue(Resources.valueDisplayVersion, Product.ProductDescription.Version, RegistryValueKind.String);
                            if (!string.IsNullOrEmpty(Product.ProductDescription.Manufacturer))
                                registryKey2.SetValue(Resources.valuePublisher, Product.ProductDescription.Manufacturer, RegistryValueKind.String);
                            // The icon path is built from the install folder, and the icon value
                            // is written only when an icon name is set.
                            if (Product.ProductDescription.UninstallIconName != null)
                                registryKey2.SetValue(Resources.valueDisplayIcon, str1 + Product.ProductDescription.UninstallIconName, RegistryValueKind.String);
                            if (!string.IsNullOrEmpty(Product.ProductDescription.HelpLink))
                                registryKey2.SetValue(Resources.valueHelpLink, Product.ProductDescription.HelpLink);
                            if (!string.IsNullOrEmpty(Product.ProductDescription.URLInfoAbout))
                                registryKey2.SetValue(Resources.valueURLInfoAbout, Product.ProductDescription.URLInfoAbout);
                            if (!string.IsNullOrEmpty(Product.ProductDescription.URLUpdateInfo))
                                registryKey2.SetValue(Resources.valueURLUpdateInfo, Product.ProductDescription.URLUpdateInfo);
                        }
                    }
                }
                return true;
            }
            catch (Exception ex)
            {
                Logger.Write("info" + this.Name + "error" + ex.ToString(), ex);
                this.Processor.InstallProcessError("writeRegisterError", ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Deletes the catalog key tree and the uninstall entry. A failure is only logged, and
        /// progress is reported either way.
        /// </summary>
        public override void Undo()
        {
            try
            {
                string subkey = string.Format(Resources.keyUninstall_template, Product.ProductDescription.Name, Product.ProductDescription.Locale, Product.ProductDescription.Version);
                string name = string.Format(Resources.keyCatalogRegister_template, Product.ProductDescription.Locale, Product.ProductDescription.Name, Product.ProductDescription.Version);
                using (RegistryKey registryKey = Registry.CurrentUser.OpenSubKey("SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\Uninstall\\" + Product.ProductDescription.Manufacturer, true))
                    registryKey.DeleteSubKeyTree(name);
                using (RegistryKey registryKey = Registry.CurrentUser.OpenSubKey(Resources.keySoftwareMicrosoftWindowsCurrentVersionUninstall, true))
                    registryKey.DeleteSubKey(subkey);
            }
            catch (Exception ex)
            {
                Logger.Write("info" + this.Name + "error" + ex.ToString(), ex);
            }
            this.Processor.ReportProgress("descUnregisterProduct", this.StartPercent, true);
        }
    }
}
