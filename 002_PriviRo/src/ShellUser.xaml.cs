/*
 * Serves as the user's Shell navigation root and attaches a ShellVM as its binding context. Error
 * messages raised by the view model are shown as localized alert dialogs. The view model is
 * created in a queued main-thread callback, so ViewModel stays null until that callback runs.
 */
using System;
using PriviRo.ViewModels;
using PriviRo.Extensions;
using PriviRo.Views;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace PriviRo
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class ShellUser : Shell
    {
        public ShellVM ViewModel
        {
            // Yields null while the binding context is unset or is not a ShellVM.
            get => BindingContext as ShellVM;
            set => BindingContext = value;
        }

        public ShellUser()
        {
            InitializeComponent();

            Device.BeginInvokeOnMainThread(() =>
            {
                ViewModel = new ShellVM
                {
                    OnVMMessage = (type, msg) =>
                    {
                        // Only ERROR messages produce an alert, and any other type is ignored.
                        if (type == ViewMessage.ERROR)
                        {
                            // Queued onto the main thread so the alert is shown on the UI thread
                            // whichever thread raises the message.
                            Device.BeginInvokeOnMainThread(async () =>
                            {
                                await DisplayAlert(LocalizationWorker._("Error"), msg, LocalizationWorker._("Ok"));
                            });
                        }
                    }
                };

            });
        }

        protected override bool OnBackButtonPressed()
        {
            // Leaves back-button handling to the default Shell behaviour.
            return base.OnBackButtonPressed();
        }

    }
}
