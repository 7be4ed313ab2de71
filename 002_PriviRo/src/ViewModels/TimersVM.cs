using SellaNex;
using SellaNex.Data;
using PriviRo.Helpers;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Input;
using Xamarin.Forms;

namespace PriviRo.ViewModels
{
    /// <summary>
    /// Lists the timers of one fire panel, optionally limited to a set of timer UIds, and keeps
    /// that list current by refreshing from the API and reacting to websocket alerts and events.
    /// </summary>
    public class TimersVM : ABaseViewModel
    {
        #region PROPERTIES

        private FireTimerVM _selectedItem;

        public FireTimerVM SelectedItem
        {
            get => _selectedItem;
            set
            {
                _selectedItem = value;
                OnPropertyChanged(nameof(SelectedItem));
            }
        }

        public ICommand FetchAll { get; private set; }

        public ICommand SelectedCommand { get; private set; }

        public ICommand RequestPollCommand { get; private set; }

        /// <summary>
        /// appeared marks the subscribed, first-loaded state, polling marks a requested poll still
        /// awaiting its event, and lastAlert is when an alert last hit one of our timers.
        /// </summary>
        bool appeared = false;
        bool polling = false;
        DateTime lastAlert = DateTime.MinValue;

        public FirePanelVM ParentPanel { get; private set; }

        public System.Collections.ObjectModel.ObservableCollection<PriviRo.ViewModels.FireTimerVM> Timers { get; private set; } = new System.Collections.ObjectModel.ObservableCollection<FireTimerVM>();

        #endregion

        #region METHODS

        /// <summary>
        /// When uIDsFilter is null every panel timer is shown; otherwise only timers whose UId is
        /// in the list are kept.
        /// </summary>
        public TimersVM (FirePanelVM panelVM, List<ulong> uIDsFilter = null)
        {
            this.ParentPanel = panelVM;

            FetchAll = new AsyncCommand(async () =>
            {
                IsBusy = true;

                // The first run after activation builds the list from the parent panel's timers
                // without calling the API, subscribes to websocket responses and returns; later
                // runs fetch from the API and merge.
                if (!appeared)
                {
                    Timers.Clear();
                    panelVM.Timers.ToList().ForEach(timer => Timers.Add(new FireTimerVM(timer, ParentPanel, this) { OnVMMessage = (type, msg) => OnVMMessage(type, msg) }));
                    if (uIDsFilter != null)
                    {
                        // Removal walks backwards so RemoveAt never shifts an index still to be
                        // visited; removing index 3 of 5 leaves 0 to 2 untouched.
                        for (int i = Timers.Count - 1; i >= 0; i--)
                        {
                            if (!uIDsFilter.Any(u => u == Timers[i].UId)) Timers.RemoveAt(i);
                        }
                    }
                    MessagingCenter.Subscribe<SystemsVM, WSResponse>(this, App.MSG_WS_TIMER_RESPONSE, async (sender, response) =>
                    {
                        if(response.Data.Device_Id == ParentPanel.ParentSystem.Id)
                        {
                            // While a poll is pending, alerts are ignored and only events are
                            // handled.
                            if (response.Type == WSResponseType.ALERT && !polling)
                            {
                                if (response.Data.Payload.Panel == ParentPanel.Id)
                                {
                                    var uid = response.Data.TimerUId_FromAlert;
                                    // An alert for a UId not in our list leaves lastAlert
                                    // unchanged, so it cannot suppress the next event refresh.
                                    if (Timers.Count(timer => timer.UId == uid) < 1) return; //not our timer, return
                                    lastAlert = DateTime.Now;
                                    Timers?.FirstOrDefault(timer => timer.UId == uid)?.Invalidate();
                                }
                            }
                            else if(response.Type == WSResponseType.EVENT)
                            {
                                if (response.Data.PanelUId == ParentPanel.UId)
                                {
                                    // An event triggers a full refresh unless it names none of our
                                    // timers or comes within App.WAIT_AFTER_ALERT seconds of an
                                    // alert on ours. During a poll, an event with an empty Timers
                                    // array skips both checks and refreshes at once.
                                    if (!polling || response.Data.InnerData.Timers.Length >= 1)
                                    {
                                        var delta = DateTime.Now - lastAlert;
                                        if (delta.TotalSeconds <= App.WAIT_AFTER_ALERT || !response.Data.InnerData.Timers.Intersect(Timers.Select(timer => timer.UId)).Any()) return;
                                    }
                                    // Clearing polling before the refetch keeps the poll timer
                                    // from resetting IsBusy later.
                                    polling = false;
                                    await ((AsyncCommand)FetchAll).ExecuteAsync();
                                }
                            }
                        }
                    });
                    // IsBusy is cleared here and after the merge below. A run whose API call
                    // throws would leave it set, and the command's CanExecute would stay false.
                    appeared = true;
                    IsBusy = false;
                    return;
                }

                #region API CALL

                FireSystem[] systems;

                (_, systems) = await App.API.GetDevicesExtendedAsync(FireDeviceFilter.INFO_TIMERS, new uint[] { ParentPanel.ParentSystem.Id });

                #endregion

                #region PROCESS INFO
                // The list is changed only if the response contains this system and panel with a
                // non-null Timers array. Otherwise the current list is kept as is.
                if (systems?.FirstOrDefault(d => d.Id == ParentPanel.ParentSystem.Id)?.Panels?.FirstOrDefault(p => p.Id == ParentPanel.Id) != null
                    && systems.First(d => d.Id == ParentPanel.ParentSystem.Id).Panels.First(p => p.Id == ParentPanel.Id).Timers != null) //who we sent, in case the server rerouted
                {
                    var newTimers = systems.First(d => d.Id == ParentPanel.ParentSystem.Id).Panels.First(p => p.Id == ParentPanel.Id).Timers.ToList(); //Timers this time

                    // Merge by UId: existing entries get only Bypassed and OutputOn updated, so
                    // their view models stay in place. Unknown UIds are added as new view models.
                    for (int i = 0; i < newTimers.Count; i++)
                    {
                        if (Timers.Any(e => e.UId == newTimers[i].UId))
                        {
                            var local = Timers.FirstOrDefault(e => e.UId == newTimers[i].UId);
                            if(local != null)
                            {
                                local.Bypassed = newTimers[i].Bypassed;
                                local.OutputOn = newTimers[i].OutputOn;
                            }
                        }
                        else Timers.Add(new FireTimerVM(newTimers[i], ParentPanel, this) { OnVMMessage = (type, msg) => OnVMMessage(type, msg) });                        
                    }
                    // Drops entries the server no longer reports.
                    for (int i = Timers.Count-1; i >= 0; i--)
                    {
                        if (!newTimers.Any(e => Timers[i].UId == e.UId)) Timers.RemoveAt(i);
                    }
                    // The filter is applied again because timers added by the merge may lie
                    // outside it.
                    if(uIDsFilter != null)
                    {
                        for (int i = Timers.Count - 1; i >= 0; i--)
                        {
                            if (!uIDsFilter.Any(u => u == Timers[i].UId)) Timers.RemoveAt(i);
                        }
                    }
                }
                #endregion
                IsBusy = false;
            }, o => !IsBusy);

            RequestPollCommand = new AsyncCommand(async () =>
            {
                IsBusy = true;

                #region API CALL
                // polling is set before the request so alerts that arrive while it is in flight
                // are already ignored.
                polling = true;
                _ = await App.API.RequestPollAsync(ParentPanel.ParentSystem.Id, PollType.FIRE_OBJECT_UPDATE, ParentPanel.Id, FireItem.TIMER);


                // The callback returns false, so it runs only once. After App.WAITPOLLBEFORECANCEL
                // seconds it clears IsBusy and polling only if no event has ended the poll first.
                Device.StartTimer(TimeSpan.FromSeconds(App.WAITPOLLBEFORECANCEL), () =>
                {
                    if (polling)
                    {
                        IsBusy = polling = false;
                        return false;
                    }
                    else return false;
                });
                #endregion

            }, o => !IsBusy);
        }

