/*
 * Shows a popup listing events of one class, capped at a maximum count, and offers commands to
 * close it, open a chosen event in the event register page, or jump to the calendar route. The
 * constructor clamps the counts, wires the three commands, loads the XAML and then sets a list
 * view model whose filter flags depend on the event class. On appearing it waits briefly and
 * fetches the events on the main thread. For cloud or calendar events it then resets the server
 * counters, for one system when an id was given, and calls PopupWithResetAppeared.
 */
using System;
using System.Threading.Tasks;
using SellaNex;
using PriviRo.Helpers;
using PriviRo.ViewModels;
using Rg.Plugins.Popup.Extensions;
using Rg.Plugins.Popup.Services;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace PriviRo.Views
{
    public partial class EventsPeekPopup : Rg.Plugins.Popup.Pages.PopupPage
    {
        public EventsLVM ViewModel
        {
            get => BindingContext as EventsLVM;
            set => BindingContext = value;
        }

        uint eventsCount;
        uint? systemId = null;
        EventClass eventClass;
        public System.Windows.Input.ICommand CloseCommand { get; private set; }
        public System.Windows.Input.ICommand SelectionChCommand { get; private set; }
        public System.Windows.Input.ICommand OpenCalendarCommand { get; private set; }

        public int MoreEventsCount { get; private set; }

        public bool IsCalendar => this.eventClass == EventClass.CALENDAR;

        public Action PopupWithResetAppeared { get; set; } = () => { };

        public EventsPeekPopup(EventClass evtClass, uint count, uint maxCount = 10, uint? systemId = null)
        {
            this.eventClass = evtClass;

            // The uint subtraction wraps when count is below maxCount, and the unchecked cast back
            // to int gives the negative difference. For example count 3 and maxCount 10 give -7,
            // which the next line clamps to 0, while count 15 gives 5.
            this.MoreEventsCount = (int)(count - maxCount);
            this.MoreEventsCount = this.MoreEventsCount < 0 ? 0 : this.MoreEventsCount;

            this.systemId = systemId;

            // Caps the number of events requested; count 15 with maxCount 10 yields 10. This value
            // goes to the view model and gates loading in OnAppearing.
            this.eventsCount = count > maxCount ? maxCount : count;

            this.CloseCommand = new AsyncCommand(async () =>
            {
                // Pops only while a popup is on the stack, so a second close does nothing.
                if (PopupNavigation.Instance.PopupStack.Count > 0)
                {

                    await this.Navigation.PopPopupAsync();
                }
            });

            this.SelectionChCommand = new AsyncCommand<ActiveEventVM>(async (e) =>
               {
                   // Clearing the selection lets the same row raise a new selection later.
                   this.cvItems.SelectedItem = null;
                   // Returns early when there is no event, no systems view model, or no system for
                   // the event's device id.
                   if (e == null || SystemsVM.Instance == null || SystemsVM.Instance.FireSystemVMById(e.DeviceId) == null)
                       return;

                   // The canExecute delegate refuses new runs while IsBusy is set, and the error
                   // handler clears it if a step throws.
                   this.IsBusy = true;
                   EventRegisterPage.EventFilter filter;
                   // MISC maps to the TESTS filter; CLOUD, CALENDAR and any other class fall back
                   // to ALL.
                   switch (this.eventClass)
                   {
                       case EventClass.ALARMS_SABOTAGE: filter = EventRegisterPage.EventFilter.ALARMS; break;
                       case EventClass.FAULTS: filter = EventRegisterPage.EventFilter.FAULTS; break;
                       case EventClass.MISC: filter = EventRegisterPage.EventFilter.TESTS; break;
                       default: filter = EventRegisterPage.EventFilter.ALL; break;
                   }

                   // Loads the system fully before it is looked up again and handed to the
                   // register page.
                   await SystemsVM.Instance.DeepLoadSystem(e.DeviceId);

                   // The register page is pushed first, and the popup is closed only afterwards.
                   await this.Navigation.PushAsync(new EventRegisterPage(e.PathSegments, 
                                                                         SystemsVM.Instance.FireSystemVMById(e.DeviceId),
                                                                         filter));

                   if (PopupNavigation.Instance.PopupStack.Count > 0)
                   {

                       await this.Navigation.PopPopupAsync();
                   }

                   this.IsBusy = false;

               }, (s) => !this.IsBusy, (ex) => this.IsBusy = false);

            this.OpenCalendarCommand = new AsyncCommand(async () =>
            {
                // Returns to the root, switches to the calendar route, then removes every open
                // popup.
                await this.Navigation.PopToRootAsync();
                await Shell.Current.GoToAsync($"//{App.CALENDAR_ROUTE}");

                if (PopupNavigation.Instance.PopupStack.Count > 0)
                    await this.Navigation.PopAllPopupAsync(); 
            });

            // The view model is assigned after the XAML is loaded, through the BindingContext
            // setter.
            InitializeComponent();

            // Alarm, fault and misc classes also set the to-be-signed flag; cloud and calendar set
            // only their own flag; any other class sets only to-be-signed.
            switch (evtClass)
            {
                case EventClass.ALARMS_SABOTAGE:
                    this.ViewModel = new EventsLVM(systemId, eventsCount)
                    {
                        AlarmsFiltered = true,
                        ToBeSignedFiltered = true
                    };
                    break;
                case EventClass.FAULTS:
                    this.ViewModel = new EventsLVM(systemId, eventsCount)
                    {
                        FaultsFiltered = true,
                        ToBeSignedFiltered = true
                    };
                    break;
                case EventClass.MISC:
                    this.ViewModel = new EventsLVM(systemId, eventsCount)
                    {
                        TestsFiltered = true,
                        ToBeSignedFiltered = true
                    };
                    break;
                case EventClass.CLOUD:
                    this.ViewModel = new EventsLVM(systemId, eventsCount)
                    {
                        CloudFiltered = true
                    };
                    break;
                case EventClass.CALENDAR:
                    this.ViewModel = new EventsLVM(systemId, eventsCount)
                    {
                        CalendarFiltered = true
                    };
                    break;
                default:
                    this.ViewModel = new EventsLVM(systemId, eventsCount)
                    {
                        ToBeSignedFiltered = true
                    };
                    break;
            }
        }

        protected override void OnAppearing()
        {
            base.OnAppearing();

            // With a zero count nothing is fetched and no counters are reset.
            if (this.eventsCount > 0)
            {
                // Runs in the background without being awaited, so OnAppearing returns at once.
                Task.Run(async () =>
                {
                    await Task.Delay(500);

                    await Device.InvokeOnMainThreadAsync(async () =>
                    {
                        // The fetch runs on the main thread, and the counter resets below run only
                        // after it completes.
                        await ((AsyncCommand)this.ViewModel.FetchAllCommand).ExecuteAsync();
                    });

                    if (this.eventClass == EventClass.CLOUD)
                    {
                        if (systemId == null)
                        {
                            await App.API.ResetCountersAsync(eventClass: EventClass.CLOUD);
                        }
                        else
                        {
                            await App.API.ResetCountersAsync(systemId, eventClass: EventClass.CLOUD);
                        }

                        // The default empty action means nothing runs unless a caller assigns one.
                        this.PopupWithResetAppeared?.Invoke();
                    }
                    else if (this.eventClass == EventClass.CALENDAR)
                    {
                        if (systemId == null)
                        {
                            await App.API.ResetCountersAsync(eventClass: EventClass.CALENDAR);
                        }
                        else
                        {
                            await App.API.ResetCountersAsync(systemId, eventClass: EventClass.CALENDAR);
                        }

                        this.PopupWithResetAppeared?.Invoke();
                    }
                });
            }
        }
    }
}
