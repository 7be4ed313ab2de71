/*
 * Keeps the zone list for one fire panel up to date. It can add an extra zone holding points that
 * belong to no zone, and it can keep only the zones whose UIds are in a filter. The first FetchAll
 * run builds the list from the panel's cached zones and subscribes to zone websocket messages.
 * Later runs fetch fresh device data and merge it into the existing zone view models. Alerts
 * invalidate a single zone, while events trigger another FetchAll. RequestPollCommand sets a
 * polling flag that changes how those messages are handled until an event or a timer clears it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Collections.ObjectModel;
using PriviRo.Extensions;
using PriviRo.Helpers;
using Xamarin.Forms;
using PriviRo.Views;
using Rg.Plugins.Popup.Services;
using System.Runtime.CompilerServices;
using System.Windows.Input;
using SellaNex;
using SellaNex.Data;
using PriviRo.Controls;

namespace PriviRo.ViewModels
{
    public class ZonesVM : ABaseViewModel
    {
        /// <summary>
        /// Stays null when showAllPointsZone is false. Its points are collected once in the
        /// constructor and are not refreshed by later FetchAll runs.
        /// </summary>
        FireZoneVM allPointsZone;
        /// <summary>
        /// Starts at MinValue so the elapsed-time check on events passes until a first alert is
        /// recorded.
        /// </summary>
        private DateTime lastAlert = DateTime.MinValue;

        public ObservableCollection<FireZoneVM> Zones { get; private set; }
            = new ObservableCollection<FireZoneVM>();

        FireZoneVM _selectedItem;
        public FireZoneVM SelectedItem
        {
            get
            {
                return _selectedItem;
            }
            set
            {
                _selectedItem = value;
                OnPropertyChanged("SelectedItem");
            }
        }

        public FirePanelVM ParentPanel { get; private set; }

        /// <summary>
        /// If the ZoneVM was built with a UIDFilter, this.IsFiltered will be true
        /// </summary>
        public bool IsFiltered { get; private set; }

        /// <summary>
        /// Chooses between the first-build path and the refresh path of FetchAll. DeactivateVM
        /// resets it, so the next activation rebuilds the list and subscribes again.
        /// </summary>
        bool appeared = false;

        /// <summary>
        /// Set by RequestPollCommand. While it is true, alerts are ignored. An event or the poll
        /// timer clears it.
        /// </summary>
        bool polling;

        public ICommand FetchAll { get; private set; }

        public ICommand SelectedCommand { get; private set; }

        public ICommand RequestPollCommand { get; private set; }

        public ZonesVM(FirePanelVM panelVM, bool showAllPointsZone = true,
             List<ulong> uIDsFilter = null)
        {
            ParentPanel = panelVM;

            if (showAllPointsZone)
            {
                // Zone collecting the points that belong to no zone
                allPointsZone = new FireZoneVM(new FireZone()
                {
                    UId = UInt64.MaxValue,
                    Name = "OtherPoints"._()
                }, panelVM);
                // Null Loops or Points are skipped. Only points whose BelongsToZone is false are
                // added.
                if (panelVM.Loops != null)
                    foreach (var loop in panelVM.Loops)
                    {
                        if (loop.Points != null)
                        {
                            loop.Points.Where(point => !point.BelongsToZone)
                                .ToList().ForEach(point =>
                                {
                                    allPointsZone.Points.Add(point);
                                });
                        }
                    }
            }

            FetchAll = new AsyncCommand(async () =>
            {
                IsBusy = true;

                if (!appeared)
                {
                    Zones.Clear();

                    if (ParentPanel.Zones != null)
                    {
                        ParentPanel.Zones.ToList().ForEach(e =>
                        {
                            // Each zone view model forwards its messages to this view model's
                            // OnVMMessage.
                            Zones.Add(new FireZoneVM(e, ParentPanel)
                            {
                                OnVMMessage = (type, msg) => { OnVMMessage(type, msg); }
                            });
                        });
                    }

                    if (showAllPointsZone) Zones.Add(allPointsZone);

                    if (uIDsFilter != null)
                    {
                        IsFiltered = true;
                        // Walks backwards so RemoveAt does not shift the indices still to be
                        // visited. Zones that are kept get InhibitMapJump set.
                        for (int i = Zones.Count - 1; i >= 0; i--)
                        {
                            if (!uIDsFilter.Any(u => u == Zones[i].UId))
                            {
                                Zones.RemoveAt(i);
                            } else
                            {
                                Zones[i].InhibitMapJump = true;
                            }
                        }
                    }

                    // Subscribes once per appearance. Messages for other devices are dropped
                    // before the type is checked.
                    MessagingCenter.Subscribe<SystemsVM, WSResponse>(this, App.MSG_WS_ZONE_RESPONSE, async (sender, response) =>
                    {
                        if (response.Data.Device_Id != ParentPanel.ParentSystem.Id)
                            return;

                        // An alert refreshes only the matching zone, and only when no poll is
                        // pending and the alert's zone UId is in the list. Its time is recorded to
                        // hold back events that follow it.
                        if (response.Type == WSResponseType.ALERT && !polling)
                        {
                            if (response.Data.Payload.Panel != ParentPanel.Id) return;

                            var uid = response.Data.ZoneUId_FromAlert;
                            if (Zones.Count(zone => zone.UId == uid) < 1)
                                return;

                            lastAlert = DateTime.Now;
                            Zones?.FirstOrDefault(zone => zone.UId == uid)
                                ?.Invalidate();
                        }
                        else if ((response.Type == WSResponseType.EVENT))
                        {
                            if (response.Data.PanelUId != this.ParentPanel.UId) return;
                            // An event refreshes the list only if more than App.WAIT_AFTER_ALERT
                            // seconds have passed since the last alert and it names at least one
                            // listed zone. The exception is an event during a poll whose zone
                            // array is empty: it skips this check and always refreshes.
                            if (!polling || (response.Data.InnerData.Zones.Length > 0))
                            {
                                var elapsed = DateTime.Now - lastAlert;
                                if (!(elapsed.TotalSeconds > App.WAIT_AFTER_ALERT &&
                                    response.Data.InnerData.Zones
                                    .Intersect(Zones.Select(zone => zone.UId)).Any()))
                                    return;
                            }
                            // Cleared before refreshing, so the pending poll timer later finds
                            // polling false and leaves IsBusy alone.
                            polling = false;
                            // With appeared already true, this takes the refresh branch.
                            await ((AsyncCommand)FetchAll).ExecuteAsync();
                        }
                    });

                    appeared = true;
                }
                else
                {
                    // Rinfresca lo stato dell'impianto
                    var data = (await App.API.GetDevicesExtendedAsync(
                        FireDeviceFilter.INFO_ZONES,
                        new uint[] { ParentPanel.ParentSystem.Id })).Item2;

                    var tempPanel = data?.FirstOrDefault(e => e.Id == ParentPanel.ParentSystem.Id)
                            ?.Panels?.FirstOrDefault(p => p.Id == ParentPanel.Id);
                    // The list is left unchanged unless the system, this panel and its Zones are
                    // all present in the response.
                    if (tempPanel != null && data.First(e => e.Id == ParentPanel.ParentSystem.Id)
                        .Panels.First(p => p.Id == ParentPanel.Id).Zones != null)
                    {
                        // The collection is edited on the main thread. Because the work is queued,
                        // IsBusy may be cleared before this update runs.
                        Device.BeginInvokeOnMainThread(() =>
                        {
                            // Taken out first so the removal loop below, which keeps only UIds in
                            // newZones, cannot drop it. It is re-added at the end so it stays
                            // last.
                            if (showAllPointsZone) Zones.Remove(allPointsZone);

                            var newZones = data.First(e => e.Id == ParentPanel.ParentSystem.Id)
                                        .Panels.First(p => p.Id == ParentPanel.Id).Zones.ToList();
                            for (int i = 0; i < newZones.Count; i++)
                            {
                                // Known zones keep their view model instance and take only the
                                // four status fields. Unknown zones are appended with message
                                // forwarding.
                                if (Zones.Any(e => e.UId == newZones[i].UId))
                                {
                                    var zone = Zones.FirstOrDefault(e => e.UId == newZones[i].UId);
                                    if (zone != null)
                                    {
                                        zone.Bypassed = newZones[i].Bypassed;
                                        zone.Fault = newZones[i].FaultStatus;
                                        zone.Test = newZones[i].Test;
                                        zone.AlarmStatus = newZones[i].AlarmStatus;
                                    }
                                }
                                else
                                {
                                    Zones.Add(new FireZoneVM(newZones[i], ParentPanel)
                                    {
                                        OnVMMessage = (type, msg) =>
                                        {
                                            OnVMMessage(type, msg);
                                        }
                                    });
                                }
                            }

                            // Removes zones the panel no longer reports, walking backwards for
                            // stable indices.
                            for (int i = Zones.Count - 1; i >= 0; i--)
                                if (!newZones.Any(e => Zones[i].UId == e.UId))
                                {
                                    Zones.RemoveAt(i);
                                }

                            if (showAllPointsZone) Zones.Add(allPointsZone);

                            // Applied again because zones appended above have not been filtered
                            // yet.
                            if (uIDsFilter != null)
                            {
                                IsFiltered = true;
                                for (int i = Zones.Count - 1; i >= 0; i--)
                                    if (!uIDsFilter.Any(u => u == Zones[i].UId))
                                    {
                                        Zones.RemoveAt(i);
                                    }
                                    else
                                    {
                                        Zones[i].InhibitMapJump = true;
                                    }
                            }
                        });
                    }
                }

                
                IsBusy = false;
            }, s => { return !IsBusy; });

            RequestPollCommand = new AsyncCommand(async () =>
            {
                IsBusy = true;

                // Set before the request so alerts arriving while the poll is in flight are
                // ignored.
                polling = true;
                var _ = await App.API.RequestPollAsync(this.ParentPanel.ParentSystem.Id,
                PollType.FIRE_OBJECT_UPDATE, ParentPanel.Id, FireItem.ZONE);

                // Returning false makes the timer fire only once. If no event has cleared polling
                // by then, both polling and IsBusy are reset.
                Device.StartTimer(TimeSpan.FromSeconds(App.WAITPOLLBEFORECANCEL), () =>
                {
                    if (this.polling)
                    {
                        return IsBusy = polling = false;
                    }
                    return false;
                });
            }, s =>
            {
                return !IsBusy;
            });
        }

        public void ActivateVM()
        {
            // Runs only the first-build path. Execute is not awaited.
            if (!appeared) FetchAll.Execute(null);
        }

        public void DeactivateVM()
        {
            if (appeared)
            {
                // Unsubscribes and resets appeared, so a later ActivateVM rebuilds the list from
                // ParentPanel.Zones.
                MessagingCenter.Unsubscribe<SystemsVM, WSResponse>(this, App.MSG_WS_ZONE_RESPONSE);
                appeared = false;
            }
        }
    }
}
