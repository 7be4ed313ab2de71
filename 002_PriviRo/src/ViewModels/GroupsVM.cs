/*
 * Keeps an observable list of group view-models for one fire panel and keeps it current from
 * WebSocket messages. The first FetchAll run builds the list from ParentPanel.Groups, applies the
 * optional UId filter and subscribes to group messages. Later runs query the API and merge the
 * result into the list. An ALERT message invalidates the matching group, and an EVENT message runs
 * FetchAll again. RequestPollCommand, DelayedUpdateOutput and the flags appeared, polling and
 * lastAlert decide when a message starts a refresh. ActivateVM and DeactivateVM start and stop the
 * subscription.
 */
using SellaNex;
using PriviRo.Helpers;
using SellaNex.Data;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using System.Runtime.CompilerServices;
using Xamarin.Forms;
using System.Windows.Input;
using System;

namespace PriviRo.ViewModels
{
    public class GroupsVM: ABaseViewModel
    {
        FireGroupVM _selectedItem;
        /// <summary>
        /// True once FetchAll has built the list and subscribed; it picks which branch FetchAll
        /// runs, and DeactivateVM resets it so the next activation rebuilds from ParentPanel.Groups
        /// and subscribes again.
        /// </summary>
        private bool appeared = false;
        /// <summary>
        /// Set while a poll from RequestPollCommand is outstanding. While set, ALERT messages are
        /// ignored and an EVENT that lists no groups still triggers a refresh.
        /// </summary>
        private bool polling = false;
        /// <summary>
        /// Time of the last ALERT applied to a shown group; an EVENT arriving within
        /// App.WAIT_AFTER_ALERT seconds of it does not trigger a refresh.
        /// </summary>
        private DateTime lastAlert = DateTime.MinValue;

        public FireGroupVM SelectedItem
        {
            get { return _selectedItem; }
            set { _selectedItem = value; OnPropertyChanged(nameof(SelectedItem)); }
        }

        public ObservableCollection<FireGroupVM> Groups { get; private set; } = 
            new ObservableCollection<FireGroupVM>();

        public ICommand FetchAll { get; private set; }

        public ICommand RequestPollCommand { get; private set; }

        public FirePanelVM ParentPanel { get; private set; }

        /// <summary>
        /// A non-null uIDsFilter keeps only the groups whose UId it lists, both on the first build
        /// and after every refresh; null keeps every group of the panel.
        /// </summary>
        public GroupsVM(FirePanelVM panelVM, List<ulong> uIDsFilter = null)
        {
            ParentPanel = panelVM;

            FetchAll = new AsyncCommand(async() =>
            {
                IsBusy = true;
                if (!appeared)
                {
                    Groups.Clear();
                    ParentPanel.Groups.ToList().ForEach(e =>
                    {
                        Groups.Add(new FireGroupVM(e, ParentPanel, this) { OnVMMessage = (type, msg) => OnVMMessage(type, msg) });
                    });

                    if (uIDsFilter != null)
                    {
                        // Removes in reverse so the indexes still to be visited stay valid after
                        // each RemoveAt.
                        for (int i = Groups.Count - 1; i >= 0; --i)
                        {
                            if (!uIDsFilter.Any(u => u == Groups[i].UId))
                            {
                                Groups.RemoveAt(i);
                            }
                        }
                    }

                    MessagingCenter.Subscribe<SystemsVM, WSResponse>(this, App.MSG_WS_GROUP_RESPONSE, async (sender, response) =>
                    {
                        // Messages for other systems are ignored; the checks below also narrow
                        // them to this panel.
                        if (response.Data.Device_Id == ParentPanel.ParentSystem.Id)
                        {
                            if (response.Type == WSResponseType.ALERT && !polling)
                            {
                                if (response.Data.Payload.Panel != ParentPanel.Id)
                                    return;

                                var uid = response.Data.GroupUId_FromAlert;
                                // Alerts for groups not in the list, including ones dropped by the
                                // filter, change nothing and leave lastAlert untouched.
                                if (Groups.Count(group => group.UId == uid) < 1)
                                    return;

                                lastAlert = DateTime.Now;
                                Groups?.FirstOrDefault(group => group.UId == uid)?.Invalidate();
                                
                            }
                            else if (response.Type == WSResponseType.EVENT)
                            {
                                if (response.Data.PanelUId != ParentPanel.UId)
                                    return;

                                // A refresh is skipped if fewer than App.WAIT_AFTER_ALERT seconds
                                // have passed since the last alert, or if the event names none of
                                // the shown groups. The only exception is a poll in progress whose
                                // event lists no groups, which refreshes unconditionally.
                                if (!polling || response.Data.InnerData.Groups.Length >= 1)
                                {
                                    var elapsed = DateTime.Now - lastAlert;
                                    if (!(elapsed.TotalSeconds > App.WAIT_AFTER_ALERT) ||
                                        !response.Data.InnerData.Groups.Intersect(Groups.Select(group => group.UId)).Any())
                                        return;
                                }

                                // The poll is treated as answered here, so the timer from
                                // RequestPollCommand will not clear IsBusy. The FetchAll run below
                                // clears it instead.
                                polling = false;
                                await ((AsyncCommand)FetchAll).ExecuteAsync();
                            }
                        }
                    });

                    appeared = true;
                }
                else
                {
                    // Refresh path: only this panel's system is requested, then the matching
                    // system and panel are picked out of the reply; a missing system, panel or
                    // group list leaves the current list unchanged.
                    var fullData = await App.API.GetDevicesExtendedAsync(SellaNex.FireDeviceFilter.INFO_GROUPS,
                         new uint[] { ParentPanel.ParentSystem.Id });

                    var newSystem = fullData.Item2?.FirstOrDefault(d => d.Id == ParentPanel.ParentSystem.Id);
                    var newPanel = newSystem?.Panels?.FirstOrDefault(d => d.Id == ParentPanel.Id);

                    if (newPanel != null && newPanel.Groups != null)
                    {
                        var newGroups = newSystem.Panels.First(d => d.Id == ParentPanel.Id).Groups.ToList();
                        // Merges by UId, so existing view-models and their bindings are kept. A
                        // known group gets only Bypassed and AlarmStatus updated, and an unknown
                        // one is appended.
                        for (int i = 0; i < newGroups.Count; ++i)
                        {
                            if (Groups.Any(e => e.UId == newGroups[i].UId))
                            {
                                var group = Groups.FirstOrDefault(e => e.UId == newGroups[i].UId);
                                if (group != null)
                                {
                                    group.Bypassed = newGroups[i].Bypassed;
                                    group.AlarmStatus = newGroups[i].AlarmStatus;
                                }
                            }
                            else
                            {
                                Groups.Add(new FireGroupVM(newGroups[i], ParentPanel, this) { OnVMMessage = (type, msg) => OnVMMessage(type, msg) });
                            }
                        }

                        // Drops groups that the panel no longer reports.
                        for (int i = Groups.Count - 1; i >= 0; --i)
                        {
                            if (!newGroups.Any(e => e.UId == Groups[i].UId))
                            {
                                Groups.RemoveAt(i);
                            }
                        }

                        // The filter runs after the merge, so groups appended above but not listed
                        // in uIDsFilter are removed again.
                        if (uIDsFilter != null)
                        {
                            for (int i = Groups.Count - 1; i >= 0; --i)
                            {
                                if (!uIDsFilter.Any(u => u == Groups[i].UId))
                                {
                                    Groups.RemoveAt(i);
                                }
                            }
                        }
                    }
                }
                IsBusy = false;
            }, s =>{ return IsBusy != true; });

            // Marks the view-model busy and the poll pending. The pending state ends when a
            // refresh-triggering EVENT arrives or when the timer fires, whichever comes first.
            RequestPollCommand = new AsyncCommand(async() =>
            {
                IsBusy = true;

                polling = true;
                await App.API.RequestPollAsync(ParentPanel.ParentSystem.Id, SellaNex.PollType.STATUS_UPDATE, ParentPanel.Id);

                // A one-shot timer: returning false stops it after the first tick. It clears
                // IsBusy only if no EVENT has ended the poll in the meantime.
                Device.StartTimer(TimeSpan.FromSeconds(App.WAITPOLLBEFORECANCEL), () =>
                {
                    if (polling)
                    {
                        IsBusy = polling = false;
                    }

                    return false;
                });
            }, s =>{ return IsBusy != true; });
        }

