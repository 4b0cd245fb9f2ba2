/*
 * Two test actions: one blocks the calling thread for 30 seconds and then succeeds, the other
 * reports an error through the Processor and returns false. Neither has anything to undo.
 */
using System.Threading;

namespace InstInterface.InstallerActions
{
    // ReSharper disable once InconsistentNaming
    public class DebugDelayAction : InstallerAction
    {
        public DebugDelayAction()
        {
        }

        public override string Name
        {
            get { return "Задержка на 30 секунд."; }
        }

        public override bool Do()
        {
            Thread.Sleep(30000);
            return true;
        }

        public override void Undo()
        {
        }
    }

    public class DebugErrorAction : InstallerAction
    {
        public DebugErrorAction()
        {
        }

        public override string Name
        {
            get { return "Сообщение об ошибке."; }
        }

        public override bool Do()
        {
            Processor.InstallProcessError("Сообщение об ошибке.", string.Empty);
            // Inside a CompositeAction this false result is turned into an exception, so a second
            // error report follows this one.
            return false;
        }

        public override void Undo()
        {
        }
    }
}
