/*
 * Displays a view model's timers, opens a timed-operation popup for a chosen timer, and shows the
 * view model's error messages as alerts. The view model is activated and system-response messages
 * are subscribed to when the page appears; both are undone when it disappears.
 */
using SellaNex;
using System;
using System.Collections.ObjectModel;
using System.Windows.Input;
using PriviRo.ViewModels;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using PriviRo.Helpers;
using PriviRo.Extensions;
using Rg.Plugins.Popup.Extensions;
using SellaNex.Data;

namespace PriviRo.Views
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class TimersPage : ContentPage
    {
        public TimersVM ViewModel { get => BindingContext as TimersVM; set => BindingContext = value; }
        public ObservableCollection<string> PathSegments { get; }
        public ICommand TimedBypassCommand { get; private set; }

        public TimersPage(ObservableCollection<string> path, TimersVM vm)
        {
            PathSegments = path;

            // Assigned before InitializeComponent so it already holds a value when the XAML loads,
            // because the private setter raises no change notification.
            TimedBypassCommand = new AsyncCommand<FireTimerVM>(async timer =>
            {
                // Requires ViewModel.ParentPanel and its ParentSystem to be set when the command
                // runs.
                await Navigation.PushPopupAsync(new TimedOperationPopup(ViewModel.ParentPanel.ParentSystem.Id, ViewModel.ParentPanel.Id, FireItem.TIMER, timer.Id));
            });

            InitializeComponent();

            ViewModel = vm;
            ViewModel.OnVMMessage += (type, message) =>
            {
                // Messages of any type other than ERROR are ignored.
                if (type == ViewMessage.ERROR)
                {
                    Device.BeginInvokeOnMainThread(async () =>
                    {
                        await DisplayAlert(LocalizationWorker._("Error"), message, LocalizationWorker._("Ok"));
                    });
                }
            };
        }

        protected override void OnAppearing()
        {
            base.OnAppearing();
            ViewModel.ActivateVM();

            // Responses go to SystemsPage's shared handler with this page's system id.
            MessagingCenter.Subscribe<SystemsVM, WSResponse>(this, App.MSG_WS_SYSTEM_RESPONSE, (sender, response) =>
            {
                SystemsPage.HandleSystemResponse(this, ViewModel.ParentPanel.ParentSystem.Id, response, ViewModel.ParentPanel.ParentSystem.InnerCRCChanged);
            });
        }

        protected override void OnDisappearing()
        {
            base.OnDisappearing();
            ViewModel.DeactivateVM();

            // Matches the Subscribe in OnAppearing, so responses stop being handled once the page
            // is hidden.
            MessagingCenter.Unsubscribe<SystemsVM, WSResponse>(this, App.MSG_WS_SYSTEM_RESPONSE);
        }
    }
}
