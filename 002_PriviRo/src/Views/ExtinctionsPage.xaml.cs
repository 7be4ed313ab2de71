/*
 * Shows three toggle tiles for the selected item's extinction, manual extinction and auto
 * extinction states, and each tile's command runs the matching toggle command on the view model's
 * SelectedItem. When the view model raises EventComplete, all three tiles are re-read from
 * SelectedItem and the busy flag is cleared on the tile for the finished operation. Error messages
 * from the view model appear in an alert. The view model is activated and system responses are
 * handled only between OnAppearing and OnDisappearing.
 */
using SellaNex;
using PriviRo.ViewModels;
using System;
using System.Collections.ObjectModel;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using static PriviRo.Extensions.LocalizationWorker;

namespace PriviRo.Views
{
    public partial class ExtinctionsPage : ContentPage
    {
        /// <summary>
        /// Each key is used both as the localization lookup key for the tile title and as the
        /// tile's Tag.
        /// </summary>
        const string _EXTINCTION = "_EXTINCTION";
        const string _MANUALEXTINCTION = "_MANUALEXTINCTION";
        const string _AUTOEXTINCTION = "_AUTOEXTINCTION";

        /// <summary>
        /// Tile order is fixed: ViewModel_EventComplete addresses the tiles by index 0, 1 and 2, so
        /// reordering or inserting tiles breaks that mapping.
        /// </summary>
        public ObservableCollection<Controls.Dashboard.DashboardElement> Elements { get; set; } = new ObservableCollection<Controls.Dashboard.DashboardElement>();
        public ObservableCollection<string> PathSegments { get; }
        public ExtinctionsVM ViewModel
        {
            get { return BindingContext as ExtinctionsVM; }
            set { BindingContext = value; }
        }

        public ExtinctionsPage(ObservableCollection<string> path, ExtinctionsVM vm)
        {
            // The path is assigned before InitializeComponent, so it is already set when the XAML
            // is loaded.
            PathSegments = path;
            InitializeComponent();
            ViewModel = vm;

            ViewModel.EventComplete += ViewModel_EventComplete;
            ViewModel.OnVMMessage += delegate (ViewMessage type, string message)
            {
                if (type == ViewMessage.ERROR)
                {
                    // DisplayAlert touches the UI, so it is queued on the main thread; messages of
                    // any type other than ERROR are ignored.
                    Device.BeginInvokeOnMainThread(async () => await DisplayAlert(
                        _("Error"),
                        message,
                        _("Ok")));
                }
            };

            // Clearing first leaves exactly the three tiles below, in the order that index-based
            // updates rely on.
            Elements.Clear();
            // Every tile starts toggled on until the first EventComplete copies the real flags
            // from SelectedItem.
            Elements.Add(new ViewModels.ToggleDashboardElement(new Color(0.92f, 0.55f, 0.46f), new Color(0.27f, 0.27f, 0.27f))
            {
                Title = _(_EXTINCTION),
                Tag = _EXTINCTION,
                FontFamily = "MaterialFontFamily",
                Image = "／",
                IsToggled = true,
                InnerCommand = new Helpers.AsyncCommand(async () =>
                {
                    // The cast makes the command awaitable and throws if the command is not an
                    // AsyncCommand<bool?>; it is executed with a null argument.
                    await ((Helpers.AsyncCommand<bool?>)ViewModel.SelectedItem.ToggleExtinctionCommand).ExecuteAsync(null);
                })
            });
            Elements.Add(new ViewModels.ToggleDashboardElement(new Color(0.87f, 0.82f, 0.15f), new Color(0.27f, 0.27f, 0.27f))
            {
                Title = _(_MANUALEXTINCTION),
                Tag = _MANUALEXTINCTION,
                FontFamily = "TalmenexFontFamily",
                Image = "\uE905",
                IsToggled = true,
                InnerCommand = new Helpers.AsyncCommand(async () =>
                {
                    await ((Helpers.AsyncCommand<bool?>)ViewModel.SelectedItem.ToggleManualExtinctionCommand).ExecuteAsync(null);
                })
            });
            Elements.Add(new ViewModels.ToggleDashboardElement(new Color(0.44f, 0.76f, 0.38f), new Color(0.27f, 0.27f, 0.27f))
            {
                Title = _(_AUTOEXTINCTION),
                Tag = _AUTOEXTINCTION,
                FontFamily = "TalmenexFontFamily",
                Image = "\uE906",
                IsToggled = true,
                InnerCommand = new Helpers.AsyncCommand(async () =>
                {
                    await ((Helpers.AsyncCommand<bool?>)ViewModel.SelectedItem.ToggleAutoExtinctionCommand).ExecuteAsync(null);
                }),
            });
        }

        /// <summary>
        /// Toggle states are refreshed on every call; a null operation only refreshes them. For
        /// example, EXTINCTION_MANUAL also clears busy on Elements[1].
        /// </summary>
        private void ViewModel_EventComplete(FireObjectOperation? fireObjectOperation)
        {
            ((ToggleDashboardElement)Elements[0]).IsToggled = ViewModel.SelectedItem.Extinction;
            ((ToggleDashboardElement)Elements[1]).IsToggled = ViewModel.SelectedItem.ManualExtinction;
            ((ToggleDashboardElement)Elements[2]).IsToggled = ViewModel.SelectedItem.AutoExtinction;
            if (fireObjectOperation != null)
                switch (fireObjectOperation)
                {
                    case FireObjectOperation.EXTINCTION:
                        ((ToggleDashboardElement)Elements[0]).IsBusy = false;
                        break;
                    case FireObjectOperation.EXTINCTION_MANUAL:
                        ((ToggleDashboardElement)Elements[1]).IsBusy = false;
                        break;
                    case FireObjectOperation.EXTINCTION_AUTO:
                        ((ToggleDashboardElement)Elements[2]).IsBusy = false;
                        break;
                }
        }

        protected override void OnAppearing()
        {
            base.OnAppearing();
            ViewModel.ActivateVM();
            // Selection is reset to the first item after activation each time the page appears.
            ViewModel.SelectedIndex = 0;
            MessagingCenter.Subscribe<ViewModels.SystemsVM, SellaNex.Data.WSResponse>(this, App.MSG_WS_SYSTEM_RESPONSE, (sender, response) =>
            {
                // Responses are handled with the parent system's Id and its InnerCRCChanged value.
                SystemsPage.HandleSystemResponse(this, ViewModel.ParentPanel.ParentSystem.Id, response, ViewModel.ParentPanel.ParentSystem.InnerCRCChanged);
            });
        }

        protected override void OnDisappearing()
        {
            base.OnDisappearing();
            // Deactivating and unsubscribing here pairs with OnAppearing, so a hidden page handles
            // no system responses.
            ViewModel.DeactivateVM();
            MessagingCenter.Unsubscribe<SystemsVM, SellaNex.Data.WSResponse>(this, App.MSG_WS_SYSTEM_RESPONSE);
        }
    }
}
