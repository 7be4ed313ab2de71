/*
 * Runs the dashboard page that lists fire systems and counts their events in eight tiles, and
 * routes WebSocket responses to MessagingCenter channels. The constructor builds the commands and
 * the tiles, creates SystemsVM, and subscribes to its property changes and to the customer-event
 * channel. That channel is also fed by API_OnWSResponse with this page as the sender. On the first
 * appearance, OnAppearing opens the WebSocket, runs the startup checks in the background, fetches
 * all data, and then opens a pending favorite or a pending notification. Later appearances only
 * refresh the counters and check for a favorite. The flags appeared, pageShowing, dirty,
 * wsProcessing and wsDirty are shared between these paths and decide which work runs.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Input;

using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using Xamarin.Essentials;

using Microsoft.AppCenter.Crashes;

using static PriviRo.Controls.Dashboard;
using PriviRo.Extensions;
using PriviRo.Helpers;
using PriviRo.ViewModels;

using SellaNex;
using SellaNex.Data;
using PriviRo.DependencyServices;
using System.Globalization;
using Rg.Plugins.Popup.Extensions;

namespace PriviRo.Views {
    [QueryProperty(nameof(FavoriteSystemId), "favoriteSystemId")]
    public partial class SystemsPage : ContentPage {

        /// <summary>
        /// Static backing field, so a notification can be stored before any page instance exists.
        /// </summary>
        static NotificationDetail? _inboundNotification;

        public static NotificationDetail? InboundNotification {
            // Reading clears the value. Each stored notification is therefore returned only once,
            // and a second read gives null until a new one is set.
            private get {
                var value = _inboundNotification;
                _inboundNotification = null;
                return value;
            }
            set => _inboundNotification = value;
        }

        /// <summary>
        /// appeared turns true at the end of the first OnAppearing setup. pageShowing is true
        /// between OnAppearing and OnDisappearing. dirty records that a customer-event message
        /// arrived while the page was hidden, so that the next appearance refetches.
        /// </summary>
        bool appeared;
        bool pageShowing;
        bool dirty;

        /// <summary>
        /// Points to the most recently constructed page, so static code can reach it.
        /// </summary>
        public static SystemsPage SpaghettiCode_Instance;

        /// <summary>
        /// Returns true when there is no page or no navigation stack. It also returns true when the
        /// page is on top, the response is for currentSystemId, and the system is unreachable or
        /// its CRC changed. In those last two cases it shows an alert on the main thread and then
        /// pops to the root. In every other case it returns false.
        /// </summary>
        public static bool HandleSystemResponse(Page currentPage, uint currentSystemId, WSResponse response, bool CRCChanged) {
            if (currentPage == null)
                return true;
            if (currentPage.Navigation.NavigationStack.Count < 1)
                return true;
            // Only a page at the top of its own navigation stack reacts, so a covered page is left
            // in place.
            if (currentPage.Navigation.NavigationStack[currentPage.Navigation.NavigationStack.Count - 1] == currentPage) {
                if (currentSystemId == response.Data.Device_Id) {
                    if (response.Data.Category == WSDataCategory.UNREACH) {
                        Device.BeginInvokeOnMainThread(async () => {
                            await currentPage.DisplayAlert("Networking"._(), "SystemDown"._(), "Ok"._());
                            await currentPage.Navigation.PopToRootAsync();
                        });
                        // Returns true at once, while the alert and the pop still run later on the
                        // main thread.
                        return true;
                    }
                    if (CRCChanged) {
                        Device.BeginInvokeOnMainThread(async () => {
                            await currentPage.DisplayAlert("Warning"._(), "CRCChanged"._(), "Ok"._());
                            await currentPage.Navigation.PopToRootAsync();
                        });
                        return true;
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Filled through the query property below, and consumed and cleared by
        /// EnterSelectedFavorite.
        /// </summary>
        static uint? favoriteSystemId;

        public static string FavoriteSystemId {
            get => favoriteSystemId?.ToString();
            // The value is parsed with the invariant culture; text that is not a valid uint makes
            // uint.Parse throw.
            set => favoriteSystemId = uint.Parse(value, CultureInfo.InvariantCulture);
        }

        public SystemsVM ViewModel {
            get => BindingContext as SystemsVM;
            set => BindingContext = value;
        }

        public bool IsInstaller => App.CurrentUser.IsInstaller;
        /// <summary>
        /// Installers get a maintenance column that takes the remaining width; for other users it
        /// collapses to zero.
        /// </summary>
        public GridLength MaintenanceWidth => IsInstaller ? GridLength.Star : (GridLength)0;

        bool _nextBtnVisible;
        public bool NextBtnVisible {
            get => _nextBtnVisible;
            set {
                _nextBtnVisible = value;
                OnPropertyChanged(nameof(NextBtnVisible));
            }
        }

        /// <summary>
        /// Column span of the system picker: 3 when no concrete system is selected, 1 when the next
        /// button is shown beside it.
        /// </summary>
        int _pickerSpan = 3;
        public int PickerSpan {
            get => _pickerSpan;
            set {
                _pickerSpan = value;
                OnPropertyChanged(nameof(PickerSpan));
            }
        }

        /// <summary>
        /// Row height copied from the rendered picker after each selection change; the constructor
        /// starts it at Auto.
        /// </summary>
        GridLength _systemPickerHeight;
        public GridLength SystemPickerHeight {
            get => _systemPickerHeight;
            set {
                _systemPickerHeight = value;
                OnPropertyChanged(nameof(SystemPickerHeight));
            }
        }

        public ObservableCollection<DashboardElement> Elements { get; set; } = new ObservableCollection<DashboardElement>();

        public ICommand SelectedCommand { get; set; }
        public ICommand SelectedEventCommand { get; set; }
        public ICommand OpenFavoritesCommand { get; set; }


        const string TILE_ALARMS = "_ALARMS";
        const string TILE_FAULTS = "_FAULTS";
        const string TILE_BYPASS = "_BYPASS";
        const string TILE_EARLYWARNINGS = "_EARLYWARNINGS";
        const string TILE_MONITOR = "_MONITOR";
        const string TILE_SUPERVISORY = "_SUPERVISORY";
        const string TILE_TEST = "_TEST";
        const string TILE_GAS = "_GAS";

        /// <summary>
        /// The last SelectedSystem handled, so repeated change notifications for the same selection
        /// do not redo the layout.
        /// </summary>
        private FireSystemVM prevSelectedFSVM;

        public ICommand PeekAlarmEventsCommand { get; private set; }
        public ICommand PeekFaultEventsCommand { get; private set; }
        public ICommand PeekTestEventsCommand { get; private set; }
        public ICommand PeekCloudEventsCommand { get; private set; }
        public ICommand PeekMaintenanceEventsCommand { get; private set; }

        public SystemsPage() {

            SpaghettiCode_Instance = this;

            OpenFavoritesCommand = new AsyncCommand(async () => {
                await Navigation.PushPopupAsync(new FavoriteSystemsPopup(this));
            });

            // Opens the detail page of the selected system and does nothing when none is selected.
            // A configuration read error is shown first, but navigation still follows.
            SelectedCommand = new AsyncCommand(async () => {
                if (ViewModel.SelectedSystem != null) {
                    if (ViewModel.SelectedSystem.HasCfgReadError)
                        await DisplayAlert("Warning"._(), "Read Cfg Error", "Ok"._());
                    await Navigation.PushAsync(new SystemDetailPage(ViewModel.SelectedSystem));
                }
            }, s => !IsBusy);

            SelectedEventCommand = new AsyncCommand<PriviRo.Controls.Dashboard.DashboardElement>(async (e) => {

                // Maps the tapped tile's Tag to an event group, and any unknown tag falls back to
                // ALL. For example, a tile tagged _FAULTS opens the active events of the current
                // systems filtered to FAULT.
                FireEventGroup feg = e.Tag switch
                {
                    TILE_ALARMS => FireEventGroup.ALARM,
                    TILE_FAULTS => FireEventGroup.FAULT,
                    TILE_BYPASS => FireEventGroup.DISABLE,
                    TILE_EARLYWARNINGS => FireEventGroup.EARLYWARNING,
                    TILE_MONITOR => FireEventGroup.INFO,
                    TILE_SUPERVISORY => FireEventGroup.SUPERVISORY,
                    TILE_TEST => FireEventGroup.TEST,
                    TILE_GAS => FireEventGroup.GAS,
                    _ => FireEventGroup.ALL
                };

                await Navigation.PushAsync(new ActiveEventsPage(new ActiveEventsLVM(ViewModel.CurrentSystemsIds, feg)));
            });

            // Each peek command opens a popup for one event class and passes the matching
            // view-model counter, cast to uint.
            PeekAlarmEventsCommand = new AsyncCommand(async () => {
                await Navigation.PushPopupAsync(new EventsPeekPopup(SellaNex.EventClass.ALARMS_SABOTAGE, (uint)ViewModel.AlarmCounter));
            });

            PeekFaultEventsCommand = new AsyncCommand(async () => {
                await Navigation.PushPopupAsync(new EventsPeekPopup(SellaNex.EventClass.FAULTS, (uint)ViewModel.FaultCounter));
            });

            PeekTestEventsCommand = new AsyncCommand(async () => {
                await Navigation.PushPopupAsync(new EventsPeekPopup(SellaNex.EventClass.MISC, (uint)ViewModel.TestCounter));
            });

            // The cloud and calendar peeks also give the popup a PopupWithResetAppeared callback
            // that reruns UpdateBadges on the view model.
            PeekCloudEventsCommand = new AsyncCommand(async () => {
                await Navigation.PushPopupAsync(
                    new EventsPeekPopup(SellaNex.EventClass.CLOUD, (uint)ViewModel.CloudCounter) {
                        PopupWithResetAppeared = async () => await ViewModel.UpdateBadges()
                    });
            });

            PeekMaintenanceEventsCommand = new AsyncCommand(async () => {
                await Navigation.PushPopupAsync(
                    new EventsPeekPopup(SellaNex.EventClass.CALENDAR, (uint)ViewModel.MaintenanceCounter) {
                        PopupWithResetAppeared = async () => await ViewModel.UpdateBadges()
                    });
            });

            // Loads the XAML first, because the later handlers read named controls such as
            // systemsPicker.
            InitializeComponent();

            SystemPickerHeight = GridLength.Auto;

            // The ViewModel setter already assigns BindingContext, so both assignments store the
            // same SystemsVM instance.
            BindingContext = ViewModel = new SystemsVM();

            ViewModel.PropertyChanged += ViewModel_PropertyChanged;
            // Only ERROR messages are shown, and they are marshalled to the main thread; all other
            // message types are ignored.
            ViewModel.OnVMMessage += (type, msg) => {
                if (type == ViewMessage.ERROR)
                    Device.BeginInvokeOnMainThread(() => {
                        DisplayAlert("Error"._(), msg, "Ok"._());
                    });
            };

            // Tile order matters. ViewModel_PropertyChanged writes the counts by index 0 to 7 in
            // exactly this order: alarms, faults, bypass, early warnings, monitor, supervisory,
            // test, gas.
            Elements.Clear();
            Elements.Add(new EventDashboardElement {
                Image = "\ue800",
                Amount = 0,
                Title = TILE_ALARMS._(),
                Tag = TILE_ALARMS,
            });
            Elements.Add(new EventDashboardElement {
                Image = "\ue812",
                Amount = 0,
                Title = TILE_FAULTS._(),
                Tag = TILE_FAULTS,
            });
            Elements.Add(new EventDashboardElement {
                Image = "\ue907",
                Amount = 0,
                Title = TILE_BYPASS._(),
                Tag = TILE_BYPASS,
            });
            Elements.Add(new EventDashboardElement {
                Image = "\ue901",
                Amount = 0,
                Title = TILE_EARLYWARNINGS._(),
                Tag = TILE_EARLYWARNINGS,
            });
            Elements.Add(new EventDashboardElement {
                Image = "\ue903",
                Amount = 0,
                Title = TILE_MONITOR._(),
                Tag = TILE_MONITOR,
            });
            Elements.Add(new EventDashboardElement {
                Image = "\ue904",
                Amount = 0,
                Title = TILE_SUPERVISORY._(),
                Tag = TILE_SUPERVISORY,
            });
            Elements.Add(new EventDashboardElement {
                Image = "\ue908",
                Amount = 0,
                Title = TILE_TEST._(),
                Tag = TILE_TEST,
            });
            Elements.Add(new EventDashboardElement {
                Image = "\ue902",
                Amount = 0,
                Title = TILE_GAS._(),
                Tag = TILE_GAS,
            });

            // While the page is visible, a customer event triggers FetchAll on the main thread at
            // once. While it is hidden, the event only sets dirty, so the next OnAppearing runs
            // the refetch path instead.
            MessagingCenter.Subscribe<SystemsPage, WSData>(this, App.MSG_WS_CUSTOMER_EVENT_RESPONSE, async (sender, data) => {
                if (pageShowing)
                    Device.BeginInvokeOnMainThread(async () => await ((AsyncCommand)ViewModel.FetchAll).ExecuteAsync());
                else
                    dirty = true;
                await Task.FromResult(true);
            });
        }

        /// <summary>
        /// Sorts WebSocket responses by response type, data type and category. Each match sends one
        /// MessagingCenter message and returns, and any combination that matches nothing is
        /// ignored.
        /// </summary>
        void API_OnWSResponse(WSResponse wsResponse) {
            if (wsResponse.Type == WSResponseType.UNKNOWN)
                return;
            // Skips data whose type is unknown and whose event date falls on the minimum date.
            if (wsResponse.Data.Type == WSDataType.UNKOWN && wsResponse.Data.EventDate.Date == DateTime.MinValue.Date)
                return;
            var type = wsResponse.Data.Type;
            var category = wsResponse.Data.Category;
            // For EVENT responses, CLIENT BINDINSTALLER and UPDATE RELOAD, CHANGE or ENROLL go to
            // the customer-event channel that this page itself subscribes to. CLIENT NOTIFY goes
            // to the event-register channel.
            if (wsResponse.Type == WSResponseType.EVENT) {
                if (type == WSDataType.CLIENT) {
                    if (category == WSDataCategory.BINDINSTALLER) {
                        MessagingCenter.Send(this, App.MSG_WS_CUSTOMER_EVENT_RESPONSE, wsResponse.Data);
                        return;
                    }
                    if (category == WSDataCategory.NOTIFY) {
                        MessagingCenter.Send(this, App.MSG_WS_ALERTEVENT_EVENTREGISTER, wsResponse.Data);
                        return;
                    }
                }
                else if (type == WSDataType.UPDATE) {
                    if (category == WSDataCategory.RELOAD ||
                        category == WSDataCategory.CHANGE || //cfg di sistema da aggiornare
                        category == WSDataCategory.ENROLL) {//cfg di sistemada aggiornare
                        MessagingCenter.Send(this, App.MSG_WS_CUSTOMER_EVENT_RESPONSE, wsResponse.Data);
                        return;
                    }
                }
            }
            else if (wsResponse.Type == WSResponseType.ALERT) {
                if (type == WSDataType.USER) {
                    if (category == WSDataCategory.TEST_START) {//Test
                        MessagingCenter.Send(this, App.MSG_WS_TEST_START_ALERT_RESPONSE, wsResponse.Data);
                        return;
                    }
                    if (category == WSDataCategory.OUTPUT_ACT_TEST) {//OutputTest
                        MessagingCenter.Send(this, App.MSG_WS_OUTPUT_ACT_TEST_ALERT_RESPONSE, wsResponse.Data);
                        return;
                    }
                    if (   category == WSDataCategory.DISABLE //Bypass Manuale
                        || category == WSDataCategory.SILENCE) {
                        MessagingCenter.Send(this, App.MSG_WS_ALERTEVENT_EVENTREGISTER, wsResponse.Data);
                        return;
                    }
                }
            }
        }

        /// <summary>
        /// A change of selection updates the layout, a true WSInvalidated starts a counter refresh,
        /// and each count property writes into its tile at a fixed index.
        /// </summary>
        void ViewModel_PropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e) {

            if (e.PropertyName == "SelectedSystem") {
                // Ignores notifications that repeat the current selection.
                if (ViewModel.SelectedSystem != prevSelectedFSVM) {
                    prevSelectedFSVM = ViewModel.SelectedSystem;
                    Device.BeginInvokeOnMainThread(() => {
                        // A concrete system, meaning neither null nor the AllSystemsSystem entry,
                        // shows the next button and narrows the picker to one column; anything
                        // else hides the button and widens the picker to three. The span is set to
                        // 2 before its final value, so bindings receive two change notifications
                        // that end on the final span.
                        if (ViewModel.SelectedSystem != null && ViewModel.SelectedSystem != SystemsVM.AllSystemsSystem) {
                            NextBtnVisible = true;
                            
                            //hack
                            PickerSpan = 2;
                            PickerSpan = 1;
                        }
                        else {
                            NextBtnVisible = false;

                            //hack
                            PickerSpan = 2;
                            PickerSpan = 3;
                        }
                        // Copies the height of the picker used by this user type, installers or
                        // others. A negative Height falls back to Auto.
                        if (IsInstaller)
                            SystemPickerHeight = systemsPicker.Height < 0 ? GridLength.Auto : systemsPicker.Height;
                        else
                            SystemPickerHeight = systemsPicker2.Height < 0 ? GridLength.Auto : systemsPicker2.Height;

                    });
                }
            }
            else if (e.PropertyName == "WSInvalidated") {
                // Only a change to true refreshes the counters; a change back to false is ignored.
                if (ViewModel.WSInvalidated) {
                    UpdateCounters();
                }
            }
            else if (e.PropertyName == "AlarmEvents") {
                ((EventDashboardElement)Elements[0]).Amount = ViewModel.AlarmEvents;
            }
            else if (e.PropertyName == "FaultEvents") {
                ((EventDashboardElement)Elements[1]).Amount = ViewModel.FaultEvents;
            }
            else if (e.PropertyName == "BypassEvents") {
                ((EventDashboardElement)Elements[2]).Amount = ViewModel.BypassEvents;
            }
            else if (e.PropertyName == "WarningEvents") {
                ((EventDashboardElement)Elements[3]).Amount = ViewModel.WarningEvents;
            }
            else if (e.PropertyName == "MonitorEvents") {
                ((EventDashboardElement)Elements[4]).Amount = ViewModel.MonitorEvents;
            }
            else if (e.PropertyName == "SupervisoryEvents") {
                ((EventDashboardElement)Elements[5]).Amount = ViewModel.SupervisoryEvents;
            }
            else if (e.PropertyName == "TestEvents") {
                ((EventDashboardElement)Elements[6]).Amount = ViewModel.TestEvents;
            }
            else if (e.PropertyName == "GasEvents") {
                ((EventDashboardElement)Elements[7]).Amount = ViewModel.GasEvents;
            }
        }

        /// <summary>
        /// wsProcessing keeps a single background refresh loop running at a time. wsDirty records
        /// invalidations that arrive during the loop, so the loop runs again.
        /// </summary>
        private bool wsDirty;
        private bool wsProcessing;

        /// <summary>
        /// Returns at once while the page is hidden. The first call starts a task that waits 1 s,
        /// runs UpdateBadgesCommand, waits 5 s, and repeats while wsDirty was set in the meantime.
        /// For example, three invalidations within the first second produce one update, because the
        /// loop clears wsDirty before its first run.
        /// </summary>
        void UpdateCounters() {
            if (!pageShowing)
                return;

            if (!wsProcessing) {
                wsProcessing = true;
                Task.Run(async () => {

                    try {
                        await Task.Delay(1000);

                        do {
                            wsDirty = false;

                            await ((AsyncCommand)ViewModel.UpdateBadgesCommand).ExecuteAsync();

                            await Task.Delay(5000);

                        } while (wsDirty);
                    }
                    catch (Exception) {
                        // Any failure ends the loop, drops pending invalidations and shows an
                        // error alert on the main thread.
                        wsDirty = false;
                        Device.BeginInvokeOnMainThread(async () => {
                            await DisplayAlert("Error"._(), "Cannot update counters.", "Ok"._());
                        });
                    }

                    // Cleared before the recheck below, so that a recursive call can start a new
                    // loop instead of only setting wsDirty.
                    wsProcessing = false;
                    if (wsDirty) UpdateCounters(); // an invalidation that came after the last check
                });
            }
            else
                wsDirty = true;
        }

        public async Task HACK_ToRootPage() {
            await Navigation.PopToRootAsync();
        }

        /// <summary>
        /// Returns false when no favorite is pending, or when the view model does not know that
        /// system; in that case the id is kept for a later call. Otherwise it selects the system,
        /// clears the id, opens its detail page on the main thread and returns true.
        /// </summary>
        public bool EnterSelectedFavorite() {
            if (favoriteSystemId.HasValue && ViewModel.FireSystemVMById(favoriteSystemId.Value) != null) {
                // A failed selection only shows an alert; the lookup and navigation below still
                // run.
                if (!ViewModel.SelectSystem(favoriteSystemId.Value))
                    DisplayAlert("Info"._(), "SystemNotInList"._(), "Ok"._());

                var sId = favoriteSystemId.Value;
                favoriteSystemId = null;
                // Looked up again after the selection. If the system is gone, the push
                // notification for that id is dismissed and an info alert is shown.
                var sysVM = ViewModel.FireSystemVMById(sId);
                if (sysVM != null) {
                    Device.BeginInvokeOnMainThread(async () => {
                        await Navigation.PushAsync(new SystemDetailPage(sysVM));
                    });
                }
                else {
                    DependencyService.Get<IPushNotification>().DismissNotification(sId.ToString());
                    DisplayAlert("Info"._(), "PanelWithNoCustomer"._(), "Ok"._());
                }

                return true;
            }
            return false;
        }

        /// <summary>
        /// The full setup runs on the first appearance or while dirty is set; later appearances
        /// take the light path at the bottom.
        /// </summary>
        protected override void OnAppearing() {
            base.OnAppearing();

            pageShowing = true;
            // When dirty is set, the WebSocket setup and the startup checks are skipped, and only
            // the refetch below runs.
            if (!appeared || dirty) {
                if (!dirty) {
                    if (App.API != null && App.API.Initialized) {
                        // Opens the WebSocket and attaches API_OnWSResponse to its responses on
                        // this path.
                        App.API.WSOpenConnection();
                        App.API.OnWSResponse += API_OnWSResponse;

                        // Startup checks run off the UI thread. They show a first-time popup when
                        // secure storage has no firstTime entry, handle the privacy revision, and
                        // offer support after a crash in the last session.
                        Task.Run(async () => {
                            try {
                                if (await SecureStorage.GetAsync("firstTime") == null)
                                    await Navigation.PushPopupAsync(new FirstTimePopup());
                                var privacyRevisionInfo = await App.API.GetPrivacyRevisionAsync();
                                int privacyRev = privacyRevisionInfo.Item2;
                                // A positive revision is applied silently when the stored value is
                                // negative. Otherwise the policy popup appears when nothing is
                                // stored or the user's revision is older. For example, stored "-1"
                                // with revision 3 stores "3" and sends 3 to the API, while stored
                                // "2" with user privacy 2 and revision 3 shows the popup.
                                if (privacyRev > 0) {
                                    string privacyStr = await SecureStorage.GetAsync("privacy");
                                    if (privacyStr != null && int.Parse(privacyStr, CultureInfo.InvariantCulture) < 0) { //email not set
                                        await SecureStorage.SetAsync("privacy", privacyRev.ToString());
                                        await App.API.SetUserPrivacyAsync((uint)privacyRev);
                                    }
                                    else if (privacyStr == null || App.CurrentUser.Privacy < privacyRev) {
                                        await Navigation.PushPopupAsync(new PrivacyPolicyPopup(privacyRev));
                                    }
                                }

                                if (await Crashes.HasCrashedInLastSessionAsync()) {
                                    Device.BeginInvokeOnMainThread(async () => {
                                        if (await DisplayAlert("Warning"._(), "LastSessionCrashed"._(), "Yes"._(), "No"._())) {
                                            // The support command comes from ShellInstaller for
                                            // installers and from ShellUser for supervisors; other
                                            // users get nothing after answering Yes.
                                            if (App.CurrentUser.IsInstaller)
                                                await ((Shell.Current as ShellInstaller).ViewModel.SupportCommand as AsyncCommand).ExecuteAsync();
                                            else if (App.CurrentUser.IsSupervisor)
                                                await ((Shell.Current as ShellUser).ViewModel.SupportCommand as AsyncCommand).ExecuteAsync();
                                        }
                                    });
                                }
                            }
                            catch (Exception ex) {
                                // Wraps the failure with the original as inner exception for crash
                                // reporting, then shows code 78.
                                Crashes.TrackError(new Exception("Error Code 78 " + ex.Message, ex));
                                await DisplayAlert("Error", "Error Code 78", "Ok");
                            }
                        });

                    }
                    else {
                        DisplayAlert("Error"._(), "Cloud error", "Ok"._());
                    }
                }
                else if (App.API == null || !App.API.Initialized) {
                    DisplayAlert("Error"._(), "Cloud error", "Ok"._());
                }

                // Clears dirty, then on the main thread fetches all data and opens a pending
                // favorite or, failing that, a pending notification.
                if (App.API != null && App.API.Initialized) {
                    this.dirty = false;
                    Task.Run(() => {
                        Device.BeginInvokeOnMainThread(async () => {
                            try {
                                await ((AsyncCommand)ViewModel.FetchAll).ExecuteAsync();
                                if (!EnterSelectedFavorite())
                                    await HandleNotification();
                            }
                            catch (Exception ex) {
                                Crashes.TrackError(new Exception("Error Code 99 " + ex.Message, ex));
                                await DisplayAlert("Error", "Error Code 99", "Ok");
                            }
                        });
                    });
                }
                else {
                    DisplayAlert("Error"._(), "Cloud error", "Ok"._());
                }
                // Set even when the cloud API is unavailable, so later appearances take the light
                // path.
                appeared = true;
            }
            else {
                // Light path: refresh the counters if the page is showing, and open a favorite set
                // since the last appearance.
                UpdateCounters();
                EnterSelectedFavorite();
            }
        }

        /// <summary>
        /// Runs only after the first appearance and consumes the pending notification. Calendar
        /// notifications for installers go to the calendar route, except those with category
        /// NOTIFYREP. Otherwise the page shows busy for one second, selects the notification's
        /// system, and opens test reports for the maintenance, NOTIFYREP and REPORT categories.
        /// </summary>
        public async Task HandleNotification() {
            if (appeared) {
                var notification = InboundNotification;
                if (notification != null) {
                    if (notification.Value.Class == SellaNex.EventClass.CALENDAR) {
                        if (!notification.Value.Category.Equals("NOTIFYREP") && App.CurrentUser.IsInstaller) {
                            await Shell.Current.GoToAsync("//" + App.CALENDAR_ROUTE);
                            return;
                        }
                    }
                    ViewModel.IsBusy = true;
                    await Task.Delay(1000);
                    ViewModel.IsBusy = false;

                    Device.BeginInvokeOnMainThread(() => {
                        // When the system cannot be selected, an alert is shown and no reports
                        // page opens.
                        if (!ViewModel.SelectSystem((uint)notification.Value.Id)) {
                            DisplayAlert("Info"._(), "SystemNotInList"._(), "Ok"._());
                            return;
                        }

                        if (notification.Value.Category.Equals("CLOUD_MANUTENZIONE") ||
                            notification.Value.Category.Equals("NOTIFYREP") ||
                            notification.Value.Category.Equals("REPORT")) {
                            // Builds a new FireSystemVM from the fire system that
                            // SystemsVM.Instance returns for the notification id.
                            var sysVM = new FireSystemVM(SystemsVM.Instance.GetFireSystem((uint)notification.Value.Id));
                            Navigation.PushAsync(new TestReportsPage(new ObservableCollection<string> { sysVM.Name }, sysVM));
                        }
                    });
                }
            }
        }
    }
}
