using System;
using System.Threading.Tasks;
using System.Linq;
using System.Windows.Input;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Xamarin.Forms;
using PriviRo.Helpers;
using System.Reflection;

namespace PriviRo.ViewModels.Foundation
{
    /*
     * CRUDable data structure representation
     * specifically adapted for FireSystem control
     * 
     * It allows an observable model using one object per VM representation
     * 
     * Also intended for mass descendance - pruposely intedisting access to certain object models via the constructor
     */

    // Model FACTORY pattern :: Only allow ONE model - specified at the template parameter instanciation
    // This is intentionnally an ABASEVIEWMODEL descendance and not a Singleton 
    // Because of limitations about singleton/base class cs compiler rule

    // CRUDable VM pattern with "exclusive chain control":
    // - One main class is declared through a <T> parameter
    // - The "chained" children share the same constructor with a pass-by-reference single Data instance
    // - The "chained" children can create a single child ViewModel of the same model type
    // - The CRUD "chained" operations will occur at "terminal" leafs - meaning a single data object that can be switched from create to update mode - but not duplicated

    /// <summary>
    /// Common interface: to PriviRo use for CRUDability from SellaNex data
    /// </summary>
    public abstract class ACRUDElement<T> : ABaseViewModel, ICRUDable
    {
        /// <summary>
        /// The virtual method for Fetch()
        /// </summary>
        public abstract Task<bool> Fetch();

        /// <summary>
        /// The virtual method for Update()
        /// </summary>
        public abstract Task<bool> Update();

        /// <summary>
        /// The virtual method for Create()
        /// </summary>
        public abstract Task<bool> Create();

        /// <summary>
        /// The virtual method for Delete()
        /// </summary>
        public abstract Task<bool> Delete();

        /// <summary>
        /// The virtual method for general cleanup
        /// </summary>
        public abstract void Close();

        /// <summary>
        /// Command used to call Fetch() method
        /// </summary>
        public virtual ICommand FetchCommand { get; protected set; }

        /// <summary>
        /// Command used to call Update() method
        /// </summary>
        public virtual ICommand UpdateCommand { get; protected set; }

        /// <summary>
        /// Command used to call Create() method
        /// </summary>
        public virtual ICommand CreateCommand { get; protected set; }

        /// <summary>
        /// Command used to call Delete() method
        /// </summary>
        public virtual ICommand DeleteCommand { get; protected set; }

        object _lastError;

        /// <summary>
        /// Returns the last known error (at CRUD time)
        /// </summary>
        public object LastError
        {
            get => _lastError;
            // Setting this also re-notifies HasError, which is derived from it.
            protected set
            {
                
                _lastError = value;

                OnPropertyChanged(nameof(LastError));   
                OnPropertyChanged(nameof(HasError));
            }
        }
       
        /// <summary>
        /// Clears the error record
        /// </summary>
        /// <returns>Null object</returns>
        public object ClearError() { LastError = null; return null; }

        /// <summary>
        /// Inquire whether the element has recorded an error at the CRUD time
        /// </summary>
        public bool HasError => LastError != null;
        
        AccessMode mode;
        
        /// <summary>
        /// Gets or sets the element's data access mode
        /// </summary>
        public AccessMode Mode { get => mode; set { 

                // The four mode flags are derived from Mode and are re-notified on every set, even
                // when the value is unchanged.
                mode = value;
                OnPropertyChanged(nameof(IsNew));
                OnPropertyChanged(nameof(IsUpdating));
                OnPropertyChanged(nameof(IsReadOnly));
                OnPropertyChanged(nameof(IsEditing));
            }
        }

        /// <summary>
        /// Flag indicates a "New"/"Metadata" access mode state
        /// </summary>
        public bool IsNew => Mode == AccessMode.Create;

        /// <summary>
        /// Flag indicates a "Updating" access mode state
        /// </summary>
        public bool IsUpdating => Mode == AccessMode.Update;

        /// <summary>
        /// Flag indicates a "Read-Only"/"Overview" access mode state
        /// </summary>
        public bool IsReadOnly => Mode == AccessMode.ReadOnly;

        /// <summary>
        /// Flag indicates a "Writing"/"Mutable" access mode state
        /// </summary>
        public bool IsEditing => Mode == AccessMode.Update || Mode == AccessMode.Create;

