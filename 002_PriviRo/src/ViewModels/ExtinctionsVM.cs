/*
 * Keeps one fire panel's extinguisher view models in step with the panel data and with websocket
 * messages. The first FetchAll run fills Modules from the parent panel, picks a selection and
 * subscribes to extinguisher responses. Later runs query the API and merge by UId: statuses are
 * updated, new extinguishers added and vanished ones removed. Alert messages invalidate the
 * matching module and raise EventComplete with an operation, while event messages may start
 * another FetchAll. RequestPollCommand sets the polling flag, which changes that filtering until a
 * message or a timeout clears it, and ActivateVM and DeactivateVM tie the subscription to the
 * appeared flag.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using Xamarin.Forms;
using SellaNex.Data;
using PriviRo.Helpers;
using System.Windows.Input;
using SellaNex;
using PriviRo.Views;

namespace PriviRo.ViewModels
{
	public class ExtinctionsVM : ABaseViewModel
	{
		public ObservableCollection<FireExtinguisherVM> Modules { get; private set; } = new ObservableCollection<FireExtinguisherVM>();

		private int _selectedIndex;
		public int SelectedIndex
		{
			get => _selectedIndex;
			set
			{
				_selectedIndex = value;
				OnPropertyChanged(nameof(SelectedIndex));
			}
		}

		private FireExtinguisherVM _selectedItem;
		public FireExtinguisherVM SelectedItem
		{
			get => _selectedItem;
			set
			{
				_selectedItem = value;
				OnPropertyChanged(nameof(SelectedItem));
				// Any non-null selection raises EventComplete with no operation, so the first load
				// raises it here and again after the selection is made.
				if (value != null) EventComplete?.Invoke();
			}
		}

		public ICommand FetchAll { get; private set; }
		public ICommand RequestPollCommand { get; private set; }

		public FirePanelVM ParentPanel { get; private set; }

		private bool appeared = false;

		private DateTime lastAlert = DateTime.MinValue;
		private bool polling = false;

		public delegate void Completed(FireObjectOperation? fireObjectOperation = null);

		public event Completed EventComplete;

		public ExtinctionsVM(FirePanelVM panelVM, ulong? uIDsFilter = null)
		{
			ParentPanel = panelVM;
			FetchAll = new AsyncCommand(async () =>
			{
				IsBusy = true;
				if (!appeared)
				{
					Modules.Clear();
					ParentPanel.Extinguishers.ToList().ForEach(e =>
					{
						Modules.Add(new FireExtinguisherVM(e, ParentPanel)
						{
							OnVMMessage = new Action<ViewMessage, string>((type, msg) =>
							{
								OnVMMessage(type, msg);
							})
						});
					});

					if (Modules.Count > 0)
					{
						// The optional UId picks the initial selection; if it is null or matches
						// no module, the first module is selected.
						if (uIDsFilter != null && Modules.Any(m => m.UId == uIDsFilter.Value))
						{
							SelectedItem = Modules.First(m => m.UId == uIDsFilter.Value);
						}
						else
						{
							SelectedItem = Modules[0];
						}
					}

					EventComplete?.Invoke();

					// The subscription is made once per appearance; appeared is set only after it,
					// so later FetchAll runs take the merge branch instead of subscribing twice.
					MessagingCenter.Subscribe<SystemsVM, WSResponse>(this, App.MSG_WS_EXTING_RESPONSE, async (sender, response) =>
					{
						if (response.Data.Device_Id == ParentPanel.ParentSystem.Id)
						{
							//get all info for extinguishers if alert
							if (response.Type == WSResponseType.ALERT && !polling)
							{
								if (response.Data.Payload.Panel == ParentPanel.Id)
								{
									var extingUId = response.Data.ExtinguisherUId_FromAlert;
									if (Modules.Count(module => module.UId == extingUId) >= 1)
									{
										lastAlert = DateTime.Now;
										Modules?.FirstOrDefault(t => t.UId == extingUId)?.Invalidate();
										if (response.Data.Payload.Point == (uint)AlertPoint.BackOnline)
										{
											EventComplete?.Invoke(FireObjectOperation.EXTINCTION);
										}
										else
										if (response.Data.Payload.Point == (uint)AlertPoint.Fault)
										{
											EventComplete?.Invoke(FireObjectOperation.EXTINCTION_MANUAL);
										}
										else
										if (response.Data.Payload.Point == (uint)AlertPoint.Alarm)
										{
											EventComplete?.Invoke(FireObjectOperation.EXTINCTION_AUTO);
										}
									}
								}
							}
							else
							if ((response.Type == WSResponseType.EVENT) && response.Data.PanelUId == ParentPanel.UId)
							{
								// When not polling, or when polling and the event lists
								// extinguishers, the event is dropped if it arrives within
								// App.WAIT_AFTER_ALERT seconds of the last alert or names no UId
								// held in Modules. A polling event with an empty list always gets
								// through.
								if (!polling || response.Data.InnerData.Extinguishers.Length >= 1)
								{
									if (!((DateTime.Now - lastAlert).TotalSeconds > App.WAIT_AFTER_ALERT)
										|| !response.Data.InnerData.Extinguishers.Intersect(Modules.Select(module => module.UId)).Any())
									{
										return;
									}
								}

								polling = false;
								// Appeared is already true here, so this runs the merge branch.
								await ((AsyncCommand)FetchAll).ExecuteAsync();
								EventComplete?.Invoke();
							}
						}
					});
					appeared = true;
				}
				else
				{
					//Update all, fetch from cloud all extinguishers and check if is new, active
					var systems = (await App.API.GetDevicesExtendedAsync(FireDeviceFilter.INFO_EXTINGUISHERS, new uint[] { ParentPanel.ParentSystem.Id })).Item2;
					// The merge happens only if the response holds this system, this panel and a
					// non-null extinguisher list; otherwise Modules is left unchanged.
					if (systems?.FirstOrDefault(vm => vm.Id == ParentPanel.ParentSystem.Id)?.Panels?.FirstOrDefault(p => p.Id == ParentPanel.Id) != null
						&& systems.First(vm => vm.Id == ParentPanel.ParentSystem.Id).Panels.First(p => p.Id == ParentPanel.Id).Extinguishers != null)
					{
						var newExtinguishers = systems.First(vm => vm.Id == ParentPanel.ParentSystem.Id).Panels.First(p => p.Id == ParentPanel.Id).Extinguishers.ToList();

						//update statuses
						for (int i = 0; i < newExtinguishers.Count; i++)
						{
							if (Modules.Any(e => e.UId == newExtinguishers[i].UId))
							{
								var module = Modules.FirstOrDefault(e => e.UId == newExtinguishers[i].UId);
								if (module != null)
								{
									// Existing modules keep their object and receive only the new
									// Status; unknown UIds are appended.
									module.Status = newExtinguishers[i].Status;
								}
							}
							else
							{
								Modules.Add(new FireExtinguisherVM(newExtinguishers[i], ParentPanel)
								{
									OnVMMessage = new Action<ViewMessage, string>((type, msg) =>
									{
										OnVMMessage(type, msg);
									})
								});
							}
						}

						//remove non existing
						for (int i = Modules.Count - 1; i >= 0; i--)
						{
							if (!newExtinguishers.Any(e => Modules[i].UId == e.UId))
							{
								Modules.RemoveAt(i);
							}
						}
					}
				}
				IsBusy = false;
			}, (s) => !IsBusy);

			RequestPollCommand = new AsyncCommand(async () =>
			{
				IsBusy = true;
				polling = true;

				//request poll from extinguishers, reset busy state on timer after
				await App.API.RequestPollAsync(ParentPanel.ParentSystem.Id, PollType.FIRE_OBJECT_UPDATE, ParentPanel.Id, FireItem.EXTINCTION);

				TimeSpan pollTimeout = TimeSpan.FromSeconds(App.WAITPOLLBEFORECANCEL);

				// The timer runs once because every path returns false; if a message has already
				// cleared polling, it leaves IsBusy untouched.
				Device.StartTimer(pollTimeout, () =>
				{
					if (polling)
					{
						IsBusy = polling = false;
						return false;
					}
					return false;
				});
			}, (s) => !IsBusy);
		}

		/// <summary>
		/// Only the first-load path is triggered here; once appeared is set, the call does nothing
		/// until DeactivateVM resets it.
		/// </summary>
		public void ActivateVM()
		{
			if (!appeared)
			{
				FetchAll.Execute(null);
			}
		}

		public void DeactivateVM()
		{
			if (appeared)
			{
				MessagingCenter.Unsubscribe<SystemsVM, WSResponse>(this, App.MSG_WS_EXTING_RESPONSE);
				appeared = false;
			}
		}
	}
}
