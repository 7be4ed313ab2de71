/*
 * Shows the event register of one fire system in a collection view, where single events expand to
 * offer actions and several register events can be selected and signed together. The constructor
 * builds the view model and wires every command before the XAML loads; most commands open a
 * detail, map, notes or snapshot page. The first appearance schedules one fetch a second later.
 * While the page is visible, a SystemsVM property change or a socket alert for this system only
 * sets NeedToUpdate, and the list reloads when UpdateListCommand runs.
 */
using System;
using System.Linq;
using System.Windows.Input;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using System.ComponentModel;
using Rg.Plugins.Popup.Extensions;
using PriviRo.ViewModels;
using PriviRo.Helpers;
using PriviRo.Extensions;
using SellaNex;
using SellaNex.Data;
using System.Threading.Tasks;

namespace PriviRo.Views
{
    public partial class EventRegisterPage : ContentPage
    {
        /// <summary>
        /// The binding context cast to EventsLVM; it is null if the context holds any other type.
        /// </summary>
        public EventsLVM ViewModel
        {
            get => BindingContext as EventsLVM;
            set => BindingContext = value;
        }
        private SelectionMode _selectionMode = SelectionMode.Single;
        public ICommand SelectionChCommand { get; private set; }
        public ICommand OpenDetailCommand { get; private set; }
        public ICommand OpenMapCommand { get; private set; }
        public ICommand RequestSnapshotCommand { get; private set; }
        public ICommand NewEventCommand { get; private set; }
        public ICommand SignCommand { get; private set; }
        public ICommand SignMultipleCommand { get; private set; }
        public ICommand ToggleSelModeCommand { get; private set; }
        public ICommand UpdateListCommand { get; private set; }
        public ICommand RefreshListCommand { get; private set; }
        public ICommand SignByDateRangeCommand { get; private set; }

        /// <summary>
        /// System whose events are listed; its Id selects which invalidations and socket messages
        /// concern this page.
        /// </summary>
        private FireSystemVM systemVM;
        /// <summary>
        /// Makes the initial fetch happen once and keeps the invalidation handler idle until the
        /// page has first appeared.
        /// </summary>
        private Boolean alreadyAppeared = false;
        /// <summary>
        /// Tracks the SystemsVM subscription so it is added and removed at most once per
        /// appearance.
        /// </summary>
        private Boolean wsEventWatching = false;
        /// <summary>
        /// Starts at MinValue so the first invalidation always passes the two-second throttle.
        /// </summary>
        private DateTime LastWSCheck = DateTime.MinValue;
        private Boolean _needToUpdate = false;
        public Boolean IsInstaller => App.CurrentUser.IsInstaller;
        public ObservableCollection<string> PathSegments { get; private set; }
        /// <summary>
        /// The setter keeps ViewModel.IsMultiSelect in step with the mode, so ViewModel must
        /// already be set before any assignment.
        /// </summary>
        public SelectionMode SelectionMode {
            get => _selectionMode;
            set {
                _selectionMode = value;
                ViewModel.IsMultiSelect = value == SelectionMode.Multiple;
                OnPropertyChanged(nameof(SelectionMode));
            }
        }
        public Boolean NeedToUpdate {
            get => _needToUpdate;
            set {
                _needToUpdate = value;
                OnPropertyChanged(nameof(NeedToUpdate));
            }
        }

