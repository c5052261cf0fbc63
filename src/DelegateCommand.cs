using System;
using System.Windows.Input;

namespace DeviceConnectionManagement
{
    /// <summary>
    /// Wraps an execute delegate and an optional predicate; a null predicate means the command is
    /// always enabled.
    /// </summary>
    public class DelegateCommand : ICommand
    {
        private Func<object, bool> canExecute;
        private Action<object> executeAction;

        public DelegateCommand(Action<object> executeAction, Func<object, bool> canExecute = null)
        {
            this.executeAction = executeAction;
            this.canExecute = canExecute;
        }
        
        public bool CanExecute(object parameter)
        {
            if (this.canExecute == null)
            {
                return true;
            }

            return this.canExecute(parameter);
        }

        // Never raised: a raise makes every bound control query again, and controls whose
        // parameters give different answers would then requery one another without end.
        public event EventHandler CanExecuteChanged { add { } remove { } }

        public void Execute(object parameter)
        {
            this.executeAction(parameter);
        }
    }
}
