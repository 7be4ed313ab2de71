/*
 * Shows a calendar of events tied to fire systems and keeps it in step with a remote API, with the
 * page acting as its own binding context. RefreshCommand fetches events, then devices, then
 * customers, and fills Events with one EventModel per day that each event spans. Add and edit open
 * NewCalendarEventPage modally, while delete and save call the API and then patch Events in place.
 * The editor sends its result back through MessagingCenter into changedModel, which the next
 * OnAppearing passes to SetCalendarEvent. A customer message from SystemsPage either refreshes at
 * once or sets dirty so the next appearance reloads.
 */
using System;
using System.Collections;
using System.Linq;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Globalization;
using System.Runtime.CompilerServices;
using System.Windows.Input;
using Xamarin.Essentials;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using Xamarin.Plugin.Calendar;
using Xamarin.Plugin.Calendar.Models;
using PriviRo.ViewModels;
using PriviRo.Helpers;
using PriviRo.Extensions;
using SellaNex;
using SellaNex.Data;

namespace PriviRo.Views
{
    public partial class CalendarPage : ContentPage
    {
        /// <summary>
        /// True from OnAppearing until OnDisappearing; decides whether a customer message from
        /// SystemsPage triggers a refresh now or only marks the page dirty.
        /// </summary>
        private bool pageShowing = false;
        /// <summary>
        /// Set when a customer message arrives while the page is hidden, so the next OnAppearing
        /// runs a full refresh.
        /// </summary>
        private bool dirty = false;
        /// <summary>
        /// Replaced only by a successful RefreshCommand and handed to NewCalendarEventPage by add
        /// and edit; null until the first device fetch succeeds.
        /// </summary>
        private FireSystem[] systems;
        private Customer[] customers;

        /// <summary>
        /// Holds the model returned by the editor page until OnAppearing sends it; a second message
        /// before that replaces the first.
        /// </summary>
        private EventModel changedModel = null;

        private DateTime _currentDate = DateTime.Now;
        /// <summary>
        /// Makes the first OnAppearing load data even when nothing is dirty.
        /// </summary>
        private bool firstAppear = true;

        public DateTime CurrentDate
        {
            get => _currentDate;
            set
            {
                _currentDate = value;
                // Raising the change lets bindings re-read the selected date, which
                // HackToRefreshCurrentDate depends on.
                OnPropertyChanged($"{nameof(CurrentDate)}");
            }
        }
        public CultureInfo CurrentCulture => Extensions.LocalizationWorker.CurrentCultureInfo;
        public DaysTitleMaxLength DaysTitleMaximumLength
        {
            get
            {
                // Starts at 3 and only shrinks to the shortest abbreviated day name, so names of
                // lengths 2 and 3 give 2, and names all longer than 3 give 3.
                int min = 3;
                foreach (string d in CurrentCulture.DateTimeFormat.AbbreviatedDayNames)
                {
                    if (d.Length < min) min = d.Length;
                }
                return (DaysTitleMaxLength)(min);
            }
        }

        public EventCollection Events { get; set; }
        /// <summary>
        /// The constructor sets this to the page itself, so XAML bindings resolve against the
        /// page's own commands and properties.
        /// </summary>
        public CalendarPage ViewModel
        {
            get => BindingContext as CalendarPage;
            set => BindingContext = value;
        }

        public ICommand AddCommand { get; private set; }

        public ICommand EditCommand { get; private set; }

        public ICommand DeleteEventCommand { get; private set; }
               
        public ICommand RefreshCommand { get; private set; }

