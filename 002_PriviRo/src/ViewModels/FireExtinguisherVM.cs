/*
 * Presents one FireExtinguisher to the UI, reading its id, name and state plus a Status bit field
 * whose low three bits become the extinction flags and their colors. Three commands send include
 * or exclude requests for general, manual and automatic extinction through App.API, each guarded
 * by the parent system's CanExcludeExtinguisher. A command sets IsBusy and clears it itself only
 * on failure; on success it stays busy until Invalidate runs, which the Status setter calls after
 * storing a new value.
 */
using System;
using System.Windows.Input;
using SellaNex;
using SellaNex.Data;
using PriviRo.Converters;
using PriviRo.Extensions;
using PriviRo.Helpers;
using Xamarin.Forms;

namespace PriviRo.ViewModels
{
    public class FireExtinguisherVM : ABaseViewModel
    {
        /// <summary>
        /// The wrapped model; the identity, state, fault and Status properties read straight from
        /// it, so it has to be set for any of them to work.
        /// </summary>
        private FireExtinguisher extinguisher;

        public FirePanelVM ParentPanel { get; private set; }

        public uint Id { get => extinguisher.Id; }
        public ulong UId { get => extinguisher.UId; }
        public string Name { get => extinguisher.Name; }
        public int Status
        {
            get => extinguisher.Status;
            // The setter notifies without comparing old and new values, so assigning the same
            // Status still refreshes derived properties and clears IsBusy through Invalidate.
            set
            {
                extinguisher.Status = value;
                OnPropertyChanged(nameof(Status));
                Invalidate();
            }
        }
        public FireItemState CurrentState { get => extinguisher.CurrentState; }
        /// <summary>
        /// STANDBY shows a localized "Ok" in green; every other state takes its label and color
        /// from the converter helpers.
        /// </summary>
        public string CurrentStateLabel { get => CurrentState == FireItemState.STANDBY ? LocalizationWorker._("Ok") : TalmenexConverterHelpers.StatusToLabel(CurrentState); }
        public Color CurrentStateColor { get => CurrentState == FireItemState.STANDBY ? Color.Green : TalmenexConverterHelpers.StatusToColor(CurrentState); }
        public bool Fault { get => extinguisher.Fault; }
        /// <summary>
        /// A clear bit means the flag is on: Status 5 (binary 101) gives Extinction false,
        /// AutoExtinction true because bit 1 is clear, and ManualExtinction false; bit 1 is
        /// automatic and bit 2 manual.
        /// </summary>
        public bool Extinction { get => (Status & 1) == 0; }
        public bool ManualExtinction { get => (Status & (1 << 2)) == 0; }
        public bool AutoExtinction { get => (Status & (1 << 1)) == 0; }
        /// <summary>
        /// An active flag shows DarkRed, an inactive one White.
        /// </summary>
        public Color ExtinctionColor { get => !Extinction ? Color.White : Color.DarkRed; }
        public Color ManualExtinctionColor { get => !ManualExtinction ? Color.White : Color.DarkRed; }
        public Color AutoExtinctionColor { get => !AutoExtinction ? Color.White : Color.DarkRed; }
        public ICommand ToggleExtinctionCommand { get; private set; }
        public ICommand ToggleManualExtinctionCommand { get; private set; }
        public ICommand ToggleAutoExtinctionCommand { get; private set; }

