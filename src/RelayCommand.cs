using System;
using System.Diagnostics;
using System.Windows.Input;

namespace Garvotia.MelraVia.AutoBuildExtension
{
    /// <summary>
    /// Simple <see cref="ICommand"/> that wraps execute and can execute callbacks so that they can be supplied to XAML controls.
    /// </summary>
    public class RelayCommand : RelayCommand<object>
    {
        /// <summary>
        /// Creates a new <see cref="RelayCommand"/>.
        /// </summary>
        /// <param name="execute"></param>
        /// <param name="canExecute"></param>
        public RelayCommand(Action execute, Func<bool> canExecute)
            : base(o => execute(), o => canExecute())
        {
            // This check runs after the base call, but since the lambda only reads execute when it
            // is invoked, a null still fails here at construction.
            if (execute == null) throw new ArgumentNullException(nameof(execute));
        }

        /// <summary>
        /// With no canExecute callback, this command can always execute.
        /// </summary>
        public RelayCommand(Action execute)
            : base(o => execute())
        {
            if (execute == null) throw new ArgumentNullException(nameof(execute));
        }

        public void Execute()
        {
            this.Execute(null);
        }

        [DebuggerStepThrough]
        public bool CanExecute()
        {
            return CanExecute(null);
        }
    }

    /// <summary>
    /// Generic version of the simple <see cref="ICommand"/> that wraps execute and can execute callbacks so that they can be supplied to XAML controls.
    /// </summary>
    /// <typeparam name="T"></typeparam>
    public class RelayCommand<T> : ICommand
    {
        private readonly Predicate<T> m_canExecute;
        private readonly Action<T> m_execute;

        /// <summary>
        /// Creates a new <see cref="RelayCommand"/>.
        /// </summary>
        /// <param name="execute"></param>
        public RelayCommand(Action<T> execute)
            : this(execute, null)
        { }


        /// <summary>
        /// Creates a new <see cref="RelayCommand"/>.
        /// </summary>
        /// <param name="execute"></param>
        /// <param name="canExecute"></param>
        public RelayCommand(Action<T> execute, Predicate<T> canExecute)
        {
            if (execute == null) throw new ArgumentNullException(nameof(execute));
            m_execute = execute;
            m_canExecute = canExecute;
        }

        /// <summary>
        /// Whether or not this command can be executed right now
        /// </summary>
        /// <param name="parameter"></param>
        /// <returns></returns>
        [DebuggerStepThrough]
        public bool CanExecute(object parameter)
        {
            var arg = ConvertParameter(parameter);
            return m_canExecute == null || m_canExecute(arg);
        }

        public void RaiseCanExecuteChanged()
        {
            CommandManager.InvalidateRequerySuggested();
        }

        /// <summary>
        /// Raised when the underlying can execute function would change it's return value.
        /// </summary>
        public event EventHandler CanExecuteChanged
        {
            add => CommandManager.RequerySuggested += value;
            remove => CommandManager.RequerySuggested -= value;
        }

        /// <summary>
        /// Executes the underlying execute callback with the given parameter
        /// </summary>
        /// <param name="parameter"></param>
        public void Execute(object parameter)
        {
            var arg = ConvertParameter(parameter);

            m_execute(arg);
        }

        /// <summary>
        /// Converts <paramref name="parameter"/> into a type that our functions expect.
        /// </summary>
        /// <param name="parameter"></param>
        /// <returns></returns>
        private T ConvertParameter(object parameter)
        {
            if (parameter is null) return default(T);
            if (parameter is T arg) return arg;
            return default(T);
        }
    }
}
