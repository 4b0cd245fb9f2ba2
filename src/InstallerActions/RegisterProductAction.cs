/*
 * Writes the product's entries under the current user's Uninstall registry key. These are a
 * catalog key beneath a per-manufacturer key, holding type, version, locale, build data, install
 * folder and an optional sale id, and an uninstall entry holding display name, install location,
 * uninstall command and optional publisher, icon and links. Do first removes any earlier catalog
 * tree and entry of the same names, then writes both anew, and Undo deletes both again. Both
 * methods read Product, Processor and StartPercent from the base action, so these must be set
 * before either runs.
 */
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Linq;

namespace InstInterface.InstallerActions
{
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
                string uninstallKeyName = string.Format(Resources.keyUninstall_template, Product.ProductDescription.Name, Product.ProductDescription.Locale, Product.ProductDescription.Version);
                // The install path gets a trailing backslash when it lacks one, so the template
                // always receives a path ending in a separator; for example C:\Apps becomes
                // C:\Apps\.
                string installDir = string.Format(Resources.valueDisplayString_template, this.Processor.InstallPath.EndsWith("\\") ? this.Processor.InstallPath : this.Processor.InstallPath + "\\", Product.ProductDescription.Locale, Product.ProductDescription.Name, Product.ProductDescription.Version);
                string catalogKeyName = string.Format(Resources.keyCatalogRegister_template, Product.ProductDescription.Locale, Product.ProductDescription.Name, Product.ProductDescription.Version);
                this.Processor.ReportProgress("descWriteUninstall", this.StartPercent, true);
                string[] subKeyNames;
                // This key is created when missing and only read for its subkey names, and it is
                // closed before the writable handles below are opened.
                using (RegistryKey registryKey = Registry.CurrentUser.CreateSubKey(Resources.keySoftwareMicrosoftWindowsCurrentVersionUninstall))
                {
                    subKeyNames = registryKey.GetSubKeyNames();
                }
                string manufacturerKeyPath = "SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\Uninstall\\" + Product.ProductDescription.Manufacturer;
                // The manufacturer key is opened writable when the Uninstall key already lists it
                // and is created otherwise; either way the handle can create and delete subkeys
                // below it.
                using (RegistryKey manufacturerKey = new List<string>(subKeyNames).Contains(Product.ProductDescription.Manufacturer) ? Registry.CurrentUser.OpenSubKey(manufacturerKeyPath, true) : Registry.CurrentUser.CreateSubKey(manufacturerKeyPath))
                {
                    // Removing the previous catalog tree and uninstall entry lets a reinstall with
                    // the same name, locale and version start from fresh keys. On a first install
                    // these keys are absent and the deletions throw, but the errors are only
                    // logged, so Do carries on.
                    try
                    {
                        manufacturerKey.DeleteSubKeyTree(catalogKeyName);
                    }
                    catch (Exception ex)
                    {
                        Logger.Write(string.Empty, ex);
                    }
                    try
                    {
                        using (RegistryKey uninstallKey = Registry.CurrentUser.OpenSubKey(Resources.keySoftwareMicrosoftWindowsCurrentVersionUninstall, true))
                            uninstallKey.DeleteSubKey(uninstallKeyName);
                    }
                    catch (Exception ex)
                    {
                        Logger.Write(string.Empty, ex);
                    }
                    using (RegistryKey catalogKey = manufacturerKey.CreateSubKey(catalogKeyName))
                    {
                        catalogKey.SetValue(Resources.valueProductType, Product.ProductDescription.TypeID);
                        catalogKey.SetValue(Resources.valueProductVersion, Product.ProductDescription.Version);
                        catalogKey.SetValue(Resources.valueProductLocale, Product.ProductDescription.Locale);
                        // The build date is stored as the 64-bit value from DateTime.ToBinary,
                        // which DateTime.FromBinary turns back into the same date and kind.
                        catalogKey.SetValue(Resources.valueBuildDate, Product.ProductDescription.BuildDate.ToBinary());
                        catalogKey.SetValue(Resources.valueBuildId, Product.ProductDescription.BuildId);
                        catalogKey.SetValue(Resources.valueInstallDir, installDir);
                        // The sale id is written only when it contains a non-whitespace character.
                        if (!string.IsNullOrWhiteSpace(Product.SaleId))
                            catalogKey.SetValue(Resources.valueSaleId, Product.SaleId);
                    }
                }
                // This handle is read-only and serves only to check whether keyMicrosoftWindows is
                // among its subkeys. That check decides between opening the Uninstall key writable
                // and creating it.
                using (RegistryKey registryKey = Registry.CurrentUser.OpenSubKey(Resources.keyUninstallRoot))
                {
                    subKeyNames = registryKey.GetSubKeyNames();
                    using (RegistryKey uninstallKey = (new List<string>(subKeyNames).Contains(Resources.keyMicrosoftWindows)
                                                      ? Registry.CurrentUser.OpenSubKey(Resources.keySoftwareMicrosoftWindowsCurrentVersionUninstall, true)
                                                      :
                                                      Registry.CurrentUser.CreateSubKey(Resources.keySoftwareMicrosoftWindowsCurrentVersionUninstall)))
                    {
                        // The entry key is opened writable when present and created otherwise, and
                        // SetValue then overwrites any values with the same names.
                        using (RegistryKey entryKey = (new List<string>(
                                                             uninstallKey.GetSubKeyNames()).Contains(uninstallKeyName)
                                                          ? uninstallKey.OpenSubKey(uninstallKeyName, true)
                                                          : uninstallKey.CreateSubKey(uninstallKeyName)))
                        {
                            // The display name is the formatted key name itself, and the uninstall
                            // command is installDir followed by the uninstaller's file name.
                            entryKey.SetValue(Resources.valueDisplayName, uninstallKeyName, RegistryValueKind.String);
                            entryKey.SetValue(Resources.valueInstallLocation, installDir);
                            entryKey.SetValue(Resources.valueUninstallString, installDir + Resources.uninstExeFileName, RegistryValueKind.String);
                            if (!string.IsNullOrEmpty(uninstallKeyName))
                                entryKey.SetValue(Resources.valueDisplayVersion, Product.ProductDescription.Version, RegistryValueKind.String);
                            // Publisher and the link values are written only when non-empty. The
                            // icon needs only a non-null name and is stored as installDir plus
                            // that name.
                            if (!string.IsNullOrEmpty(Product.ProductDescription.Manufacturer))
                                entryKey.SetValue(Resources.valuePublisher, Product.ProductDescription.Manufacturer, RegistryValueKind.String);
                            if (Product.ProductDescription.UninstallIconName != null)
                                entryKey.SetValue(Resources.valueDisplayIcon, installDir + Product.ProductDescription.UninstallIconName, RegistryValueKind.String);
                            if (!string.IsNullOrEmpty(Product.ProductDescription.HelpLink))
                                entryKey.SetValue(Resources.valueHelpLink, Product.ProductDescription.HelpLink);
                            if (!string.IsNullOrEmpty(Product.ProductDescription.URLInfoAbout))
                                entryKey.SetValue(Resources.valueURLInfoAbout, Product.ProductDescription.URLInfoAbout);
                            if (!string.IsNullOrEmpty(Product.ProductDescription.URLUpdateInfo))
                                entryKey.SetValue(Resources.valueURLUpdateInfo, Product.ProductDescription.URLUpdateInfo);
                        }
                    }
                }
                return true;
            }
            catch (Exception ex)
            {
                // Any exception not caught above ends Do. Keys already written stay in place, the
                // error is logged and reported through the processor, and false is returned.
                Logger.Write("info" + this.Name + "error" + ex.ToString(), ex);
                this.Processor.InstallProcessError("writeRegisterError", ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Both deletions share one try, so if removing the catalog tree throws, the uninstall
        /// entry stays. Progress is reported after the try in every case.
        /// </summary>
        public override void Undo()
        {
            try
            {
                string uninstallKeyName = string.Format(Resources.keyUninstall_template, Product.ProductDescription.Name, Product.ProductDescription.Locale, Product.ProductDescription.Version);
                string catalogKeyName = string.Format(Resources.keyCatalogRegister_template, Product.ProductDescription.Locale, Product.ProductDescription.Name, Product.ProductDescription.Version);
                // OpenSubKey gives null when the manufacturer key is missing; the call on it then
                // throws, and the error is logged.
                using (RegistryKey registryKey = Registry.CurrentUser.OpenSubKey("SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\Uninstall\\" + Product.ProductDescription.Manufacturer, true))
                    registryKey.DeleteSubKeyTree(catalogKeyName);
                using (RegistryKey registryKey = Registry.CurrentUser.OpenSubKey(Resources.keySoftwareMicrosoftWindowsCurrentVersionUninstall, true))
                    registryKey.DeleteSubKey(uninstallKeyName);
            }
            catch (Exception ex)
            {
                Logger.Write("info" + this.Name + "error" + ex.ToString(), ex);
            }
            this.Processor.ReportProgress("descUnregisterProduct", this.StartPercent, true);
        }
    }
}
