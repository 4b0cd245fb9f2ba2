/*
 * Warns when a process named "eventlog" is running, without blocking the installation. The
 * requirement is marked as met whenever the process list can be read.
 */
using System;
using System.Linq;
using System.Diagnostics;

namespace InstInterface.Requirements
{
    public class BitGuardWarningRequirement : ProductRequirement
    {
        #region .prop

        public override string Name
        {
            get { return "BitGuard"; }
        }

        #endregion

        public override void Define()
        {
            try
            {
                // The name must match exactly, case included, unlike in RunningProcessRequirement.
                var procc = Process.GetProcesses().ToList().Find(p => p.ProcessName == "eventlog" );
                if (procc != null)
                {
                    isWarning = true;
                    WarningText = "В процессе установки гарантировано зависание BitGuard, которое подтвердится в течении 2х минут!";
                }

                isAvailable = true;
                Logger.Write("Проверка требований [" + Name + " ] завершилась успешно: " + isAvailable);
            }
            catch(Exception ex)
            {
                // On an error the text is set, but IsWarning and IsAvailable are left unchanged.
                WarningText = "Продолжайте установку, или же перезапустите программу.";
                Logger.Write("Проверка требований [" + Name + " ] завершилась ошибкой " + ex.ToString(), ex);
            }
        }
    }
}
