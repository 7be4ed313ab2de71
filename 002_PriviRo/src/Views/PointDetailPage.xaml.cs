/*
 * Shows the detail page for one fire point view model and offers two commands: one pushes a system
 * map page for that point, the other opens a snapshot popup. The constructor creates the commands,
 * then loads the XAML, then makes the view model the binding context and shows its error messages
 * as alerts on the main thread. OnAppearing and OnDisappearing work as a pair, kept in step by a
 * flag: the view model is activated and system responses are subscribed to while the page is
 * visible, and both are undone when it leaves.
 */
using System;
using System.Windows.Input;
using SellaNex.Data;
using Rg.Plugins.Popup.Extensions;
using System.Collections.ObjectModel;
using System.Timers;
using PriviRo.Helpers;
using PriviRo.Extensions;
using PriviRo.ViewModels;
using Xamarin.Essentials;
using Xamarin.Forms;

namespace PriviRo.Views
{
    public partial class PointDetailPage : ContentPage
    {
        public FirePointVM ViewModel { 
            get { return BindingContext as FirePointVM; }
            set { BindingContext = value; } }

        public ObservableCollection<string> PathSegments { get; }


        public ICommand JumpToMapCommand { get; private set; }
        public ICommand RequestSnapshotCommand { get; private set; }

        private bool hasAppeared = false;

        public PointDetailPage(ObservableCollection<string> path, FirePointVM vm)
        {
            PathSegments = path;

            // The commands are created before InitializeComponent because their setters raise no
            // change notification, so XAML bindings to them must find them already set.
            JumpToMapCommand = new AsyncCommand(async () =>
            {
                await Navigation.PushAsync(new SystemMapPage(vm.ParentPanel.ParentSystem, vm.UId, vm.PointItemType, true));
            });

            RequestSnapshotCommand = new AsyncCommand(async () =>
            {
                var popup = new SnapshotPopup(ViewModel.ParentPanel.ParentSystem.Id, vm.UId, false);
                await Navigation.PushPopupAsync(popup);
            });

            InitializeComponent();

            ViewModel = vm;
            ViewModel.OnVMMessage += (ViewMessage type, string message) =>
            {
                if (type == ViewMessage.ERROR)
                {
                    // The view model may raise its message off the UI thread, and DisplayAlert
                    // must run on the main thread.
                    Device.BeginInvokeOnMainThread(async () =>
                    {
                        await DisplayAlert("Error".LocalizeEx(), message, "Ok".LocalizeEx());
                    });
                }
            };
        }

        protected override void OnAppearing()
        {
            base.OnAppearing();
            // The flag stops OnAppearing from activating and subscribing twice when no
            // OnDisappearing came in between.
            if (!hasAppeared)
            {
                ViewModel.ActivateVM();

                MessagingCenter.Subscribe<SystemsVM, WSResponse>(this, App.MSG_WS_SYSTEM_RESPONSE, (sender, response) =>
                {
                    SystemsPage.HandleSystemResponse(this, ViewModel.ParentPanel.ParentSystem.Id,
                        response, ViewModel.ParentPanel.ParentSystem.InnerCRCChanged);
                });

                hasAppeared = true;
            }
        }

        protected override void OnDisappearing()
        {
            base.OnDisappearing();
            // Undoes only what OnAppearing set up, so a disappearance without a matching
            // appearance does nothing.
            if (hasAppeared)
            {
                ViewModel.DeactivateVM();

                MessagingCenter.Unsubscribe<SystemsVM, WSResponse>(this, App.MSG_WS_SYSTEM_RESPONSE);

                hasAppeared = false;
            }
        }
    }
}
