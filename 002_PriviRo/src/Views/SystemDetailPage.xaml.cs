/*
 * Shows one fire system's detail screen: a breadcrumb path, a dashboard of four tiles and commands
 * bound to the FireSystemVM held in the BindingContext. While the page is shown, it listens to the
 * view model's messages, its CountersInvalidated property and websocket system responses sent
 * through MessagingCenter, and OnDisappearing detaches all three. Counter refreshes run on a
 * background task guarded by flags, so a burst of invalidations is served by one delayed refresh
 * loop rather than one refresh per change.
 */
using SellaNex.Data;
using static PriviRo.Controls.Dashboard;
using PriviRo.DependencyServices;
using PriviRo.Extensions;
using PriviRo.Helpers;
using PriviRo.ViewModels;
using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Threading.Tasks;
using System.Windows.Input;
using Xamarin.Essentials;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace PriviRo.Views
{
    public partial class SystemDetailPage : ContentPage
    {
        #region NAVIGATION CONST
        /// <summary>
        /// Localization keys passed to LocalizationWorker._ to build the tile titles.
        /// </summary>
        private const string NAVIG_EVENTREGISTER = "_EVENTREGISTER";
        private const string NAVIG_MAINTENANCE = "_MAINTENANCE";
        private const string NAVIG_MAPS = "_MAPS";
        private const string NAVIG_TESTREPORTS = "_TESTREPORTS";
        #endregion

        public FireSystemVM ViewModel
        {
            // Returns null when the BindingContext is not a FireSystemVM.
            get => BindingContext as FireSystemVM;
            set => BindingContext = value;
        }

        public bool IsInstaller => App.CurrentUser.IsInstaller;

        /// <summary>
        /// For installers the maintenance column takes the remaining star space; for everyone else
        /// it collapses to zero width.
        /// </summary>
        public GridLength MaintenanceWidth => IsInstaller ? GridLength.Star : 0;

        private ObservableCollection<string> _pathSegments;
        public ObservableCollection<string> PathSegments
        {
            get => _pathSegments;
            set 
            {
                _pathSegments = value;
                // Notifies bindings only when the whole collection is replaced; Clear and Add on
                // the existing collection rely on its own change events.
                OnPropertyChanged(nameof(PathSegments));
            }
        }

        public ICommand SelectedCommand { get; private set; }

        public ObservableCollection<DashboardElement> Elements { get; set; }

        public ICommand OpenAlarmEventsCommand { get; private set; }
        public ICommand OpenFaultEventsCommand { get; private set; }
        public ICommand OpenTestEventsCommand { get; private set; }


        public ICommand OpenCalendarCommand { get; private set; }

        public ICommand OpenAdvancedCommand { get; private set; }

        public ICommand OpenSystemCommands { get; private set; }

        public SystemDetailPage(FireSystemVM system)
        {
            // The breadcrumb starts with just the system's name.
            PathSegments = new ObservableCollection<string> { system.Name };
            Elements = new ObservableCollection<DashboardElement>
            {
                new DashboardElement { Title = LocalizationWorker._(NAVIG_TESTREPORTS), Tag = "TILE_TESTS", Image = "\uF219" },
                new DashboardElement { Title = LocalizationWorker._(NAVIG_EVENTREGISTER), Tag = "TILE_EVENTS", Image = "\uF279" },
                new DashboardElement { Title = LocalizationWorker._("_TREE"), Tag = "TILE_TREE", Image = "\uF645" },
                new DashboardElement { Title = LocalizationWorker._(NAVIG_MAPS), Tag = "TILE_MAPS", Image = "\uF34D" }
            };
            SelectedCommand = new AsyncCommand<DashboardElement>(onTileTapped);
            OpenAlarmEventsCommand = new AsyncCommand(onVMAlarmEvents);
            OpenFaultEventsCommand = new AsyncCommand(onVMFaultEvents);
            OpenTestEventsCommand = new AsyncCommand(onVMTestEvents);
            OpenCalendarCommand = new AsyncCommand(onMaintenancePress);
            // The lambda reads ViewModel when the command runs, not when it is created, so it acts
            // on the current BindingContext.
            OpenAdvancedCommand = new AsyncCommand(() => onAdvancedSys(ViewModel));
            OpenSystemCommands = new AsyncCommand(() => OnCommands(ViewModel));

            InitializeComponent();

            ViewModel = system;
        }

        /// <summary>
        /// wsEventWatching records that System_PropertyChanged is attached, wsDirty marks an
        /// invalidation that arrived while a refresh loop was running, and wsProcessing marks that
        /// loop as active.
        /// </summary>
        bool wsEventWatching = false;
        bool wsDirty = false;
        bool wsProcessing = false;
        private void UpdateCounters()
        {
            if (!wsProcessing)
            {
                wsProcessing = true;
                Task.Run(async () => 
                {
                    // Example: invalidations at 0 s and 3 s give a refresh at about 1 s; the
                    // second call only sets wsDirty, so the loop refreshes again at about 6 s,
                    // then ends near 11 s.
                    await Task.Delay(1000);
                    do
                    {
                        wsDirty = false;
                        // Awaited so that the five-second pause starts only after the refresh
                        // completes.
                        await ((AsyncCommand)ViewModel.UpdateCountersCommand).ExecuteAsync();
                        await Task.Delay(5000);
                    } while (wsDirty);
                    wsProcessing = false;
                    if (wsDirty) UpdateCounters(); // an invalidation that came after the last check
                });
            }
            else
                wsDirty = true;
        }

        private void System_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == nameof(FireSystemVM.CountersInvalidated))
            {
                // Only a change to true triggers a refresh; resetting the flag to false is
                // ignored.
                if (ViewModel.CountersInvalidated)
                    UpdateCounters();
            }
        }

        bool alreadyAppeared = false;
        protected override void OnAppearing()
        {
            base.OnAppearing();

            // Clears any push notification shown for this system, keyed by its Id as a string.
            DependencyService.Get<IPushNotification>().DismissNotification(ViewModel.Id.ToString());
            ViewModel.OnVMMessage += showGenericMessage; // while shown: the system's view model outlives the page

            // The first appearance loads the full system data after a short delay in the
            // background; later appearances only refresh the counters.
            if (alreadyAppeared)
                UpdateCounters();
            else
            {
                Task.Run(async () =>
                {
                    await Task.Delay(100);
                    await ViewModel.LoadSystemData();
                });
            }

            MessagingCenter.Subscribe(this, App.MSG_WS_SYSTEM_RESPONSE, (SystemsVM sender, WSResponse response) =>
                {
                    // SystemsPage.HandleSystemResponse gets the first chance at the response; the
                    // reset notice below runs only when it returns false.
                    bool handled = SystemsPage.HandleSystemResponse(this, ViewModel.Id, response, ViewModel.InnerCRCChanged);
                    if (!handled)
                    {
                        // The last entry of NavigationStack is the topmost page, so the alert
                        // shows only while this page is visible, the response concerns this system
                        // and InnerCRCChanged is false.
                        if (Navigation.NavigationStack[Navigation.NavigationStack.Count - 1] == this && ViewModel.Id == response.Data.Device_Id && !ViewModel.InnerCRCChanged)
                        {
                            // Breadcrumb and alert are UI work, so they are marshalled to the main
                            // thread.
                            Device.BeginInvokeOnMainThread(async () =>
                            {
                                PathSegments.Clear();
                                PathSegments.Add(ViewModel.Name);
                                await DisplayAlert(LocalizationWorker._("Info"), LocalizationWorker._("PanelReset"), LocalizationWorker._("Ok"));
                            });
                        }
                    }
                });
            // Prevents attaching System_PropertyChanged twice when the page reappears.
            if (!wsEventWatching)
            {
                ViewModel.PropertyChanged += System_PropertyChanged;
                wsEventWatching = true;
            }

            alreadyAppeared = true;

        }

        protected override void OnDisappearing()
        {
            base.OnDisappearing();

            // Stops websocket responses from reaching this page while it is hidden; OnAppearing
            // subscribes again.
            MessagingCenter.Unsubscribe<SystemsVM, WSResponse>(this, App.MSG_WS_SYSTEM_RESPONSE);
            ViewModel.OnVMMessage -= showGenericMessage;

            if (wsEventWatching)
            {
                ViewModel.PropertyChanged -= System_PropertyChanged;
                wsEventWatching = false;
            }
        }
    }
}