        /// <summary>
        /// Waits 1.5 s, then queries the group up to 5 times at 1 s intervals. It stops early once
        /// an AlarmStatus different from the value at entry is read. The last value read is applied
        /// even if it did not change. A failed request reports the error and clears IsBusy.
        /// </summary>
        public async Task DelayedUpdateOutput(uint groupId)
        {
            FireGroupVM g = Groups.FirstOrDefault(a => a.Id == groupId);
            if (g != null)
            {
                int prevOutput = g.AlarmStatus, attempts = 5;
                int? newOutput = null;

                await Task.Delay(1500);
                do
                {
                    await Task.Delay(1000);
                    var (reply, value) = await App.API.GetDevicesExtendedAsync(SellaNex.FireDeviceFilter.INFO_GROUPS,
                        new uint[] { ParentPanel.ParentSystem.Id }, null, null, null, null, new ulong[] { g.UId });
                    if (!reply.Successful)
                    {
                        OnVMMessage(ViewMessage.ERROR, reply.ErrMsg);
                        IsBusy = false;
                        return;
                    }

                    // Only one system is requested, so a usable reply holds exactly one entry.
                    if (value.Length == 1)
                    {
                        var newGroup = value.First(d => d.Id == ParentPanel.ParentSystem.Id).
                            Panels.First(p => p.Id == ParentPanel.Id).Groups.FirstOrDefault(z => z.Id == groupId);

                        if (newGroup != null)
                            newOutput = newGroup.AlarmStatus;
                    }

                    // Counts down from 5; the fifth query ends the loop even if the status never
                    // changed.
                    if (--attempts == 0)
                        break;
                } while (newOutput == null || newOutput.Value == prevOutput);

                if (newOutput != null)
                    g.AlarmStatus = newOutput.Value;
            }
        }

        public void ActivateVM()
        {
            if(!appeared)
            {
                // Runs only before the first build; once appeared is set, later activations do
                // nothing until DeactivateVM resets it.
                FetchAll.Execute(null);
            }
        }

        public void DeactivateVM()
        {
            if(appeared)
            {
                // Unsubscribing and resetting appeared lets the next ActivateVM rebuild the list
                // and subscribe again.
                MessagingCenter.Unsubscribe<SystemsVM, WSResponse>(this, App.MSG_WS_GROUP_RESPONSE);

                appeared = false;
            }
        }
    }
}
