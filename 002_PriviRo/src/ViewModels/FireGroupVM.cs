/*
 * Wraps one fire-panel group model for binding. It exposes the group's identity, bypass and alarm
 * state, plus two commands that ask the remote API to exclude or include the group, or to activate
 * or deactivate its output. The system, panel and group ids are read once at construction and
 * reused by both commands. Each command sets IsBusy before its API call but clears it only on
 * failure; after a success the command stays disabled until Invalidate runs.
 */
using System.Collections.Generic;
using System.Windows.Input;
using SellaNex;
using SellaNex.Data;
using PriviRo.Extensions;
using PriviRo.Helpers;

namespace PriviRo.ViewModels
{
	public class FireGroupVM : ABaseViewModel
	{
		#region BINDINGS

		public FirePanelVM ParentPanel { get; private set; }

		public uint Id => group.Id;
		public ulong UId => group.UId;
		public string Name => group.Name;
		public bool Bypassed
		{
			get => group.Bypassed;
			set { group.Bypassed = value; Invalidate(); }
		}

		public int AlarmStatus
		{
			get => group.AlarmStatus;
			set { group.AlarmStatus = value; Invalidate(); }
		}
		/// <summary>
		/// AlarmStatus 1, 2 and 3 map to the three flags; any other value, such as 0, leaves all
		/// three false.
		/// </summary>
		public bool Warning => AlarmStatus == 1;
		public bool Prealarm => AlarmStatus == 2;
		public bool Alarm => AlarmStatus == 3;

		public FireItemState CurrentState => group.CurrentState;

		#endregion
		#region MODEL

		private FireGroup group;
		private GroupsVM ParentListVM;
		private readonly uint systemId;
		private readonly uint panelId;
		private readonly uint groupId;



		#endregion
		#region VM

		/// <summary>
		/// Raises change notifications for every state property, including the derived flags that
		/// have no setters. It also clears IsBusy, which ends the wait left open by a successful
		/// command.
		/// </summary>
		public void Invalidate()
		{
			OnPropertyChanged(nameof(Bypassed));
			OnPropertyChanged(nameof(AlarmStatus));
			OnPropertyChanged(nameof(Warning));
			OnPropertyChanged(nameof(Prealarm));
			OnPropertyChanged(nameof(Alarm));
			OnPropertyChanged(nameof(CurrentState));
			IsBusy = false;
		}

		#endregion
		#region COMMANDS

		public ICommand ChangeBypassedCommand { get; private set; }

		public ICommand ChangeOutputCommand { get; private set; }

		#endregion
		#region INIT

		/// <summary>
		/// ParentListVM is only set through this overload; without it, ChangeOutputCommand skips
		/// the delayed output refresh.
		/// </summary>
		public FireGroupVM(FireGroup grp, FirePanelVM panelVM, GroupsVM listVM) : this(grp, panelVM)
		{
			ParentListVM = listVM;
		}

		public FireGroupVM(FireGroup grp, FirePanelVM panelVM)
		{
			group = grp;
			(systemId, panelId, groupId) = group.HierarchyIds;
			ParentPanel = panelVM;

			ChangeBypassedCommand = new AsyncCommand<bool?>(async (s) =>
			{
				if(!ParentPanel.ParentSystem.CanExclude)
				{
					OnVMMessage(ViewMessage.ERROR, "SystemOpeNotEnabled"._());
					return;
				}

				IsBusy = true;
				// A null parameter toggles the current state: when Bypassed is true, !Bypassed is
				// false, so INCLUDE is sent. An explicit true always sends EXCLUDE.
				var (op, result) = await App.API.FireSetObjectStatusAsync(
					systemId,
					panelId,
					FireItem.GROUP,
					groupId,
					FireObjectOperation.EXCLUSION,
					s.GetValueOrDefault(!Bypassed) ? FireObjectValue.EXCLUDE : FireObjectValue.INCLUDE);

				if (!op.Successful)
				{
					OnVMMessage(ViewMessage.ERROR, op.ErrMsg);
				}
				else if (!result)
				{
					OnVMMessage(ViewMessage.ERROR, "OperationFailed"._());
				}

				// On success IsBusy stays true, so the command remains disabled until Invalidate
				// reports the new state.
				if (!op.Successful || !result)
				{
					IsBusy = false;
				}
			},
			(o) => { return !IsBusy; });

			ChangeOutputCommand = new AsyncCommand<bool?>(async (s) =>
			{
				if(!ParentPanel.ParentSystem.CanActivate)
				{
					OnVMMessage(ViewMessage.ERROR, "SystemOpeNotEnabled"._());
					return;
				}

				IsBusy = true;
				// A null parameter toggles on AlarmStatus: a nonzero value such as 3 sends
				// INACTIVATE, and 0 sends ACTIVATE.
				var (op, result) = await App.API.FireSetObjectStatusAsync(
								systemId,
								panelId,
								FireItem.GROUP,
								groupId,
								FireObjectOperation.ACTIVATION,
								s.GetValueOrDefault(AlarmStatus != 0) ? FireObjectValue.INACTIVATE : FireObjectValue.ACTIVATE);
				if (!op.Successful)
				{
					OnVMMessage(ViewMessage.ERROR, op.ErrMsg);
					IsBusy = false;
				}
				else if (!result)
				{
					OnVMMessage(ViewMessage.ERROR, "OperationFailed"._());
					IsBusy = false;
				}
				else if (ParentListVM != null)
				{
					// On success IsBusy is left true here, and the list's delayed output update is
					// awaited.
					await ParentListVM.DelayedUpdateOutput(group.Id);
				}
			},
			(o) => { return !IsBusy; });
		}

		#endregion
	}
}
