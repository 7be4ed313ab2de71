/*
 * Wraps a FireSystem model so the UI can bind to it. Most getters read straight through to the
 * wrapped model, and setters write back to it and raise change notifications. Commands call
 * App.API to send control events, fetch counters, unbind the system or set a coil, and report the
 * outcome through OnVMMessage. Lookups of panels' zones, loops and points work only after
 * SystemsVM has deep-loaded the system. SimpleFireSystemVM is a lighter wrapper that exposes only
 * an editable id, name and customer id.
 */
using System;
using System.Linq;
using System.Reflection;
using System.Windows.Input;
using System.Threading.Tasks;
using PriviRo.Helpers;
using SellaNex;
using SellaNex.Data;
using PriviRo.Extensions;
using Xamarin.Forms;

namespace PriviRo.ViewModels
{
    public class FireSystemVM : ABaseViewModel
    {
        /// <summary>
        /// The wrapped model that nearly every property reads from. ReplaceSystem swaps it, so
        /// getters must not cache values taken from an earlier instance.
        /// </summary>
        FireSystem system;

        public uint Id { get => system.Id; }
        /// <summary>
        /// A null CustomerId on the model reads as 0, but the setter writes the value as given, so
        /// assigning 0 stores 0 rather than null.
        /// </summary>
        public uint CustomerId { get => system.CustomerId ?? 0; set { system.CustomerId = value; OnPropertyChanged(nameof(CustomerId)); } }

        new public string Name { get => system.Name; }

        public FirePanel[] Panels
        {
            get => system.Panels;
            // Unlike most setters here, this one raises no change notification;
            // ReplaceSystemPreservingHierarchy relies on it to put the previous panel array back.
            set => system.Panels = value;
        }
        /// <summary>
        /// Counter slots map as: counter_1 is alarm, counter_2 is fault, counter_0 is test,
        /// counter_3 is maintenance and counter_4 is cloud. UpdateCountersCommand copies the slots
        /// with this same mapping, so both places must change together.
        /// </summary>
        public int AlarmCounter { get => (int)system.counter_1; }
        public int FaultCounter { get => (int)system.counter_2; }
        public int TestCounter { get => (int)system.counter_0; }
        public int MaintenanceCounter { get => (int)system.counter_3; }
        public int CloudCounter { get => (int)system.counter_4; }

        public ulong PanelGwId { get => system.PanelGwId; }
        public string SerialNumber { 
            get => system.SerialNumber; 
            set 
            { 
                system.SerialNumber = value; 
                OnPropertyChanged(nameof(SerialNumber)); 
            } 
        }
        public DateTime EnrollDate { 
            // The explicit cast means the model's EnrollDate must hold a DateTime value whenever
            // this getter is read.
            get => (DateTime) system.EnrollDate; 
            set 
            {
                system.EnrollDate = value; 
                OnPropertyChanged(nameof(EnrollDate)); 
            }
        }
        public DateTime? LastReportDate { 
            get => system.LastReportDate;
            set
            {
                system.LastReportDate = value; 
                OnPropertyChanged(nameof(LastReportDate));
            }
        }

        public string ModelFamilyVersion { get => system.ModelFamily + " " + system.ModelNumber; }
        /// <summary>
        /// This flag gates UpdateCountersCommand: a fetch runs only while it is true, and it is
        /// cleared only after a successful fetch.
        /// </summary>
        public bool CountersInvalidated { 
            get => _countersInvalidated;
            set
            {
                _countersInvalidated = value;
                OnPropertyChanged(nameof(CountersInvalidated));
            }
        }
        bool _countersInvalidated;

