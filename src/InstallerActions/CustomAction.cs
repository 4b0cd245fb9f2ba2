/*
 * Wraps caller-supplied delegates as an installer action. Do returns false when DoFunc is unset
 * and otherwise returns its result, and Undo calls UndoFunc only when one is set.
 */
using System;

namespace InstInterface.InstallerActions
{
    public class CustomAction : InstallerAction
    {
        private string customName;
        private Func<bool> doFunc;
        private Action undoFunc;

        public CustomAction()
        {
        }

        public override string Name
        {
            // Falls back to a fixed description when no CustomName is given.
            get { return CustomName ?? "Выполняем заданное действие"; }
        }

        public string CustomName
        {
            get { return customName; }
            set { customName = value; }
        }

        public Func<bool> DoFunc
        {
            get { return doFunc; }
            set { doFunc = value; }
        }

        public Action UndoFunc
        {
            get { return undoFunc; }
            set { undoFunc = value; }
        }

        public override bool Do()
        {
            return DoFunc != null && DoFunc();
        }

        public override void Undo()
        {
            if (UndoFunc != null) UndoFunc();
        }
    }
}
