using System;
using System.Collections.Generic;
using Microsoft.Win32;

namespace InstInterface
{
    public class RegistryUtilities
    {
        /// <summary>
        /// Рекурсивный дамп вниз по всем ключам.
        /// </summary>
        public static RegKeyDump DumpKey(RegistryKey sourceKey)
        {
            // Builds a tree from the key's full name, its values and all subkeys, to any depth.
            // The full name includes the hive prefix, such as HKEY_CURRENT_USER, which RestoreKey
            // needs to find the hive again.
            RegKeyDump regKeyDump = new RegKeyDump
                {
                    Name = sourceKey.Name
                };

            // Stores the value kind beside the raw value so SetValue can write it back with the
            // same kind. Without it, a DWord could come back as a string.
            foreach (string valueName in sourceKey.GetValueNames())
            {
                object value = sourceKey.GetValue(valueName, null, RegistryValueOptions.DoNotExpandEnvironmentNames);
                RegistryValueKind kind = sourceKey.GetValueKind(valueName);
                regKeyDump.Values.Add(new RegValueDump
                    {
                        Name = valueName,
                        Kind = kind,
                        Value = value
                    });
            }

            // Subkeys are opened read-only and closed once dumped.
            foreach (string subKeyName in sourceKey.GetSubKeyNames())
            {
                using (RegistryKey subkey = sourceKey.OpenSubKey(subKeyName))
                {
                    regKeyDump.SubKeys.Add(DumpKey(subkey));
                }
            }

            return regKeyDump;
        }

        /// <summary>
        /// Записывает данные из дампа в соответсвующие места в реестре.
        /// </summary>
        public static RegistryKey RestoreKey(RegKeyDump dump)
        {
            // Picks the hive from the prefix of the stored full name. The prefix is then removed
            // from the name. For example, "HKEY_CURRENT_USER\Software\X" becomes "Software\X"
            // under Registry.CurrentUser.
            RegistryKey regKey = null;
            if (dump.Name.StartsWith(@"HKEY_LOCAL_MACHINE"))
                regKey = Registry.LocalMachine.CreateSubKey(dump.Name.Replace(@"HKEY_LOCAL_MACHINE\", string.Empty));
            if (dump.Name.StartsWith(@"HKEY_USERS"))
                regKey = Registry.Users.CreateSubKey(dump.Name.Replace(@"HKEY_USERS\", string.Empty));
            if (dump.Name.StartsWith(@"HKEY_CURRENT_USER"))
                regKey = Registry.CurrentUser.CreateSubKey(dump.Name.Replace(@"HKEY_CURRENT_USER\", string.Empty));
            if (dump.Name.StartsWith(@"HKEY_CURRENT_CONFIG"))
                regKey = Registry.CurrentConfig.CreateSubKey(dump.Name.Replace(@"HKEY_CURRENT_CONFIG\", string.Empty));
            if (dump.Name.StartsWith(@"HKEY_CLASSES_ROOT"))
                regKey = Registry.ClassesRoot.CreateSubKey(dump.Name.Replace(@"HKEY_CLASSES_ROOT\", string.Empty));

            // A name with no known hive prefix restores nothing: no values and no subkeys. The
            // caller gets null.
            if (regKey == null)
                return null;

            // Values are written before subkeys. Each subkey dump carries its own full name, so
            // its hive is worked out again on its own rather than taken from this key.
            foreach (RegValueDump regValueDump in dump.Values)
            {
                regKey.SetValue(regValueDump.Name, regValueDump.Value, regValueDump.Kind);
            }

            // The keys returned for subkeys are closed here. Only the top key goes back to the
            // caller.
            foreach (RegKeyDump subkey in dump.SubKeys)
            {
                RegistryKey restored = RestoreKey(subkey);
                if (restored != null)
                    restored.Close();
            }

            return regKey;
        }

        /// <summary>
        /// Дамп реестра.
        /// </summary>
        public class RegKeyDump
        {
            public string Name { get; set; }
            public List<RegKeyDump> SubKeys { get; private set; }
            public List<RegValueDump> Values { get; private set; }

            public RegKeyDump()
            {
                SubKeys = new List<RegKeyDump>();
                Values = new List<RegValueDump>();
            }

            public override string ToString()
            {
                return Name;
            }
        }

        /// <summary>
        /// Данные о значении записи.
        /// </summary>
        public class RegValueDump
        {
            public RegistryValueKind Kind { get; set; }

            public string Name { get; set; }

            public object Value { get; set; }

            public override string ToString()
            {
                return Name + " " + Value;
            }
        }
    }
}
