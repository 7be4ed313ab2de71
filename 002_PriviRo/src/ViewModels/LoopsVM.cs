/*
 * Keeps an observable list of loop view models for one panel, optionally limited to a set of UIds,
 * in step with web-socket loop messages. The first run of FetchAll builds the list from the
 * panel's cached loops and subscribes to those messages. Later runs fetch loop info from the API
 * and merge it in. ActivateVM and DeactivateVM pair the subscription with the appeared flag.
 * Alerts invalidate a single loop, while matching events trigger a full refetch.
 * RequestPollCommand sets a polling flag that such an event or a timer clears.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Collections.ObjectModel;
using System.Windows.Input;
using Xamarin.Forms;
using SellaNex;
using SellaNex.Data;
using PriviRo.Helpers;

namespace PriviRo.ViewModels
{
	public class LoopsVM : ABaseViewModel
	{
		#region MODEL

		public ObservableCollection<FireLoopVM> Loops { get; private set; } = new ObservableCollection<FireLoopVM>();

		private FireLoopVM _selectedItem;
		public FireLoopVM SelectedItem { get => _selectedItem; set { _selectedItem = value; OnPropertyChanged(nameof(SelectedItem)); } }
		public FirePanelVM ParentPanel { get; private set; }

		/// <summary>
		/// Time of the last handled alert; MinValue means events are not held back at start.
		/// </summary>
		private DateTime lastAlert = DateTime.MinValue;

		#endregion
		#region COMMANDS

		public ICommand FetchAll { get; private set; }

		public ICommand SelectedCommand { get; private set; }

		public ICommand RequestPollCommand { get; private set; }

		#endregion
		#region INIT

		public LoopsVM(FirePanelVM panelVM, List<ulong> uIDsFilter = null)
		{
			ParentPanel = panelVM;
			FetchAll = new AsyncCommand(async () =>
			{
				IsBusy = true;
				// The cached rebuild and the subscription happen only while appeared is false, so
				// repeated runs neither duplicate loops nor subscribe twice.
				if (!appeared)
				{
					Loops.Clear();
					ParentPanel.Loops.ToList().ForEach((e) =>
					{
						Loops.Add(new FireLoopVM(e, ParentPanel) { OnVMMessage = (type, msg) => { OnVMMessage(type, msg); } });
					});
					if (uIDsFilter != null)
					{
						// Iterates backwards so RemoveAt does not shift indices that are still to
						// be checked.
						for (int i = Loops.Count - 1; i >= 0; i--)
						{
							if (!uIDsFilter.Any((u) => u == Loops[i].UId))
								Loops.RemoveAt(i);
						}
					}
					MessagingCenter.Subscribe<SystemsVM, WSResponse>(
					this,
					App.MSG_WS_LOOP_RESPONSE,
					async (sender, response) => {
						// Messages for other systems are dropped before any type-specific
						// handling.
						if (response.Data.Device_Id != ParentPanel.ParentSystem.Id)
							return;
						// Alerts are ignored while a poll is pending, and only alerts for a loop
						// currently in the list are acted on.
						if (response.Type == WSResponseType.ALERT && !polling)
						{
							if (response.Data.Payload.Panel != ParentPanel.Id)
								return;
							var uid = response.Data.LoopUId_FromAlert;
							var count = Loops.Count((loop) => loop.UId == uid);
							if (count < 1)
								return;
							lastAlert = DateTime.Now;

							Loops?.FirstOrDefault((loop) => loop.UId == uid)?.Invalidate();
						}
						else if (response.Type == WSResponseType.EVENT &&
							response.Data.PanelUId == ParentPanel.UId &&
							((polling && response.Data.InnerData.Loops.Length < 1) || ((DateTime.Now - lastAlert).TotalSeconds > App.WAIT_AFTER_ALERT && response.Data.InnerData.Loops.Intersect(Loops.Select((loop) => loop.UId)).Any())))
						{
							// A refetch runs for this panel's events in two cases: while polling,
							// when the event lists no loops; or when more than
							// App.WAIT_AFTER_ALERT seconds have passed since the last alert and
							// the event names a shown loop. Because appeared is already true, the
							// awaited FetchAll takes the API merge path.
							polling = false;
							await ((AsyncCommand)FetchAll).ExecuteAsync();
						}
					});
					appeared = true;
				}
				else
				{
					var (_, systems) = await App.API.GetDevicesExtendedAsync(
						FireDeviceFilter.INFO_LOOPS,
						new uint[] { ParentPanel.ParentSystem.Id }
						);

					// Any missing level in this chain leaves newLoops null, and then the list is
					// left untouched.
					var newLoops = systems?.FirstOrDefault((d) => d.Id == ParentPanel.ParentSystem.Id)?.Panels?.FirstOrDefault((d) => d.Id == ParentPanel.Id)?.Loops?.ToList();
					if (newLoops != null)
					{
						for (var i = 0; i < newLoops.Count; i++)
						{
							if (Loops.Any((e) => e.UId == newLoops[i].UId))
							{
								var existing = Loops.FirstOrDefault((e) => e.UId == newLoops[i].UId);
								if (existing != null)
								{
									// Existing view models are updated in place rather than
									// replaced, so only new UIds create instances.
									existing.Bypassed = newLoops[i].Bypassed;
									existing.Fault = newLoops[i].FaultStatus;
								}
							}
							else
							{
								Loops.Add(new FireLoopVM(newLoops[i], ParentPanel) { OnVMMessage = (type, msg) => { OnVMMessage(type, msg); } });
							}
						}

						// Drops loops the API no longer reports, then the UId filter is reapplied
						// to the merged list.
						for (int i = Loops.Count - 1; i >= 0; i--)
						{
							if (!newLoops.Any((e) => e.UId == Loops[i].UId))
								Loops.RemoveAt(i);
						}

						if (uIDsFilter != null)
						{
							for (var i = Loops.Count - 1; i >= 0; i--)
							{
								if (!uIDsFilter.Any((u) => u == Loops[i].UId))
									Loops.RemoveAt(i);
							}
						}
					}
				}

				IsBusy = false;
			},
			(o) => { return !IsBusy; });

			RequestPollCommand = new AsyncCommand(async () =>
			{
				IsBusy = true;
				polling = true;
				await App.API.RequestPollAsync(ParentPanel.ParentSystem.Id, PollType.FIRE_OBJECT_UPDATE, ParentPanel.Id, FireItem.LOOP);
				// If no event has cleared polling within App.WAITPOLLBEFORECANCEL seconds, both
				// flags are reset. Returning false in either branch stops the timer after one run.
				Device.StartTimer(TimeSpan.FromSeconds(App.WAITPOLLBEFORECANCEL), () =>
				{
					if (polling) return IsBusy = polling = false;
					else return false;
				});
			},
			(o) => { return !IsBusy; });
		}

		private bool appeared;
		private bool polling;

		/// <summary>
		/// Skips FetchAll once appeared is set, so a second call neither reloads nor resubscribes.
		/// </summary>
		public void ActivateVM()
		{
			if (!appeared)
			{
				FetchAll.Execute(null);
			}
		}

		/// <summary>
		/// Unsubscribes and resets appeared, so the next ActivateVM rebuilds from the panel's
		/// cached loops.
		/// </summary>
		public void DeactivateVM()
		{
			if (appeared)
			{
				MessagingCenter.Unsubscribe<SystemsVM, WSResponse>(this, App.MSG_WS_LOOP_RESPONSE);
				appeared = false;
			}
		}

		#endregion
	}
}
