/*
 * Shows a popup with a camera snapshot for one zone or point of a system and fetches it again on a
 * timer while the popup is visible. The page is its own binding context, so its properties feed
 * its own XAML. OnAppearing checks the system's firmware and starts a one-second timer. That timer
 * counts Cycles down and, at zero, runs UpdateSnapshot in the background. UpdateSnapshot pauses
 * the countdown through canRefresh while a request is out, and on failure stops the timer and
 * closes the popup.
 */
using System;
using System.Threading.Tasks;
using SellaNex;
using PriviRo.Helpers;
using PriviRo.ViewModels;
using Rg.Plugins.Popup.Services;
using Xamarin.Forms;
using PriviRo.Extensions;

using Rg.Plugins.Popup.Extensions;

namespace PriviRo.Views
{
    public partial class SnapshotPopup : Rg.Plugins.Popup.Pages.PopupPage
    {
        readonly uint systemId;
        readonly ulong entityUId;
        readonly bool isZone;
        public SnapshotPopup ViewModel { get => BindingContext as SnapshotPopup; set => BindingContext = value; }

        ImageSource _snapshot;
        public ImageSource Snapshot
        {
            get => _snapshot;
            set
            {
                _snapshot = value;
                OnPropertyChanged(nameof(Snapshot));
            }
        }

        public System.Windows.Input.ICommand CloseCommand { get; private set; }

        /// <summary>
        /// Number of ticks between fetches. With a one-second timer this gives a new snapshot about
        /// every 15 seconds.
        /// </summary>
        const int numCycles = 15;
        /// <summary>
        /// Starts at 0, so the first tick drops it to -1 and fetches at once.
        /// </summary>
        int _cycles = 0;
        public int Cycles
        {
            get => _cycles;
            set
            {
                _cycles = value;
                OnPropertyChanged(nameof(Cycles));
            }
        }

        bool _isRealTimeRunning;
        public bool IsRealTimeRunning
        {
            get => _isRealTimeRunning;
            set
            {
                _isRealTimeRunning = value;
                OnPropertyChanged(nameof(IsRealTimeRunning));
            }
        }

        /// <summary>
        /// Cleared while a request is out so the timer stops counting. It stays false after a
        /// failed fetch.
        /// </summary>
        bool canRefresh = true;

        public SnapshotPopup(uint systemId, ulong entityUId, bool isZone)
        {
            this.systemId = systemId;
            this.entityUId = entityUId;
            this.isZone = isZone;

            CloseCommand = new AsyncCommand(async () =>
            {
                await PopupNavigation.Instance.PopAsync();
            }, allowsMultipleExecutions: false);

            InitializeComponent();

            ViewModel = this;
        }

        protected override void OnAppearing()
        {
            base.OnAppearing();

            FireSystemVM fireSystemVM = SystemsVM.Instance.FireSystemVMById(systemId);
            if (fireSystemVM != null && !fireSystemVM.IsFWSnapshotCapable)
            {
                DisplayAlert("Warning"._(), "FWNotCapable"._(), "Ok"._());
                PopupNavigation.Instance.PopAsync();
                return;
            }

            // Keeps a repeated appearance from starting a second timer while the first one still
            // runs.
            if (!IsRealTimeRunning)
            {
                IsRealTimeRunning = true;

                Device.StartTimer(TimeSpan.FromSeconds(1), () =>
                {
                    // Returning false ends the timer. OnDisappearing causes this by clearing
                    // IsRealTimeRunning.
                    if (IsRealTimeRunning == false) return false;

                    if (canRefresh)
                    {
                        Cycles--;
                        if (Cycles < 1)
                        {
                            Task.Run(async () => { await UpdateSnapshot(); });
                            // Reset right after the fetch starts. Because canRefresh is cleared,
                            // counting resumes only once a snapshot arrives.
                            Cycles = numCycles;
                        }
                    }
                    return IsRealTimeRunning;
                });
            }
        }

        protected override void OnDisappearing()
        {
            base.OnDisappearing();

            if (IsRealTimeRunning)
                IsRealTimeRunning = false;
        }

        async Task UpdateSnapshot()
        {
            IsBusy = true;
            canRefresh = false;

            // Both branches make the same request. isZone only chooses whether entityUId is sent
            // as a zone id or a point id.
            var (header, binaryData) = isZone ? await App.API.RequestSnapshotAsync(systemId, zoneUId: entityUId) : await App.API.RequestSnapshotAsync(systemId, pointUId: entityUId);
            if (header.Successful)
            {
                Snapshot = ImageSource.FromStream(() => binaryData);
                canRefresh = true;
            }
            else
            {
                // Alerts and navigation are sent to the main thread because this method runs
                // inside Task.Run.
                Device.BeginInvokeOnMainThread(() =>
                {
                    IsRealTimeRunning = false;

                    if (header.StatusCode == ErrorCode.DEVNOONVIF)
                        DisplayAlert("Error"._(), "NoAssociatedCamera"._(), "Ok"._());
                    else
                        DisplayAlert("Error"._(), header.ErrMsg, "Ok"._());
                    ((AsyncCommand)CloseCommand).ExecuteAsync();
                });
            }
            IsBusy = false;
        }

        /// <summary>
        /// Tapping outside the popup closes it through the same command. Its
        /// allowsMultipleExecutions setting therefore also applies to closes made here.
        /// </summary>
        private async void PopupPage_BackgroundClicked(object sender, EventArgs e)
        {
            await ((AsyncCommand)CloseCommand).ExecuteAsync();
        }
    }
}
