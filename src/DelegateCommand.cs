/*
 * ICommand implementations that wrap a delegate so view models can expose actions to WPF bindings.
 * The generic form hands the command parameter to the delegate; the plain form ignores it.
 */
using System;
using System.Windows.Input;

namespace EmailClient
{
    public class DelegateCommand : ICommand
    {
        private readonly Action execute;
        private readonly Func<bool> canExecute;

        public DelegateCommand(Action execute, Func<bool> canExecute)
        {
            this.execute = execute;
            this.canExecute = canExecute;
        }

        public DelegateCommand(Action execute) : this(execute, null) { }

        public bool CanExecute(object parameter)
        {
            // With no predicate the command is always executable; the parameter is never passed to
            // the predicate.
            return this.canExecute == null || this.canExecute();
        }

        public event EventHandler CanExecuteChanged;

        /// <summary>
        /// Nothing here raises CanExecuteChanged on its own, so a bound control rechecks CanExecute
        /// only when a caller invokes this.
        /// </summary>
        public void RaiseCanExecuteChanged()
        {
            if (this.CanExecuteChanged != null)
            {
                this.CanExecuteChanged(this, EventArgs.Empty);
            }
        }

        public void Execute(object parameter)
        {
            if (this.execute != null)
                this.execute();
        }
    }

    public class DelegateCommand<T> : ICommand
    {
        private readonly Action<T> execute;
        private readonly Func<bool> canExecute;

        public DelegateCommand(Action<T> execute, Func<bool> canExecute)
        {
            this.execute = execute;
            this.canExecute = canExecute;
        }

        public DelegateCommand(Action<T> execute) : this(execute, null) { }
        public bool CanExecute(object parameter)
        {
            return this.canExecute == null || this.canExecute();
        }

        public event EventHandler CanExecuteChanged;

        public void RaiseCanExecuteChanged()
        {
            if (this.CanExecuteChanged != null)
                this.CanExecuteChanged(this, EventArgs.Empty);
        }

        public void Execute(object parameter)
        {
            // A null delegate makes this a no-op; otherwise the parameter is cast to T, so a value
            // of another type throws InvalidCastException.
            if (this.execute != null)
                this.execute((T)parameter);
        }
    }
}
