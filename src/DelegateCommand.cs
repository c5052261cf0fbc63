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
        private bool canExecuteCache;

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

            var temp = this.canExecute(parameter);

            // Raises CanExecuteChanged only when the result differs from the last call, so an
            // unchanged answer does not trigger another query.
            if (canExecuteCache != temp)
            {
                canExecuteCache = temp;
                if (this.CanExecuteChanged != null)
                {
                    this.CanExecuteChanged(this, new EventArgs());
                }
            }

            return canExecuteCache;
        }

        public event EventHandler CanExecuteChanged;

        public void Execute(object parameter)
        {
            this.executeAction(parameter);
        }
    }
}
