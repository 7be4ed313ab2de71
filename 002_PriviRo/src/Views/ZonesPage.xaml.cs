/*
 * Shows a panel's fire zones and lets the user open a zone's points, a timed bypass popup, the
 * system map or a camera snapshot. The supplied view model becomes the binding context, and the
 * commands are created in the constructor before InitializeComponent, so they already exist when
 * the XAML loads. While the page is visible, its view model is active and it handles system
 * websocket responses. OnAppearing and OnDisappearing must stay paired: each activation and
 * subscription is undone on disappearing.
 */
using System;
using System.Collections.ObjectModel;
using System.Windows.Input;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

using SellaNex;
using SellaNex.Data;

using PriviRo.ViewModels;
using PriviRo.Helpers;
using PriviRo.Extensions;

using Rg.Plugins.Popup.Extensions;

namespace PriviRo.Views
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class ZonesPage : ContentPage
    {
        public ZonesVM ViewModel
        {
            // Yields null if the binding context is anything other than a ZonesVM.
            get { return (BindingContext as ZonesVM); }
            set { BindingContext = value; }
        }

        /// <summary>
        /// Breadcrumb of names leading to this page; it is only read here and copied for child
        /// pages.
        /// </summary>
        public ObservableCollection<string> PathSegments { get; }

        public ICommand SelectedCommand { get; private set; }
        public ICommand TimedBypassCommand { get; private set; }
        public ICommand InspectCommand { get; private set; }
        public ICommand RequestSnapshotCommand { get; private set; }

        public ZonesPage(ObservableCollection<string> path, ZonesVM vm)
        {
            PathSegments = path;

            TimedBypassCommand = new AsyncCommand<FireZoneVM>(async (zone) =>
            {
                await Navigation.PushPopupAsync(new TimedOperationPopup(ViewModel.ParentPanel.ParentSystem.Id, ViewModel.ParentPanel.Id, FireItem.ZONE, zone.Id));
            });

            SelectedCommand = new AsyncCommand(async () =>
            {
                if (cvItems.SelectedItem != null)
                {
                    ViewModel.SelectedItem = cvItems.SelectedItem as FireZoneVM;
                    if (ViewModel.SelectedItem != null)
                    {
                        if (ViewModel.SelectedItem.Points != null)
                        {
                            // Copies the path so that adding the zone name for PointsPage leaves
                            // this page's breadcrumb unchanged; for example, ["Site","Panel 1"]
                            // becomes ["Site","Panel 1","Zone A"] only in the new page.
                            var newPath = new ObservableCollection<string>(path);
                            newPath.Add(ViewModel.SelectedItem.Name);
                            await Navigation.PushAsync(new PointsPage(newPath, new PointsVM(ViewModel.SelectedItem)));
                        }
                        else
                        {
                            await DisplayAlert(LocalizationWorker._("Warning"), LocalizationWorker._("NoPoints"), LocalizationWorker._("Ok"));
                        }
                        // Clearing the selection means tapping the same zone again raises a new
                        // selection.
                        cvItems.SelectedItem = null;
                    }
                }
            }, (s) => !IsBusy);

            InspectCommand = new AsyncCommand<FireZoneVM>(async (zone) =>
            {
                // Zones that cannot jump to the map are ignored without any message.
                if (!zone.CanMapJump)
                    return;
                await Navigation.PushAsync(new SystemMapPage(ViewModel.ParentPanel.ParentSystem, zone.UId, FireItem.ZONE, true));
            });

            RequestSnapshotCommand = new AsyncCommand<FireZoneVM>(async (zone) =>
            {
                if (!zone.HasCamera)
                    return;
                await Navigation.PushPopupAsync(new SnapshotPopup(ViewModel.ParentPanel.ParentSystem.Id, zone.UId, true));
            });

            InitializeComponent();

            ViewModel = vm;

            // Only ERROR messages are shown, and BeginInvokeOnMainThread puts the alert on the UI
            // thread whatever thread raises the event.
            ViewModel.OnVMMessage += (type, message) =>
            {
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
            MessagingCenter.Subscribe<SystemsVM, WSResponse>(this, App.MSG_WS_SYSTEM_RESPONSE, (sender, response) =>
            {
                // Responses go to the shared SystemsPage handler, scoped to this panel's system id
                // and its InnerCRCChanged value.
                SystemsPage.HandleSystemResponse(this, ViewModel.ParentPanel.ParentSystem.Id, response, ViewModel.ParentPanel.ParentSystem.InnerCRCChanged);
            });
        }

        protected override void OnDisappearing()
        {
            base.OnDisappearing();
            ViewModel.DeactivateVM();
            // Unsubscribing stops a hidden page from reacting to system responses.
            MessagingCenter.Unsubscribe<SystemsVM, WSResponse>(this, App.MSG_WS_SYSTEM_RESPONSE);
        }
    }
}
