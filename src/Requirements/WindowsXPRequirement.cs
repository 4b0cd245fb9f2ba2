/*
 * Treats every Windows with major version 5 as unsuitable and fails the check with a blocking
 * warning that recommends MinVersion. All other versions pass.
 */
using InstInterface;
using System;
using System.Text;

namespace InstInterface.Requirements
{
    public class WindowsXPRequirement : ProductRequirement
    {
        #region .ctor

        public WindowsXPRequirement()
        {
        }

        #endregion

        #region .prop

        public override string Name
        {
            get { return "Windows XP"; }
        }

        private string minVersion;
        public string MinVersion
        {
            get
            {
                return minVersion;
            }
            set
            {
                minVersion = value;
            }
        }

        #endregion

        public override void Define()
        {
            // Major version 5 covers the whole 5.x family, so Windows 2000 and Server 2003 are
            // caught as well as XP.
            if (Environment.OSVersion.Version.Major == 5)
            {
                StringBuilder strInfo = new StringBuilder("Возможны проблемы со стабильностью работы утилиты.");
                strInfo.AppendLine();
                // MinVersion only goes into the message and takes no part in the check. If it is
                // unset, the text shows a blank where the version belongs.
                strInfo.Append(string.Format("Рекомендуемая версия ОС Windows - {0} или выше.", minVersion));
                isAvailable = false;
                isWarning = true;
                WarningText = strInfo.ToString();
                BreakProccess = true;
                Logger.Write("Проверка требований [" + Name + " ] завершилась " + isAvailable.ToString());
            }
            else
            {
                isAvailable = true;
                isWarning = false;
                BreakProccess = false;
                Logger.Write("Проверка требований [" + Name + " ] завершилась " + isAvailable.ToString());
            }
        }
    }
}
