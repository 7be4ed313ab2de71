/*
 * Presents and controls the dialer of one fire panel. It keeps three flags for alarm, fault and
 * other calls, each true when that sector's bit in the parent panel's DiallerCallDisabled mask is
 * clear. The commands send poll and call-exclusion requests through App.API. ActivateVM subscribes
 * to dialer WebSocket messages that update the flags and fault state, and DeactivateVM removes
 * that subscription. RequestPollCommand and the message handler share the polling flag: while a
 * poll is pending, ALERT messages are ignored and the next EVENT message ends the poll.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Input;
using Xamarin.Forms;
using PriviRo.Helpers;
using PriviRo.Controls;
using PriviRo.Extensions;
using PriviRo.Models;
using SellaNex;
using SellaNex.Data;

namespace PriviRo.ViewModels
{
    public class DialerVM : ABaseViewModel
    {
        #region private members

        /// <summary>
        /// True means calls of that sector are enabled; the values come from the panel bitmask or
        /// from ALERT messages.
        /// </summary>
        private Boolean _alarmCalls;
        private Boolean _faultCalls;
        private Boolean _otherCalls;
        /// <summary>
        /// Set only between ActivateVM and DeactivateVM, so the subscription is not added twice;
        /// the delayed re-poll also checks it.
        /// </summary>
        private Boolean appeared = false;
        /// <summary>
        /// Set by RequestPollCommand and cleared by the first EVENT message or by the timeout
        /// timer, whichever comes first.
        /// </summary>
        private Boolean polling = false;

        #endregion

        #region commands

        public ICommand RequestPollCommand { get; private set; }

        #endregion

        #region public properties

        public Boolean AlarmCalls { get => _alarmCalls; set { _alarmCalls = value; OnPropertyChanged(nameof(AlarmCalls)); } }

        public Boolean FaultCalls { get => _faultCalls; set { _faultCalls = value; OnPropertyChanged(nameof(FaultCalls)); } }

        public Boolean OtherCalls { get => _otherCalls; set { _otherCalls = value; OnPropertyChanged(nameof(OtherCalls)); } }

        /// <summary>
        /// Looks only at GSM and PSTN, while CurrentFaults also lists GPRS.
        /// </summary>
        public Boolean Fault { get => ParentPanel!.FaultGSM || ParentPanel!.FaultPSTN; }

        /// <summary>
        /// Keys are added in a fixed order; with GSM and GPRS faults set the result is "FaultGSM,
        /// FaultGPRS", and with no fault it is an empty string.
        /// </summary>
        public String CurrentFaults {
            get {
                List<String> faults = new List<String>();
                if (ParentPanel!.FaultGSM) { faults.Add("FaultGSM"); }
                if (ParentPanel!.FaultPSTN) { faults.Add("FaultPSTN"); }
                if (ParentPanel!.FaultGPRS) { faults.Add("FaultGPRS"); }
                return String.Join(", ", faults);
            }
        }

        /// <summary>
        /// A null address means all three flags were reloaded; 0, 1 and 2 name the alarm, fault and
        /// other sectors, the same indices the stop commands send.
        /// </summary>
        public delegate void Completed(Int32? address = null);
        public event Completed? EventComplete;

        public FirePanelVM ParentPanel { get; private set; }

        public ICommand StopAlarmCallsCommand { get; private set; }

        public ICommand StopFaultCallsCommand { get; private set; }

        public ICommand StopOtherCallsCommand { get; private set; }

        public ICommand StopAllCallsCommand { get; private set; }

        #endregion

        #region construction

        public DialerVM(FirePanelVM panelVM) : base()
        {
            ParentPanel = panelVM;

			// Asks for a status update and then a dialer object update, leaving IsBusy set; it is
			// cleared by the EVENT handler in ActivateVM or by this one-shot timer after
			// App.WAITPOLLBEFORECANCEL seconds.
			RequestPollCommand = new AsyncCommand(
				async () =>
				{
                    IsBusy = true;
                    polling = true;
                    _ = await App.API.RequestPollAsync(ParentPanel.ParentSystem.Id, PollType.STATUS_UPDATE, ParentPanel.Id);
                    _ = await App.API.RequestPollAsync(ParentPanel.ParentSystem.Id, PollType.FIRE_OBJECT_UPDATE, ParentPanel.Id, FireItem.DIALER);
                    Device.StartTimer(TimeSpan.FromSeconds(App.WAITPOLLBEFORECANCEL), () => {
                        if (polling)
                        {
                            IsBusy = polling = false;
                            return false;
                        }
                        else
                        {
                            return false;
                        }
                    });
                    return;
                },
				s => !IsBusy
			);

			// A null parameter toggles from the current flag, and true or false forces INCLUDE or
			// EXCLUDE; with AlarmCalls true and null, EXCLUDE is sent. The flag itself is not
			// changed here, only by a later ALERT message.
			StopAlarmCallsCommand = new AsyncCommand<Boolean?>(
				async s => {
                    // Checked before any request, so nothing is sent when the system does not
                    // allow dialer exclusion.
                    if (!ParentPanel.ParentSystem.CanExcludeDialer)
                    {
                        OnVMMessage.Invoke(ViewMessage.ERROR, "SystemOpeNotEnabled"._());
                        return;
                    }
                    var (reply, successful) = await App.API.FireSetObjectStatusAsync(ParentPanel.ParentSystem.Id, ParentPanel.Id, FireItem.DIALER, 0, FireObjectOperation.CALLS_EXCLUSION, (s == null ? (AlarmCalls ? FireObjectValue.EXCLUDE : FireObjectValue.INCLUDE) : (s.Value ? FireObjectValue.INCLUDE : FireObjectValue.EXCLUDE)));
                    // Both checks run, so a failed reply can show two error messages.
                    if (!reply.Successful) { OnVMMessage.Invoke(ViewMessage.ERROR, reply.ErrMsg); }
                    if (!successful) { OnVMMessage.Invoke(ViewMessage.ERROR, "OperationFailed"._()); }
                    return;
                },
				s => !IsBusy
			);

			// Same toggle rule as the alarm command, for sector index 1 and the FaultCalls flag.
			StopFaultCallsCommand = new AsyncCommand<Boolean?>(
				async s => {
                    if (!ParentPanel.ParentSystem.CanExcludeDialer)
                    {
                        OnVMMessage.Invoke(ViewMessage.ERROR, "SystemOpeNotEnabled"._());
                        return;
                    }
                    var (reply, successful) = await App.API.FireSetObjectStatusAsync(ParentPanel.ParentSystem.Id, ParentPanel.Id, FireItem.DIALER, 1, FireObjectOperation.CALLS_EXCLUSION, (s == null ? (FaultCalls ? FireObjectValue.EXCLUDE : FireObjectValue.INCLUDE) : (s.Value ? FireObjectValue.INCLUDE : FireObjectValue.EXCLUDE)));
                    if (!reply.Successful) { OnVMMessage.Invoke(ViewMessage.ERROR, reply.ErrMsg); }
                    if (!successful) { OnVMMessage.Invoke(ViewMessage.ERROR, "OperationFailed"._()); }
                    return;
                },
				s => !IsBusy
			);

            // Same toggle rule, for sector index 2 and the OtherCalls flag.
            StopOtherCallsCommand = new AsyncCommand<Boolean?>(
				async s => {
                    if (!ParentPanel.ParentSystem.CanExcludeDialer)
                    {
                        OnVMMessage.Invoke(ViewMessage.ERROR, "SystemOpeNotEnabled"._());
                        return;
                    }
                    var (reply, successful) = await App.API.FireSetObjectStatusAsync(ParentPanel.ParentSystem.Id, ParentPanel.Id, FireItem.DIALER, 2, FireObjectOperation.CALLS_EXCLUSION, (s == null ? (OtherCalls ? FireObjectValue.EXCLUDE : FireObjectValue.INCLUDE) : (s.Value ? FireObjectValue.INCLUDE : FireObjectValue.EXCLUDE)));
                    if (!reply.Successful) { OnVMMessage.Invoke(ViewMessage.ERROR, reply.ErrMsg); }
                    if (!successful) { OnVMMessage.Invoke(ViewMessage.ERROR, "OperationFailed"._()); }
                    return;
                },
				s => !IsBusy
			);

            // IsBusy disables every command's CanExecute during the request; success needs both
            // the reply and the operation result, and a reply error message comes before the
            // generic one.
            StopAllCallsCommand = new AsyncCommand(
				async delegate {
                    IsBusy = true;
					var (reply, successful) = await App.API.FireSetObjectStatusAsync(ParentPanel.ParentSystem.Id, ParentPanel.Id, FireItem.DIALER, 0, FireObjectOperation.STOP_CALLS, FireObjectValue.CALL_ALL);
					if (reply.Successful & successful) { OnVMMessage.Invoke(ViewMessage.SUCCESS, "AllCallsStopped"._()); }
					else if (!reply.Successful) { OnVMMessage.Invoke(ViewMessage.ERROR, reply.ErrMsg); }
					else { OnVMMessage.Invoke(ViewMessage.ERROR, "CannotExecOpe"._()); }
					IsBusy = false;
					return;
				},
				s => !IsBusy
			);
		}

        #endregion

        #region methods

        /// <summary>
        /// Loads the flags from the bitmask, for example an ALARM bit that is set gives AlarmCalls
        /// false, then notifies with no address and subscribes.
        /// </summary>
        public void ActivateVM()
        {
            if (!appeared)
            {
                AlarmCalls = ((ParentPanel!.DiallerCallDisabled & (Byte)DiallerCallSector.ALARM) == 0);
                FaultCalls = ((ParentPanel!.DiallerCallDisabled & (Byte)DiallerCallSector.FAULT) == 0);
                OtherCalls = ((ParentPanel!.DiallerCallDisabled & (Byte)DiallerCallSector.INFO) == 0);
                EventComplete?.Invoke();
                MessagingCenter.Subscribe<SystemsVM, WSResponse>(
                    this, App.MSG_WS_DIALER_RESPONSE, (sender, response) =>
                    {
                        // Drops messages that belong to another system.
                        if (response.Data.Device_Id != ParentPanel!.ParentSystem.Id) { return; }
                        // An ALERT sets the matching flag to IsRestore and passes that sector's
                        // index to EventComplete.
                        if (response.Type == WSResponseType.ALERT && !polling)
                        {
                            if (response.Data.Payload.IsAlarmDialer)
                            {
                                AlarmCalls = response.Data.IsRestore;
                                EventComplete?.Invoke(0);
                            }
                            else if (response.Data.Payload.IsFaultDialer)
                            {
                                FaultCalls = response.Data.IsRestore;
                                EventComplete?.Invoke(1);
                            }
                            else if (response.Data.Payload.IsInfoDialer)
                            {
                                OtherCalls = response.Data.IsRestore;
                                EventComplete?.Invoke(2);
                            }
                            OnPropertyChanged(nameof(Fault));
                            OnPropertyChanged(nameof(CurrentFaults));                        
                            // After two seconds it polls again, but only if the view model is
                            // still active at that time.
                            if (response.Data.IsFaultyCategory && !polling) { _ = Task.Run(async () => { await Task.Delay(2000); if (appeared) { await ((AsyncCommand)RequestPollCommand).ExecuteAsync(); } }); }
                        }
                        else if (response.Type == WSResponseType.EVENT && polling)
                        {
                            // The EVENT that ends a poll reloads all flags from the panel bitmask
                            // and notifies with no address.
                            polling = false;
                            AlarmCalls = ((ParentPanel!.DiallerCallDisabled & (Byte)DiallerCallSector.ALARM) == 0);
                            FaultCalls = ((ParentPanel!.DiallerCallDisabled & (Byte)DiallerCallSector.FAULT) == 0);
                            OtherCalls = ((ParentPanel!.DiallerCallDisabled & (Byte)DiallerCallSector.INFO) == 0);
                            EventComplete?.Invoke();
                            OnPropertyChanged(nameof(Fault));
                            OnPropertyChanged(nameof(CurrentFaults));
                            // Clears the busy state set by RequestPollCommand; because polling is
                            // already false, the pending timer then changes nothing.
                            IsBusy = false;
                        }
                    });
                appeared = true;
            }
        }

        /// <summary>
        /// Safe to call repeatedly; it unsubscribes only if ActivateVM subscribed.
        /// </summary>
        public void DeactivateVM()
        {
            if (appeared)
            {
                MessagingCenter.Unsubscribe<SystemsVM, WSResponse>(this, App.MSG_WS_DIALER_RESPONSE);
                appeared = false;
            }
            return;
        }

        #endregion
    }
}