        /// <summary>
        /// Order matters: ViewModel is created before filters and commands use it, and cvItems
        /// exists only after InitializeComponent.
        /// </summary>
        public EventRegisterPage(ObservableCollection<String> path, FireSystemVM sysVM, EventFilter filter = EventFilter.ALL)
        {
            PathSegments = path;
            systemVM = sysVM;

            ViewModel = new EventsLVM(systemVM.Id, 50);
            // A non-ALL filter turns on one category plus the to-be-signed filter; for example
            // TESTS sets TestsFiltered and ToBeSignedFiltered, and ALL leaves the defaults.
            if (filter == EventFilter.ALARMS)
                ViewModel.AlarmsFiltered = ViewModel.ToBeSignedFiltered = true;
            else if (filter == EventFilter.FAULTS)
                ViewModel.FaultsFiltered = ViewModel.ToBeSignedFiltered = true;
            else if (filter == EventFilter.TESTS)
                ViewModel.TestsFiltered = ViewModel.ToBeSignedFiltered = true;

            // Shared by the selection and toggle commands; it mirrors cvItems.SelectedItems so
            // that a change in count reveals which item was added or removed.
            List<ActiveEventVM> prevSelectedItems = new List<ActiveEventVM>();

            // The mode is read before it flips: leaving Single collapses expanded rows, and
            // leaving Multiple clears the ToBeNoted marks, the selection and the mirror list.
            ToggleSelModeCommand = new Command(() => {
                foreach (ActiveEventVM ae in ViewModel.Events) {
                    if (SelectionMode == SelectionMode.Single) {
                        if (ae.IsExpanded)
                            DoAnim(ae, 0, 250);
                    } else
                        ae.ToBeNoted = false;
                }
                if (SelectionMode == SelectionMode.Multiple) {
                    cvItems.SelectedItems = null;
                    prevSelectedItems.Clear();
                }
                SelectionMode = SelectionMode == SelectionMode.Single ? SelectionMode.Multiple : SelectionMode.Single;
            });

            SignByDateRangeCommand = new AsyncCommand(async () => await Navigation.PushAsync(new NoteSignByDatePage(path, systemVM.Id)));

            // Resolves system and panel from SystemsVM, composing the panel id from device and
            // panel ids; each object type opens its page only if those are found and the system is
            // online, else it shows a localized alert, and other types do nothing.
            OpenDetailCommand = new Command<ActiveEventVM>((ActiveEventVM e) => {
                if (!e.PanelId.HasValue)
                    return;
                FireSystem tmpSys = SystemsVM.Instance.GetFireSystem(e.DeviceId);
                FirePanel tmpPanel = SystemsVM.Instance.GetFirePanel(SellaNexHelper.ComposePanelUId(e.DeviceId, e.PanelId.Value));
                // Device events also need their point to be resolved before PointDetailPage opens.
                if (SellaNexHelper.IsDevice(e.ObjectType)) {
                    FirePoint tmpPoint = SystemsVM.Instance.GetFirePoint(e.ObjectId.Value);
                    if (tmpPoint != null && tmpPanel != null && tmpSys != null && tmpSys.IsOnline)
                        Navigation.PushAsync(new PointDetailPage(e.DetailPathSegments, new FirePointVM(tmpPoint, new FirePanelVM(tmpPanel, new FireSystemVM(tmpSys)))));
                    else
                        DisplayAlert("Error"._(), "UnreachablePoint"._(), "Ok"._());
                }
                else if (e.ObjectType == FireItem.LOOP) {
                    if (tmpPanel != null && tmpSys != null && tmpSys.IsOnline)
                        Navigation.PushAsync(new LoopsPage(e.DetailPathSegments, new LoopsVM(new FirePanelVM(tmpPanel, new FireSystemVM(tmpSys)), new List<ulong>() { e.ObjectId.Value })));
                    else
                        DisplayAlert("Error"._(), "UnreachableLoop"._(), "Ok"._());
                }
                else if (e.ObjectType == FireItem.ZONE) {
                    if (tmpPanel != null && tmpSys != null && tmpSys.IsOnline)
                        Navigation.PushAsync(new ZonesPage(e.DetailPathSegments, new ZonesVM(new FirePanelVM(tmpPanel, new FireSystemVM(tmpSys)), false, new List<ulong>() { e.ObjectId.Value })));
                    else 
                        DisplayAlert("Error"._(), "UnreachableZone"._(), "Ok"._());
                }
                else if(e.ObjectType == FireItem.GROUP) {
                    if (tmpPanel != null && tmpSys != null && tmpSys.IsOnline)
                        Navigation.PushAsync(new GroupsPage(e.PathSegments, new GroupsVM(new FirePanelVM(tmpPanel, new FireSystemVM(tmpSys)), new List<ulong>() { e.ObjectId.Value })));
                    else
                        DisplayAlert("Error"._(), "UnreachableGroup"._(), "Ok"._());
                }
                else if (e.ObjectType == FireItem.TIMER) {
                    if (tmpPanel != null && tmpSys != null && tmpSys.IsOnline)
                        Navigation.PushAsync(new TimersPage(e.PathSegments, new TimersVM(new FirePanelVM(tmpPanel, new FireSystemVM(tmpSys)), new List<ulong>() { e.ObjectId.Value })));
                    else
                        DisplayAlert("Error"._(), "UnreachableTimer"._(), "Ok"._());
                }
                else if (e.ObjectType == FireItem.DIALER) {
                    // The dialer page gets only the panel, not the event's object id.
                    if (tmpPanel != null && tmpSys != null && tmpSys.IsOnline)
                        Navigation.PushAsync(new DialersPage(e.PathSegments, new DialerVM(new FirePanelVM(tmpPanel, new FireSystemVM(tmpSys)))));
                    else
                        DisplayAlert("Error"._(), "UnreachableDialer"._(), "Ok"._());
                }
                else if (e.ObjectType == FireItem.EXTINCTION) {
                    // The extinction page takes the object id directly rather than in a list.
                    if (tmpPanel != null && tmpSys != null && tmpSys.IsOnline)
                        Navigation.PushAsync(new ExtinctionsPage(e.PathSegments, new ExtinctionsVM(new FirePanelVM(tmpPanel, new FireSystemVM(tmpSys)), e.ObjectId.Value)));
                    else
                        DisplayAlert("Error"._(), "UnreachableExtModule"._(), "Ok"._());
                }
            });

            // The last argument tells SnapshotPopup whether the object is a zone; events without a
            // panel are ignored silently, while those without an object id get an alert.
            RequestSnapshotCommand = new AsyncCommand<ActiveEventVM>(async (ActiveEventVM e) => {
                if (!e.PanelId.HasValue)
                    return;
                if (!e.ObjectId.HasValue) {
                    await DisplayAlert("Error"._(), "UnreachablePoint"._(), "Ok"._());
                    return;
                }
                await Navigation.PushPopupAsync(new SnapshotPopup(e.DeviceId, e.ObjectId.Value, e.ObjectType == FireItem.ZONE));
            });

            OpenMapCommand = new AsyncCommand<ActiveEventVM>(async (ActiveEventVM e) => {
                if (!e.PanelId.HasValue)
                    return;
                if (!e.ObjectId.HasValue) {
                    await DisplayAlert("Error"._(), "UnreachablePoint"._(), "Ok"._());
                    return;
                }
                await Navigation.PushAsync(new SystemMapPage(systemVM, e.ObjectId.Value, e.ObjectType, false));
            });

            // Single mode clears the selection so a later tap on the same row is seen as a new
            // selection; a null event, or one with no detail path that is not interactable, does
            // nothing.
            SelectionChCommand = new Command<ActiveEventVM>((ActiveEventVM e) => {
                if (!ViewModel.IsMultiSelect) {
                    cvItems.SelectedItem = null;
                    if (e == null || (e.DetailPathSegments.Count == 0 && !e.IsInteractable))
                        return;
                    // Expanding one row collapses every other expanded row, so at most one stays
                    // open at height 40.
                    if (!e.IsExpanded) {
                        foreach (ActiveEventVM ae in ViewModel.Events)
                            if (ae != e && ae.IsExpanded)
                                DoAnim(ae, 0, 250);
                        e.IsExpanded = true;
                        DoAnim(e, 40, 250);
                    } else
                        DoAnim(e, 0, 250);
                } else if (cvItems.SelectedItems != null) {
                    // Count comparison finds the change: with 2 remembered and 3 selected, the
                    // last selected item is the new one; with 3 remembered and 2 selected, the
                    // missing one is removed.
                    if (prevSelectedItems.Count < cvItems.SelectedItems.Count) {
                        ActiveEventVM newEv = cvItems.SelectedItems.Last() as ActiveEventVM;
                        if (newEv != null) {
                            // Only register events may join a multi-selection; any other event is
                            // deselected at once, so the counts match again.
                            if (newEv.IsRegister) {
                                prevSelectedItems.Add(newEv);
                                newEv.ToBeNoted = true;
                            }
                            else
                                cvItems.SelectedItems.Remove(newEv);
                        }
                    } else if (prevSelectedItems.Count > cvItems.SelectedItems.Count) {
                        // Handles one removal per call and stops at the first remembered item no
                        // longer selected.
                        for (int i = 0; i < prevSelectedItems.Count; i++) {
                            if (!cvItems.SelectedItems.Contains(prevSelectedItems[i])) {
                                ActiveEventVM toBeRemoved = prevSelectedItems[i];
                                toBeRemoved.ToBeNoted = false;
                                prevSelectedItems.Remove(toBeRemoved);
                                cvItems.SelectedItems.Remove(toBeRemoved);
                                break;
                            }
                        }
                    }
                }
            });

            NewEventCommand = new AsyncCommand(async () => {
                if (ViewModel.IsMultiSelect)
                    return;
                await Navigation.PushAsync(new NewEventPage(systemVM));
            });

            SignCommand = new AsyncCommand<ActiveEventVM>(async (ActiveEventVM ev) => {
                if (ViewModel.IsMultiSelect)
                    return;
                await Navigation.PushAsync(new NotesPage(PathSegments, ev));
            });

            // Copies the selection before clearing it, then returns to Single mode and opens
            // NotesPage with all chosen events; an empty selection only shows an info alert.
            SignMultipleCommand = new AsyncCommand(async () => {
                if (!ViewModel.IsMultiSelect)
                    return;
                List<ActiveEventVM> events = new List<ActiveEventVM>();
                cvItems.SelectedItems.ToList().ForEach((object ev) => { events.Add(ev as ActiveEventVM); });
                if (events.Count < 1) {
                    await DisplayAlert("Info"._(), "EventsNoneSelected"._(), "Ok"._());
                    return;
                }
                foreach (ActiveEventVM ae in ViewModel.Events)
                    ae.ToBeNoted = false;
                SelectionMode = SelectionMode.Single;
                cvItems.SelectedItems = null;
                prevSelectedItems.Clear();
                await Navigation.PushAsync(new NotesPage(PathSegments, events));
            });

            // Clears the prompt and marks the view model invalidated before running its
            // RefreshCommand, which must be an AsyncCommand for the cast.
            UpdateListCommand = new AsyncCommand(async () => { 
                NeedToUpdate = false;
                ViewModel.WSInvalidated = true;
                await ((AsyncCommand)ViewModel.RefreshCommand).ExecuteAsync();
            });

            // Runs the full fetch; the can-execute check refuses new runs while the page's IsBusy
            // is true.
            RefreshListCommand = new AsyncCommand(async () => {
                IsBusy = true;
                NeedToUpdate = false;
                await ((AsyncCommand)ViewModel.FetchAllCommand).ExecuteAsync();
                IsBusy = false;
            }, (object o) => !IsBusy);

            InitializeComponent();
            // The item template is built in code through CreateEventItemView, replacing any
            // template the XAML set.
            cvItems.ItemTemplate = new DataTemplate(CreateEventItemView);

            // Only messages from SystemsPage with this key are received, and only ones for this
            // system's device id set the flag; the awaited completed task just gives the async
            // lambda an await.
            MessagingCenter.Subscribe<SystemsPage, WSData>(this, App.MSG_WS_ALERTEVENT_EVENTREGISTER, async (sender, data) => {
                if (data.Device_Id == systemVM.Id) {
                    NeedToUpdate = true;
                }
                await Task.FromResult(true);
            });
        }