        public CalendarPage()
        {
            // Opens the editor on the tapped event, passing the lists from the last refresh for
            // its pickers.
            EditCommand = new AsyncCommand<EventModel>(async ev => {
                await Navigation.PushModalAsync(new NewCalendarEventPage(ev.StartDate, ev.EndDate, systems, customers, ev));
            });
            AddCommand = new AsyncCommand(async () => {
                // A new event defaults to 08:00–16:00 on the currently selected date, in the
                // device's local time zone, with Notification set to -1.
                await Navigation.PushModalAsync(new NewCalendarEventPage(CurrentDate.Date.AddHours(8), CurrentDate.Date.AddHours(16), systems, customers, new EventModel(new CalendarEvent { Notification = -1, AllDay = false, Title = string.Empty, Description = string.Empty, Timezone = TimeZoneInfo.Local.Id }, true)));
            });
            DeleteEventCommand = new AsyncCommand<EventModel>(async ev => {
                // IsBusy is set before the confirmation and cleared after every path, including
                // when the user answers No.
                IsBusy = true;
                if (await DisplayAlert(LocalizationWorker._("Confirm"), LocalizationWorker._("AskDeleteEvent"), LocalizationWorker._("Yes"), LocalizationWorker._("No")))
                {
                    // Reads Id.Value, so the event must already carry a server id.
                    ReplyHeader responseBase = await App.API.DeleteCalendarEventAsync(ev.Id.Value);

                    if (responseBase.Successful)
                    {
                        // Events is patched locally instead of reloaded, and the selected date is
                        // nudged so the shown list updates.
                        RemoveEventFromCalendar(ev);

                        HackToRefreshCurrentDate();
                    }
                    else
                    {
                        await DisplayAlert(LocalizationWorker._("Error"), LocalizationWorker._("CannotConcludeOpe") + " " + responseBase.ErrMsg, LocalizationWorker._("Ok"));
                    }
                }
                IsBusy = false;
            });
            // The command cannot run while IsBusy is true, which is also set by delete and
            // SetCalendarEvent.
            RefreshCommand = new AsyncCommand(async () =>
            {
                IsBusy = true;
                // Each day's list is cleared before the collection itself, so lists still held
                // elsewhere are emptied as well.
                foreach (KeyValuePair<DateTime, ICollection> kp in Events)
                {
                    (kp.Value as List<EventModel>).Clear();
                }
                Events.Clear();

                (ReplyHeader responseHeader, CalendarEvent[] calendarData) = await App.API.GetCalendarEventsAsync();
                if (responseHeader.Successful)
                {
                    (ReplyHeader deviceResponseHeader, FireSystem[] deviceData) = await App.API.GetDevicesExtendedAsync(FireDeviceFilter.INFO_DEVICE);

                    if (deviceResponseHeader.Successful)
                    {
                        systems = deviceData;
                        (ReplyHeader customerResponseHeader, Customer[] customerData) = await App.API.GetCustomersAsync();
                        if (customerResponseHeader.Successful)
                        {
                            customers = customerData;

                            systems = deviceData;
                            foreach (CalendarEvent ev in calendarData)
                            {
                                FireSystem system = systems.FirstOrDefault(d => d.Id == ev.DeviceId);
                                Customer customer = null;

                                bool canEdit = true;
                                // An event whose device is no longer returned gets a placeholder
                                // system named with the device id, is marked not editable, and has
                                // no customer.
                                if (system == null)
                                {
                                    system = new FireSystem() { Name = $"{LocalizationWorker._("RemovedSystem")} {ev.DeviceId.ToString()}", Id = ev.DeviceId };
                                    canEdit = false;
                                }
                                else
                                {
                                    customer = customers.FirstOrDefault(c => c.Id == system.CustomerId);
                                }
                                // The day count is truncated whole days plus one: a start of 10
                                // Jan 09:00 and an end of 12 Jan 08:00 gives 1.96, then 1, then 2
                                // entries, keyed at the start and the start plus one day.
                                for (int i = 0; i < (int)(ev.EndDate.Value - ev.StartDate.Value).TotalDays + 1; i++)
                                {
                                    DateTime currentDate = ev.StartDate.Value.AddDays(i);
                                    if (!Events.ContainsKey(currentDate))
                                    {
                                        Events.Add(currentDate, new List<EventModel>());
                                    }

                                    (Events[currentDate] as List<EventModel>).Add(new EventModel(ev, canEdit)
                                    {
                                        System = new SimpleFireSystemVM(system),
                                        SystemCustomer = customer == null ? null : new SimpleCustomerVM(customer)
                                    });
                                }
                            }
                            // Only a fully successful load nudges the selected date.
                            HackToRefreshCurrentDate();
                        }
                        else
                        {
                            await DisplayAlert(LocalizationWorker._("Error"), LocalizationWorker._("CannotFetchData") + " " + customerResponseHeader.ErrMsg, LocalizationWorker._("Ok"));
                        }
                    }
                    else
                    {
                        await DisplayAlert(LocalizationWorker._("Error"), LocalizationWorker._("CannotFetchData") + " " + deviceResponseHeader.ErrMsg, LocalizationWorker._("Ok"));
                    }
                }
                else
                {
                    await DisplayAlert(LocalizationWorker._("Error"), LocalizationWorker._("CannotFetchData") + " " + responseHeader.ErrMsg, LocalizationWorker._("Ok"));
                }
                IsBusy = false;
            }
            , s => !IsBusy
            );
            // The commands exist before InitializeComponent, so bindings created there already
            // find them.
            InitializeComponent();
            Events = new EventCollection();
            ViewModel = this;
            // The calendar control gets its own binding context instead of the page.
            m_calendario.BindingContext = BaseViewModel.CalendarioLoadInfo;

            // Stores the edited model only; sending it waits for OnAppearing, which runs when the
            // modal editor closes.
            MessagingCenter.Subscribe<NewCalendarEventPage, EventModel>(this, App.MSG_CHANGED_EVENTMODEL, (sender, model) =>
            {
                changedModel = model;
            });

            MessagingCenter.Subscribe<SystemsPage, WSData>(this, App.MSG_WS_CUSTOMER_EVENT_RESPONSE, async (sender, data) =>
            {
                // The refresh is marshalled to the main thread because it updates bound
                // collections and may show alerts.
                if (pageShowing) Device.BeginInvokeOnMainThread(new Action(async () => { await ((AsyncCommand)ViewModel.RefreshCommand).ExecuteAsync(); }));
                else dirty = true;
                await Task.FromResult(true);
            });
        }