        public bool IsOnline { get => system.IsOnline; }
        public int NetworkStatus { 
            get => system.NetworkStatus; 
            set
            {
                // IsOnline, OnlineString and OnlineColor all depend on the model's online state,
                // so they are notified too and bindings re-read them after a status change.
                system.NetworkStatus =  value;

                OnPropertyChanged(nameof(NetworkStatus));
                OnPropertyChanged(nameof(IsOnline));
                OnPropertyChanged(nameof(OnlineString));
                OnPropertyChanged(nameof(OnlineColor));
            }
        }
        public ulong MapChecksum {  get => system.MapChecksum; }
        public bool HasMaps {  get => system.HasMaps; }
        public string OnlineString
        {
            get
            {
                // An offline system shows its name followed by a space and the localized offline
                // tag; an online system shows the bare name.
                if (!IsOnline) return $"{Name} {LocalizationWorker._("SystemOfflineTag")}";
                else return Name;
            }
        }
        public Color OnlineColor { 
            get
            {
                if (IsOnline) return Color.Green;
                else return Color.DarkRed;
            }
        }
        public bool CanReset { get => system.CanReset; }
        public bool CanSilence { get => system.CanSilence; }
        public bool CanExclude { get => system.CanExclude; }
        public bool CanTest { get => system.CanTest; }
        public bool CanExcludeDialer { get => system.CanExcludeDialer; }
        public bool CanExcludeExtinguisher { get => system.CanExcludeExtinguisher; }
        public bool CanActivate { get => system.CanActivate; }
        /// <summary>
        /// Set to true for the duration of LoadSystemData and UnloadSystemData.
        /// </summary>
        bool _IsRefreshing = false;
        public bool IsRefreshing
        {
            get => _IsRefreshing;
            set
            {
                _IsRefreshing = value;
                OnPropertyChanged(nameof(IsRefreshing));
            }
        }

        bool _innerCRCChanged = false;
        /// <summary>
        /// This class only stores and notifies this flag; it is set from outside.
        /// </summary>
        public bool InnerCRCChanged {
            get => _innerCRCChanged;
            set
            {
                _innerCRCChanged = value;
                OnPropertyChanged(nameof(InnerCRCChanged));
            }
        }
        public bool HasCfgReadError { get => system.HasReadCfgError; }
        /// <summary>
        /// A CmdVersion of 4 or more enables snapshots; 3 gives false.
        /// </summary>
        public bool IsFWSnapshotCapable { get => system.CmdVersion > 3; }

        /// <summary>
        /// Returns null unless SystemsVM reports this system as deep-loaded, where both a null and
        /// a false answer count as not loaded. The uid is split into a panel id plus indices for
        /// the item's kind. The panel is then matched by Id, and its zone, loop or point is matched
        /// in turn. Any missing link along the chain gives null through the null-conditional
        /// operators, and so does an unhandled FireItem. The result is returned as object, so
        /// callers must cast it.
        /// </summary>
        public object GetSystemEntityByUId(FireItem itemType, ulong uid)
        {
            var loaded = SystemsVM.Instance.IsSystemDeeplyLoaded(Id);
            if (!loaded.HasValue || !loaded.Value) 
                return null;
            
            uint panelId;
           
            switch (itemType)
            {
                //points are of 'loop types', e.g. CO, heat, ...
                case FireItem.POINT:
                    {
                        // A point uid also carries the index of its loop, so the lookup goes from
                        // panel to loop to point. If no loop matches, control breaks out to the
                        // final return null.
                        var (_, thisPanelId, loopTypeIdx, entity) = SellaNexHelper.DecomposePointUId(uid);
                        panelId = thisPanelId;
                        var loop = Panels?.FirstOrDefault((FirePanel panel) => panel.Id == panelId)?.Loops?.FirstOrDefault(loop => loop.Id == loopTypeIdx);
                        if (loop != null)
                            return loop.Points?.FirstOrDefault((FirePoint point) => point.Id == entity);
                        else break;
                    }
                case FireItem.ZONE:
                    {
                        var (_, thisPanelId, entity) = SellaNexHelper.DecomposeZoneUId(uid);
                        panelId = thisPanelId;
                        return Panels?.FirstOrDefault((FirePanel panel) => panel.Id == panelId)?.Zones?.FirstOrDefault((FireZone zone) => zone.Id == entity);
                    }
                case FireItem.LOOP:
                    {
                        var (_, thisPanelId, entity) = SellaNexHelper.DecomposeLoopUId(uid);
                        panelId = thisPanelId;
                        return Panels?.FirstOrDefault((FirePanel panel) => panel.Id == panelId)?.Loops?.FirstOrDefault((FireLoop loop) => loop.Id == entity);
                    }
                default: break;
            }