        /// <summary>
        /// The live instance bound to the view. It is filled in place rather than reassigned here,
        /// so references held to it stay valid.
        /// </summary>
        protected T model;                      // model is used for the actual data
        private T backupModel;                 // used to make a silent backup copy
        private static readonly BindingFlags getPropertiesFlags = BindingFlags.Public | BindingFlags.DeclaredOnly | BindingFlags.Instance;
        private static readonly BindingFlags getPropertyFlags = BindingFlags.Public | BindingFlags.Instance;

        /// <summary>
        /// Shallow copy by reflection. Only public instance properties and fields declared on
        /// dest's runtime type are written, each from a same-named public member of source, which
        /// may be inherited. Read-only properties and members missing from source are skipped, but
        /// the callback still fires for every dest member, so notifications also reach computed
        /// properties. Reference-typed values end up shared between both objects. Same-named
        /// members of incompatible types make SetValue throw, and a null dest throws.
        /// </summary>
        protected static void CopyModelData(T source, T dest, Action<MemberInfo> callback = null)
        {
            foreach (PropertyInfo item in dest.GetType().GetProperties(getPropertiesFlags))
            {
                if (item.CanWrite)
                {
                    var sItem = source.GetType().GetProperty(item.Name, getPropertyFlags);
                    if (sItem != null)
                    {
                        item.SetValue(dest, sItem.GetValue(source));
                    }
                }

                if (callback != null) callback(item);
            }

            foreach (FieldInfo item in dest.GetType().GetFields(getPropertiesFlags))
            {
                var sItem = source.GetType().GetField(item.Name, getPropertyFlags);
                if (sItem != null)
                {
                    item.SetValue(dest, sItem.GetValue(source));
                }

                if (callback != null) callback(item);
            }
        }

        protected void ReplaceModel(T newModel, bool notifyPropChanged = false)
        {
            // Copying into the existing model keeps bindings on the same instance. The backup is
            // refreshed too, so a later RestoreModel returns to the new data rather than the older
            // values.
            CopyModelData(newModel, model, (MemberInfo p) => { if (notifyPropChanged) OnPropertyChanged(p.Name); });

            if (backupModel != null) CopyModelData(newModel, backupModel);
        }

        protected void BackupModel(T instance = default(T))
        {
            // A non-default instance becomes the backup target for this call and later ones. The
            // first call must pass one, because copying into a null backup throws.
            if (!  EqualityComparer< T >.Default.Equals(instance, default)) backupModel = instance;


            CopyModelData(model, backupModel);
        }

        protected void RestoreModel( bool notifyPropChanged = false)
        {
            // Does nothing unless BackupModel has been called before.
            if (backupModel != null) CopyModelData(backupModel, model, (MemberInfo p) => { if (notifyPropChanged) OnPropertyChanged(p.Name); });
        }


        // Virtual OperationCallback for notification to PriviRo
        // This delegate allows an external registration to the CRUD operation's completion
        // Observability pattern
        public OperationDelegate OperationCallback;

        /// <summary>
        /// Delegate used for notification to PriviRo. 
        /// This delegate allows an external registration to the CRUD operation's completion
        /// The delegate is apposed to the observability pattern and allows an external registration on the CRUD operations on the model
        /// </summary>
        public delegate Task OperationDelegate(Operation operation, bool result);

        //
        // Constructor
        public ACRUDElement()
        {

            /* -----------------------------------------------------
             *  Command definitions
             * -----------------------------------------------------
             */
            FetchCommand = new AsyncCommand(async () =>
            {
                IsBusy = true;
                // Clearing first makes HasError reflect only this run.
                ClearError();

                bool result = await Fetch();
                // Awaited while IsBusy is still true, so observers see the element busy during the
                // callback. The callback receives the result whether the operation succeeded or
                // failed, and a null callback is skipped.
                if (OperationCallback != null) await OperationCallback(Operation.Read, result);
                IsBusy = false;

            }, (o) => !IsBusy);

            UpdateCommand = new AsyncCommand(async () =>
            {
                IsBusy = true;
                ClearError();

                bool result = await Update();
                if (OperationCallback != null) await OperationCallback(Operation.Update, result);
                IsBusy = false;

            }, (o) => !IsBusy);

            CreateCommand = new AsyncCommand(async () =>
            {
                IsBusy = true;
                ClearError();

                bool result = await Create();
                if (OperationCallback != null) await OperationCallback(Operation.Create, result);
                IsBusy = false;

            }, (o) => !IsBusy);

            DeleteCommand = new AsyncCommand(async () =>
            {
                IsBusy = true;
                ClearError();

                bool result = await Delete();
                if (OperationCallback != null) await OperationCallback(Operation.Delete, result);
                IsBusy = false;

            }, (o) => !IsBusy);
        }
    }
}
