/*
 * Wraps one fire loop model for the UI: its data is exposed as read-through properties, and
 * setting its bypass or fault state raises change notifications. ChangeBypassedCommand sends an
 * include or exclude request for the loop to App.API, addressed by the loop's hierarchy ids and
 * Address. On success it leaves IsBusy set, and only Invalidate clears it, so the command stays
 * disabled until Invalidate runs.
 */
using System;
using System.Windows.Input;
using SellaNex.Data;
using PriviRo.Extensions;
using PriviRo.Helpers;

namespace PriviRo.ViewModels
{
    public class FireLoopVM : ABaseViewModel
    {
        private SellaNex.Data.FireLoop loop;
        public FirePanelVM ParentPanel { get; private set; }

        public uint Id => loop.Id;
        public ulong UId => loop.UId;
        /// <summary>
        /// Only loops that are not actable get a one-based suffix: a loop named Loop with
        /// LoopTypeIdx.Item2 of 2 reads "Loop #3".
        /// </summary>
        public string Name => Actable ? loop.Name : (loop.Name + " #" + (loop.LoopTypeIdx.Item2 + 1).ToString());
        public SellaNex.Data.FirePoint[] Points => loop.Points;
        public uint Address => loop.Address;

        public bool Bypassed
        {
            get => loop.Bypassed;
            set { loop.Bypassed = value; Invalidate(); }
        }

        public bool Fault
        {
            get => loop.FaultStatus;
            set { loop.FaultStatus = value; Invalidate(); }
        }

        public bool Actable => loop.Type == 0;

        public SellaNex.FireItemState CurrentState => loop.CurrentState;

        public void Invalidate()
        {
            OnPropertyChanged("Bypassed");
            OnPropertyChanged("Fault");
            OnPropertyChanged("CurrentState");
            IsBusy = false;
        }

        public ICommand ChangeBypassedCommand { get; private set; }

        public FireLoopVM(SellaNex.Data.FireLoop lop, FirePanelVM panelVM)
        {
            this.loop = lop;
            this.ParentPanel = panelVM;

            this.ChangeBypassedCommand = new AsyncCommand<bool?>(async (s) =>
            {
                // This check returns before IsBusy is set, so a refused request leaves the command
                // enabled.
                if (!ParentPanel.ParentSystem.CanExclude)
                {
                    OnVMMessage(ViewMessage.ERROR, "SystemOpeNotEnabled"._());
                    return;
                }

                IsBusy = true;
                var pids = loop.HierarchyIds;
                // A null argument toggles the current state, so a bypassed loop sends INCLUDE. A
                // value of true sends EXCLUDE and false sends INCLUDE.
                var (msg, res) = await App.API.FireSetObjectStatusAsync(pids.Item1, pids.Item2, SellaNex.FireItem.LOOP, this.Address, SellaNex.FireObjectOperation.EXCLUSION, 
                    (s == null ? this.Bypassed : !s.Value) ? SellaNex.FireObjectValue.INCLUDE : SellaNex.FireObjectValue.EXCLUDE);
                if (!msg.Successful)
                    OnVMMessage(ViewMessage.ERROR, msg.ErrMsg);
                else if (!res)
                    OnVMMessage(ViewMessage.ERROR, "OperationFailed"._());

                if (!msg.Successful || !res)
                    IsBusy = false;
            }, (s) => !IsBusy);
        }
    }
}
