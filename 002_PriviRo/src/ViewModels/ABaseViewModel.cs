/*
 * Base for view models in which property setters go through SetProperty, so PropertyChanged is
 * raised only when a value really changes. Any notification that reaches at least one subscriber
 * also sets IsInvalid, which stays true until ResetInvalid clears it.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using Xamarin.Forms;

namespace PriviRo.ViewModels
{
    public class ABaseViewModel : INotifyPropertyChanged
    {
        bool isBusy;

        public bool IsBusy
        {
            get { return isBusy; }
            set { SetProperty(ref isBusy, value); }
        }

        public bool IsInvalid { get; protected set; }

        public void ResetInvalid()
        {
            this.IsInvalid = false;
        }

        protected bool SetProperty<T>(ref T backingStore, T value,
            [CallerMemberName] string propertyName = "",
            Action onChanged = null)
        {
            // An equal value returns false without storing or notifying, so assigning the same
            // value again raises nothing.
            if (EqualityComparer<T>.Default.Equals(backingStore, value))
                return false;

            backingStore = value;
            onChanged?.Invoke();
            OnPropertyChanged(propertyName);
            return true;
        }

        #region INotifyPropertyChanged
        public event PropertyChangedEventHandler PropertyChanged;
        protected void OnPropertyChanged([CallerMemberName] string propertyName = "")
        {
            // With no subscriber the method returns before IsInvalid is set, so changes made
            // before anything subscribes do not mark the model invalid.
            var changed = PropertyChanged;
            if (changed == null)
                return;

            IsInvalid = true;
            changed.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
        #endregion

        /// <summary>
        /// Defaults to a no-op so commands can call it without a null check; a subscriber can
        /// assign its own handler to receive the message type and text.
        /// </summary>
        public Action<ViewMessage, string> OnVMMessage = new Action<ViewMessage, string>((ViewMessage messageType, string message) => { });
    }
}
