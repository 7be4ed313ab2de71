/*
 * Lets the user pick zones for a walk test and start it. When the start command runs, it checks
 * three things in turn: that a zone is selected, that the parent system allows both activation and
 * testing, and that at least one selected zone has points. Only then does it push a run page with
 * the selected zones. While the page is visible, it activates its view model and passes system
 * responses from SystemsVM to SystemsPage's shared handler; both stop when it disappears.
 */
using PriviRo.Helpers;
using PriviRo.ViewModels;
using SellaNex.Data;
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows.Input;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using PriviRo.Extensions;

namespace PriviRo.Views
{
    public partial class WalktestSelectPage : ContentPage
    {
        public ZonesVM ViewModel { get => BindingContext as ZonesVM; set => BindingContext = value; }
        public ObservableCollection<string> PathSegments { get; }
        public ICommand StartCommand { get; private set; }

        public WalktestSelectPage(ObservableCollection<string> path, FirePanelVM panel, ZonesVM vm)
        {
            PathSegments = path;
            // The first check that fails shows an alert and returns, so later checks and
            // navigation are skipped.
            StartCommand = new AsyncCommand(async () =>
            {
                if (ViewModel.Zones.Count(zone => zone.SelectedForWalktest) < 1)
                {
                    await DisplayAlert(LocalizationWorker._("Info"), LocalizationWorker._("PickOneZone"), LocalizationWorker._("Ok"));
                    return;
                }

                if (!panel.ParentSystem.CanActivate || !panel.ParentSystem.CanTest)
                {
                    await DisplayAlert(LocalizationWorker._("Warning"), LocalizationWorker._("SystemOpeNotEnabled"), LocalizationWorker._("Ok"));
                    return;
                }

                // All() is true only when every selected zone has zero points, so a single
                // selected zone with points lets the test proceed.
                if (ViewModel.Zones.Where(zone => zone.SelectedForWalktest).All(z => z.Points.Count == 0))
                {
                    await DisplayAlert(LocalizationWorker._("Info"), LocalizationWorker._("PickZoneWithPoints"), LocalizationWorker._("Ok"));
                    return;
                }

                // ToList() gives WalktestVM a snapshot of the zones selected at this moment.
                await Navigation.PushAsync(new WalktestRunPage(new WalktestVM(panel, ViewModel.Zones.Where(zone => zone.SelectedForWalktest).ToList())));
            });
            InitializeComponent();
            // The setter writes BindingContext, so the XAML bindings created by
            // InitializeComponent resolve against this view model.
            ViewModel = vm;
        }

        protected override void OnAppearing()
        {
            base.OnAppearing();
            ViewModel.ActivateVM();
            MessagingCenter.Subscribe<SystemsVM, WSResponse>(this, App.MSG_WS_SYSTEM_RESPONSE, (SystemsVM sender, WSResponse response) =>
            {
                SystemsPage.HandleSystemResponse(this, ViewModel.ParentPanel.ParentSystem.Id, response, ViewModel.ParentPanel.ParentSystem.InnerCRCChanged);
            });
        }

        protected override void OnDisappearing()
        {
            base.OnDisappearing();
            ViewModel.DeactivateVM();
            // Pairs with the subscription made in OnAppearing, so repeated appearances never stack
            // handlers.
            MessagingCenter.Unsubscribe<SystemsVM, WSResponse>(this, App.MSG_WS_SYSTEM_RESPONSE);
        }
    }
}
