/*
 * Removes a product's catalog key and uninstall entry from the current user's registry, keeping
 * dumps of both so Undo can restore them. Do takes the description from Updated when it is set,
 * and otherwise from Product. Failures are logged, and Do still reports progress and returns true.
 */
using Microsoft.Win32;
using System;
using System.Collections.Generic;

namespace InstInterface.InstallerActions
{
    public class UnregisterProductAction : InstallerAction
    {
        private ProductDescription updated;
        private List<RegistryUtilities.RegKeyDump> keyDumps = new List<RegistryUtilities.RegKeyDump>();

        public UnregisterProductAction()
          : base()
        {
        }

        public ProductDescription Updated
        {
            get
            {
                return this.updated;
            }
            set
            {
                this.updated = value;
            }
        }

        public override string Name
        {
            get
            {
                return "descUnregisterProduct";
            }
        }

        public override bool Do()
        {
            ProductDescription productDescription = this.Updated ?? Product.ProductDescription;
            // Products of the old install style use the bare name for both keys. Others use the
            // same templates and argument order as RegisterProductAction, for example name, locale
            // and version formatted into keyUninstall_template.
            string uninstallKeyName = productDescription.OldInstallStyle
                ? productDescription.Name
                : string.Format(Resources.keyUninstall_template,
                    productDescription.Name, productDescription.Locale,
                    productDescription.Version);
            string catalogKeyName = productDescription.OldInstallStyle
                ? productDescription.Name
                : string.Format(Resources.keyCatalogRegister_template,
                    productDescription.Locale, productDescription.Name,
                    productDescription.Version);
            // Dumps from an earlier Do are dropped, so Undo restores only what this run removed.
            this.keyDumps.Clear();
            try
            {
                using (RegistryKey manufacturerKey =
                    Registry.CurrentUser.OpenSubKey("SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\Uninstall\\" +
                                                    productDescription.Manufacturer, true))
                {
                    // Each key is dumped before it is deleted, and only if it exists. A missing
                    // manufacturer key leaves manufacturerKey null, so this call throws and skips
                    // every deletion.
                    using (RegistryKey catalogKey = manufacturerKey.OpenSubKey(catalogKeyName))
                    {
                        if (catalogKey != null)
                            this.keyDumps.Add(RegistryUtilities.DumpKey(catalogKey));
                    }
                    // An absent catalog key is no failure, so the uninstall entry below is still
                    // removed. Other failures stop the remaining deletions and are logged, and Do
                    // still returns true. Processor must be set before Do.
                    manufacturerKey.DeleteSubKeyTree(catalogKeyName, false);
                }
                using (RegistryKey uninstallKey =
                    Registry.CurrentUser.OpenSubKey(Resources.keySoftwareMicrosoftWindowsCurrentVersionUninstall,
                        true))
                {
                    using (RegistryKey entryKey = uninstallKey.OpenSubKey(uninstallKeyName))
                    {
                        if (entryKey != null)
                            this.keyDumps.Add(RegistryUtilities.DumpKey(entryKey));
                    }
                    // DeleteSubKey throws when the entry is missing; the error is logged and Do
                    // still returns true.
                    uninstallKey.DeleteSubKey(uninstallKeyName);
                }
            }
            catch (Exception ex)
            {
                Logger.Write("info" + this.Name + "error" + ex.ToString(), ex);
            }
            this.Processor.ReportProgress("descUnregisterProduct", this.StartPercent, true);
            return true;
        }

        public override void Undo()
        {
            try
            {
                // Dumps are restored in the order taken, catalog key first. A failing restore
                // stops the rest and is logged.
                foreach (RegistryUtilities.RegKeyDump reg in this.keyDumps)
                    RegistryUtilities.RestoreKey(reg);
            }
            catch (Exception ex)
            {
                Logger.Write("info" + this.Name + "error" + ex.ToString(), ex);
            }
        }
    }
}