        public FireExtinguisherVM(FireExtinguisher ext, FirePanelVM panelVM)
        {
            this.extinguisher = ext;
            this.ParentPanel = panelVM;

            // The parameter picks the request: null toggles from the current flag (on sends
            // EXCLUDE, off sends INCLUDE), false sends EXCLUDE and true sends INCLUDE.
            this.ToggleExtinctionCommand = new AsyncCommand<bool?>(
                async (s) =>
                {
                    // The check runs before IsBusy is set, so a disabled system shows the message
                    // without blocking later attempts.
                    if (!ParentPanel.ParentSystem.CanExcludeExtinguisher)
                    {
                        OnVMMessage(ViewMessage.ERROR, LocalizationWorker._("SystemOpeNotEnabled"));
                        return;
                    }
                    this.IsBusy = true;
                    // HierarchyIds yields the system, panel and extinguisher ids in that order for
                    // the API call.
                    var (systemId, panelId, extinguisherId) = this.extinguisher.HierarchyIds;
                    var (hdr, success) = await App.API.FireSetObjectStatusAsync(systemId, panelId, FireItem.EXTINCTION, extinguisherId, FireObjectOperation.EXTINCTION, !s.HasValue ? this.Extinction ?
                            FireObjectValue.EXCLUDE : FireObjectValue.INCLUDE : !s.Value ?
                            FireObjectValue.EXCLUDE : FireObjectValue.INCLUDE);
                    // A failed header reports its own ErrMsg; only a successful header with a
                    // false result gets the generic OperationFailed text.
                    if (!hdr.Successful)
                    {
                        OnVMMessage(ViewMessage.ERROR, hdr.ErrMsg);
                    }
                    else if (!success)
                    {
                        OnVMMessage(ViewMessage.ERROR, LocalizationWorker._("OperationFailed"));
                    }
                    // Busy is cleared here only on failure; success leaves it set, so CanExecute
                    // stays false until Invalidate clears it.
                    if (!hdr.Successful || !success)
                        this.IsBusy = false;
                },
                (o) => !IsBusy
            );

            // Same flow as ToggleExtinctionCommand, but it sends EXTINCTION_MANUAL and toggles
            // from ManualExtinction.
            this.ToggleManualExtinctionCommand = new AsyncCommand<bool?>(
                async (s) =>
                {
                    if (!ParentPanel.ParentSystem.CanExcludeExtinguisher)
                    {
                        OnVMMessage(ViewMessage.ERROR, LocalizationWorker._("SystemOpeNotEnabled"));
                        return;
                    }
                    this.IsBusy = true;
                    var (systemId, panelId, extinguisherId) = this.extinguisher.HierarchyIds;
                    var (hdr, success) = await App.API.FireSetObjectStatusAsync(systemId, panelId, FireItem.EXTINCTION, extinguisherId, FireObjectOperation.EXTINCTION_MANUAL, !s.HasValue ?
                        (this.ManualExtinction ? FireObjectValue.EXCLUDE : FireObjectValue.INCLUDE) : !s.Value ?
                        FireObjectValue.EXCLUDE : FireObjectValue.INCLUDE);
                    if (!hdr.Successful)
                    {
                        OnVMMessage(ViewMessage.ERROR, hdr.ErrMsg);
                    }
                    else if (!success)
                    {
                        OnVMMessage(ViewMessage.ERROR, LocalizationWorker._("OperationFailed"));
                    }
                    if (!hdr.Successful || !success)
                        this.IsBusy = false;
                },
                (o) => !IsBusy
            );

            // Same flow again for EXTINCTION_AUTO, toggling from AutoExtinction.
            this.ToggleAutoExtinctionCommand = new AsyncCommand<bool?>(
                async (s) =>
                {
                    if (!ParentPanel.ParentSystem.CanExcludeExtinguisher)
                    {
                        OnVMMessage(ViewMessage.ERROR, LocalizationWorker._("SystemOpeNotEnabled"));
                        return;
                    }
                    this.IsBusy = true;
                    // SetProperty has already raised IsBusy if the value changed, so this raises
                    // it a second time.
                    OnPropertyChanged(nameof(IsBusy));
                    var (systemId, panelId, extinguisherId) = this.extinguisher.HierarchyIds;
                    var (hdr, success) = await App.API.FireSetObjectStatusAsync(systemId, panelId, FireItem.EXTINCTION, extinguisherId, FireObjectOperation.EXTINCTION_AUTO, !s.HasValue ?
                        (this.AutoExtinction ? FireObjectValue.EXCLUDE : FireObjectValue.INCLUDE) : !s.Value ?
                        FireObjectValue.EXCLUDE : FireObjectValue.INCLUDE);
                    if (!hdr.Successful)
                    {
                        OnVMMessage(ViewMessage.ERROR, hdr.ErrMsg);
                    }
                    else if (!success)
                    {
                        OnVMMessage(ViewMessage.ERROR, LocalizationWorker._("OperationFailed"));
                    }
                    if (!hdr.Successful || !success)
                        this.IsBusy = false;
                },
                (o) => !IsBusy
            );
        }

        /// <summary>
        /// Raises notifications for every derived flag, color, fault and state property, then sets
        /// IsBusy false, which ends the busy period of a command that succeeded.
        /// </summary>
        public void Invalidate()
        {
            OnPropertyChanged(nameof(Extinction));
            OnPropertyChanged(nameof(ExtinctionColor));
            OnPropertyChanged(nameof(ManualExtinction));
            OnPropertyChanged(nameof(ManualExtinctionColor));
            OnPropertyChanged(nameof(AutoExtinction));
            OnPropertyChanged(nameof(AutoExtinctionColor));
            OnPropertyChanged(nameof(Fault));
            OnPropertyChanged(nameof(CurrentState));
            OnPropertyChanged(nameof(CurrentStateLabel));
            OnPropertyChanged(nameof(CurrentStateColor));
            IsBusy = false;
        }
    }
}
