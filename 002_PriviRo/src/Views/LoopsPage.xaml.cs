/*
 * Shows the loops of one panel and drives navigation from them. Choosing a loop that has points
 * opens a points page whose path gains the loop's name, while a loop without points raises a
 * warning. A separate command opens a timed-operation popup for a loop, addressed by system id,
 * panel id and loop address. The view model is activated, and system responses are subscribed to,
 * only while the page is visible. View-model errors are shown as alerts on the main thread.
 */
using System;
using System.Collections.ObjectModel;
using System.Windows.Input;
using SellaNex;
using SellaNex.Data;
using PriviRo.Helpers;
using PriviRo.ViewModels;
using Rg.Plugins.Popup.Extensions;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using static PriviRo.Extensions.LocalizationWorker;

namespace PriviRo.Views
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class LoopsPage : ContentPage
    {
        public LoopsVM ViewModel { get => BindingContext as LoopsVM; set { BindingContext = value; } }

        public ObservableCollection<string> PathSegments { get; }

        public ICommand SelectedCommand { get; private set; }
        public ICommand TimedBypassCommand { get; private set; }

        /// <summary>
        /// The commands are built before InitializeComponent and before the view model is assigned,
        /// but their lambdas read ViewModel only when they run, so they use the vm passed in here.
        /// </summary>
        public LoopsPage(ObservableCollection<string> path, LoopsVM vm)
        {
            PathSegments = path;

            TimedBypassCommand = new AsyncCommand<FireLoopVM>(
                    async (loop) => { await Navigation.PushPopupAsync(new TimedOperationPopup(ViewModel.ParentPanel.ParentSystem.Id, ViewModel.ParentPanel.Id, FireItem.LOOP, loop.Address)); }
            );

            SelectedCommand = new AsyncCommand(
                async () =>
                {
                    if (cvItems.SelectedItem != null)
                    {
                        ViewModel.SelectedItem = cvItems.SelectedItem as FireLoopVM;

                        if (ViewModel.SelectedItem != null)
                        {
                            if (ViewModel.SelectedItem.Points != null)
                            {
                                // Copies the incoming path and appends the loop name, so the
                                // parent's segments stay unchanged; for example, [Site, Panel 1]
                                // becomes [Site, Panel 1, Loop 2] for the next page only.
                                var newPath = new ObservableCollection<string>(path) { ViewModel.SelectedItem.Name };
                                await Navigation.PushAsync(new PointsPage(newPath, new PointsVM(ViewModel.SelectedItem)));
                            }
                            else
                            {
                                await DisplayAlert(_("Warning"), _("NoPoints"), _("Ok"));
                            }

                            // Clearing the selection lets the same loop be chosen again later.
                            cvItems.SelectedItem = null;
                        }
                    }
                },
                (s) => !IsBusy
            );


            InitializeComponent();

            ViewModel = vm;
            ViewModel.OnVMMessage += (type, message) =>
            {
                if (type == ViewMessage.ERROR)
                {
                    // The event may arrive off the UI thread, so the alert is marshalled to the
                    // main thread.
                    Device.BeginInvokeOnMainThread(
                        async () =>
                        {
                            await DisplayAlert(_("Error"), message, _("Ok"));
                        }
                    );
                }
            };
        }

        protected override void OnAppearing()
        {
            base.OnAppearing();
            ViewModel.ActivateVM();

            // This subscription is paired with the unsubscribe in OnDisappearing, so a hidden page
            // does not handle system responses.
            MessagingCenter.Subscribe<SystemsVM, WSResponse>
            (
                this, App.MSG_WS_SYSTEM_RESPONSE,
                (sender, response) =>
                {
                    SystemsPage.HandleSystemResponse(this, ViewModel.ParentPanel.ParentSystem.Id, response, ViewModel.ParentPanel.ParentSystem.InnerCRCChanged);
                }
            );
        }

        protected override void OnDisappearing()
        {
            base.OnDisappearing();
            ViewModel.DeactivateVM();

            MessagingCenter.Unsubscribe<SystemsVM, WSResponse>(this, App.MSG_WS_SYSTEM_RESPONSE);
        }
    }
}