        /// <summary>
        /// Waits for a timer's output state to change on the server after a command, matching the
        /// timer by Id rather than UId.
        /// </summary>
        public async Task DelayedUpdateOutput(uint timerId)
        {
            var t = Timers.FirstOrDefault(a => a.Id == timerId);
            if (t != null)
            {
                bool prevOutput = t.OutputOn;

                bool? newOutput = null;
                // With the 1.5 s initial wait and a 1 s wait before each of up to 5 queries,
                // waiting alone totals at most 6.5 s.
                int attempts = 5;

                await Task.Delay(1500);

                do
                {
                    await Task.Delay(1000);
                    (var resp, var systems) = await App.API.GetDevicesExtendedAsync(FireDeviceFilter.INFO_TIMERS, new uint[] { ParentPanel.ParentSystem.Id }, timerUIds: new ulong[] { t.UId });

                    // A failed query reports the error through OnVMMessage and abandons the wait
                    // without touching the timer.
                    if (!resp.Successful)
                    {
                        OnVMMessage(ViewMessage.ERROR, resp.ErrMsg);
                        IsBusy = false;
                        return;
                    }

                    // Only a response holding exactly one system is inspected. Other responses
                    // still use up an attempt.
                    if (systems.Length == 1)
                    {
                        FireTimer tim = systems.FirstOrDefault(d => d.Id == ParentPanel.ParentSystem.Id)?.Panels?.FirstOrDefault(p => p.Id == ParentPanel.Id)?.Timers?.FirstOrDefault(f => f.Id == timerId);

                        if (tim != null)
                        {
                            newOutput = tim.OutputOn;
                        }
                    }
                    attempts--;
                }
                while (attempts > 0 && (newOutput == null || newOutput == prevOutput));

                // If every attempt returned the old value, the same value is written back. If the
                // timer was never found, OutputOn is left unchanged.
                if (newOutput != null)
                {
                    t.OutputOn = (bool)newOutput;
                }
            }
        }

        /// <summary>
        /// Only the first activation runs FetchAll, which builds the list and subscribes.
        /// </summary>
        public void ActivateVM()
        {
            if (!appeared)
            {
                FetchAll.Execute(null);
            }
        }

        /// <summary>
        /// Unsubscribing and resetting appeared means the next ActivateVM rebuilds the list from
        /// the parent panel and subscribes again.
        /// </summary>
        public void DeactivateVM()
        {
            if (appeared)
            {
                MessagingCenter.Unsubscribe<SystemsVM, WSResponse>(this, App.MSG_WS_TIMER_RESPONSE);
                appeared = false;
            }
        }

        #endregion
    }
}
