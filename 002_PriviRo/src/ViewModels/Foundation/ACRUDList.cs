using System;
using System.Threading.Tasks;

using System.Windows.Input;

using System.Collections.ObjectModel;

using PriviRo.Helpers;
using Xamarin.Forms;
using System.Runtime.CompilerServices;

namespace PriviRo.ViewModels.Foundation
{
    /// <summary>
    /// A template list view model class
    /// </summary>
    public abstract class ACRUDList<T> : ABaseViewModel
    {
        public delegate void ElementOperation(T element);
        public delegate void ListOperation();

        // For consumers changes on element selection
        public event ElementOperation ElementSelected;
        public event ListOperation SelectionCleared;



        //
        // Abstract implementation

        //auto-mutable access to collection
        public ObservableCollection< T > Elements { get; protected set; } = new ObservableCollection<T>();

        // element selection for the consumer
        private T _activeElement;    // collectionview selected element
        public T ActiveElement
        {
            get => _activeElement;
            set { 
                // Assigning the value already held raises nothing, so selecting the same element
                // again fires no ElementSelected.
                if (!Equals(_activeElement, value)) 
                { 
                    _activeElement = value; 
                    OnPropertyChanged("ActiveElement");

                    // This is false only inside ClearSelected, which suppresses both events but
                    // still raises PropertyChanged.
                    if (raiseSelectedEvents)
                    {
                        if (value != null)
                        { 
                            ElementSelected?.Invoke(value);
                        }
                        else
                        {
                            SelectionCleared?.Invoke();
                        }
                    }
                } 
            }
        }
        private bool raiseSelectedEvents = true;
        /// <summary>
        /// Clears the selection without raising SelectionCleared, so consumers that react to that
        /// event are not triggered.
        /// </summary>
        public void ClearSelected() 
        {
            raiseSelectedEvents = false;
            ActiveElement = default(T);
            raiseSelectedEvents = true;
        }


        //
        // Abstract methods must be implemented by consumer
        public abstract Task<bool> FetchAll(bool preResult);
        public abstract Task<bool> Delete(bool preResult, T item);
        public abstract Task<bool> Update(bool preResult, T item);
        public abstract Task<bool> DeleteSelected(bool preResult);
        public abstract Task<bool> UpdateSelected(bool preResult);
        public abstract Task<bool> OpenNew(bool preResult);
        public abstract Task<bool> Create(bool preResult);


        //
        // each Composite property mediates the procedure implementations, and provides the command associated to the button.
        public CompositeOperation FetchAllOperation { get; private set; }
        public CompositeOperation<T> DeleteOperation { get; private set; }
        public CompositeOperation<T> UpdateOperation { get; private set; }
        public CompositeOperation DeleteSelectedOperation { get; private set; }
        public CompositeOperation UpdateSelectedOperation { get; private set; }
        public CompositeOperation OpenNewOperation { get; private set; }
        public CompositeOperation CreateOperation { get; private set; }

    /*
     * ACRUD CTOR
     * 
     * Creates the command CompositeOperations which are command-source defines
     * 
     * The final goal is to call <Operation>.Command as the command source for button controls
     * 
     */
    public ACRUDList()
    {
            // The operations are built in the base constructor and bind the derived overrides.
            // Every command's CanExecute reads IsBusy, so all of them are blocked while any
            // operation runs.
            FetchAllOperation = new CompositeOperation(FetchAll, (o) => !IsBusy);
            DeleteOperation = new CompositeOperation<T>(Delete, (o) => !IsBusy);
            UpdateOperation = new CompositeOperation<T>(Update, (o) => !IsBusy);
            DeleteSelectedOperation = new CompositeOperation(DeleteSelected, (o) => !IsBusy);
            UpdateSelectedOperation = new CompositeOperation(UpdateSelected, (o) => !IsBusy);
            OpenNewOperation = new CompositeOperation(OpenNew, (o) => !IsBusy);
            CreateOperation = new CompositeOperation(Create, (o) => !IsBusy);
        }
    }

    /*
     * COMPOSITE OPERATION
     * 
     * In charge to mediate CRUD operations for each command
     * 
     * Is simulating the "virtual class constructor"
     * 
     * The idea is to both:
     * - Facilitate definition of a PreCommand code
     * - Post-command code - that will be called after the operation - and will work in a standardized way - at CompositeOperation level
     * - Provide the required Command (like AsyncCommand) constructions to invoke "in-chain" commands on the source of command button
     * 
     * 
     */
    public class CompositeOperation
    {
        public delegate Task<bool> Operation();
        public delegate Task ConditionalOperation(bool result);

        public event Operation PreCommand;
        public event ConditionalOperation PostCommand;

        public ICommand Command { get; private set; }    // writable from CTOR
        public object LastError = null;
        public bool HasError => LastError != null;


        public CompositeOperation(Func<bool, Task<bool>> mainCommand, Func<Object, bool> canExecute = null)
        {

            // The steps run in a fixed order: reset LastError, run PreCommand, run the main
            // command, then run PostCommand. With no PreCommand, the main command gets true. Each
            // main command must itself return early when it gets false. With several PreCommand
            // handlers, only the last handler's task is awaited and used.
            Command = new AsyncCommand(async () =>
            {
                LastError = null;
                bool result = true;

                if (PreCommand != null) result = await PreCommand();
                bool opResult = await mainCommand(result);
                if (PostCommand != null) await PostCommand(opResult);


            }, canExecute);
        }

        /*
         * the single method to call for the Command "one-shot" attempt
         * it is magically valid and anchored to the expected model item context
         * 
         * Staying in the context of MVVM design paradigm, the result value is returned
         * In addition to the Command option, the operations may be called - by design - by this method
         */
        public async Task<bool> Execute()
        {
            // The return value is HasError, so true means failure. This is the inverse of the main
            // command's own result.
            await ((AsyncCommand)Command).ExecuteAsync();
            return await Task.FromResult(HasError);
        }

        /*
         * The CompositeOperation<T> interface is indentitcal to the previous CompositeOperation - with context targeting
         */
    }
    /// <summary>
    /// This is the same pipeline as CompositeOperation, with the item passed through to PreCommand,
    /// the main command and PostCommand.
    /// </summary>
    public class CompositeOperation<T>
    {
        public delegate Task<bool> Operation( T item);
        public delegate Task ConditionalOperation(bool result, T item);

        public event Operation PreCommand;
        public event ConditionalOperation PostCommand;

        public ICommand Command { get; private set; }
        public object LastError = null;
        public bool HasError => LastError != null;

        public CompositeOperation(Func<bool, T, Task<bool>> mainCommand, Func<Object, bool> canExecute = null)
        {
            
            Command = new AsyncCommand<T>(async (item) =>
            {
                LastError = null;
                bool result = true;

                if (PreCommand != null) result = await PreCommand(item);
                bool opResult = await mainCommand(result, item);
                if (PostCommand != null) await PostCommand(opResult, item);
                

            }, canExecute);
        }

        public async Task<bool> Execute(T item)
        {
            await ((AsyncCommand<T>)Command).ExecuteAsync(item);
            return await Task.FromResult(HasError);
        }
    }
}
