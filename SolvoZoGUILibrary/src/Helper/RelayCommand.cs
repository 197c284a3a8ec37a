/*
 * Wraps a delegate and an optional predicate as a WPF ICommand; CanExecute is re-evaluated through
 * CommandManager.RequerySuggested rather than by the command raising its own event.
 */
using System;
using System.Windows.Input;

namespace SolvoZo.GUILibrary.Helper
{
    public class RelayCommand : ICommand
    {
        private readonly Action<object?> action;
        private readonly Predicate<object?>? canExecute;

        public RelayCommand(Action<object?> execute) : this(execute, null)
        { 
        }

        public RelayCommand(Action<object?> action, Predicate<object?>? canExecute)
        {
            // A null action is rejected at once rather than failing later in Execute.
            if (action == null)
            {
                throw new ArgumentNullException("action");
            }
            this.action = action;
            this.canExecute = canExecute;
        }

        public bool CanExecute(object? parameter)
        {
            // With no predicate the command is always enabled.
            return canExecute == null || canExecute(parameter);
        }

        public event EventHandler CanExecuteChanged
        {
            add { CommandManager.RequerySuggested += value; }
            remove { CommandManager.RequerySuggested -= value; }
        }

        public void Execute(object? parameter)
        {
            action(parameter);
        }
    }
}