        private void HackToRefreshCurrentDate()
        {
            // Moving back and forward one day raises two change notifications and leaves the value
            // unchanged.
            CurrentDate = CurrentDate.AddDays(-1);
            CurrentDate = CurrentDate.AddDays(1);
        }

        protected override async void OnAppearing()
        {
            base.OnAppearing();
            pageShowing = true;
            // Re-raised on every appearance so day titles pick up a culture change made while the
            // page was hidden.
            OnPropertyChanged($"{nameof(CurrentCulture)}");

            // A pending edit is awaited before the reload so the refreshed data already includes
            // it.
            if (firstAppear || dirty)
            {
                if (changedModel != null) // an edit saved while a refresh was pending is sent first, then read back
                    await SetCalendarEvent(changedModel);
                changedModel = null;
                ((AsyncCommand)RefreshCommand).ExecuteAsync();
                // The refresh is started without awaiting, so the flags are reset while it is
                // still loading.
                firstAppear = false;
                dirty = false;
            }
            else if (changedModel != null)
            {
                // Not awaited: the save completes after OnAppearing returns.
                SetCalendarEvent(changedModel);
                changedModel = null;
            }
            OnAppearingAgenda();
        }

        protected override void OnDisappearing()
        {
            base.OnDisappearing();
            // From now on, customer messages only set dirty.
            pageShowing = false;
        }

        private void RemoveEventFromCalendar(EventModel ev)
        {
            // Uses the dates the event had when loaded, so an edit that moved it still clears the
            // days it was listed under.
            for (int i = 0; i < (int)(ev.InitialEndDate - ev.InitialStartDate).TotalDays + 1; i++)
            {
                DateTime currentDate = ev.InitialStartDate.AddDays(i);
                if (Events.ContainsKey(currentDate))
                {
                    List<EventModel> eventsOfDate = Events[currentDate] as List<EventModel>;
                    // The day's entry is taken out of Events and re-added after the change, so the
                    // update passes through the collection, not just the inner list.
                    Events.Remove(currentDate);
                    eventsOfDate.RemoveAll((EventModel e) => { return e.Id.Value == ev.Id.Value; });
                    // A day left with no events is not re-added, so its key disappears.
                    if (eventsOfDate.Count > 0) Events.Add(currentDate, eventsOfDate);
                }
            }
        }

