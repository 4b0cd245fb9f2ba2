/*
 * Runs a list of child installer actions in order as one step, giving each the shared Processor
 * and Product and a slice of its own progress range. Each child's StartPercent is read as a
 * fraction of that range and then replaced by an absolute value, and its EndPercent comes from the
 * next child's start. The index of the child reached stays in actionNumber so Undo can walk back
 * from it. A child that returns false or throws ends the run with a logged error report.
 */
using System;
using System.Collections.Generic;

namespace InstInterface.InstallerActions
{
    public class CompositeAction : InstallerAction
    {
        private string _customName;

        #region Constructors

        public CompositeAction()
        {
            actions = new List<InstallerAction>();
        }

        #endregion

        #region InstallerAction Members

        public override string Name
        {
            get { return CustomName ?? "Устанавливаем компоненты"; }
        }

        public string CustomName
        {
            get { return _customName; }
            set { _customName = value; }
        }

        public List<InstallerAction> Actions
        {
            get { return actions; }
        }

        public override bool Do()
        {
            Logger.Write(string.Format("CompositeAction {0} started", Name));

            // The loop counter is the field, not a local, so after a stop it still names the child
            // that was running when the run ended.
            for (actionNumber = 0; actionNumber < actions.Count; actionNumber++)
            {
                if (Processor != null && Processor.IsAbortedByUser)
                {
                    return false;
                }

                actions[actionNumber].Processor = Processor;
                actions[actionNumber].Product = Product;
                // Example: with this action at 20..60 and a child whose StartPercent is 50, the
                // child now starts at 20 + (int)(40 * 50 / 100.0) = 40. The raw value is read
                // before it is overwritten.
                actions[actionNumber].StartPercent = StartPercent +
                                                     (int) ((EndPercent - StartPercent)*
                                                            actions[actionNumber].StartPercent/100.0);
                // The next child's StartPercent is still its raw fraction here, because it is only
                // rescaled on its own pass. The last child ends exactly at this action's
                // EndPercent.
                actions[actionNumber].EndPercent = (actionNumber == actions.Count - 1)
                                                       ? EndPercent
                                                       : StartPercent +
                                                         (int) ((EndPercent - StartPercent)*
                                                                actions[actionNumber + 1].StartPercent/100.0);
                try
                {
                    Logger.Write(string.Format("{0} Do() started", actions[actionNumber].Name));
                    bool result = actions[actionNumber].Do();
                    Logger.Write(string.Format("{0} Do() finished with result {1}", actions[actionNumber].Name, result));
                    // A false result becomes an exception so it takes the same logging and
                    // error-report path as a thrown one.
                    if (!result)
                    {
                        throw new Exception(string.Format("Action {0} returned false", actions[actionNumber]));
                    }
                }
                catch (Exception e)
                {
                    Logger.Write("Ошибка в " + Name + ": " + e.GetType() + ": " + e, e);
                    Processor.InstallProcessError("Ошибка установки", e.Message);
                    return false;
                }
            }
            Logger.Write(string.Format("CompositeAction  {0} finished", Name));

            return true;
        }

        public override void Undo()
        {
            // Walks back from the child that stopped the run, so that child is undone too, or from
            // the last child after a full run. Undoing one child never stops the others, because
            // each exception is only logged.
            for (int i = Math.Min(actionNumber, actions.Count - 1); i >= 0; i--)
            {
                try
                {
                    Logger.Write(string.Format("{0} Undo() started", actions[i].Name));
                    actions[i].Undo();
                    Logger.Write(string.Format("{0} Undo() finished", actions[i].Name));
                }
                catch (Exception e)
                {
                    Logger.Write(string.Format("{0} Undo exception: {1}", Name, e), e);
                }
            }
        }

        #endregion

        /// <summary>
        /// Index of the child being run. Undo starts from it, clamped to the last child.
        /// </summary>
        protected int actionNumber;
        protected List<InstallerAction> actions;
    }
}