            return null;
        }

        /// <summary>
        /// Keeps the panel hierarchy that was already loaded when a refreshed model arrives. The
        /// current panels are captured, the model is swapped without unloading, and the old array
        /// is written into the new model. The swap raises its notifications before that restore,
        /// and the Panels setter raises none.
        /// </summary>
        public void ReplaceSystemPreservingHierarchy(FireSystem updatedSystem)
        {
            var panels = Panels;
            ReplaceSystem(updatedSystem, false);
            Panels = panels;
        }

        public void ReplaceSystem(FireSystem updatedSystem, bool unloading)
        {
            // When unloading is true, the deep-loaded data is dropped through SystemsVM before the
            // old model is discarded.
            if (unloading) UnloadSystemData();
            system = updatedSystem;
            // Raises a change for every public instance property declared directly on the runtime
            // type, so every binding re-reads from the new model.
            foreach (var prop in this.GetType().GetProperties(BindingFlags.DeclaredOnly | BindingFlags.Instance | BindingFlags.Public))
                OnPropertyChanged(prop.Name);
        }
        #region Commands
        public ICommand UpdateCountersCommand { get; private set; }

        public ICommand ResetCommand { get; private set; }
        public ICommand SilenceCommand { get; private set; }
        public ICommand ReleaseCommand { get; private set; }
        public ICommand SilenceBuzzerCommand { get; private set; }

        public ICommand SetCoilCommand { get; private set; }
        #endregion

        /// <summary>
        /// Recomputed on every read; ToggleFavoriteCommand raises its change notification after
        /// toggling.
        /// </summary>
        public bool IsFavorite => FavoriteSystemVM.IsFavorite(Id, App.CurrentUser.Id);
        public ICommand UnbindCommand { get; private set; }
        public ICommand ToggleFavoriteCommand { get; private set; }

        public async Task LoadSystemData()
        {
            IsRefreshing = true;
            await SystemsVM.Instance.DeepLoadSystem(Id);
            IsRefreshing = false;
        }

        public void UnloadSystemData()
        {
            IsRefreshing = true;
            SystemsVM.Instance.DeepUnloadSystem(Id);
            IsRefreshing = false;
        }