        /// <summary>
        /// Sends a new or edited event to the API and, only on success, updates Events to match;
        /// the local time zone id is always sent.
        /// </summary>
        public async Task SetCalendarEvent(EventModel ev)
        {
            IsBusy = true;
            // A new event is sent without an id, and the id the server returns is stored on the
            // model.
            if (ev.IsNew)
            {
                (ReplyHeader responseHeader, uint id) = await App.API.SetCalendarEventAsync(
                    new CalendarEvent
                    {
                        Title = ev.Title,
                        Description = ev.Description,
                        StartDate = ev.StartDate,
                        EndDate = ev.EndDate,
                        AllDay = ev.AllDay,
                        DeviceId = ev.SystemId,
                        Notification = ev.Notification,
                        AttachReport = ev.AttachReport,
                        Timezone = TimeZoneInfo.Local.Id
                    });

                if (responseHeader.Successful)
                {
                    // Each covered day receives the same model instance, using the same day count
                    // as the refresh.
                    for (int i = 0; i < (int)(ev.EndDate - ev.StartDate).TotalDays + 1; i++)
                    {
                        DateTime currentDate = ev.StartDate.AddDays(i);
                        List<EventModel> evsOfDate;
                        if (!Events.ContainsKey(currentDate))
                        {
                            evsOfDate = new List<EventModel>();
                        }
                        else
                        {
                            evsOfDate = Events[currentDate] as List<EventModel>;
                            Events.Remove(currentDate);
                        }
                        ev.Id = id;
                        evsOfDate.Add(ev);
                        Events.Add(currentDate, evsOfDate);
                    }
                    // Only creations are tracked, recording the notification setting and the
                    // all-day flag.
                    Microsoft.AppCenter.Analytics.Analytics.TrackEvent("NewCalendarEvent", new Dictionary<string, string>{
                        { "Notification", ev.Notification.ToString() },
                        { "AllDay", ev.AllDay.ToString() }
                    });
                }
                else
                {
                    await DisplayAlert(LocalizationWorker._("Error"), LocalizationWorker._("CannotConcludeOpe") + " " + responseHeader.ErrMsg, LocalizationWorker._("Ok"));
                }
            }
            else
            {
                (ReplyHeader responseHeader, _) = await App.API.SetCalendarEventAsync(
                        new CalendarEvent
                        {
                            Id = ev.Id,
                            Title = ev.Title,
                            Description = ev.Description,
                            StartDate = ev.StartDate,
                            EndDate = ev.EndDate,
                            AllDay = ev.AllDay,
                            DeviceId = ev.SystemId,
                            Notification = ev.Notification,
                            AttachReport = ev.AttachReport,
                            Timezone = TimeZoneInfo.Local.Id
                        });

                if (responseHeader.Successful)
                {
                    // The old placement is removed first so an edit that changes dates does not
                    // leave the event on days it no longer covers.
                    RemoveEventFromCalendar(ev);

                    for (int i = 0; i < (int)(ev.EndDate - ev.StartDate).TotalDays + 1; i++)
                    {
                        DateTime currentDate = ev.StartDate.AddDays(i);
                        if (!Events.ContainsKey(currentDate))
                        {
                            Events.Add(currentDate, new List<EventModel>());
                        }
                        (Events[currentDate] as List<EventModel>).Add(ev);
                    }
                    HackToRefreshCurrentDate();
                }
                else
                {
                    await DisplayAlert(LocalizationWorker._("Error"), LocalizationWorker._("CannotConcludeOpe") + " " + responseHeader.ErrMsg, LocalizationWorker._("Ok"));
                }
            }

            // Cleared on success and on failure, after any error alert has been dismissed.
            IsBusy = false;
        }
    }
}
