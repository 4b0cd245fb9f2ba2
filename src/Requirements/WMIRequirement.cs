/*
 * Checks that WMI queries can be run by querying Win32_OperatingSystem. If the query throws,
 * IsAvailable becomes false and a warning text explains why.
 */
using InstInterface;
using System;
using System.Management;

namespace InstInterface.Requirements
{
    public class WMIRequirement : ProductRequirement
    {
        #region .prop

        public override string Name
        {
            get { return "Возможность подудентификации WMI."; }
        }

        #endregion

        public override void Define()
        {
            isAvailable = WmiCheck("Win32_OperatingSystem");
            if (!isAvailable)
            {
                // This replaces the more detailed text that WmiCheck set on failure, so only this
                // message reaches the caller.
                WarningText = "Невозможно определить результат установки продукта, для корректной работы установки требуется wmi."; 
            }
        }

        /// <summary>
        /// Returns false when building the searcher, running Get or the ToString call throws, and
        /// true otherwise.
        /// </summary>
        private bool WmiCheck(string request)
        {
            try
            {
                using (ManagementObjectSearcher mos = new ManagementObjectSearcher("select * from " + request))
                using (ManagementObjectCollection result = mos.Get())
                {
                    result.ToString();
                }
            }
            catch (Exception ex)
            {
                WarningText = @"WMI-запросы к системе запрещены, Вы работаете в системе удаленного управления или Ваша система не укомплектована необходимыми компонентами";
                Logger.Write("Проверка требований [" + Name + " ] завершилась ошибкой " + ex.ToString(), ex);
                return false;
            }
            return true;
        }
    }
}