        public FireSystemVM(FireSystem sys)
        {
            system = sys;

            // The four event commands share one pattern. IsBusy disables them while a request is
            // in flight, and the outcome goes out as a success or error message. Release and
            // SilenceBuzzer are gated on CanSilence, the same as Silence.
            ResetCommand = new AsyncCommand(async () =>
            {
                IsBusy = true;
                var (header, _) = await App.API.FireSaveEventAsync(Id, SaveEventType.RESET);
                if (!header.Successful) OnVMMessage(ViewMessage.ERROR, header.ErrMsg);
                else OnVMMessage(ViewMessage.SUCCESS, LocalizationWorker._("CommandSentToSystem"));
                IsBusy = false;
            }, (object o) => CanReset && !IsBusy);

            SilenceCommand = new AsyncCommand(async () =>
            {
                IsBusy = true;
                var (header, _) = await App.API.FireSaveEventAsync(Id, SaveEventType.SILENCE_SIREN);
                if (!header.Successful) OnVMMessage(ViewMessage.ERROR, header.ErrMsg);
                else OnVMMessage(ViewMessage.SUCCESS, LocalizationWorker._("CommandSentToSystem"));
                IsBusy = false;
            }, (object o) => CanSilence && !IsBusy);

            ReleaseCommand = new AsyncCommand(async () =>
            {
                IsBusy = true;
                var (header, _) = await App.API.FireSaveEventAsync(Id, SaveEventType.RELEASE_SIREN);
                if (!header.Successful) OnVMMessage(ViewMessage.ERROR, header.ErrMsg);
                else OnVMMessage(ViewMessage.SUCCESS, LocalizationWorker._("CommandSentToSystem"));
                IsBusy = false;
            }, (object o) => CanSilence && !IsBusy);

            SilenceBuzzerCommand = new AsyncCommand(async () =>
            {
                IsBusy = true;
                var (header, _) = await App.API.FireSaveEventAsync(Id, SaveEventType.SILENCE_BUZZER);
                if (!header.Successful) OnVMMessage(ViewMessage.ERROR, header.ErrMsg);
                else OnVMMessage(ViewMessage.SUCCESS, LocalizationWorker._("CommandSentToSystem"));
                IsBusy = false;
            }, (object o) => CanSilence && !IsBusy);

            UpdateCountersCommand = new AsyncCommand(async () =>
            {
                // Returns at once when nothing is invalidated, so repeated executions cost no API
                // call.
                if (!CountersInvalidated) return;
                IsBusy = true;
                var (header, res) = await App.API.CountNewDeviceEventsAsync(Id);
                // Only the first result entry is used. A successful reply whose first entry is
                // null leaves the counters untouched but still clears CountersInvalidated. An
                // error message is shown only when the call itself failed.
                if (header.Successful && res[0] != null)
                {
                    system.counter_0 = res[0].counter_0;
                    OnPropertyChanged(nameof(TestCounter));
                    system.counter_1 = res[0].counter_1;
                    OnPropertyChanged(nameof(AlarmCounter));
                    system.counter_2 = res[0].counter_2;
                    OnPropertyChanged(nameof(FaultCounter));
                    system.counter_3 = res[0].counter_3;
                    OnPropertyChanged(nameof(MaintenanceCounter));
                    system.counter_4 = res[0].counter_4;
                    OnPropertyChanged(nameof(CloudCounter));
                }
                else if (!header.Successful) OnVMMessage(ViewMessage.ERROR, header.ErrMsg);
                IsBusy = false;
                // A failed fetch leaves the flag set, so the next execution tries again.
                if (header.Successful) CountersInvalidated = false;
            }, (object o) => !IsBusy);

            // Unbinds by setting the device's customer to 0. The local favorite entry is removed
            // only after that succeeds. This command has no can-execute check, unlike the event
            // commands.
            UnbindCommand = new AsyncCommand(async () =>
            {
                IsBusy = true;
                var reply = await App.API.SetCustomerDeviceAsync(system.Id, 0);
                if (reply.Successful)
                {
                    OnVMMessage(ViewMessage.SUCCESS, LocalizationWorker._("SystemUnbound"));
                    await FavoriteSystemVM.RemoveFavorite(Id, App.CurrentUser.Id);
                }
                else
                    OnVMMessage(ViewMessage.ERROR, reply.ErrMsg);
                IsBusy = false;
            });

            ToggleFavoriteCommand = new AsyncCommand(async () =>
            {
                await FavoriteSystemVM.ToggleFavorites(Id, App.CurrentUser.Id, this.Name);
                OnPropertyChanged(nameof(IsFavorite));
            });

            // Takes the coil number as the command parameter. Only failures are reported; success
            // is silent.
            SetCoilCommand =  new AsyncCommand<int>(async (int coil) =>
            {
                var header = await App.API.FireSetCoilAsync(Id, coil);
                if (!header.Successful) OnVMMessage(ViewMessage.ERROR, header.ErrMsg);
            });
        }

    }

    /// <summary>
    /// Unlike FireSystemVM, this wrapper lets Id and Name be written; each setter writes to the
    /// model and notifies.
    /// </summary>
    public class SimpleFireSystemVM : ABaseViewModel
    {
        FireSystem model;

        new public uint Id { get => model.Id; set { model.Id = value; OnPropertyChanged(nameof(Id)); } }
        new public string Name { get => model.Name; set { model.Name = value; OnPropertyChanged(nameof(Name)); } }
        /// <summary>
        /// GetValueOrDefault maps a null CustomerId to 0, the same as in FireSystemVM.
        /// </summary>
        public uint CustomerId { get => model.CustomerId.GetValueOrDefault(); set { model.CustomerId = value; OnPropertyChanged(nameof(CustomerId)); } }

        public SimpleFireSystemVM(FireSystem sys)
        {
            model = sys;
        }
    }
}
