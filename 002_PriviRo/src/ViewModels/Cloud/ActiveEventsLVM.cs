/*
 * Holds a paged list of event view models for one event group across a set of systems, with a
 * localized title for that group. FetchAllCommand replaces the list with the first page.
 * LoadMoreCommand appends later pages, starting from a cursor kept in nextId. RefreshCommand
 * reruns the first fetch only before a successful fetch or after WSInvalidated is set, and it
 * restores the selected event by Id. The three commands share the IsBusy, stillMore and nextId
 * state.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows.Input;
using SellaNex;
using PriviRo.Extensions;
using PriviRo.Helpers;

namespace PriviRo.ViewModels
{
    public class ActiveEventsLVM : ABaseViewModel
    {
        private string _title;
        public ObservableCollection<ActiveEventVM> Events { get; private set; } = new ObservableCollection<ActiveEventVM>();

        public ICommand FetchAllCommand { get; private set; }
        public ICommand RefreshCommand { get; private set; }
        public ICommand LoadMoreCommand { get; private set; }

        private bool hasFetched = false;
        /// <summary>
        /// Set from outside so that the next RefreshCommand fetches again. It is cleared after that
        /// refresh.
        /// </summary>
        public bool WSInvalidated = false;

        /// <summary>
        /// Page size. A page that comes back exactly this full means more events may remain.
        /// </summary>
        private uint limitEvents = 50;
        private bool stillMore = true;
        private DateTime lastLoadMore = DateTime.Now;
        /// <summary>
        /// Cursor for the next page: one less than the Id of the last event received. Example: a
        /// page ending with Id 1200 sets it to 1199.
        /// </summary>
        private ulong nextId = 0;

        public ActiveEventVM SelectedEvent { get; set; }

        public string Title
        {
            get
            {
                return _title;
            }

            set
            {
                _title = value;
                OnPropertyChanged(nameof(Title));
            }
        }

        public ICommand OpenCamCommand
        {
            get;
            set;
        }

        public ICommand OpenMapCommand
        {
            get;
            set;
        }

        public ActiveEventsLVM(uint[] systemIds, FireEventGroup eventGroup)
        {
            // Each known group maps to a localized title key; any other group falls back to
            // "Other".
            Title = (eventGroup == FireEventGroup.ALARM) ? LocalizationWorker._("Alarm", true, false, false, false) : 
                (eventGroup == FireEventGroup.DISABLE) ? LocalizationWorker._("Bypass", true, false, false, false) : 
                (eventGroup == FireEventGroup.EARLYWARNING) ? LocalizationWorker._("EarlyWarning", true, false, false, false) : 
                (eventGroup == FireEventGroup.FAULT) ? LocalizationWorker._("Fault", true, false, false, false) : 
                (eventGroup == FireEventGroup.GAS) ? LocalizationWorker._("Gas", true, false, false, false) : 
                (eventGroup == FireEventGroup.INFO) ? LocalizationWorker._("Monitor", true, false, false, false) : 
                (eventGroup == FireEventGroup.SUPERVISORY) ? LocalizationWorker._("Supervisory", true, false, false, false) : 
                (eventGroup == FireEventGroup.TEST) ? LocalizationWorker._("Test", true, false, false, false) :
                LocalizationWorker._("Other");

            RefreshCommand = new AsyncCommand(async () =>
            {
                // Skips the request once data has loaded, unless it was invalidated since.
                if (hasFetched && !WSInvalidated) return;

                ulong? prevEv = null;
                if (SelectedEvent != null)
                {
                    prevEv = SelectedEvent.Id;
                }

                // The selected Id is captured first because the fetch rebuilds every row object.
                // Selection is restored only if an event with the same Id comes back.
                await ((AsyncCommand)FetchAllCommand).ExecuteAsync();
                if (prevEv != null)
                {
                    var selectEv = Events.FirstOrDefault(ev => ev.Id == prevEv.Value);
                    if (selectEv != null) SelectedEvent = selectEv;
                }

                WSInvalidated = false;
            });

            FetchAllCommand = new AsyncCommand(async () =>
            {
                IsBusy = true;
                var res = await App.API.GetFireDeviceEventsAsync(systemIds, true, null, null, null, true, EventClass.ALL, eventGroup, Tristate.UNDEFINED, Tristate.UNDEFINED, Tristate.UNDEFINED, limitEvents);
                // The list is cleared and paging is stopped before the result is checked. A failed
                // or empty reply therefore leaves an empty list, no further pages, and hasFetched
                // unchanged, so a later refresh will try again.
                Events.Clear();
                stillMore = false;
                if (res.Item1.Successful && res.Item2 != null && res.Item2.Length > 0)
                {
                    nextId = res.Item2.Last().Id - 1;
                    // Example: 50 events received gives true; 37 gives false.
                    stillMore = res.Item2.Length == limitEvents;
                    res.Item2.ToList().ForEach(ev => Events.Add(new ActiveEventVM(ev)));
                    hasFetched = true;
                }
                IsBusy = false;
            }, s => !IsBusy);

            LoadMoreCommand = new AsyncCommand(async () =>
            {
                // Ignored when no pages remain, a load is running, or the last attempt was under a
                // second ago. lastLoadMore starts at construction time, so a call within one
                // second of construction is also ignored.
                if (!stillMore || IsBusy || (DateTime.Now - lastLoadMore).TotalSeconds < 1) return;
                lastLoadMore = DateTime.Now;

                IsBusy = true;
                // Same query as the first fetch, with nextId passed in as the starting point.
                // Results are appended to the list, not put in place of it.
                var res = await App.API.GetFireDeviceEventsAsync(systemIds, true, null, null, nextId, true, EventClass.ALL, eventGroup, Tristate.UNDEFINED, Tristate.UNDEFINED, Tristate.UNDEFINED, limitEvents);
                if (res.Item1.Successful && res.Item2 != null && res.Item2.Length > 0)
                {
                    nextId = res.Item2.Last().Id - 1;
                    stillMore = res.Item2.Length == limitEvents;
                    res.Item2.ToList().ForEach(ev => Events.Add(new ActiveEventVM(ev)));
                    hasFetched = true;
                }
                IsBusy = false;
            }, s => !IsBusy);
        }
    }
}
