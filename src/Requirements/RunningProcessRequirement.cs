/*
 * Fails when a process with a given name is running and asks the user to close it. The result is
 * logged, and a warning text is set on failure.
 */
using System;
using System.Diagnostics;
using System.Linq;

namespace InstInterface.Requirements
{
    public class RunningProcessRequirement : ProductRequirement
    {
        #region .prop

        private string processName;
        public string ProcessName
        {
            get
            {
                return processName;
            }
            set
            {
                processName = value;
            }
        }

        public override string Name
        {
            get { return string.Format("Процесс {0} не должен быть запущен.", ProcessName); }
        }

        #endregion

        public override void Define()
        {
            try
            {
                // The match is exact but case-insensitive, on the process name without its
                // extension. So ProcessName "setup" matches a running setup.exe, while "setup.exe"
                // never matches anything. If listing the processes throws, IsAvailable is left
                // unchanged.
                isAvailable = Process.GetProcesses().All(p => string.IsNullOrEmpty(p.ProcessName) || !string.Equals(p.ProcessName, ProcessName, StringComparison.InvariantCultureIgnoreCase));
                Logger.Write("Проверка требований [" + Name + " ] завершилась успешно: " + isAvailable);
                if (!isAvailable)
                {
                    WarningText = "Для корректной установки необходимо завершить процесс " + ProcessName;
                }
            }
            catch(Exception ex)
            {
                WarningText = "Невозможно выполнить установку. Завершите предварительно процесс " + ProcessName;
                Logger.Write("Проверка требований [" + Name + " ] завершилась ошибкой " + ex.ToString(), ex);
            }
        }
    }
}