        /// <summary>
        /// Acts only after first appearance, and only for a WSInvalidated change that marks this
        /// system invalid.
        /// </summary>
        private void WSInvalidated_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (!alreadyAppeared)
                return;
            if (e.PropertyName == nameof(SystemsVM.WSInvalidated) && SystemsVM.Instance.IsSystemInvalidated(systemVM.Id)) {
                // Throttles to one reaction per two seconds; a second invalidation 1.5 seconds
                // after one handled leaves the system marked invalid in SystemsVM, because the
                // reset is skipped.
                if ((DateTime.Now - LastWSCheck).TotalSeconds > 2) {
                    SystemsVM.Instance.ResetInvalidSystem(systemVM.Id);
                    LastWSCheck = DateTime.Now;
                    NeedToUpdate = true;
                }
            }
        }
        /// <summary>
        /// Animates row height from its current value to toValue and opacity to 1 for any target
        /// above 1, or to 0; IsExpanded is set only on completion, so a collapsing row stays
        /// expanded until the animation ends.
        /// </summary>
        private void DoAnim(ActiveEventVM ce, int toValue, int duration) {
            Animation expanded = new Animation((v) => ce.RowHeight = (int)v, ce.RowHeight, toValue);
            // Animation names include the event Id, so animations on different rows run
            // separately.
            expanded.Commit(this, "SimpleAnim" + ce.Id, 16, (uint)duration, Easing.Linear, (v, f) => ce.IsExpanded = toValue != 0);
            Animation opacity = new Animation((v) => ce.RowOpacity = v, ce.RowOpacity, toValue > 1 ? 1 : toValue);
            opacity.Commit(this, "SimpleOpAnim" + ce.Id, 16, (uint)duration);
        }
        protected override void OnAppearing()
        {
            base.OnAppearing();
            if (!alreadyAppeared) {
                ViewModel.IsBusy = true;
                // A one-shot timer: returning false stops it after the single fetch one second
                // later, while the view model already shows as busy.
                Device.StartTimer(TimeSpan.FromSeconds(1), () => {
                    ViewModel.FetchAllCommand.Execute(null);
                    return false;
                });
                alreadyAppeared = true;
            }
            if (!wsEventWatching) {
                // Subscribes on every appearance in which it is not already subscribed, pairing
                // with the removal in OnDisappearing.
                SystemsVM.Instance.PropertyChanged += WSInvalidated_PropertyChanged;
                wsEventWatching = true;
            }
        }

        protected override void OnDisappearing()
        {
            base.OnDisappearing();
            if (wsEventWatching) {
                // While hidden, the page no longer reacts to invalidations, so NeedToUpdate
                // changes only while the page is shown.
                SystemsVM.Instance.PropertyChanged -= WSInvalidated_PropertyChanged;
                wsEventWatching = false;
            }
        }
    }
}
