/*
 * Keeps the fire systems and customers the signed-in user can see, along with the current
 * selection. It also holds the badge and active-event counts, and lookup tables for the panels,
 * loops, zones, points, groups, timers and extinguishers of deeply loaded systems. FetchAll loads
 * system summaries and customers from App.API and rebuilds both pickers; choosing a customer
 * rebuilds Systems, and choosing a system or customer recounts active events for
 * CurrentSystemsIds. DeepLoadSystem fills the child tables for one system on demand and
 * DeepUnloadSystem empties them again. Web-socket messages update loaded items in place, forward
 * each change through MessagingCenter and mark the system invalidated, which UpdateBadgesCommand
 * later consumes; systemsFetched holds back event recounts while lists are being rebuilt or
 * reordered.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using System.Windows.Input;
using Xamarin.Forms;
using Microsoft.AppCenter.Crashes;
using PriviRo;
using PriviRo.Extensions;
using PriviRo.Helpers;
using SellaNex;
using SellaNex.Data;

namespace PriviRo.ViewModels
{
    public class SystemsVM : ABaseViewModel
    {
        #region Static Decls
        /// <summary>
        /// Builds a new list on each call, so callers can change it without touching the view
        /// model. Supervisors get every fetched system; other users only those whose CustomerId is
        /// not 0, the same filter SelectSystem applies.
        /// </summary>
        public List<FireSystemVM> GetAllBoundSystems()
        {
            return new List<FireSystemVM>(unfilteredSystems.Where(system => App.CurrentUser.IsSupervisor || system.CustomerId != 0));
        }
        /// <summary>
        /// Sentinel entry placed first in Systems to stand for every listed system. Its Id is
        /// UInt32.MaxValue, and elsewhere it is recognised by reference, so this one shared
        /// instance must be the object added to Systems.
        /// </summary>
        public static FireSystemVM AllSystemsSystem { get; private set; } = new FireSystemVM(new FireSystem { Id = UInt32.MaxValue, Name = LocalizationWorker._("AllSystems"), NetworkStatus = 4 });
        /// <summary>
        /// Sentinel entry placed first in Customers for installers; choosing it lists every system
        /// bound to any customer. SelectedCustomer and CurrentSystemsIds match it by reference.
        /// </summary>
        public static SimpleCustomerVM AllCustomersCustomer { get; private set; } = new SimpleCustomerVM(new Customer { Id = UInt32.MaxValue, Firstname = LocalizationWorker._("AllCustomers") });
        #endregion
        #region Decls
        /// <summary>
        /// Id of the last non-null system selection. Assigning null to SelectedSystem leaves it
        /// unchanged, so after FetchAll clears everything the same system can be chosen again if it
        /// is still listed.
        /// </summary>
        uint? _prevSelectedSystemUId;
        private FireSystemVM _selectedSystem;
        /// <summary>
        /// Every system from the last FetchAll, one entry per Id, not filtered by customer; Systems
        /// is the filtered and ordered view built from it for display.
        /// </summary>
        private List<FireSystemVM> unfilteredSystems = new List<FireSystemVM>();
        public ObservableCollection<FireSystemVM> Systems { get; private set; } = new ObservableCollection<FireSystemVM>();
        public FireSystemVM SelectedSystem
        {
            get { return _selectedSystem; }
            set
            {
                _selectedSystem = value;
                // Events are recounted only when the Id really changes and a FetchAll has
                // finished. Re-assigning the same system, or assigning while systemsFetched is
                // false, only stores the value and raises the notification.
                if (value != null)
                {
                    uint? prevId = _prevSelectedSystemUId;
                    if (_selectedSystem.Id != prevId)
                    {
                        _prevSelectedSystemUId = value.Id;
                        if (systemsFetched)
                        {
                            UpdateEventsCommand.Execute(null);
                        }
                    }
                }

                // The notification is posted to the UI thread on every assignment, including null,
                // so the property can be assigned from any thread.
                Device.BeginInvokeOnMainThread(() => { OnPropertyChanged(nameof(SelectedSystem)); });
            }
        }

        /// <summary>
        /// Searches the unfiltered list, so it also finds systems hidden by the customer filter or
        /// the bound-customer rule; returns null for an unknown Id.
        /// </summary>
        public FireSystemVM FireSystemVMById(uint id)
        {
            return unfilteredSystems.FirstOrDefault(sys => sys.Id == id);
        }

        /// <summary>
        /// Id of the last non-null customer selection, kept across FetchAll so the same customer
        /// can be chosen again after a refresh.
        /// </summary>
        uint? _prevSelectedCustomerUId;
        private SimpleCustomerVM _selectedCustomer;
        private List<SimpleCustomerVM> unfilteredCustomers = new List<SimpleCustomerVM>();
        public ObservableCollection<SimpleCustomerVM> Customers { get; set; } = new ObservableCollection<SimpleCustomerVM>();
        public SimpleCustomerVM SelectedCustomer
        {
            get { return _selectedCustomer; }
            set
            {
                _selectedCustomer = value;
                // Systems is emptied on every assignment, so assigning null leaves the system
                // picker empty until a customer is chosen again.
                Systems.Clear();
                if (value != null)
                {
                    _prevSelectedCustomerUId = value.Id;
                    // The all-systems sentinel always comes first and stays the default selection
                    // unless a better choice is found below.
                    Systems.Add(AllSystemsSystem);
                    _selectedSystem = Systems.Last();
                    // For the all-customers sentinel every system bound to some customer is
                    // listed, otherwise only the chosen customer's. The result is ordered by
                    // NetworkStatus, then by Name.
                    var query = from system in unfilteredSystems
                                where (value == AllCustomersCustomer ? system.CustomerId != 0 : system.CustomerId == value.Id)
                                orderby system.NetworkStatus
                                select system;
                    var query_list = query.ThenBy(s => s.Name).ToList();
                    query_list.ForEach(v => Systems.Add(v));
                    // A count of 2 means the sentinel plus exactly one system, which is then
                    // chosen directly. Example: customer 7 owns only system 12, so Systems becomes
                    // [all, 12] and 12 is selected. With more systems the previous selection is
                    // restored when present, else the sentinel stays.
                    if (Systems.Count == 2)
                    {
                        _selectedSystem = Systems.Last();
                    }
                    else if (_prevSelectedSystemUId.HasValue && Systems.Count(syst => syst.Id == _prevSelectedSystemUId) > 0)
                    {
                        _selectedSystem = Systems.First(syst => syst.Id == _prevSelectedSystemUId);
                    }
                    // Going through the property raises its notification and recounts events when
                    // the Id changed; the explicit execution below recounts as well, so the new
                    // customer's system set is counted even when the selected Id, such as the
                    // sentinel's, did not change.
                    SelectedSystem = _selectedSystem;
                    if (systemsFetched)
                    {
                        UpdateEventsCommand.Execute(null);
                    }
                }

                OnPropertyChanged(nameof(SelectedCustomer));
            }
        }

        /// <summary>
        /// Ids to count active events for, derived from both selections; null when no system is
        /// selected. Example: customer 5 owning systems 3 and 8 with the all-systems sentinel
        /// selected gives [3, 8]; a real system gives just its own Id.
        /// </summary>
        public uint[] CurrentSystemsIds
        {
            get
            {
                if (SelectedSystem == null) return null;
                // Both sentinels: every fetched Id, including systems with CustomerId 0. Grouping
                // by Id and keeping the first entry of each group drops duplicates.
                if (SelectedCustomer == AllCustomersCustomer && SelectedSystem == AllSystemsSystem)
                {
                    var unfilteredSystemsNoDoublesQuery = from sys in unfilteredSystems
                                                          group sys by sys.Id into grouped
                                                          select grouped.First();
                    return unfilteredSystemsNoDoublesQuery
                                            .Select(sys => sys.Id).ToArray();
                }
                else if (SelectedCustomer != AllCustomersCustomer && SelectedSystem == AllSystemsSystem)
                {
                    // SelectedCustomer stays null on the supervisor path of FetchAll, where no
                    // customer picker is built, so all fetched Ids are returned here.
                    if (SelectedCustomer == null)
                    {
                        var unfilteredSystemsNoDoublesQuery = from sys in unfilteredSystems
                                                              group sys by sys.Id into grouped
                                                              select grouped.First();
                        return unfilteredSystemsNoDoublesQuery
                                                .Select(sys => sys.Id).ToArray();
                    }
                    else
                    {
                        // Same duplicate removal, limited to the selected customer's systems.
                        var filteredSystemsNoDoublesQuery = from sys in unfilteredSystems
                                                            where sys.CustomerId == SelectedCustomer.Id
                                                            group sys by sys.Id into grouped
                                                            select grouped.First();
                        return filteredSystemsNoDoublesQuery
                                                .Select(sys => sys.Id).ToArray();
                    }
                }
                else
                {
                    // A real system narrows the count to its single Id, also when it was chosen
                    // under the all-customers sentinel.
                    return new[] { SelectedSystem.Id };
                }
            }
        }

        /// <summary>
        /// Applies the same visibility filter as GetAllBoundSystems. The return value only says the
        /// system was found; the selection itself is applied later on the UI thread.
        /// </summary>
        public bool SelectSystem(uint systemId)
        {
            var sysVM = unfilteredSystems.Where(sys => App.CurrentUser.IsSupervisor || sys.CustomerId != 0).FirstOrDefault(sys => sys.Id == systemId);
            if (sysVM != null)
            {
                // When the owner is listed, the customer is assigned first because its setter
                // rebuilds Systems; assigning the system afterwards selects from the rebuilt list.
                // Without a listed owner, as for supervisors who have no customer list, only the
                // system is set.
                var customer = Customers.FirstOrDefault(cust => cust.Id == sysVM.CustomerId);
                if (customer != null)
                {
                    Device.BeginInvokeOnMainThread(() => {
                        SelectedCustomer = customer;
                        SelectedSystem = sysVM;
                    });
                }
                else
                {
                    Device.BeginInvokeOnMainThread(() => {
                        SelectedSystem = sysVM;
                    });
                }
                return true;
            }

            return false;
        }

        /// <summary>
        /// Badge totals: sums of per-system counters over all fetched systems, set by FetchAll and
        /// replaced by UpdateBadges.
        /// </summary>
        int _alarmCounter, _faultCounter, _testCounter, _cloudCounter, _maintenanceCounter;
        public int AlarmCounter { get { return _alarmCounter; } set { _alarmCounter = value; OnPropertyChanged(nameof(AlarmCounter)); } }
        public int FaultCounter { get { return _faultCounter; } set { _faultCounter = value; OnPropertyChanged(nameof(FaultCounter)); } }
        public int TestCounter { get { return _testCounter; } set { _testCounter = value; OnPropertyChanged(nameof(TestCounter)); } }
        public int CloudCounter { get { return _cloudCounter; } set { _cloudCounter = value; OnPropertyChanged(nameof(CloudCounter)); } }
        public int MaintenanceCounter { get { return _maintenanceCounter; } set { _maintenanceCounter = value; OnPropertyChanged(nameof(MaintenanceCounter)); } }

        /// <summary>
        /// Active-event counts for CurrentSystemsIds, filled by UpdateEventsCommand from the
        /// server's ActiveEvents reply.
        /// </summary>
        int _alarmEvents, _faultEvents, _bypassEvents, _warningEvents, _monitorEvents, _supervisoryEvents, _testEvents, _gasEvents;
        public int AlarmEvents { get { return _alarmEvents; } set { _alarmEvents = value; OnPropertyChanged(nameof(AlarmEvents)); } }
        public int FaultEvents { get { return _faultEvents; } set { _faultEvents = value; OnPropertyChanged(nameof(FaultEvents)); } }
        public int BypassEvents { get { return _bypassEvents; } set { _bypassEvents = value; OnPropertyChanged(nameof(BypassEvents)); } }
        public int WarningEvents { get { return _warningEvents; } set { _warningEvents = value; OnPropertyChanged(nameof(WarningEvents)); } }
        public int MonitorEvents { get { return _monitorEvents; } set { _monitorEvents = value; OnPropertyChanged(nameof(MonitorEvents)); } }
        public int SupervisoryEvents { get { return _supervisoryEvents; } set { _supervisoryEvents = value; OnPropertyChanged(nameof(SupervisoryEvents)); } }
        public int TestEvents { get { return _testEvents; } set { _testEvents = value; OnPropertyChanged(nameof(TestEvents)); } }
        public int GasEvents { get { return _gasEvents; } set { _gasEvents = value; OnPropertyChanged(nameof(GasEvents)); } }

        /// <summary>
        /// dicDeepLoadedSystems and dicFireSystems are keyed by system Id and filled by FetchAll.
        /// The child tables are keyed by each item's UId, filled only by DeepLoadSystem and emptied
        /// by DeepUnloadSystem or FetchAll.
        /// </summary>
        private readonly Dictionary<uint, bool> dicDeepLoadedSystems = new Dictionary<uint, bool>();
        private readonly Dictionary<uint, FireSystem> dicFireSystems = new Dictionary<uint, FireSystem>();
        private readonly Dictionary<UInt64, FirePanel> dicFirePanels = new Dictionary<UInt64, FirePanel>();
        private readonly Dictionary<UInt64, FireLoop> dicFireLoops = new Dictionary<UInt64, FireLoop>();
        private readonly Dictionary<UInt64, FireZone> dicFireZones = new Dictionary<UInt64, FireZone>();
        private readonly Dictionary<UInt64, FirePoint> dicFirePoints = new Dictionary<UInt64, FirePoint>();
        private readonly Dictionary<UInt64, FireGroup> dicFireGroups = new Dictionary<UInt64, FireGroup>();
        private readonly Dictionary<UInt64, FireTimer> dicFireTimers = new Dictionary<UInt64, FireTimer>();
        private readonly Dictionary<UInt64, FireExtinguisher> dicFireExtinguishers = new Dictionary<UInt64, FireExtinguisher>();

        /// <summary>
        /// All three hold AsyncCommand instances made in the constructor; code here awaits two of
        /// them by casting to AsyncCommand, so they must stay that type.
        /// </summary>
        public ICommand FetchAll { get; private set; }
        public ICommand UpdateBadgesCommand { get; private set; }
        public ICommand UpdateEventsCommand { get; private set; }

        /// <summary>
        /// Three states: null if FetchAll never saw the system, false if only its summary is
        /// loaded, true after DeepLoadSystem.
        /// </summary>
        public bool? IsSystemDeeplyLoaded(uint systemId) => dicDeepLoadedSystems.ContainsKey(systemId) ? dicDeepLoadedSystems[systemId] : (bool?)null;
        /// <summary>
        /// These getters return null for unknown keys instead of throwing; child items are found
        /// only while their system is deeply loaded.
        /// </summary>
        public FireSystem GetFireSystem(UInt32 uid) => dicFireSystems.ContainsKey(uid) ? dicFireSystems[uid] : null;
        public FirePanel GetFirePanel(UInt64 uid) => dicFirePanels.ContainsKey(uid) ? dicFirePanels[uid] : null;
        public FireLoop GetFireLoop(UInt64 uid) => dicFireLoops.ContainsKey(uid) ? dicFireLoops[uid] : null;
        public FireZone GetFireZone(UInt64 uid) => dicFireZones.ContainsKey(uid) ? dicFireZones[uid] : null;
        public FirePoint GetFirePoint(UInt64 uid) => dicFirePoints.ContainsKey(uid) ? dicFirePoints[uid] : null;
        public FireGroup GetFireGroup(UInt64 uid) => dicFireGroups.ContainsKey(uid) ? dicFireGroups[uid] : null;
        public FireTimer GetFireTimer(UInt64 uid) => dicFireTimers.ContainsKey(uid) ? dicFireTimers[uid] : null;
        public FireExtinguisher GetFireExtinguisher(UInt64 uid) => dicFireExtinguishers.ContainsKey(uid) ? dicFireExtinguishers[uid] : null;

        bool _wsInvalidated;
        /// <summary>
        /// Set by every web-socket message that reaches the end of the handler and cleared by
        /// UpdateBadgesCommand, which does nothing while it is false.
        /// </summary>
        public bool WSInvalidated
        {
            get { return _wsInvalidated; }
            private set { _wsInvalidated = value; OnPropertyChanged(nameof(WSInvalidated)); }
        }

        /// <summary>
        /// Per-system counterpart of WSInvalidated: FetchAll adds each system as false and
        /// UpdateBadgesCommand resets all entries.
        /// </summary>
        private Dictionary<UInt32, bool> WSSystemsInvalidated = new Dictionary<uint, bool>();

        /// <summary>
        /// A system missing from the table counts as not invalidated.
        /// </summary>
        public bool IsSystemInvalidated(UInt32 systemId) => WSSystemsInvalidated.ContainsKey(systemId) && WSSystemsInvalidated[systemId];
        /// <summary>
        /// Only known systems are reset; an unknown Id is ignored instead of added.
        /// </summary>
        public void ResetInvalidSystem(UInt32 systemId) { if (WSSystemsInvalidated.ContainsKey(systemId)) WSSystemsInvalidated[systemId] = false; }

        bool isRefreshing;
        public bool IsRefreshing { get { return isRefreshing; } set { isRefreshing = value; OnPropertyChanged(nameof(IsRefreshing)); } }
        #endregion
        #region Ctor
        /// <summary>
        /// Holds the most recently constructed view model; each new instance overwrites it.
        /// </summary>
        public static SystemsVM Instance;
        public SystemsVM() : base()
        {
            Instance = this;
            // Rebuilds all state from the server. Its canExecute refuses to start while IsBusy is
            // set, so overlapping fetches are not launched through the command.
            FetchAll = new AsyncCommand(
                async () =>
                {
                    // Cleared first so the selection assignments made during the rebuild do not
                    // start event recounts against half-built lists.
                    systemsFetched = false;

                    IsBusy = true;

                    // Assigning null to SelectedCustomer also empties Systems through its setter.
                    // The remembered previous Ids are left intact for restoring the selection
                    // later.
                    unfilteredSystems.Clear();
                    Systems.Clear();
                    SelectedSystem = null;
                    unfilteredCustomers.Clear();
                    Customers.Clear();
                    SelectedCustomer = null;

                    // Without an initialised API the lists stay empty and the command still
                    // completes, marking systems as fetched.
                    if (App.API != null && App.API.Initialized)
                    {

                        (ReplyHeader rh, FireSystem[] fss) = await App.API.GetDevicesExtendedAsync(FireDeviceFilter.INFO_PANELS | FireDeviceFilter.INFO_COUNTERS);
                        // A failed reply shows the error and leaves the pickers empty; the lookup
                        // tables and badges are then not cleared.
                        if (rh.Successful && fss != null)
                        {
                            // Every child table is emptied, so any earlier deep load is discarded
                            // and each system restarts with its deep-loaded flag false.
                            dicDeepLoadedSystems.Clear();
                            dicFireSystems.Clear();
                            dicFirePanels.Clear();
                            dicFireLoops.Clear();
                            dicFirePoints.Clear();
                            dicFireZones.Clear();
                            dicFireGroups.Clear();
                            dicFireTimers.Clear();
                            dicFireExtinguishers.Clear();
                            AlarmCounter = FaultCounter = TestCounter = CloudCounter = MaintenanceCounter = 0;

                            List<UInt32> boundCustomerIds = new List<uint>();

                            WSSystemsInvalidated.Clear();

                            // Systems are walked in descending name order and the first occurrence
                            // of an Id wins; a later duplicate adds no counters and no entry.
                            fss.ToList().OrderByDescending(system => system.Name).ToList().ForEach(system =>
                            {
                                if (!dicFireSystems.ContainsKey(system.Id))
                                {
                                    // Collects each distinct customer owning at least one system,
                                    // later used to list only those customers.
                                    if (system.CustomerId != null && system.CustomerId > 0 && !boundCustomerIds.Contains((uint)system.CustomerId))
                                    {
                                        boundCustomerIds.Add((uint)system.CustomerId);
                                    }

                                    WSSystemsInvalidated.SafeAdd(system.Id, false);

                                    // Example: two systems with AlarmCounter 2 and 5 give an
                                    // AlarmCounter badge of 7; each addition raises a property
                                    // notification.
                                    TestCounter += (int)system.TestCounter;
                                    AlarmCounter += (int)system.AlarmCounter;
                                    FaultCounter += (int)system.FaultCounter;
                                    MaintenanceCounter += (int)system.MaintenanceCounter;
                                    CloudCounter += (int)system.CloudCounter;

                                    dicFireSystems.SafeAdd(system.Id, system);
                                    dicDeepLoadedSystems.SafeAdd(system.Id, false);

                                    if (unfilteredSystems.Count(usys => usys.Id == system.Id) < 1)
                                    {
                                        unfilteredSystems.Add(new FireSystemVM(system));
                                    }
                                }
                            });
                            // Installers get a customer picker, and Systems is then filled through
                            // the SelectedCustomer setter; supervisors get every system directly.
                            // A user who is neither ends with both pickers empty.
                            if (App.CurrentUser.IsInstaller)
                            {
                                (ReplyHeader customersReply, Customer[] cs) = await App.API.GetCustomersAsync();
                                if (customersReply.Successful && cs != null)
                                {
                                    // A failed customers reply skips this block, leaving both
                                    // pickers empty for the installer.
                                    cs.ToList().ForEach(customer => unfilteredCustomers.Add(new SimpleCustomerVM(customer)));

                                    // Sentinels are added only when customers exist, so an empty
                                    // customer list leaves both pickers empty.
                                    if (unfilteredCustomers.Count > 0)
                                    {
                                        Customers.Add(AllCustomersCustomer);
                                        _selectedCustomer = Customers.Last();
                                        Systems.Add(AllSystemsSystem);
                                        _selectedSystem = Systems.Last();
                                    }

                                    // The join keeps only customers found in boundCustomerIds,
                                    // sorted by Company, so customers without systems never
                                    // appear.
                                    var query = from unfilCust in unfilteredCustomers
                                                join boundCustId in boundCustomerIds on unfilCust.Id equals boundCustId
                                                select new { Customer = unfilCust } into innerQuery
                                                orderby innerQuery.Customer.Company
                                                select innerQuery.Customer;
                                    var query_list = query.ToList();
                                    query_list.ForEach(cust => Customers.Add(cust));

                                    // A count of 2 means the sentinel plus one customer, who is
                                    // then chosen directly instead of the sentinel.
                                    if (Customers.Count == 2)
                                    {
                                        _selectedCustomer = Customers.Last();
                                    }

                                    // The previous customer is restored when still listed,
                                    // otherwise the default chosen above is used; either
                                    // assignment rebuilds Systems from unfilteredSystems.
                                    if (_prevSelectedCustomerUId == null || Customers.Count(cust => cust.Id == _prevSelectedCustomerUId) < 1)
                                    {
                                        SelectedCustomer = _selectedCustomer;
                                    }
                                    else
                                    {
                                        SelectedCustomer = Customers.First(cust => cust.Id == _prevSelectedCustomerUId);
                                    }
                                }
                            }
                            else if (App.CurrentUser.IsSupervisor)
                            {
                                // Supervisors see systems in the fetched order, descending by
                                // name, not re-sorted by network status as under a customer.
                                if (unfilteredSystems.Count > 0)
                                {
                                    Systems.Add(AllSystemsSystem);
                                    _selectedSystem = Systems.Last();
                                    unfilteredSystems.ForEach(sys =>
                                    {
                                        Systems.Add(sys);
                                    });
                                }

                                // Same rule as for customers: a single real system next to the
                                // sentinel is selected directly.
                                if (Systems.Count == 2)
                                {
                                    _selectedSystem = Systems.Last();
                                }

                                // The previous system is restored when it is still listed;
                                // otherwise the default chosen above is kept.
                                if (_prevSelectedSystemUId == null || Systems.Count(syst => syst.Id == _prevSelectedSystemUId) < 1)
                                {
                                    SelectedSystem = _selectedSystem;
                                }
                                else
                                {
                                    SelectedSystem = Systems.First(syst => syst.Id == _prevSelectedSystemUId);
                                }
                            }

                            // Counts events once for the final selection. This runs while
                            // systemsFetched is still false, so the setters above did not count.
                            await ((AsyncCommand)UpdateEventsCommand).ExecuteAsync();
                        }
                        else
                        {
                            OnVMMessage(ViewMessage.ERROR, rh.ErrMsg);
                        }
                    }

                    // systemsFetched becomes true only on this path; the exception handler below
                    // resets the busy flags but leaves it false, which keeps UpdateBadgesCommand
                    // disabled until a later fetch completes.
                    IsRefreshing = IsBusy = false;

                    systemsFetched = true;
                }, (s) => !IsBusy, (ex) =>
                {
                    // Failures are reported through App Center Crashes, wrapping the original
                    // exception as the inner exception.
                    IsRefreshing = IsBusy = false;
                    Crashes.TrackError(new Exception("SystemsVM Exception (1) " + ex.Message, ex));
                });

            UpdateBadgesCommand = new AsyncCommand(
                async () =>
                {
                    // Does nothing until a FetchAll has completed and a web-socket message has
                    // arrived since the last run.
                    if (!systemsFetched || !WSInvalidated) return;

                    await UpdateBadges();

                    await ((AsyncCommand)UpdateEventsCommand).ExecuteAsync();

                    // The flags are cleared only after both refreshes finish; iterating over a
                    // copy lets the loop write to the dictionary.
                    foreach (var key in WSSystemsInvalidated.ToList())
                    {
                        WSSystemsInvalidated[key.Key] = false;
                    }
                    WSInvalidated = false;
                }, (s) => !IsBusy && systemsFetched, (ex) =>
                {
                    Crashes.TrackError(new Exception("SystemsVM Exception (2) " + ex.Message, ex));
                });

            // No canExecute guard, so it runs whenever executed, including during FetchAll; it
            // queries the server for CurrentSystemsIds, which is null when nothing is selected.
            UpdateEventsCommand = new AsyncCommand(
                async () =>
                {
                    (ReplyHeader rh, ActiveEvents aev) = await App.API.CountActiveEventsAsync(CurrentSystemsIds, null, null, null);
                    // Server fields map as follows: Disable to BypassEvents, EarlyWarning to
                    // WarningEvents and Info to MonitorEvents. A failed reply leaves the previous
                    // counts in place.
                    if (rh.Successful)
                    {
                        AlarmEvents = (int)aev.Alarms;
                        FaultEvents = (int)aev.Fault;
                        BypassEvents = (int)aev.Disable;
                        WarningEvents = (int)aev.EarlyWarning;
                        MonitorEvents = (int)aev.Info;
                        SupervisoryEvents = (int)aev.Supervisory;
                        TestEvents = (int)aev.Test;
                        GasEvents = (int)aev.Gas;
                    }
                }, null, (ex) =>
                {
                    Crashes.TrackError(new Exception("SystemsVM Exception (3) " + ex.Message, ex));
                });

            // The handler is attached only when the API is ready at construction; otherwise
            // web-socket messages are not handled by this instance.
            if (App.API != null && App.API.Initialized)
            {
                App.API.OnWSResponse += API_OnWSResponse;
            }
        }
        #endregion
        #region Load Child Data
        /// <summary>
        /// Fetches the full hierarchy of one system and indexes every child by UId. Precondition:
        /// FetchAll has recorded systemId, since the indexer lookup below throws for an unknown
        /// key.
        /// </summary>
        public async Task DeepLoadSystem(uint systemId)
        {
            // Returning for an already loaded system also keeps the Add calls below from meeting
            // duplicate keys, which Dictionary.Add rejects by throwing.
            if (dicDeepLoadedSystems[systemId]) return;
            (ReplyHeader rh, FireSystem[] fss) = await App.API.GetDevicesExtendedAsync(FireDeviceFilter.ALL, new[] { systemId });
            // Exactly one system must come back, and it must still be known; otherwise nothing
            // changes and the flag stays false.
            if (rh.Successful && fss != null && fss.Length == 1)
            {
                if (dicFireSystems.ContainsKey(systemId))
                {
                    var newFS = fss[0];
                    // The fresh Panels replace those on the stored FireSystem, so DeepUnloadSystem
                    // and REARM later walk the same objects that were indexed.
                    dicFireSystems[systemId].Panels = newFS.Panels;
                    if (newFS.Panels != null) foreach (var newPanel in newFS.Panels)
                        {
                            // Zones are indexed before loops so each point can be appended to its
                            // zone's Points list. The zone key is built by ComposeZoneUId from
                            // system, panel and zone Id and must be present, or the indexer
                            // throws.
                            if (newPanel.Zones != null) foreach (var newZone in newPanel.Zones)
                                {
                                    dicFireZones.Add(newZone.UId, newZone);
                                }
                            dicFirePanels.Add(newPanel.UId, newPanel);
                            if (newPanel.Loops != null) foreach (var newLoop in newPanel.Loops)
                                {
                                    dicFireLoops.Add(newLoop.UId, newLoop);
                                    if (newLoop.Points != null) foreach (var newPoint in newLoop.Points)
                                        {
                                            dicFirePoints.Add(newPoint.UId, newPoint);
                                            if (newPoint.BelongsToZone)
                                            {
                                                dicFireZones[SellaNexHelper.ComposeZoneUId(newFS.Id, newPanel.Id, (uint)newPoint.ZoneId)].Points.Add(newPoint);
                                            }
                                        }
                                }
                            if (newPanel.Groups != null) foreach (var newGroup in newPanel.Groups)
                                {
                                    dicFireGroups.Add(newGroup.UId, newGroup);
                                }
                            if (newPanel.Timers != null) foreach (var newTimer in newPanel.Timers)
                                {
                                    dicFireTimers.Add(newTimer.UId, newTimer);
                                }
                            if (newPanel.Extinguishers != null) foreach (var newExting in newPanel.Extinguishers)
                                {
                                    dicFireExtinguishers.Add(newExting.UId, newExting);
                                }
                        }
                    // The flag is set only after every child has been indexed.
                    dicDeepLoadedSystems[systemId] = true;
                }
            }
        }
        /// <summary>
        /// Reverses DeepLoadSystem for a known system: removes each child UId that the load
        /// registered and empties each zone's Points list, which the load had filled. The Panels
        /// array stays on the stored FireSystem.
        /// </summary>
        public void DeepUnloadSystem(uint systemId)
        {
            // The indexer requires the Id to be known, as in DeepLoadSystem; a system that is not
            // loaded returns at once.
            if (!dicDeepLoadedSystems[systemId]) return;
            var oldFS = dicFireSystems[systemId];
            if (oldFS.Panels != null) foreach (var oldPanel in oldFS.Panels)
                {
                    if (oldPanel.Zones != null) foreach (var oldZone in oldPanel.Zones)
                        {
                            oldZone.Points.Clear();
                            dicFireZones.Remove(oldZone.UId);
                        }
                    if (oldPanel.Loops != null) foreach (var oldLoop in oldPanel.Loops)
                        {
                            dicFireLoops.Remove(oldLoop.UId);
                            if (oldLoop.Points != null) foreach (var oldPoint in oldLoop.Points)
                                {
                                    dicFirePoints.Remove(oldPoint.UId);
                                }
                        }
                    if (oldPanel.Groups != null) foreach (var oldGroup in oldPanel.Groups)
                        {
                            dicFireGroups.Remove(oldGroup.UId);
                        }
                    if (oldPanel.Timers != null) foreach (var oldTimer in oldPanel.Timers)
                        {
                            dicFireTimers.Remove(oldTimer.UId);
                        }
                    if (oldPanel.Extinguishers != null) foreach (var oldExting in oldPanel.Extinguishers)
                        {
                            dicFireExtinguishers.Remove(oldExting.UId);
                        }
                    dicFirePanels.Remove(oldPanel.UId);
                }
            dicDeepLoadedSystems[systemId] = false;
        }
        /// <summary>
        /// Sums fresh per-system counters from the server into locals and assigns the badges only
        /// after the loop, so bindings never see a partial sum.
        /// </summary>
        public async Task UpdateBadges()
        {
            int tests = 0, alarms = 0, faults = 0, maints = 0, clouds = 0;
            (ReplyHeader rh, FireCounters[] fc) = await App.API.CountNewDeviceEventsAsync(null);
            if (rh.Successful && fc != null)
            {
                foreach (var counters in fc)
                {
                    tests += (int)counters.TestCounter;
                    alarms += (int)counters.AlarmCounter;
                    faults += (int)counters.FaultCounter;
                    clouds += (int)counters.CloudCounter;
                    maints += (int)counters.MaintenanceCounter;

                    // DeviceId is read through Value, so each returned counter set must carry a
                    // device Id. For fetched systems the five raw counters are also copied onto
                    // the stored FireSystem.
                    if (dicFireSystems.ContainsKey(counters.DeviceId.Value))
                    {
                        dicFireSystems[counters.DeviceId.Value].counter_0 = counters.counter_0;
                        dicFireSystems[counters.DeviceId.Value].counter_1 = counters.counter_1;
                        dicFireSystems[counters.DeviceId.Value].counter_2 = counters.counter_2;
                        dicFireSystems[counters.DeviceId.Value].counter_3 = counters.counter_3;
                        dicFireSystems[counters.DeviceId.Value].counter_4 = counters.counter_4;
                    }
                }
            }
            else
                return; // no counts read: the badges keep theirs
            TestCounter = tests;
            AlarmCounter = alarms;
            FaultCounter = faults;
            CloudCounter = clouds;
            MaintenanceCounter = maints;
        }
        #endregion
        #region WS Handling
        /// <summary>
        /// False while FetchAll runs and briefly while a RELOAD moves a system in Systems; it
        /// blocks selection-driven event recounts and UpdateBadgesCommand.
        /// </summary>
        private bool systemsFetched = false;
        /// <summary>
        /// Applies one web-socket message to the loaded state, forwards it through MessagingCenter
        /// and marks its system invalidated. Changes only reach items whose tables are filled,
        /// which for children means deeply loaded systems.
        /// </summary>
        private void API_OnWSResponse(SellaNex.Data.WSResponse wsResponse)
        {
            // Unknown response types are dropped before anything is marked invalidated. An unknown
            // data type is dropped only when its event date is the minimum date; a dated one still
            // marks its system at the end.
            if (wsResponse.Type == WSResponseType.UNKNOWN) return;
            if (wsResponse.Data.Type == WSDataType.UNKOWN)
            {
                if (wsResponse.Data.EventDate.Date == DateTime.MinValue.Date) return;
            }

            // Null when the device is not among the fetched systems; the table updates still run,
            // but view-model updates need it.
            var sysVM = unfilteredSystems.FirstOrDefault(s => s.Id == wsResponse.Data.Device_Id);

            var cat = wsResponse.Data.Category;
            // Alerts change one condition in place: IsRestore false sets it, true clears it. Each
            // change sends the whole response through MessagingCenter so pages can refresh; UIds
            // not in a table are skipped without a message.
            if (wsResponse.Type == WSResponseType.ALERT)
            {
                FireItem blockItemType = wsResponse.Data.Payload.BlockItemType;
                switch (cat)
                {
                    case WSDataCategory.DISABLE: // BYPASS or RESTORE
                        switch (blockItemType)
                        {
                            case FireItem.LOOP:
                                UInt64 loopUId = wsResponse.Data.LoopUId_FromAlert;
                                if (dicFireLoops.ContainsKey(loopUId))
                                {
                                    dicFireLoops[loopUId].Bypassed = !wsResponse.Data.IsRestore;
                                    MessagingCenter.Send(this, App.MSG_WS_LOOP_RESPONSE, wsResponse);
                                }
                                break;
                            // Any block item type accepted by SellaNexHelper.IsDevice is handled
                            // as a point.
                            case FireItem _ when SellaNexHelper.IsDevice(blockItemType):
                                UInt64 pointUId = wsResponse.Data.PointUId_FromAlert;
                                if (dicFirePoints.ContainsKey(pointUId))
                                {
                                    dicFirePoints[pointUId].Bypassed = !wsResponse.Data.IsRestore;
                                    MessagingCenter.Send(this, App.MSG_WS_POINT_RESPONSE, wsResponse);
                                }
                                break;
                            case FireItem.ZONE:
                                UInt64 zoneUId = wsResponse.Data.ZoneUId_FromAlert;
                                if (dicFireZones.ContainsKey(zoneUId))
                                {
                                    dicFireZones[zoneUId].Bypassed = !wsResponse.Data.IsRestore;
                                    MessagingCenter.Send(this, App.MSG_WS_ZONE_RESPONSE, wsResponse);
                                }
                                break;
                            case FireItem.GROUP:
                                UInt64 groupUId = wsResponse.Data.GroupUId_FromAlert;
                                if (dicFireGroups.ContainsKey(groupUId))
                                {
                                    dicFireGroups[groupUId].Bypassed = !wsResponse.Data.IsRestore;
                                    MessagingCenter.Send(this, App.MSG_WS_GROUP_RESPONSE, wsResponse);
                                }
                                break;
                            case FireItem.TIMER:
                                UInt64 timerUId = wsResponse.Data.TimerUId_FromAlert;
                                if (dicFireTimers.ContainsKey(timerUId))
                                {
                                    dicFireTimers[timerUId].Bypassed = !wsResponse.Data.IsRestore;
                                    MessagingCenter.Send(this, App.MSG_WS_TIMER_RESPONSE, wsResponse);
                                }
                                break;
                            case FireItem.EXTINCTION:
                                UInt64 extUId = wsResponse.Data.ExtinguisherUId_FromAlert;
                                if (dicFireExtinguishers.ContainsKey(extUId))
                                {
                                    // Only one of the three extinguisher flags is changed, chosen
                                    // by the payload; the message is sent even when none of them
                                    // matched.
                                    if (wsResponse.Data.Payload.IsExtinguisher)
                                        dicFireExtinguishers[extUId].ExtinguisherDisabled = !wsResponse.Data.IsRestore;
                                    else if (wsResponse.Data.Payload.IsAutoExtinguisher)
                                        dicFireExtinguishers[extUId].AutoExtinguisherDisabled = !wsResponse.Data.IsRestore;
                                    else if (wsResponse.Data.Payload.IsManualExtinguisher)
                                        dicFireExtinguishers[extUId].ManualExtinguisherDisabled = !wsResponse.Data.IsRestore;
                                    MessagingCenter.Send(this, App.MSG_WS_EXTING_RESPONSE, wsResponse);
                                }
                                break;
                            default:
                                // Other item types count only when the payload addresses a panel,
                                // and then set one of its dialer call flags.
                                if (wsResponse.Data.Payload.IsPanelAddress)
                                {
                                    UInt64 panelUId = wsResponse.Data.PanelUId;
                                    if (dicFirePanels.ContainsKey(panelUId))
                                    {
                                        if (wsResponse.Data.Payload.IsAlarmDialer)
                                            dicFirePanels[panelUId].AlarmCallsDisabled = !wsResponse.Data.IsRestore;
                                        else if (wsResponse.Data.Payload.IsFaultDialer)
                                            dicFirePanels[panelUId].FaultCallsDisabled = !wsResponse.Data.IsRestore;
                                        else if (wsResponse.Data.Payload.IsInfoDialer)
                                            dicFirePanels[panelUId].OtherCallsDisabled = !wsResponse.Data.IsRestore;

                                        MessagingCenter.Send(this, App.MSG_WS_DIALER_RESPONSE, wsResponse);
                                    }
                                }
                                break;
                        }
                        break;
                    // Categories the data marks as faulty end here; a DISABLE category has already
                    // been taken by the earlier case.
                    case WSDataCategory _ when wsResponse.Data.IsFaultyCategory:
                        switch (blockItemType)
                        {
                            case FireItem.LOOP:
                                UInt64 loopUId = wsResponse.Data.LoopUId_FromAlert;
                                if (dicFireLoops.ContainsKey(loopUId))
                                {
                                    dicFireLoops[loopUId].FaultStatus = !wsResponse.Data.IsRestore;
                                    MessagingCenter.Send(this, App.MSG_WS_LOOP_RESPONSE, wsResponse);
                                }
                                break;
                            case FireItem _ when SellaNexHelper.IsDevice(blockItemType):
                            // Device and zone faults share one body: both the point and the zone
                            // named in the alert are updated if loaded, so a zone fault also tries
                            // the alert's point UId.
                            case FireItem.ZONE:
                                UInt64 pointUId = wsResponse.Data.PointUId_FromAlert;
                                if (dicFirePoints.ContainsKey(pointUId))
                                {
                                    dicFirePoints[pointUId].FaultStatus = !wsResponse.Data.IsRestore;
                                    MessagingCenter.Send(this, App.MSG_WS_POINT_RESPONSE, wsResponse);
                                }
                                UInt64 zoneUId = wsResponse.Data.ZoneUId_FromAlert;
                                if (dicFireZones.ContainsKey(zoneUId))
                                {
                                    dicFireZones[zoneUId].FaultStatus = !wsResponse.Data.IsRestore;
                                    MessagingCenter.Send(this, App.MSG_WS_ZONE_RESPONSE, wsResponse);
                                }
                                break;
                            case FireItem.EXTINCTION:
                                UInt64 extUId = wsResponse.Data.ExtinguisherUId_FromAlert;
                                if (dicFireExtinguishers.ContainsKey(extUId))
                                {
                                    dicFireExtinguishers[extUId].Fault = !wsResponse.Data.IsRestore;
                                    MessagingCenter.Send(this, App.MSG_WS_EXTING_RESPONSE, wsResponse);
                                }
                                break;
                            default:
                                // Other item types count only for a dialer address, and then set
                                // one of the panel's dialer fault flags.
                                if (wsResponse.Data.Payload.IsIFMDIALAddress)
                                {
                                    UInt64 panelUId = wsResponse.Data.PanelUId;
                                    if (dicFirePanels.ContainsKey(panelUId))
                                    {
                                        if (wsResponse.Data.Payload.IsDialerPSTN)
                                            dicFirePanels[panelUId].FaultPSTN = !wsResponse.Data.IsRestore;
                                        else if (wsResponse.Data.Payload.IsDialerGSM)
                                            dicFirePanels[panelUId].FaultGSM = !wsResponse.Data.IsRestore;
                                        else if (wsResponse.Data.Payload.IsDialerSupervision)
                                            dicFirePanels[panelUId].SupervisionFail = !wsResponse.Data.IsRestore;

                                        MessagingCenter.Send(this, App.MSG_WS_DIALER_RESPONSE, wsResponse);
                                    }
                                }
                                break;
                        }
                        break;
                    // ALARM sets AlarmStatus 3 on the point, zone and group named in the alert,
                    // whatever IsRestore says; in this handler only REARM sets it back to 0.
                    case WSDataCategory.ALARM:
                        UInt64 alarm3PointUId = wsResponse.Data.PointUId_FromAlert;
                        if (dicFirePoints.ContainsKey(alarm3PointUId))
                        {
                            dicFirePoints[alarm3PointUId].AlarmStatus = 3;
                            MessagingCenter.Send(this, App.MSG_WS_POINT_RESPONSE, wsResponse);
                        }
                        UInt64 alarm3ZoneUId = wsResponse.Data.ZoneUId_FromAlert;
                        if (dicFireZones.ContainsKey(alarm3ZoneUId))
                        {
                            dicFireZones[alarm3ZoneUId].AlarmStatus = 3;
                            MessagingCenter.Send(this, App.MSG_WS_ZONE_RESPONSE, wsResponse);
                        }
                        UInt64 alarm3GroupUId = wsResponse.Data.GroupUId_FromAlert;
                        if (dicFireGroups.ContainsKey(alarm3GroupUId))
                        {
                            dicFireGroups[alarm3GroupUId].AlarmStatus = 3;
                            MessagingCenter.Send(this, App.MSG_WS_GROUP_RESPONSE, wsResponse);
                        }
                        break;
                    // PREALARM sets AlarmStatus 2 in the same way, also ignoring IsRestore.
                    case WSDataCategory.PREALARM:
                        UInt64 alarm2PointUId = wsResponse.Data.PointUId_FromAlert;
                        if (dicFirePoints.ContainsKey(alarm2PointUId))
                        {
                            dicFirePoints[alarm2PointUId].AlarmStatus = 2;
                            MessagingCenter.Send(this, App.MSG_WS_POINT_RESPONSE, wsResponse);
                        }
                        UInt64 alarm2ZoneUId = wsResponse.Data.ZoneUId_FromAlert;
                        if (dicFireZones.ContainsKey(alarm2ZoneUId))
                        {
                            dicFireZones[alarm2ZoneUId].AlarmStatus = 2;
                            MessagingCenter.Send(this, App.MSG_WS_ZONE_RESPONSE, wsResponse);
                        }
                        UInt64 alarm2GroupUId = wsResponse.Data.GroupUId_FromAlert;
                        if (dicFireGroups.ContainsKey(alarm2GroupUId))
                        {
                            dicFireGroups[alarm2GroupUId].AlarmStatus = 2;
                            MessagingCenter.Send(this, App.MSG_WS_GROUP_RESPONSE, wsResponse);
                        }
                        break;
                    // Warnings set 1 and their restore sets 0, but only while the item is at 0 or
                    // 1, so a warning never lowers an item in prealarm or alarm. Example: a zone
                    // at 2 ignores both.
                    case WSDataCategory _ when wsResponse.Data.IsWarningCategory:
                        UInt64 warnPointUId = wsResponse.Data.PointUId_FromAlert;
                        if (dicFirePoints.ContainsKey(warnPointUId) && dicFirePoints[warnPointUId].AlarmStatus <= 1)
                        {
                            dicFirePoints[warnPointUId].AlarmStatus = wsResponse.Data.IsRestore ? 0 : 1;
                            MessagingCenter.Send(this, App.MSG_WS_POINT_RESPONSE, wsResponse);
                        }
                        UInt64 warnZoneUId = wsResponse.Data.ZoneUId_FromAlert;
                        if (dicFireZones.ContainsKey(warnZoneUId) && dicFireZones[warnZoneUId].AlarmStatus <= 1)
                        {
                            dicFireZones[warnZoneUId].AlarmStatus = wsResponse.Data.IsRestore ? 0 : 1;
                            MessagingCenter.Send(this, App.MSG_WS_ZONE_RESPONSE, wsResponse);
                        }
                        UInt64 warnGroupUId = wsResponse.Data.GroupUId_FromAlert;
                        if (dicFireGroups.ContainsKey(warnGroupUId) && dicFireGroups[warnGroupUId].AlarmStatus <= 1)
                        {
                            dicFireGroups[warnGroupUId].AlarmStatus = wsResponse.Data.IsRestore ? 0 : 1;
                            MessagingCenter.Send(this, App.MSG_WS_GROUP_RESPONSE, wsResponse);
                        }
                        break;
                    case WSDataCategory.REARM:
                        // Only for a deeply loaded system: every point's alarm and output, and
                        // every zone and group alarm, go back to 0, with one message sent per
                        // item.
                        if (dicFireSystems.ContainsKey(wsResponse.Data.Device_Id) && dicDeepLoadedSystems[wsResponse.Data.Device_Id])
                        {
                            foreach (var oldPanel in dicFireSystems[wsResponse.Data.Device_Id].Panels)
                            {
                                if (oldPanel.Loops != null) foreach (var oldLoop in oldPanel.Loops)
                                        if (oldLoop.Points != null) foreach (var oldPoint in oldLoop.Points)
                                            {
                                                oldPoint.AlarmStatus = 0;
                                                oldPoint.OutputOn = false;
                                                MessagingCenter.Send(this, App.MSG_WS_POINT_RESPONSE, wsResponse);
                                            }
                                if (oldPanel.Zones != null) foreach (var oldZone in oldPanel.Zones)
                                        {
                                            oldZone.AlarmStatus = 0;
                                            MessagingCenter.Send(this, App.MSG_WS_ZONE_RESPONSE, wsResponse);
                                        }
                                if (oldPanel.Groups != null) foreach (var oldGroup in oldPanel.Groups)
                                        {
                                            oldGroup.AlarmStatus = 0;
                                            MessagingCenter.Send(this, App.MSG_WS_GROUP_RESPONSE, wsResponse);
                                        }
                            }
                        }
                        break;
                    case WSDataCategory.TEST:
                        UInt64 testZoneUId = wsResponse.Data.ZoneUId_FromAlert;
                        if (dicFireZones.ContainsKey(testZoneUId))
                        {
                            dicFireZones[testZoneUId].Test = !wsResponse.Data.IsRestore;
                            MessagingCenter.Send(this, App.MSG_WS_ZONE_RESPONSE, wsResponse);
                        }
                        break;
                    case WSDataCategory.EVSTATUS: // reset counters
                        MessagingCenter.Send(this, App.MSG_WS_SYSTEM_RESPONSE, wsResponse);
                        break;
                    case WSDataCategory.ACTIVE_OUT:
                        // Outputs are tracked for devices and timers; other block item types are
                        // ignored.
                        if (SellaNexHelper.IsDevice(blockItemType))
                        {
                            UInt64 pointUId = wsResponse.Data.PointUId_FromAlert;
                            if (dicFirePoints.ContainsKey(pointUId))
                            {
                                dicFirePoints[pointUId].OutputOn = !wsResponse.Data.IsRestore;
                                MessagingCenter.Send(this, App.MSG_WS_POINT_RESPONSE, wsResponse);
                            }
                        }
                        else if (blockItemType == FireItem.TIMER)
                        {
                            UInt64 timerUId = wsResponse.Data.TimerUId_FromAlert;
                            if (dicFireTimers.ContainsKey(timerUId))
                            {
                                dicFireTimers[timerUId].OutputOn = !wsResponse.Data.IsRestore;
                                MessagingCenter.Send(this, App.MSG_WS_TIMER_RESPONSE, wsResponse);
                            }
                        }
                        break;
                    case WSDataCategory.OK:
                        // OK sets NetworkStatus 4 on both the stored FireSystem and its view
                        // model; the system message is sent only when the view model exists.
                        if (dicFireSystems.ContainsKey(wsResponse.Data.Device_Id))
                        {
                            dicFireSystems[wsResponse.Data.Device_Id].NetworkStatus = 4;
                            if (sysVM != null)
                            {
                                sysVM.NetworkStatus = 4;
                                // Removing and re-adding moves the item to the end of Systems on
                                // the UI thread; if it was selected, the selection is assigned
                                // again so it still points at the moved item.
                                Device.BeginInvokeOnMainThread(() =>
                                {
                                    if (Systems.Contains(sysVM))
                                    {
                                        var prevSelected = SelectedSystem == sysVM;
                                        Systems.Remove(sysVM);
                                        Systems.Add(sysVM);
                                        if (prevSelected)
                                        {
                                            SelectedSystem = sysVM;
                                        }
                                    }
                                });
                                MessagingCenter.Send(this, App.MSG_WS_SYSTEM_RESPONSE, wsResponse);
                            }
                        }
                        break;
                    case WSDataCategory.UNREACH:
                        // UNREACH mirrors OK with NetworkStatus 1, including the move to the end
                        // of Systems.
                        if (dicFireSystems.ContainsKey(wsResponse.Data.Device_Id))
                        {
                            dicFireSystems[wsResponse.Data.Device_Id].NetworkStatus = 1;
                            if (sysVM != null)
                            {
                                sysVM.NetworkStatus = 1;
                                Device.BeginInvokeOnMainThread(() =>
                                {
                                    if (Systems.Contains(sysVM))
                                    {
                                        var prevSelected = SelectedSystem == sysVM;
                                        Systems.Remove(sysVM);
                                        Systems.Add(sysVM);
                                        if (prevSelected)
                                        {
                                            SelectedSystem = sysVM;
                                        }
                                    }
                                });
                                MessagingCenter.Send(this, App.MSG_WS_SYSTEM_RESPONSE, wsResponse);
                            }
                        }
                        break;
                    default:
                        break;
                }
            }
            else if (wsResponse.Type == WSResponseType.EVENT)
            {
                switch (cat)
                {
                    // STATUS forwards the response once for each kind of data it carries, so every
                    // listening page sees it at most once per kind.
                    case WSDataCategory.STATUS:
                        if (wsResponse.Data.InnerData.Loops != null)
                        {
                            MessagingCenter.Send(this, App.MSG_WS_LOOP_RESPONSE, wsResponse);
                        }
                        if (wsResponse.Data.InnerData.Points != null)
                        {
                            MessagingCenter.Send(this, App.MSG_WS_POINT_RESPONSE, wsResponse);
                        }
                        if (wsResponse.Data.InnerData.Zones != null)
                        {
                            MessagingCenter.Send(this, App.MSG_WS_ZONE_RESPONSE, wsResponse);
                        }
                        if (wsResponse.Data.InnerData.Groups != null)
                        {
                            MessagingCenter.Send(this, App.MSG_WS_GROUP_RESPONSE, wsResponse);
                        }
                        if (wsResponse.Data.InnerData.Timers != null)
                        {
                            MessagingCenter.Send(this, App.MSG_WS_TIMER_RESPONSE, wsResponse);
                        }
                        // Dialer faults and call flags are copied in place only when the panel is
                        // loaded.
                        if (dicFirePanels.ContainsKey(wsResponse.Data.PanelUId))
                        {
                            dicFirePanels[wsResponse.Data.PanelUId].DiallerFaults = wsResponse.Data.InnerData.Panel.DiallerFaults;
                            dicFirePanels[wsResponse.Data.PanelUId].DiallerCallDisabled = wsResponse.Data.InnerData.Panel.DiallerCallDisabled;
                            MessagingCenter.Send(this, App.MSG_WS_DIALER_RESPONSE, wsResponse);
                        }
                        if (wsResponse.Data.InnerData.Extinguishers != null)
                        {
                            MessagingCenter.Send(this, App.MSG_WS_EXTING_RESPONSE, wsResponse);
                        }
                        break;
                    case WSDataCategory.RELOAD:
                        // Only a restore-type UPDATE for a fetched system triggers a refresh, run
                        // on a background task so this handler returns at once.
                        if (wsResponse.Data.Type == WSDataType.UPDATE && wsResponse.Data.IsRestore && dicFireSystems.ContainsKey(wsResponse.Data.Device_Id))
                        {
                            Task.Run(async () =>
                            {
                                (ReplyHeader rh, FireSystem[] fss) = await App.API.GetDevicesExtendedAsync(FireDeviceFilter.INFO_PANELS | FireDeviceFilter.INFO_LOOPS | FireDeviceFilter.INFO_COUNTERS, new uint[] { wsResponse.Data.Device_Id });
                                // A failed reply, or a device without a view model, leaves
                                // everything as it was.
                                if (rh.Successful && sysVM != null)
                                {
                                    var oldFS = dicFireSystems[wsResponse.Data.Device_Id];

                                    // A changed map checksum marks the structure as changed.
                                    // Otherwise, for a deeply loaded system, panel counts and CRCs
                                    // are compared: old {10, 20} against new {10, 30} leaves 20
                                    // from Except, so the children are unloaded and the flag is
                                    // set.
                                    if (fss[0].MapChecksum != sysVM.MapChecksum)
                                    {
                                        sysVM.InnerCRCChanged = true;
                                    }
                                    else if (dicDeepLoadedSystems[wsResponse.Data.Device_Id] && sysVM.Panels != null && fss[0].Panels != null)
                                    {
                                        if (oldFS.Panels.Length != fss[0].Panels.Length || oldFS.Panels.Select(currentPanel => currentPanel.DataCRC).Except(fss[0].Panels.Select(newPanel => newPanel.DataCRC)).Count() > 0)
                                        {
                                            DeepUnloadSystem(oldFS.Id);
                                            sysVM.InnerCRCChanged = true;
                                        }
                                    }

                                    // A changed structure replaces the view model's whole system;
                                    // otherwise the new data is merged while keeping the existing
                                    // hierarchy.
                                    if (sysVM.InnerCRCChanged)
                                        sysVM.ReplaceSystem(fss[0], true);
                                    else
                                        sysVM.ReplaceSystemPreservingHierarchy(fss[0]);

                                    // The stored FireSystem is swapped for the freshly fetched
                                    // object from here on.
                                    dicFireSystems[wsResponse.Data.Device_Id] = fss[0];

                                    Device.BeginInvokeOnMainThread(() =>
                                    {
                                        if (Systems.Contains(sysVM))
                                        {
                                            // systemsFetched is cleared around the move so any
                                            // SelectedSystem assignment made meanwhile does not
                                            // recount events.
                                            systemsFetched = false;
                                            var prevSelected = SelectedSystem == sysVM;
                                            Systems.Remove(sysVM);
                                            Systems.Add(sysVM);
                                            if (prevSelected)
                                            {
                                                SelectedSystem = sysVM;
                                            }
                                            systemsFetched = true;
                                        }
                                    });

                                    MessagingCenter.Send(this, App.MSG_WS_SYSTEM_RESPONSE, wsResponse);
                                }
                            });
                        }
                        break;
                    default:
                        break;
                }
            }

            // Every message that reaches this point, handled or not, marks its device invalidated
            // (the indexer adds unknown Ids), raises WSInvalidated and flags the view model's
            // counters; UpdateBadgesCommand later picks these up.
            WSSystemsInvalidated[wsResponse.Data.Device_Id] = true;
            WSInvalidated = true;
            if (sysVM != null) sysVM.CountersInvalidated = true;
        }
        #endregion
    }
}
