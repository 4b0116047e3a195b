/*
 * Wraps a parameterless action as a WPF command that is always executable, so ribbon and menu
 * controls can invoke it.
 */
using System;
using System.Windows.Input;

namespace Zaldalia.Flare
{
    /// <summary>Minimal <see cref="System.Windows.Input.ICommand"/> implementation.</summary>
    public sealed class RelayCommand : ICommand
    {
        private readonly Action _execute;

        public RelayCommand(Action execute)
        {
            _execute = execute ?? throw new ArgumentNullException(nameof(execute));
        }

        /// <summary>
        /// CanExecute never changes, so handlers are accepted and dropped without being stored, and
        /// no change event is ever raised.
        /// </summary>
        public event EventHandler CanExecuteChanged
        {
            add { }
            remove { }
        }

        public bool CanExecute(object parameter) => true;

        public void Execute(object parameter) => _execute();
    }
}
