/*
 * Shows a page of three toggle tiles, each tied to a stop command on the DialerVM it receives, and
 * keeps the tiles in step with that view model. Tapping a tile runs the matching view-model
 * command with a null argument. When the view model raises EventComplete, each tile's toggle state
 * is read back and the tile named by the address stops showing busy. View-model messages become
 * alerts, and while the page is shown the view model is active and system responses are passed to
 * SystemsPage.HandleSystemResponse.
 */
using Rg.Plugins.Popup.Services;
using System.Collections.ObjectModel;
using PriviRo.Extensions;
using System.Threading.Tasks;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using PriviRo.Helpers;
using SellaNex.Data;
using static PriviRo.Controls.Dashboard;
using PriviRo.ViewModels;

namespace PriviRo.Views
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class DialersPage : ContentPage
    {
        /// <summary>
        /// Each word is both a tile's Tag and, through the _() extension, the source of its Title.
        /// </summary>
        private const string ALARMCALLSWORD = "_ALARMCALLS";
        private const string FAULTCALLSWORD = "_FAULTCALLS";
        private const string OTHERCALLSWORD = "_OTHERCALLS";

        public ObservableCollection<DashboardElement> Elements { get; set; } = new ObservableCollection<DashboardElement>();

        public ObservableCollection<string> PathSegments { get; }

        public DialerVM ViewModel
        {
            get => BindingContext as DialerVM;
            set => BindingContext = value;
        }

        public DialersPage(ObservableCollection<string> path, DialerVM vm)
        {
            // Set before InitializeComponent so the path is already there while the XAML loads.
            PathSegments = path;

            InitializeComponent();

            ViewModel = vm;
            ViewModel.OnVMMessage += ViewModel_OnVMMessage;
            ViewModel.EventComplete += ViewModel_EventComplete;


            Elements.Clear();
            // Tile order matters because ViewModel_EventComplete finds tiles by index: alarm is 0,
            // fault is 1 and other is 2.
            Elements.Add(new ToggleDashboardElement(new Color(0.5, 0.82, 0.98), new Color(0.27, 0.27, 0.27))
            {
                Title = ALARMCALLSWORD._(),
                Image = "\uE800",
                FontFamily = "TalmenexFontFamily",
                Tag = ALARMCALLSWORD,
                InnerCommand = new AsyncCommand(StopAlarmCallsAsync)
            });

            Elements.Add(new ToggleDashboardElement(new Color(0.53, 0.53, 1), new Color(0.27, 0.27, 0.27))
            {
                Title = FAULTCALLSWORD._(),
                Image = "\uE812",
                FontFamily = "TalmenexFontFamily",
                Tag = FAULTCALLSWORD,
                InnerCommand = new AsyncCommand(StopFaultCallsAsync)
            });

            Elements.Add(new ToggleDashboardElement(new Color(0.91, 0.64, 0.97), new Color(0.27, 0.27, 0.27))
            {
                Title = OTHERCALLSWORD._(),
                Image = "\uF11C",
                FontFamily = "MaterialFontFamily",
                Tag = OTHERCALLSWORD,
                InnerCommand = new AsyncCommand(StopOtherCallsAsync)
            });
        }

        /// <summary>
        /// All three toggles are refreshed on every event, and address picks which tile, if any,
        /// leaves its busy state. For example, address 1 clears IsBusy on the fault tile, while
        /// null or any value outside 0 to 2 clears none.
        /// </summary>
        private void ViewModel_EventComplete(int? address)
        {
            (Elements[0] as ToggleDashboardElement).IsToggled = ViewModel.AlarmCalls;
            (Elements[1] as ToggleDashboardElement).IsToggled = ViewModel.FaultCalls;
            (Elements[2] as ToggleDashboardElement).IsToggled = ViewModel.OtherCalls;

            if (address != null)
            {
                if (address == 0)
                    (Elements[0] as ToggleDashboardElement).IsBusy = false;
                if (address == 1)
                    (Elements[1] as ToggleDashboardElement).IsBusy = false;
                if (address == 2)
                    (Elements[2] as ToggleDashboardElement).IsBusy = false;
            }
        }

        protected override void OnAppearing()
        {
            base.OnAppearing();
            ViewModel.ActivateVM();
            // Subscribing here and unsubscribing in OnDisappearing keeps one subscription per
            // showing, so coming back to the page adds no second handler.
            MessagingCenter.Subscribe<SystemsVM, WSResponse>(this, App.MSG_WS_SYSTEM_RESPONSE, (sender, response) =>
            {
                // The system id and InnerCRCChanged are read from the view model's parent chain
                // each time a response arrives.
                SystemsPage.HandleSystemResponse(this, ViewModel.ParentPanel.ParentSystem.Id, response, ViewModel.ParentPanel.ParentSystem.InnerCRCChanged);
            });
        }

        protected override void OnDisappearing()
        {
            base.OnDisappearing();
            ViewModel.DeactivateVM();
            MessagingCenter.Unsubscribe<SystemsVM, WSResponse>(this, App.MSG_WS_SYSTEM_RESPONSE);
        }

        private void ViewModel_OnVMMessage(ViewMessage type, string message)
        {
            // Only ERROR and SUCCESS produce an alert, and other types are ignored. Alerts are
            // posted to the main thread, so the handler works whichever thread raises it.
            if (type == ViewMessage.ERROR)
            {
                Device.BeginInvokeOnMainThread(async () =>
                {
                    await DisplayAlert("Errore", message, "Ok");
                });
            }

            if (type == ViewMessage.SUCCESS)
            {
                Device.BeginInvokeOnMainThread(async () =>
                {
                    await DisplayAlert("Ok", message, "Ok");
                });
            }
        }


        private async Task StopAlarmCallsAsync()
        {
            // The cast throws InvalidCastException if the command is not an AsyncCommand<bool?>,
            // and default passes null as the argument.
            await ((AsyncCommand<bool?>)ViewModel.StopAlarmCallsCommand).ExecuteAsync(default);
        }

        private async Task StopFaultCallsAsync()
        {
            await ((AsyncCommand<bool?>)ViewModel.StopFaultCallsCommand).ExecuteAsync(default);
        }

        private async Task StopOtherCallsAsync()
        {
            await ((AsyncCommand<bool?>)ViewModel.StopOtherCallsCommand).ExecuteAsync(default);
        }
    }
}
