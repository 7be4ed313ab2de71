// The project's AsyncCommand (PriviRo.Helpers): an ICommand that awaits an async delegate.
using System;
using System.Threading.Tasks;
using System.Windows.Input;

namespace PriviRo.Helpers
{
    public class AsyncCommand : ICommand
    {
        readonly Func<object, Task> execute;
        readonly Func<object, bool> canExecute;
        readonly Action<Exception> onException;
        readonly bool allowsMultipleExecutions;
        /// <summary>
        /// This counts the runs in progress and is checked by CanExecute when multiple executions
        /// are not allowed.
        /// </summary>
        int running;

        public event EventHandler CanExecuteChanged;

        /// <summary>
        /// The parameterless delegate is wrapped, so any command parameter is ignored.
        /// </summary>
        public AsyncCommand(Func<Task> execute, Func<object, bool> canExecute = null, Action<Exception> onException = null, bool allowsMultipleExecutions = true)
            : this(o => execute(), canExecute, onException, allowsMultipleExecutions) { }

        protected AsyncCommand(Func<object, Task> execute, Func<object, bool> canExecute, Action<Exception> onException, bool allowsMultipleExecutions)
        {
            this.execute = execute ?? throw new ArgumentNullException(nameof(execute));
            this.canExecute = canExecute;
            this.onException = onException;
            this.allowsMultipleExecutions = allowsMultipleExecutions;
        }

        /// <summary>
        /// When multiple executions are off, the command is disabled while a run is in progress,
        /// and the user's canExecute is still consulted as well.
        /// </summary>
        public bool CanExecute(object parameter) => (allowsMultipleExecutions || running == 0) && (canExecute?.Invoke(parameter) ?? true);

        public Task ExecuteAsync() => Run(null);

        protected async Task Run(object parameter)
        {
            running++;
            // This is raised only when multiple executions are off, since only then does
            // CanExecute depend on the running count.
            if (!allowsMultipleExecutions) CanExecuteChanged?.Invoke(this, EventArgs.Empty);
            // When onException is given it receives the exception and the run completes normally;
            // otherwise the exception propagates out of Run and ExecuteAsync.
            try
            {
                await execute(parameter);
            }
            catch (Exception ex) when (onException != null)
            {
                onException(ex);
            }
            finally
            {
                // The finally block restores the count and re-raises the event even when the
                // delegate throws.
                running--;
                if (!allowsMultipleExecutions) CanExecuteChanged?.Invoke(this, EventArgs.Empty);
            }
        }

        /// <summary>
        /// The ICommand entry point discards whatever Run throws, so only ExecuteAsync callers can
        /// observe failures.
        /// </summary>
        public async void Execute(object parameter)
        {
            try { await Run(parameter); }
            catch (Exception) { }
        }
    }

    public class AsyncCommand<T> : AsyncCommand
    {
        public AsyncCommand(Func<T, Task> execute, Func<object, bool> canExecute = null, Action<Exception> onException = null, bool allowsMultipleExecutions = true)
            : base(o => execute(o is T t ? t : default), canExecute, onException, allowsMultipleExecutions) { }

        public Task ExecuteAsync(T parameter) => Run(parameter);
    }
}
