using System;
using System.Collections.Generic;

namespace InstInterface.Requirements
{
    public class MinOSVersionRequirement : ProductRequirement
    {
        #region enum

        /// <summary>
        /// The order of the members matters only through the versions table, not through the enum's
        /// numbers.
        /// </summary>
        public enum OSNamesEnum
        {
            Windows2000,
            //Windows XP 32 bit, Windows XP 64 bit, Windows XP Professional x64
            WindowsXP,
            //Windows 2003 32 bit or x64
            Windows2003,
            //Windows Vista
            WindowsVista,
            //Windows 2008 - 2008R2
            Windows2008,
            //Windows 7 advanced versions, Windows 7 x64 advanced versions, Windows 2008 server (8) 32bit or x64,  Windows 2008 server R2 x64
            Windows7OrWindows2008R2,
            //Base Windows 8 version
            Windows8,
        }

        #endregion

        #region .prop

        private OSNamesEnum version;
        /// <summary>
        /// Минимальная версия ОС.
        /// </summary>
        public OSNamesEnum Version
        {
            get
            {
                return version;
            }
            set
            {
                version = value;
            }
        }

        private int servpack;
        /// <summary>
        /// Пакет обновления.
        /// </summary>
        public int ServicePack
        {
            get
            {
                return servpack;
            }
            set
            {
                servpack = value;
            }
        }

        public override string Name
        {
            // names must contain Version, or reading Name throws.
            get { return "Минимальная версия ОС " + names[Version] + (ServicePack > 0 ? " SP" + ServicePack.ToString() : string.Empty) + "."; }
        }

        #endregion

        #region .ctor

        /// <summary>
        /// https://code.msdn.microsoft.com/How-to-detect-and-differe-ca23463f
        /// </summary>
        public MinOSVersionRequirement()
        {
            // Each value is a major.minor.build string. Define splits it on dots and needs exactly
            // these three number parts.
            versions.Add(OSNamesEnum.Windows2000, "5.0.2195");
            versions.Add(OSNamesEnum.WindowsXP, "5.1.2600");
            versions.Add(OSNamesEnum.Windows2003, "5.2.3790");
            versions.Add(OSNamesEnum.WindowsVista, "6.0.6000");
            versions.Add(OSNamesEnum.Windows2008, "6.0.6001");
            versions.Add(OSNamesEnum.Windows7OrWindows2008R2, "6.1.7600");
            versions.Add(OSNamesEnum.Windows8, "6.2.9200");

            names.Add(OSNamesEnum.Windows2000, "2000");
            names.Add(OSNamesEnum.WindowsXP, "XP");
            names.Add(OSNamesEnum.Windows2003, "2003");
            names.Add(OSNamesEnum.WindowsVista, "Vista");
            names.Add(OSNamesEnum.Windows2008, "2008");
            names.Add(OSNamesEnum.Windows7OrWindows2008R2, "7");
            names.Add(OSNamesEnum.Windows8, "8");
        }

        #endregion

        #region Private

        /// <summary>
        /// Both tables are filled in the constructor. Any new enum member needs an entry in each.
        /// </summary>
        private Dictionary<OSNamesEnum, string> versions = new Dictionary<OSNamesEnum, string>();
        private Dictionary<OSNamesEnum, string> names = new Dictionary<OSNamesEnum, string>();

        #endregion

        #region Public

        public override void Define()
        {
            try
            {
                string[] osver = versions[Version].Split(new char[] { '.' });
                // The service pack becomes the fourth part of the version, shifted into the high
                // 16 bits as the OS reports it. For example, XP with SP2 gives 5.1.2600.131072. The
                // OS version is compared part by part, so a later build passes whatever its
                // revision is.
                System.Version minVers = new System.Version(int.Parse(osver[0]), int.Parse(osver[1]), int.Parse(osver[2]), ServicePack << 16);
                // The result of the comparison is logged even when it is false.
                isAvailable = Environment.OSVersion.Version.CompareTo(minVers) >= 0;
                Logger.Write("Проверка требований [" + Name + " ] завершилась успешно: " + isAvailable);

                if (!isAvailable)
                {
                    WarningText = "Требуемая минимальная версия операционной системы  - " + names[Version] + (ServicePack > 0 ? " SP" + ServicePack.ToString() : string.Empty) + ".";
                }
            }
            catch(Exception ex)
            {
                // An exception leaves isAvailable at its earlier value, false by default.
                WarningText = "Не удалось проверить версию операционной системы. Продолжение установки невозможно.";
                Logger.Write("Проверка требований [" + Name + " ] завершилась ошибкой " + ex.ToString(), ex);
            }
        }

        #endregion
    }    
}
