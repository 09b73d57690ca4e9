using System;
using System.Windows.Input;

namespace EvsaZo.ViewModels
{
    /// <summary>
    /// A command whose sole purpose is to relay its functionality to other objects by
    /// invoking delegates. The default return value for the CanExecute method is 'true'.
    /// </summary>
    public class RelayCommand : ICommand
    {
        #region Fields

        /// <summary>
        /// The delegate is required and checked in the constructor, so Execute never calls null.
        /// </summary>
        private readonly Action<object> _execute;
        private readonly Predicate<object> _canExecute;

        #endregion // Fields

        #region Constructors

        /// <summary>
        /// Creates a new command.
        /// </summary>
        /// <param name="canExecute">The execution status logic; when null the command can always execute.</param>
        /// <param name="execute">The execution logic.</param>
        public RelayCommand(Action<object> execute, Predicate<object> canExecute = null)
        {
            // Fails at construction rather than at the first Execute.
            _execute = execute ?? throw new ArgumentNullException(nameof(execute));
            _canExecute = canExecute;
        }

        #endregion // Constructors

        #region ICommand Members

        /// <inheritdoc />
        public event EventHandler CanExecuteChanged;

        /// <inheritdoc />
        public bool CanExecute(object parameter)
        {
            // With no predicate given, the command can always run.
            return _canExecute?.Invoke(parameter) ?? true;
        }

        /// <inheritdoc />
        public void Execute(object parameter) => _execute(parameter);

        /// <summary>
        /// Raises <see cref="CanExecuteChanged"/> event to re-query the commanding infrastructure on status change.
        /// </summary>
        public void RaiseCanExecuteChanged() => CanExecuteChanged?.Invoke(this, EventArgs.Empty);

        #endregion // ICommand Members
    }
}
