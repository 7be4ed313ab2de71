/*
 * Exposes one fire-panel zone model to the view, reading its values straight from the wrapped zone
 * and raising change notifications when its status is written. Every status setter ends in
 * Invalidate, which re-notifies all status-derived properties and clears IsBusy. The two commands
 * send bypass or test requests to App.API, addressed by ids captured at construction, and clear
 * IsBusy themselves only when a request fails.
 */
using System;
using System.Threading.Tasks;
using System.Collections.Generic;

using System.Windows.Input;
using Xamarin.Forms;

using PriviRo.ViewModels;
using SellaNex;
using System.Runtime.CompilerServices;
using PriviRo.Helpers;
using PriviRo.Extensions;

using System.Linq;
using SellaNex.Data;

namespace PriviRo.ViewModels
{
    public class FireZoneVM : ABaseViewModel
    {
        /// <summary>
        /// Read by every pass-through property; the constructor dereferences it at once, so a null
        /// zone fails there.
        /// </summary>
        FireZone zone; // actual object

        private bool _inhibitMapJump;

        /// <summary>
        /// Address for both API calls, copied once from HierarchyIds, so later changes to the
        /// model's ids do not redirect requests.
        /// </summary>
        private readonly uint systemId, panelId, zoneId; // private class fields

        public FirePanelVM ParentPanel { get; private set; }  // parenting VM

        public uint Id { get => zone.Id; }
        public ulong UId { get => zone.UId; }
        public string Name { get => zone.Name; }

        /// <summary>
        /// Setting this property will automatically issue the command to change bypass status
        /// </summary>
        public bool Bypassed { get => zone.Bypassed; set { zone.Bypassed = value; Invalidate(); } }
        public bool Fault { get => zone.FaultStatus; set { zone.FaultStatus = value; Invalidate(); } }
        /// <summary>
        /// Setting this property will automatically issue the command to change test status
        /// </summary>
        public bool Test { get => zone.Test; set { zone.Test = value; Invalidate(); } }
        public int AlarmStatus { get => zone.AlarmStatus; set { zone.AlarmStatus = value; Invalidate(); } }
        /// <summary>
        /// Derived from AlarmStatus: 1 makes only Warning true, 2 only Prealarm, 3 only Alarm, and
        /// any other value leaves all three false.
        /// </summary>
        public bool Warning { get => AlarmStatus == 1; }
        public bool Prealarm { get => AlarmStatus == 2; }
        public bool Alarm { get => AlarmStatus == 3; }
        public bool SelectedForWalktest { get; set; }

        public FireItemState CurrentState => zone.CurrentState;
        /// <summary>
        /// Plan points connected to this zone
        /// </summary>
        public List<FirePoint> Points { get => zone.Points; set { zone.Points = value; OnPropertyChanged("Points"); } }

        /// <summary>
        /// Notifies all status properties together, including the derived ones, because one model
        /// change can alter several; Name, Points and HasCamera are not re-notified here.
        /// </summary>
        public void Invalidate() // view property notifications
        {
            OnPropertyChanged(nameof(Bypassed));
            OnPropertyChanged(nameof(Fault));
            OnPropertyChanged(nameof(Test));
            OnPropertyChanged(nameof(AlarmStatus));
            OnPropertyChanged(nameof(Warning));
            OnPropertyChanged(nameof(Prealarm));
            OnPropertyChanged(nameof(Alarm));
            OnPropertyChanged(nameof(CurrentState));

            // Clearing busy here is what ends a successful bypass command, which leaves IsBusy set
            // after its request.
            IsBusy = false;
        }

        public bool InhibitMapJump 
        {
            get => _inhibitMapJump;
            set 
            {
                _inhibitMapJump = value;
                OnPropertyChanged(nameof(InhibitMapJump));
                // CanMapJump is computed from this flag, so its bindings must be told as well.
                OnPropertyChanged(nameof(CanMapJump));
            }
        }

        public bool CanMapJump => ParentPanel.ParentSystem.HasMaps && !InhibitMapJump;

        public bool HasCamera => zone.HasCamera;

        public bool ProperZone => zone.UId != UInt64.MaxValue;


        public ICommand ChangeBypassedCommand { get; private set; }
        public ICommand ChangeTestCommand { get; private set; }

        //
        // Constructor

        public FireZoneVM(FireZone zon, FirePanelVM parentVM )
        {
            zone = zon;
            (systemId, panelId, zoneId) = zone.HierarchyIds;
            ParentPanel = parentVM;

            // The optional argument is the desired bypass state, and null toggles the current one.
            // Example: Bypassed true with a null argument sends INCLUDE, and an argument of true
            // sends EXCLUDE.
            ChangeBypassedCommand = new AsyncCommand<bool?>(async (s) =>
            {
                if (!ParentPanel.ParentSystem.CanExclude)
                {
                    OnVMMessage(ViewMessage.ERROR, "SystemOpeNotEnabled"._());
                    return;
                }

                IsBusy = true;
               (ReplyHeader result, bool retValue) = await App.API.FireSetObjectStatusAsync(
                   systemId, panelId,
                FireItem.ZONE, zoneId,
                FireObjectOperation.EXCLUSION,
                (s == null ? Bypassed : !(bool)s) ? FireObjectValue.INCLUDE : FireObjectValue.EXCLUDE
               ); // requests to switch zone bypass from cloud

                if (!result.Successful)
                {
                    OnVMMessage(ViewMessage.ERROR, result.ErrMsg);
                }
                else if (!retValue)
                {
                    OnVMMessage(ViewMessage.ERROR, "OperationFailed"._());
                }

                // On success IsBusy stays true, keeping the command disabled until a status setter
                // calls Invalidate.
                if (!result.Successful || !retValue)
                    IsBusy = false;

            }, (o) => !IsBusy);

            // The argument is again the desired state and null toggles. Example: an argument of
            // true calls SetTestAsync(true) and sends START_TEST.
            ChangeTestCommand = new AsyncCommand<bool?>(async (s) =>
            {

                IsBusy = true;
                if (!await SetTestAsync(!(s == null ? Test : !(bool)s))) IsBusy = false;

            }, (o) => !IsBusy);

        }

        /// <summary>
        /// Does not touch IsBusy; returns true only when the reply succeeded and the returned flag
        /// is true.
        /// </summary>
        public async Task<bool> SetTestAsync(bool val)
        { 
            // Checked before any request, so a disabled system makes no API call and returns
            // false, letting the caller clear IsBusy.
            if (!ParentPanel.ParentSystem.CanTest) 
            { 
                OnVMMessage(ViewMessage.ERROR, "SystemOpeNotEnabled"._());
                return false;
            }

            (ReplyHeader result, bool retValue) = await App.API.FireSetObjectStatusAsync(
                    systemId, panelId,
                    FireItem.ZONE, zoneId,
                    FireObjectOperation.TEST, val ? FireObjectValue.START_TEST : FireObjectValue.END_TEST
                ); 

            if (!result.Successful)
            {
                OnVMMessage(ViewMessage.ERROR, result.ErrMsg);
            }
            else if (!retValue)
            {
                OnVMMessage(ViewMessage.ERROR, "OperationFailed"._());
            }

            return result.Successful && retValue;
        }

    }
}
