/*
 * Shows a paged, filterable list of device events for one system by calling
 * App.API.GetFireDeviceEventsAsync. The filter commands toggle flags, clear any flags that
 * conflict, and then rerun FetchAllCommand, which replaces the whole list. LoadMoreCommand appends
 * the next page, starting just below the last id received. The two commands share nextId,
 * stillMore and hasFetched as a paging cursor. IsMultiSelect blocks the filter, refresh and
 * load-more commands, and IsBusy keeps fetches from overlapping.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Input;
using SellaNex;
using SellaNex.Data;
using PriviRo.Helpers;

namespace PriviRo.ViewModels
{
    public class EventsLVM : ABaseViewModel
    {
        public ICommand FetchAllCommand { get; private set; }
        public ICommand RefreshCommand { get; private set; }
        public ICommand LoadMoreCommand { get; private set; }

        public ObservableCollection<ActiveEventVM> Events { get; private set; } = new ObservableCollection<ActiveEventVM>();

        public ActiveEventVM SelectedEvent { get; set; }

        private bool _isMultiSelect;
        /// <summary>
        /// CanOperate depends on this flag, so both notifications are raised together.
        /// </summary>
        public bool IsMultiSelect { get => _isMultiSelect; set { _isMultiSelect = value;
                OnPropertyChanged("IsMultiSelect");
                OnPropertyChanged("CanOperate");
            }
        }

        private bool _alarmsFiltered;
        public bool AlarmsFiltered { 
            get => _alarmsFiltered; 
            set { _alarmsFiltered = value; 
                OnPropertyChanged("AlarmsFiltered");
            } 
        }

        public ICommand FilterAlarmsCommand { get; private set; }

        private bool _faultsFiltered;
        public bool FaultsFiltered { get => _faultsFiltered; set { _faultsFiltered = value; OnPropertyChanged("FaultsFiltered"); } }
        public ICommand FilterFaultsCommand { get; private set; }

        private bool _testsFiltered;
        public bool TestsFiltered { get => _testsFiltered; set { _testsFiltered = value; OnPropertyChanged("TestsFiltered"); } }
        public ICommand FilterTestsCommand { get; private set; }
        private bool _cloudFiltered;
        public bool CloudFiltered { get => _cloudFiltered; set { _cloudFiltered = value; OnPropertyChanged("CloudFiltered"); } }
        public ICommand FilterCloudCommand { get; private set; }
        private bool _calendarFiltered;
        public bool CalendarFiltered { get => _calendarFiltered; set { _calendarFiltered = value; OnPropertyChanged("CalendarFiltered"); } }
        public ICommand FilterCalendarCommand { get; private set; }
        private bool _signableFiltered;
        public bool SignableFiltered { get => _signableFiltered; set { _signableFiltered = value; OnPropertyChanged("SignableFiltered"); } }
        public ICommand FilterSignableCommand { get; private set; }
        private bool _toBeSignedFiltered;
        public bool ToBeSignedFiltered { get => _toBeSignedFiltered; set { _toBeSignedFiltered = value; OnPropertyChanged("ToBeSignedFiltered"); } }
        public ICommand FilterToBeSignedCommand { get; private set; }

        public ICommand OpenCamCommand { get; private set; }
        public ICommand OpenMapCommand { get; private set; }

        /// <summary>
        /// A computed property raises no notification of its own, so every change to IsBusy or
        /// IsMultiSelect in this class raises "CanOperate" by hand.
        /// </summary>
        public bool CanOperate => !IsBusy && !IsMultiSelect;

        /// <summary>
        /// RefreshCommand does nothing after a successful fetch unless this flag is set. The
        /// refresh clears it again when it finishes.
        /// </summary>
        public bool WSInvalidated;

        /// <summary>
        /// stillMore starts true so the first load-more can run. hasFetched becomes true only after
        /// a successful, non-empty fetch.
        /// </summary>
        private bool stillMore = true, hasFetched;
        /// <summary>
        /// Starts at construction time, so a load-more within the first second after construction
        /// is ignored.
        /// </summary>
        private DateTime lastLoadMore = DateTime.Now;

        /// <summary>
        /// Page size, used both as the request limit and to decide whether a page was full.
        /// </summary>
        private uint limitEvents;
        /// <summary>
        /// Paging cursor: the startId passed to the next load-more request.
        /// </summary>
        private ulong nextId;

        public EventsLVM(uint? systemId, uint limit = 50)
        {
            // Caps the page size at 100. For example, 250 becomes 100 and 50 stays 50.
            limitEvents = limit > 100 ? 100 : limit;

            // Alarms, faults, tests, cloud and calendar are exclusive: turning one on clears the
            // other four. Turning it off leaves none set, which fetches every class.
            FilterAlarmsCommand = new AsyncCommand(async () => {
                if (IsMultiSelect)
                    return;
                AlarmsFiltered = !AlarmsFiltered;
                if (AlarmsFiltered) {
                    CloudFiltered = CalendarFiltered = TestsFiltered = FaultsFiltered = false;
                }
                // FetchAllCommand is assigned later in this constructor, but it is read only when
                // the command runs. It is cast so its ExecuteAsync can be awaited.
                await ((AsyncCommand)FetchAllCommand).ExecuteAsync();
            });
            FilterFaultsCommand = new AsyncCommand(async () => {
                if (IsMultiSelect)
                    return;
                FaultsFiltered = !FaultsFiltered;
                if (FaultsFiltered) {
                    CloudFiltered = CalendarFiltered = TestsFiltered = AlarmsFiltered = false;
                }
                await ((AsyncCommand)FetchAllCommand).ExecuteAsync();
            });
            FilterTestsCommand = new AsyncCommand(async () => {
                if (IsMultiSelect)
                    return;
                TestsFiltered = !TestsFiltered;
                if (TestsFiltered) {
                    CloudFiltered = CalendarFiltered = FaultsFiltered = AlarmsFiltered = false;
                }
                await ((AsyncCommand)FetchAllCommand).ExecuteAsync();
            });
            FilterCloudCommand = new AsyncCommand(async () => {
                if (IsMultiSelect)
                    return;
                CloudFiltered = !CloudFiltered;
                if (CloudFiltered) {
                    TestsFiltered = CalendarFiltered = FaultsFiltered = AlarmsFiltered = false;
                }
                await ((AsyncCommand)FetchAllCommand).ExecuteAsync();
            });
            FilterCalendarCommand = new AsyncCommand(async () => {
                if (IsMultiSelect)
                    return;
                CalendarFiltered = !CalendarFiltered;
                if (CalendarFiltered) {
                    TestsFiltered = CloudFiltered = FaultsFiltered = AlarmsFiltered = false;
                }
                await ((AsyncCommand)FetchAllCommand).ExecuteAsync();
            });
            // Signable and to-be-signed are exclusive only with each other. Either one can be
            // combined with one class filter.
            FilterSignableCommand = new AsyncCommand(async () => {
                if (IsMultiSelect)
                    return;
                SignableFiltered = !SignableFiltered;
                if (SignableFiltered) {
                    ToBeSignedFiltered = false;
                }
                await ((AsyncCommand)FetchAllCommand).ExecuteAsync();
            });
            FilterToBeSignedCommand = new AsyncCommand(async () => {
                if (IsMultiSelect)
                    return;
                ToBeSignedFiltered = !ToBeSignedFiltered;
                if (ToBeSignedFiltered) {
                    SignableFiltered = false;
                }
                await ((AsyncCommand)FetchAllCommand).ExecuteAsync();
            });

            RefreshCommand = new AsyncCommand(async () => {
                // The first refresh always fetches. Later refreshes fetch only when WSInvalidated
                // is set. An empty or failed fetch leaves hasFetched false, so the next refresh
                // tries again.
                if (IsMultiSelect || (hasFetched && !WSInvalidated))
                    return;

                // The fetch rebuilds Events from new ActiveEventVM objects, so the selection is
                // matched again by Id. If that Id is gone, SelectedEvent keeps the old object.
                ulong? prevEv = null;
                if (SelectedEvent != null) {
                    prevEv = SelectedEvent.Id;
                }

                await ((AsyncCommand)FetchAllCommand).ExecuteAsync();

                if (prevEv.HasValue) {
                    var newSelected = Events.FirstOrDefault(ev => ev.Id == prevEv.Value);
                    if (newSelected != null) {
                        SelectedEvent = newSelected;
                    }
                }

                // Cleared even when the fetch failed.
                WSInvalidated = false;
            });

            FetchAllCommand = new AsyncCommand(async () =>
            {
                // The command's can-execute check (!IsBusy) and CanOperate both read this flag
                // while the request is pending.
                IsBusy = true;
                OnPropertyChanged("CanOperate");

                // Picks the first set flag in this order: alarms, faults, cloud, calendar. If only
                // TestsFiltered is set, no branch matches it, so it falls to the final else and
                // becomes MISC.
                var eventClass = EventClass.ALL;
                if (!AlarmsFiltered && !FaultsFiltered && !TestsFiltered
                && !CloudFiltered && !CalendarFiltered)
                    eventClass = EventClass.ALL;
                else if (AlarmsFiltered)
                    eventClass = EventClass.ALARMS_SABOTAGE;
                else if (FaultsFiltered)
                    eventClass = EventClass.FAULTS;
                else if (CloudFiltered)
                    eventClass = EventClass.CLOUD;
                else if (CalendarFiltered)
                    eventClass = EventClass.CALENDAR;
                else
                    eventClass = EventClass.MISC;

                // Signable sends signable TRUE with signed UNDEFINED. To-be-signed sends signable
                // TRUE with signed FALSE. With neither set, both are UNDEFINED. This request omits
                // startId, so it fetches the first page.
                var res = await App.API.GetFireDeviceEventsAsync(systemId,
                    false,
                    signable:  (SignableFiltered || ToBeSignedFiltered) ? Tristate.TRUE : Tristate.UNDEFINED,
                    signed : ToBeSignedFiltered ? Tristate.FALSE : Tristate.UNDEFINED,
                    limit: limitEvents,
                    eventClass: eventClass
                    );

                var reply = res.Item1;
                var fetched = res.Item2;

                // The list is cleared before success is checked, so a failed or empty fetch leaves
                // the list empty and stillMore false.
                Events.Clear();
                stillMore = false;
                if (reply.Successful && fetched != null && fetched.Length > 0) {
                    // The next page starts one below the last returned id. For example, a last id
                    // of 1200 gives a startId of 1199.
                    nextId = fetched.Last().Id - 1;
                    // More pages are assumed only when the page came back full. With a limit of
                    // 50, 50 results set this true and 37 set it false.
                    stillMore = (uint)fetched.Length == limitEvents;
                    fetched.ToList().ForEach(ev => Events.Add(new ActiveEventVM(ev)));
                    hasFetched = true;
                }
                IsBusy = false;
                OnPropertyChanged("CanOperate");
            }, s => !IsBusy);

            LoadMoreCommand = new AsyncCommand(async () =>
            {
                // Load-more needs three things: more data expected, not busy and not
                // multi-selecting, and at least one second since the last attempt. The timestamp
                // is updated before the request, so a failed attempt also starts the one-second
                // wait.
                if (stillMore && CanOperate &&
                    (DateTime.Now - lastLoadMore).TotalSeconds >= 1)
                {
                    lastLoadMore = DateTime.Now;
                    IsBusy = true;
                    OnPropertyChanged("CanOperate");

                    // Same class mapping as in FetchAllCommand, so appended pages match the
                    // current filters.
                    var eventClass = EventClass.ALL;
                    if (!AlarmsFiltered && !FaultsFiltered && !TestsFiltered
                    && !CloudFiltered && !CalendarFiltered)
                        eventClass = EventClass.ALL;
                    else if (AlarmsFiltered)
                        eventClass = EventClass.ALARMS_SABOTAGE;
                    else if (FaultsFiltered)
                        eventClass = EventClass.FAULTS;
                    else if (CloudFiltered)
                        eventClass = EventClass.CLOUD;
                    else if (CalendarFiltered)
                        eventClass = EventClass.CALENDAR;
                    else
                        eventClass = EventClass.MISC;

                    // Same filters as the first fetch, plus the cursor, so the results continue
                    // the current list.
                    var res = await App.API.GetFireDeviceEventsAsync(systemId,
                        false,
                        startId: nextId,
                        signable: (SignableFiltered || ToBeSignedFiltered) ? Tristate.TRUE : Tristate.UNDEFINED,
                        signed: ToBeSignedFiltered ? Tristate.FALSE : Tristate.UNDEFINED,
                        limit: limitEvents,
                        eventClass: eventClass);

                    var reply = res.Item1;
                    var fetched = res.Item2;
                    // If the page is empty or the request fails, the list, cursor and stillMore
                    // are left unchanged. A later attempt then retries from the same startId.
                    if (reply.Successful && fetched != null && fetched.Length > 0)
                    {
                        nextId = fetched.Last().Id - 1;
                        stillMore = (uint)fetched.Length == limitEvents;
                        // Results are appended to the list rather than replacing it, and the
                        // cursor moves to one below this page's last id.
                        fetched.ToList().ForEach(ev => Events.Add(new ActiveEventVM(ev)));
                    }
                    IsBusy = false;
                    OnPropertyChanged("CanOperate");
                }
            }, s => !IsBusy);
        }
    }
}
