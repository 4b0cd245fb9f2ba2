/*
 * Checks whether the drive that holds the temp folder has more free space than a configured number
 * of megabytes. When it does not, the check fails with a warning that stops the installation.
 */
using System;
using InstInterface;
using System.IO;

namespace InstInterface.Requirements
{
    /// <summary>
    /// Проверка объема свободной памяти.
    /// </summary>
    public class AmountOfFreeMemoryRequirement : ProductRequirement
    {
        public AmountOfFreeMemoryRequirement()
        {
            NeedFreeMemory = 0;
        }

        public override string Name
        {
            get { return "Проверка свободного места в системном разделе"; }
        }

        private int needFreeMemory;
        /// <summary>
        /// Объем памяти в Мегабайтах.
        /// </summary>
        public int NeedFreeMemory
        {
            get
            {
                return needFreeMemory;
            }
            set
            {
                needFreeMemory = value;
            }
        }

        public override void Define()
        {
            try
            {
                // Takes the first non-empty part of the temp path. For example,
                // "C:\Users\x\AppData\Local\Temp\" gives "C:", which DriveInfo accepts as a drive
                // name.
                string diskLetter = Path.GetTempPath().Split(new string[] { @"\" }, StringSplitOptions.RemoveEmptyEntries)[0];
                var drive = new DriveInfo(diskLetter);
                long freeSpaceInMb = drive.AvailableFreeSpace / 1048576; //1 mb = 1048576 bytes
                // The comparison is strict: with NeedFreeMemory at 500 and exactly 500 MB free,
                // the check fails. The default of 0 needs at least 1 MB free, because the division
                // above truncates.
                if (NeedFreeMemory < freeSpaceInMb)
                {
                    isAvailable = true;
                    isWarning = false;
                    BreakProccess = false;
                }
                else
                {
                    isAvailable = false;
                    isWarning = true;
                    WarningText = string.Format("Невозможно установить продукт. На диске {0} недостаточно свободного места.", diskLetter.ToUpper());
                    BreakProccess = true;
                }
            }
            catch(Exception ex)
            {
                // On an error only a log entry is written, and every flag keeps its earlier value.
                Logger.Write("Проверка требований ["+Name+" ] завершилась ошибкой " + ex.ToString(), ex);
            }
        }

    }
}
