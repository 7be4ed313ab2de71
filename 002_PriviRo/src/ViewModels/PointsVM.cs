/*
 * Presents the points of one loop or one zone of a fire panel as a live list of FirePointVM items.
 * Both constructors store the parents and call Initialize, which builds two commands that share
 * the appeared and polling flags and the lastAlert time. The first FetchAll run fills the list
 * from the parent's own points and subscribes to point messages. Later runs query the API again
 * and merge the result into the list in place. RequestPollCommand asks the panel for a status
 * update, and ActivateVM and DeactivateVM start and stop the subscription.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows.Input;

using Xamarin.Forms;

using SellaNex;
using SellaNex.Data;
using PriviRo.Helpers;

namespace PriviRo.ViewModels {
	public class PointsVM : ABaseViewModel {
		private FirePointVM _selectedItem;

		/// <summary>
		/// Time of the last ALERT that matched a listed point; EVENT messages within
		/// App.WAIT_AFTER_ALERT seconds of it do not trigger a refresh.
		/// </summary>
		private DateTime lastAlert = DateTime.MinValue;

		private bool appeared;
		/// <summary>
		/// Set when a poll is requested and cleared when an EVENT triggers a refresh or the poll
		/// timer runs out; ALERT messages are ignored while it is set.
		/// </summary>
		private bool polling;

		public FirePointVM SelectedItem {
			get { return _selectedItem; }
			set {
				_selectedItem = value;
				OnPropertyChanged(nameof(SelectedItem));
			}
		}

		public ICommand FetchAll { get; private set; }
		public ICommand RequestPollCommand { get; private set; }
		public FireLoopVM ParentLoop { get; private set; }
		public FireZoneVM ParentZone { get; private set; }
		public FirePanelVM ParentPanel { get; private set; }

		public ObservableCollection<FirePointVM> Points { get; private set; } = new ObservableCollection<FirePointVM>();

		public PointsVM(FireLoopVM loopVM) {
			ParentLoop = loopVM;
			ParentPanel = ParentLoop.ParentPanel;
			Initialize(true, loopVM.ParentPanel.ParentSystem.Id, loopVM.ParentPanel.Id, loopVM.Id, loopVM.Points);
		}

		public PointsVM(FireZoneVM zoneVM) {
			ParentZone = zoneVM;
			ParentPanel = ParentZone.ParentPanel;
			Initialize(false, zoneVM.ParentPanel.ParentSystem.Id, zoneVM.ParentPanel.Id, zoneVM.Id, zoneVM.Points.ToArray());
		}

		private void Initialize(bool fromLoop, uint systemId, uint panelId, uint parentId, FirePoint[] points) {
			FetchAll = new AsyncCommand(async () => {
				IsBusy = true;
				// First run after activation: the list is rebuilt from the points array captured
				// at construction, with no network call, and the handler is subscribed; appeared
				// then sends later runs to the refresh branch until DeactivateVM clears it.
				if (!appeared) {
					Points.Clear();
					points.ToList().ForEach(e => {
						Points.Add(new FirePointVM(e, ParentPanel) { OnVMMessage = (type, msg) => OnVMMessage(type, msg) });
					});
					MessagingCenter.Subscribe<SystemsVM, WSResponse>(this, App.MSG_WS_POINT_RESPONSE, async (sender, response) => {
						if (response.Data.Device_Id != ParentPanel.ParentSystem.Id)
							return;
						if (response.Type == WSResponseType.ALERT && !polling) {
							if (response.Data.Payload.Panel != ParentPanel.Id)
								return;
							ulong uid = response.Data.PointUId_FromAlert;
							if (Points.Count(point => point.UId == uid) < 1) // Elemento non presente nella lista
								return;
							lastAlert = DateTime.Now;
							Points?.FirstOrDefault(point => point.UId == uid)?.Invalidate();
						}
						else if (response.Type == WSResponseType.EVENT) {
							if (response.Data.PanelUId != ParentPanel.UId)
								return;
							// Trace: with polling set and an event listing no points, this block
							// is skipped and the refresh runs at once; otherwise the refresh needs
							// more than WAIT_AFTER_ALERT seconds since lastAlert and at least one
							// event UId shared with the list.
							if (!polling || response.Data.InnerData.Points.Length >= 1) {
								var timeSpan = DateTime.Now - lastAlert;
								// Aspetta un tot così non viene fatta la richiesta perpetua a seguito di quelle che arrivano con ALARM_RESET e _SET
								if (!(timeSpan.TotalSeconds > App.WAIT_AFTER_ALERT && response.Data.InnerData.Points.Intersect(Points.Select(point => point.UId)).Any()))
									return;
							}
							// NOTE> la richiesta viene fatta in modo condizionale
							polling = false;
							// appeared is true at this point, so this run takes the refresh branch
							// below.
							await ((AsyncCommand)FetchAll).ExecuteAsync();
						}
					});
					appeared = true;
				}
				else {
					// Refresh: fetch the system's device info with points, then locate the panel
					// by system id and panel id.
					var devices = await App.API.GetDevicesExtendedAsync(FireDeviceFilter.INFO_POINTS, new uint[] { systemId });
					var panel = devices.Item2?.FirstOrDefault(d => d.Id == systemId)?.Panels?.FirstOrDefault(p => p.Id == panelId);
					if (panel != null) {
						if (fromLoop) { // Loop
							if (devices.Item2.First(d => d.Id == systemId).Panels.First(p => p.Id == panelId).Loops.FirstOrDefault(l => l.Id == parentId) != null) {
								int i;
								var newPoints = devices.Item2.First(d => d.Id == systemId).Panels.First(p => p.Id == panelId).Loops.First(l => l.Id == parentId).Points.ToList();
								// Merge by UId: listed points get their status fields updated and
								// unknown points are appended, so existing items keep their
								// identity for the view.
								for (i = 0; i < newPoints.Count; i++) {
									if (Points.Any(e => e.UId == newPoints[i].UId)) {
										FirePointVM updatedPoint = Points.FirstOrDefault(e => e.UId == newPoints[i].UId);
										if (updatedPoint != null) {
											updatedPoint.Bypassed = newPoints[i].Bypassed;
											updatedPoint.Fault = newPoints[i].FaultStatus;
											updatedPoint.OutputOn = newPoints[i].OutputOn;
											updatedPoint.AlarmStatus = newPoints[i].AlarmStatus;
										}
									}
									else
										Points.Add(new FirePointVM(newPoints[i], ParentPanel) {
											OnVMMessage = (type, msg) => OnVMMessage(type, msg)
										});
								}
								// Walks backwards so that RemoveAt does not shift indexes still to
								// be visited; this drops listed points that are absent from the
								// response.
								for (i = Points.Count - 1; i >= 0; i--) {
									if (!newPoints.Any(e => Points[i].UId == e.UId))
										Points.RemoveAt(i);
								}
							}
						}
						else { // Zone
							var newPoints = new System.Collections.Generic.List<FirePoint>();
							if (devices.Item2[0].Panels.First(p => p.Id == panelId).Loops != null) {
								foreach (var loop in devices.Item2[0].Panels.First(p => p.Id == panelId).Loops) {
									// Collects points from every loop of the panel: those whose
									// ZoneId equals the zone id, or, when the zone UId is
									// UInt64.MaxValue, those that belong to no zone.
									if (ParentZone.UId != UInt64.MaxValue)
										loop.Points.Where(point => point.ZoneId == (int)parentId).ToList().ForEach(point => newPoints.Add(point));
									else
										loop.Points.Where(point => !point.BelongsToZone).ToList().ForEach(point => newPoints.Add(point));
								}
								int i;
								for (i = 0; i < newPoints.Count; i++) {
									if (Points.Any(e => e.UId == newPoints[i].UId)) {
										FirePointVM updatedPoint = Points.FirstOrDefault(e => e.UId == newPoints[i].UId);
										if (updatedPoint != null) {
											updatedPoint.Bypassed = newPoints[i].Bypassed;
											updatedPoint.Fault = newPoints[i].FaultStatus;
											updatedPoint.OutputOn = newPoints[i].OutputOn;
											updatedPoint.AlarmStatus = newPoints[i].AlarmStatus;
										}
									}
									else
										Points.Add(new FirePointVM(newPoints[i], ParentPanel) {
											OnVMMessage = (type, msg) => OnVMMessage(type, msg)
										});
								}
								for (i = Points.Count - 1; i >= 0; i--) {
									if (!newPoints.Any(e => Points[i].UId == e.UId))
										Points.RemoveAt(i);
								}
							}
						}
					}
				}
				// Both branches end here; the CanExecute check !IsBusy blocks a second run while
				// one is in progress.
				IsBusy = false;
			}, s => !IsBusy);

			RequestPollCommand = new AsyncCommand(async () => {
				IsBusy = true;
				polling = true;
				await App.API.RequestPollAsync(systemId, PollType.STATUS_UPDATE, panelId);
				// If no EVENT has cleared polling after WAITPOLLBEFORECANCEL seconds, the timer
				// clears polling and IsBusy; returning false makes the timer fire only once.
				Device.StartTimer(TimeSpan.FromSeconds(App.WAITPOLLBEFORECANCEL), () => {
					if (polling) {
						IsBusy = polling = false;
						return false;
					}
					return false;
				});
			}, s => !IsBusy);
		}

		/// <summary>
		/// Runs FetchAll only when not subscribed, so the list is rebuilt and the handler is
		/// registered.
		/// </summary>
		public void ActivateVM() {
			if (!appeared)
				FetchAll.Execute(null);
		}
		/// <summary>
		/// Resets appeared so that the next activation rebuilds the list from the constructor's
		/// points and subscribes again.
		/// </summary>
		public void DeactivateVM() {
			if (appeared) {
				MessagingCenter.Unsubscribe<SystemsVM, WSResponse>(this, App.MSG_WS_POINT_RESPONSE);
				appeared = false;
			}
		}
	}
}
