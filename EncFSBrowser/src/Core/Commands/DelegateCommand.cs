/*
 * Adapts a pair of delegates to the WPF ICommand interface: a predicate decides whether the
 * command may run and an action does the work, and both receive the same command parameter. When
 * the predicate's answer may have changed, callers call InvalidateCanExecute. That raises
 * CanExecuteChanged so listeners such as bound controls can ask CanExecute again.
 */
using System;
using System.Windows.Input;

namespace EncFSBrowser.Core.Commands
{
    public class DelegateCommand : ICommand
    {
        private Predicate<object> _canExecute;

        private Action<object> _execute;

        /// <summary>
        /// With no predicate given, the command can always execute.
        /// </summary>
        public DelegateCommand(Action<object> execute)
            : this(p => true, execute)
        {
        }

        public DelegateCommand(Predicate<object> canExecute, Action<object> execute)
        {
            if (canExecute == null)
            {
                throw new ArgumentNullException(nameof(canExecute));
            }

            if (execute == null)
            {
                throw new ArgumentNullException(nameof(execute));
            }

            _canExecute = canExecute;
            _execute = execute;
        }

        public bool CanExecute(object parameter)
        {
            return _canExecute(parameter);
        }

        public void InvalidateCanExecute()
        {
            OnCanExecuteChanged();
        }

        public void Execute(object parameter)
        {
            // Execute checks the predicate again, so calling it directly while the command is
            // disabled does nothing.
            if (CanExecute(parameter))
            {
                _execute(parameter);
            }
        }

        public event EventHandler CanExecuteChanged;

        private void OnCanExecuteChanged()
        {
            // Copying the delegate to a local before the null check means a handler removed
            // between the check and the call can't cause a null invocation.
            EventHandler handler = CanExecuteChanged;
            if (handler != null)
            {
                handler(this, EventArgs.Empty);
            }
        }
    }
}
