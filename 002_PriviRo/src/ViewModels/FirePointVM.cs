/*
 * Presents one fire-system point to the UI and runs the remote operations on it: exclusion, output
 * activation, LED activation and zone exclusion. State comes from two sources: a `FirePoint` model
 * and, for points whose parent is a loop, a realtime snapshot plus scale read through `App.API`.
 * The realtime setter copies bypass, fault and output flags back into the model. After a remote
 * change, the result is refreshed either by polling, by a single `FetchDetailsCommand` run, or by
 * a websocket point event routed in through `ActivateVM`. `Invalidate` is the common point where
 * model-backed properties are re-announced and `IsBusy` is cleared.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using System.Threading;
using System.Windows.Input;

using Xamarin.Forms;

using SellaNex;
using SellaNex.Data;
using PriviRo.Helpers;
using PriviRo.Extensions;
using PriviRo.Models;

namespace PriviRo.ViewModels
{
    public class FirePointVM : ABaseViewModel
    {
        #region Fields

        /// <summary>
        /// Model backing most non-realtime properties; replaced wholesale by the non-realtime
        /// branch of `FetchDetailsCommand`.
        /// </summary>
        protected FirePoint point;
        /// <summary>
        /// These three are captured once in the constructor and passed to every API call, so they
        /// do not follow a later replacement of `point`.
        /// </summary>
        private uint systemId;
        private uint panelId;
        private uint pointAddress;

        #endregion Fields

        #region Properties

        public FirePanelVM ParentPanel { get; private set; }

        /// <summary>
        /// Setting a new scale re-announces every property derived from it, so unit, precision and
        /// gauge range refresh together.
        /// </summary>
        public FirePointScale Scale
        {
            get => _scale;
            private set
            {
                _scale = value;

                OnPropertyChanged(nameof(Unit));
                OnPropertyChanged(nameof(Decimals));
                OnPropertyChanged(nameof(MinValue));
                OnPropertyChanged(nameof(MaxValue));
            }
        }

        /// <summary>
        /// Besides announcing every RT_ property, the setter writes the snapshot's Disabled, Fault
        /// and On flags into the model, so `Bypassed`, `Fault` and `OutputOn` reflect the latest
        /// realtime read.
        /// </summary>
        public FirePointRealTime RealTime
        {
            get => _realTime;
            private set
            {
                _realTime = value;

                OnPropertyChanged(nameof(RT_Alarm));
                OnPropertyChanged(nameof(RT_Disabled));
                OnPropertyChanged(nameof(RT_EarlyWarning));
                OnPropertyChanged(nameof(RT_Fault));
                OnPropertyChanged(nameof(RT_LedOn));
                OnPropertyChanged(nameof(RT_OutputOn));
                OnPropertyChanged(nameof(RT_PAV));
                OnPropertyChanged(nameof(RT_PAVComposed));
                OnPropertyChanged(nameof(RT_Dirt));
                OnPropertyChanged(nameof(RT_ZoneDisabled));

                point.Bypassed = _realTime.Disabled;
                OnPropertyChanged(nameof(Bypassed));

                point.FaultStatus = _realTime.Fault;
                OnPropertyChanged(nameof(Fault));

                point.OutputOn = _realTime.On;
                OnPropertyChanged(nameof(OutputOn));
            }
        }

        public uint Id => point.Id;
        public ulong UId => point.UId;
        public string Name => point.Name;

        /// <summary>
        /// Builds a path of the form "&lt;parent type&gt;/NN/NNN" from the last five decimal digits
        /// of the UId. For example, UId 1234567 under a loop gives "LOOP/35/567": digits "34" plus
        /// one give "35", and digits "567" are kept as 567. Under any other parent type the last
        /// part gets one more, giving 568. A UId with fewer than five digits makes the character
        /// indexing throw.
        /// </summary>
        public string PhysicalPath
        {
            get
            {
                var compUId = point.UId.ToString();

                // Slots 2 and 4 are filled by the two calculation blocks below; `string.Concat`
                // treats any remaining null as empty.
                var path = new[] { ParentItemType.ToString(), "/", null, null, null, };

                #region Calculation

                {
                    // Fifth- and fourth-last digits form a two-digit number that is shown
                    // one-based and zero-padded to two places.
                    int v = int.Parse(compUId[compUId.Length - 5].ToString() + compUId[compUId.Length - 4].ToString());
                    path[2] = (v + 1).ToString("00");
                }

                path[3] = "/";

                {
                    var segments = new[] { "", "", "", };

                    {
                        segments[0] = compUId[compUId.Length - 3].ToString();
                        segments[1] = compUId[compUId.Length - 2].ToString();

                        int v = int.Parse(compUId[compUId.Length - 1].ToString());

                        segments[2] = v.ToString();
                    }

                    // The last three digits read as one number; it is shifted by one only when the
                    // parent is not a loop, then padded to three places.
                    int segmentsValue = int.Parse(segments[0] + segments[1] + segments[2]) + (ParentItemType == FireItem.LOOP ? 0 : 1);
                    path[4] = segmentsValue.ToString("000");
                }

                #endregion Calculation

                return string.Concat(path);
            }
        }

        public PointType Type => point.Type;
        public FireItem ParentItemType => point.ParentItemType;
        /// <summary>
        /// INPUT_OUTPUT counts as both input and output, so `HasInputOutput` is true only for that
        /// IO type.
        /// </summary>
        public bool HasOutput => point.IOType == PointIOType.OUTPUT || point.IOType == PointIOType.INPUT_OUTPUT;
        public bool HasInput => point.IOType == PointIOType.INPUT || point.IOType == PointIOType.INPUT_OUTPUT;
        public bool HasInputOutput => HasInput && HasOutput;
        public FireItemState CurrentState => point.CurrentState;

        /// <summary>
        /// The model-backed setters below change only the local model and call `Invalidate`, which
        /// also clears `IsBusy`; none of them sends anything to the panel.
        /// </summary>
        public bool Bypassed
        {
            get { return point.Bypassed; }
            set
            {
                point.Bypassed = value;
                Invalidate();
            }
        }

        public bool OutputOn
        {
            get { return point.OutputOn; }
            set
            {
                point.OutputOn = value;
                Invalidate();
            }
        }

        public bool Fault
        {
            get { return point.FaultStatus; }
            set
            {
                point.FaultStatus = value;
                Invalidate();
            }
        }

        public int AlarmStatus
        {
            get { return point.AlarmStatus; }
            set
            {
                point.AlarmStatus = value;
                Invalidate();
            }
        }

        /// <summary>
        /// AlarmStatus codes 1, 2 and 3 map to these three flags; any other value leaves all three
        /// false.
        /// </summary>
        public bool Warning => AlarmStatus == 1;
        public bool Prealarm => AlarmStatus == 2;
        public bool Alarm => AlarmStatus == 3;

        /// <summary>
        /// The RT_ properties read and write the realtime snapshot in place and announce only
        /// themselves; the model is touched only through the `RealTime` setter.
        /// </summary>
        public bool RT_Alarm
        {
            get { return RealTime.Alarm; }
            set
            {
                RealTime.Alarm = value;
                OnPropertyChanged(nameof(RT_Alarm));
            }
        }

        public bool RT_EarlyWarning
        {
            get { return RealTime.EarlyWarning; }
            set
            {
                RealTime.EarlyWarning = value;
                OnPropertyChanged(nameof(RT_EarlyWarning));
            }
        }

        public bool RT_Fault
        {
            get { return RealTime.Fault; }
            set
            {
                RealTime.Fault = value;
                OnPropertyChanged(nameof(RT_Fault));
            }
        }

        /// <summary>
        /// When there is no realtime data (non-POINT items), this falls back to the model's
        /// `OutputOn`, so the same binding works for both kinds of item.
        /// </summary>
        public bool RT_OutputOn
        {
            get
            {
                if (!HasRealtime)
                    return OutputOn;

                return RealTime.On;
            }
            set
            {
                if (HasRealtime)
                    RealTime.On = value;
                else
                    OutputOn = value;

                OnPropertyChanged(nameof(RT_OutputOn));
            }
        }

        public bool RT_LedOn
        {
            get { return RealTime.LEDOn; }
            set
            {
                RealTime.LEDOn = value;
                OnPropertyChanged(nameof(RT_LedOn));
            }
        }

        /// <summary>
        /// Same fallback as `RT_OutputOn`, routed to the model's `Bypassed` when realtime data is
        /// unavailable.
        /// </summary>
        public bool RT_Disabled
        {
            get
            {
                if (!HasRealtime)
                    return Bypassed;

                return RealTime.Disabled;
            }
            set
            {
                if (HasRealtime)
                    RealTime.Disabled = value;
                else
                    Bypassed = value;

                OnPropertyChanged(nameof(RT_Disabled));
            }
        }

        public bool RT_ZoneDisabled
        {
            get { return RealTime.ZoneDisabled; }
            set
            {
                RealTime.ZoneDisabled = value;
                OnPropertyChanged(nameof(RT_ZoneDisabled));
            }
        }

        public int RT_PAV
        {
            get { return RealTime.PAV; }
            set
            {
                RealTime.PAV = value;
                OnPropertyChanged(nameof(RT_PAV));
            }
        }

        public int RT_Dirt
        {
            get { return RealTime.Dirt; }
            set
            {
                RealTime.Dirt = value;
                OnPropertyChanged(nameof(RT_Dirt));
            }
        }

        public int Decimals
        {
            get => Scale.digits;
            set
            {
                Scale.digits = value;
                OnPropertyChanged(nameof(Decimals));
            }
        }

        public string Unit
        {
            get => Scale.unit;
            set
            {
                Scale.unit = value;
                OnPropertyChanged(nameof(Unit));
            }
        }

        /// <summary>
        /// Scaled PAV formatted with `Decimals` fixed places; for example, PAV 137 with factor
        /// 0.001 and 3 digits gives "0.137".
        /// </summary>
        public string RT_PAVComposed => (RT_PAV * Scale.factor).ToString("F" + Decimals.ToString());

        /// <summary>
        /// Receives one scaled PAV sample for each successful realtime read made while polling is
        /// running; constructed with size 90.
        /// </summary>
        public FixedSizedQueue<float> PAVHistory { get; private set; } =
            new FixedSizedQueue<float>(90);

        public float MinValue => 0;

        /// <summary>
        /// Gauge upper bound picked by whether the scale reports decimals, so integer and
        /// fractional scales get different ranges.
        /// </summary>
        public float MaxValue
        {
            get
            {
                if (Decimals == 0)
                    return 275;

                return 0.275f;
            }
        }

        /// <summary>
        /// Only these two point types have a dirt reading to show.
        /// </summary>
        public bool HasDirtValue => Type == PointType.DP_ASD ||
               Type == PointType.MULTI_DETECTOR;

        /// <summary>
        /// True while the one-second polling timer started by `ToggleAutoFetchCommand` is meant to
        /// keep running. The timer checks this flag on each tick and stops once it is false.
        /// </summary>
        private bool _isRealTimeRunning;
        public bool IsRealTimeRunning
        {
            get => _isRealTimeRunning;
            set
            {
                _isRealTimeRunning = value;
                OnPropertyChanged(nameof(IsRealTimeRunning));
            }
        }

        /// <summary>
        /// Count of samples actually added to `PAVHistory` during the current polling run. The
        /// timer compares it with its own counter so that a new fetch starts only after the
        /// previous one has enqueued.
        /// </summary>
        private int _pavHistoryTotalEnqueued = 0;

        private bool _hasRealtime = true;
        public bool HasRealtime
        {
            get => _hasRealtime;
            set
            {
                _hasRealtime = value;
                OnPropertyChanged(nameof(HasRealtime));
            }
        }

        /// <summary>
        /// Each polling run captures the current source; swapping in a new one and cancelling the
        /// old stops any timer still holding the old one.
        /// </summary>
        private CancellationTokenSource cancellationTokenSrc = new CancellationTokenSource();
        private int _cycles;

        /// <summary>
        /// Ticks left in the current polling run; set to 120 at start and decremented once per
        /// tick.
        /// </summary>
        public int Cycles
        {
            get => _cycles;
            set
            {
                _cycles = value;
                OnPropertyChanged(nameof(Cycles));
            }
        }

        private bool _inhibitMapJump = false;
        public bool InhibitMapJump
        {
            get => _inhibitMapJump;
            set
            {
                _inhibitMapJump = value;
                OnPropertyChanged(nameof(InhibitMapJump));
                OnPropertyChanged(nameof(CanMapJump));
            }
        }

        /// <summary>
        /// Needs both map support on the parent system and no local inhibition. Only
        /// `InhibitMapJump` raises a change for this property.
        /// </summary>
        public bool CanMapJump => ParentPanel.ParentSystem.HasMaps && !InhibitMapJump;

        public bool HasCamera => point.HasCamera;

        /// <summary>
        /// Composes the zone UId from system, panel and the point's zone id and looks it up on the
        /// parent system; yields an empty string when no zone is found.
        /// </summary>
        public string ParentZoneLabel
        {
            get
            {
                var z = (FireZone)ParentPanel.ParentSystem.GetSystemEntityByUId(FireItem.ZONE,
                    SellaNexHelper.ComposeZoneUId(
                        ParentPanel.ParentSystem.Id,
                        ParentPanel.Id,
                        (uint)point.ZoneId));

                if (z == null)
                    return "";

                return z.Name;
            }
        }

        /// <summary>
        /// The loop number is the third element of the decomposed point UId; yields an empty string
        /// when the loop is not found.
        /// </summary>
        public string ParentLoopLabel
        {
            get
            {
                var lp = (FireLoop)ParentPanel.ParentSystem.GetSystemEntityByUId(FireItem.LOOP,
                    SellaNexHelper.ComposeLoopUId(
                        ParentPanel.ParentSystem.Id,
                        ParentPanel.Id,
                        SellaNexHelper.DecomposePointUId(point.UId).Item3));

                if (lp == null)
                    return "";

                return lp.Name;
            }
        }

        /// <summary>
        /// Item type used when addressing the panel: POINT for loop children, otherwise the
        /// parent's own type.
        /// </summary>
        public FireItem PointItemType { get; private set; }

        #endregion Properties

        public FirePointVM(FirePoint pnt, FirePanelVM panelVM)
        {
            #region VM Init

            point = pnt;
            ParentPanel = panelVM;

            (systemId, panelId, _, _) = point.HierarchyIds;
            pointAddress = point.Address;
            PointItemType = point.ParentItemType == FireItem.LOOP ? FireItem.POINT : point.ParentItemType;

            // Gives `Unit` a non-null value before any scale has been read.
            _scale.unit = "";

            // Only loop points have realtime reads; other items refresh through the device query
            // in `FetchDetailsCommand`.
            if (PointItemType != FireItem.POINT)
                HasRealtime = false;

            #endregion VM Init

            #region Commands Initialization

            // The optional argument is the requested bypass state: true requests EXCLUDE and false
            // INCLUDE, while null toggles from the current `Bypassed`. The canExecute predicate
            // returns false while `IsBusy` is set.
            ChangeBypassedCommand = new AsyncCommand<bool?>(
                async (s) =>
                {
                    if (!ParentPanel.ParentSystem.CanExclude)
                    {
                        OnVMMessage(ViewMessage.ERROR, LocalizationWorker._("SystemOpeNotEnabled"));
                        return;
                    }

                    // On success `IsBusy` is left set; it is cleared by a later `Invalidate`, such
                    // as the refresh fetch triggered by a point event in `ActivateVM`.
                    IsBusy = true;

                    var fret = await App.API.FireSetObjectStatusAsync(systemId,
                        panelId,
                        PointItemType,
                        pointAddress,
                        FireObjectOperation.EXCLUSION,
                        (s.HasValue ? !s.Value : Bypassed) ? FireObjectValue.INCLUDE : FireObjectValue.EXCLUDE);

                    var result = fret.Item1;
                    bool r = fret.Item2;

                    if (!result.Successful)
                        OnVMMessage(ViewMessage.ERROR, result.ErrMsg);
                    else if (!r)
                        OnVMMessage(ViewMessage.ERROR, LocalizationWorker._("OperationFailed"));

                    if (!(result.Successful && r))
                        IsBusy = false;

                }, (o) => !IsBusy);

            // The argument works as in `ChangeBypassedCommand`: true requests ACTIVATE, false
            // INACTIVATE, null toggles from `OutputOn`. After a successful set, the command waits
            // for the change to be confirmed by reading back.
            ChangeOutputCommand = new AsyncCommand<bool?>(
                async (s) =>
                {
                    if (!ParentPanel.ParentSystem.CanActivate)
                    {
                        OnVMMessage(ViewMessage.ERROR, LocalizationWorker._("SystemOpeNotEnabled"));
                        return;
                    }

                    IsBusy = true;

                    // Kept so the read-back loop can tell when the device state has moved away
                    // from what it was before the command.
                    bool prevOutput = OutputOn;

                    var fret = PointItemType == FireItem.POINT ?
                            await App.API.FireSetObjectStatusAsync(systemId,
                            panelId,
                            PointItemType,
                            pointAddress,
                            FireObjectOperation.ACTIVATION,
                            (s.HasValue ? !s.Value : OutputOn) ?
                            FireObjectValue.INACTIVATE :
                            FireObjectValue.ACTIVATE)
                            : await App.API.FireSetObjectStatusAsync(systemId,
                            panelId,
                            PointItemType,
                            pointAddress,
                            FireObjectOperation.ACTIVATION,
                            (s.HasValue ? !s.Value : OutputOn) ?
                            FireObjectValue.INACTIVATE :
                            FireObjectValue.ACTIVATE);

                    var result = fret.Item1;
                    bool r = fret.Item2;

                    if (!result.Successful)
                        OnVMMessage(ViewMessage.ERROR, result.ErrMsg);
                    else if (!r)
                        OnVMMessage(ViewMessage.ERROR, LocalizationWorker._("OperationFailed"));

                    if (!(result.Successful && r))
                    {
                        IsBusy = false;
                        return;
                    }

                    // Reads back at most five times with 750 ms between reads, stopping early once
                    // the read state differs from `prevOutput`. If it never changes, the last read
                    // value is kept.
                    int attempts = 5;
                    bool newOutput;
                    do
                    {
                        var rtReadRes = await App.API.FireReadPointRealTimeAsync(systemId, panelId, pointAddress);
                        var readRes = rtReadRes.Item1;
                        FirePointRealTime dev = rtReadRes.Item2;

                        if (!readRes.Successful)
                        {
                            OnVMMessage(ViewMessage.ERROR, readRes.ErrMsg);
                            IsBusy = false;
                            return;
                        }

                        // With realtime data the read uses the device's On flag; otherwise the
                        // model's `OutputOn` is used.
                        newOutput = HasRealtime ? dev.On : OutputOn;

                        await Task.Delay(750);

                        attempts--;

                    } while (newOutput == prevOutput && attempts > 0);

                    // Setting `OutputOn` also calls `Invalidate`, so the bindings refresh before
                    // busy is cleared below.
                    OutputOn = newOutput;

                    IsBusy = false;

                }, (o) => !IsBusy
            );

            // Same pattern as the output command, but driven by `RT_LedOn`: true requests
            // PATTERN_1, false RELEASE, null toggles. Refused outright for items without realtime
            // data.
            ChangeLEDCommand = new AsyncCommand<bool?>(
                async (s) =>
                {
                    if (!HasRealtime)
                    {
                        OnVMMessage(ViewMessage.ERROR, LocalizationWorker._("PointOpeNotEnabled"));
                        return;
                    }

                    IsBusy = true;

                    var prevOutput = RT_LedOn;

                    IsBusy = true;

                    var rtSetRes = await App.API.FireSetObjectStatusAsync(systemId,
                        panelId,
                        PointItemType,
                        pointAddress,
                        FireObjectOperation.LED_ACTIVATION,
                        (s.HasValue ? !s.Value : RT_LedOn) ? FireObjectValue.RELEASE : FireObjectValue.PATTERN_1);

                    var result = rtSetRes.Item1;
                    var r = rtSetRes.Item2;

                    if (!result.Successful)
                        OnVMMessage(ViewMessage.ERROR, result.ErrMsg);
                    else if (!r)
                        OnVMMessage(ViewMessage.ERROR, LocalizationWorker._("OperationFailed"));

                    if (!(result.Successful && r))
                    {
                        IsBusy = false;
                        return;
                    }

                    // Same five-attempt, 750 ms read-back as the output command, comparing the
                    // device's LEDOn flag.
                    int attempts = 5;
                    bool newOutput;
                    do
                    {
                        var rtReadRes = await App.API.FireReadPointRealTimeAsync(systemId, panelId, pointAddress);
                        var readRes = rtReadRes.Item1;
                        FirePointRealTime dev = rtReadRes.Item2;

                        if (!readRes.Successful)
                        {
                            OnVMMessage(ViewMessage.ERROR, readRes.ErrMsg);
                            IsBusy = false;
                            return;
                        }

                        newOutput = dev.LEDOn;

                        await Task.Delay(750);

                        attempts--;

                    } while (newOutput == prevOutput && attempts > 0);

                    RT_LedOn = newOutput;

                    IsBusy = false;

                }, (o) => !IsBusy
            );

            // The argument selects a full read: scale first, then realtime. With false only the
            // realtime snapshot is read. Items without realtime data are refreshed through the
            // device query.
            FetchDetailsCommand = new AsyncCommand<bool>(
                async (complete) =>
                {
                    if (HasRealtime)
                    {
                        ReplyHeader result;
                        FirePointRealTime dev;

                        if (complete)
                        {
                            IsBusy = true;

                            var fRes = await App.API.FireReadPointScaleAsync(systemId, panelId, pointAddress);
                            var scaleRes = fRes.Item1;
                            FirePointScale scale = fRes.Item2;

                            // A failed scale read stops the refresh before the realtime read, so
                            // `RT_PAVComposed` is never computed against a snapshot read without
                            // its scale.
                            if (scaleRes.Successful)
                                Scale = scale;
                            else
                                OnVMMessage(ViewMessage.ERROR, scaleRes.ErrMsg);

                            IsBusy = false;

                            if (!scaleRes.Successful)
                                return;
                        }

                        var pRes = await App.API.FireReadPointRealTimeAsync(systemId, panelId, pointAddress);
                        result = pRes.Item1;
                        dev = pRes.Item2;

                        if (result.Successful)
                        {
                            RealTime = dev;
                            // While polling, each successful read adds one scaled PAV sample and
                            // bumps the counter the timer waits on.
                            if (IsRealTimeRunning)
                            {
                                PAVHistory.Enqueue(RealTime.PAV*Scale.factor);
                                _pavHistoryTotalEnqueued++;
                            }
                            else
                                Invalidate(); // a single read ends a command's wait, as the non-realtime read does
                        }
                        else
                        {
                            // A failed realtime read cancels the current polling token and turns
                            // polling off, so the timer ends on its next tick.
                            if (cancellationTokenSrc != null)
                                Interlocked.Exchange(ref cancellationTokenSrc, new CancellationTokenSource()).Cancel();
                            IsRealTimeRunning = false;
                            OnVMMessage(ViewMessage.ERROR, result.ErrMsg);
                        }
                    }
                    else
                    {
                        IsBusy = true;

                        // Queries the device list filtered to this system and this point's UId.
                        var fRes = await App.API.GetDevicesExtendedAsync(
                            FireDeviceFilter.INFO_POINTS,
                            new[] { systemId },
                            null, null, null,
                            new[] { UId });

                        var result = fRes.Item1;
                        var fireRemotes = fRes.Item2;

                        if (result.Successful)
                        {
                            // The model is replaced only when the response has exactly one remote,
                            // one panel, one loop and one point; any other shape is ignored
                            // silently.
                            if (fireRemotes.Length == 1)
                                if (fireRemotes[0].Panels.Length == 1)
                                    if (fireRemotes[0].Panels[0].Loops.Length == 1)
                                        if (fireRemotes[0].Panels[0].Loops[0].Points.Length == 1)
                                        {
                                            point = fireRemotes[0].Panels[0].Loops[0].Points[0];
                                            Invalidate();
                                            // Copies model flags into the RT_ properties. Without
                                            // realtime data, `RT_OutputOn` and `RT_Disabled` route
                                            // back to the model setters.
                                            Model_to_RT();
                                        }
                        }
                        else
                            OnVMMessage(ViewMessage.ERROR, result.ErrMsg);

                        IsBusy = false;
                    }
                }
            );

            // Toggles one-second polling of the realtime snapshot for at most 120 ticks. The flag
            // is flipped at the end, after the timer is scheduled; the first tick comes a second
            // later and sees it already set.
            ToggleAutoFetchCommand = new Command(
                () =>
                {
                    if (!IsRealTimeRunning)
                    {
                        Cycles = 120;
                        // The counter reset together with `enqueued` = -1 makes the first tick
                        // start a fetch. After that, each tick starts a fetch only once the
                        // previous one has enqueued a sample, so at most one read is outstanding.
                        _pavHistoryTotalEnqueued = 0;
                        int enqueued = -1;

                        if (cancellationTokenSrc != null)
                            Interlocked.Exchange(ref cancellationTokenSrc, new CancellationTokenSource()).Cancel();

                        // The timer keeps its own reference to the source so a later swap does not
                        // change which token this run checks.
                        var safeCTSCopy = cancellationTokenSrc;
                        Device.StartTimer(TimeSpan.FromSeconds(1),
                            () =>
                            {
                                // Returning false from a `Device.StartTimer` callback stops the
                                // timer; this happens when polling was switched off or this run's
                                // token was cancelled.
                                if (!IsRealTimeRunning ||
                                (safeCTSCopy != null && safeCTSCopy.IsCancellationRequested))
                                    return false;

                                if (enqueued < _pavHistoryTotalEnqueued)
                                {
                                    enqueued++;
                                    ((AsyncCommand<bool>)FetchDetailsCommand).ExecuteAsync(false);
                                }

                                // Counts down the run; after 120 ticks, or once cancelled, polling
                                // is switched off and the timer stopped in the same return.
                                if (--Cycles < 1 ||
                                (safeCTSCopy != null && safeCTSCopy.IsCancellationRequested))
                                    return IsRealTimeRunning = false;

                                return IsRealTimeRunning;
                            }
                        );
                    }
                    IsRealTimeRunning = !IsRealTimeRunning;
                }
            );

            // Toggles the output from the current `OutputOn`. Busy is cleared as soon as the set
            // call returns, and the result is refreshed by one realtime fetch only when polling is
            // not running.
            OutputCommand = new AsyncCommand(
                async () =>
                {
                    if (!ParentPanel.ParentSystem.CanActivate)
                    {
                        OnVMMessage(ViewMessage.ERROR, LocalizationWorker._("SystemOpeNotEnabled"));
                        return;
                    }

                    IsBusy = true;

                    var fRes = PointItemType == FireItem.POINT ?
                            await App.API.FireSetObjectStatusAsync(systemId,
                            panelId,
                            PointItemType,
                            pointAddress,
                            FireObjectOperation.ACTIVATION,
                            OutputOn ?
                            FireObjectValue.INACTIVATE :
                            FireObjectValue.ACTIVATE)
                            : await App.API.FireSetObjectStatusAsync(systemId,
                            panelId,
                            PointItemType,
                            pointAddress,
                            FireObjectOperation.ACTIVATION,
                            OutputOn ?
                            FireObjectValue.INACTIVATE :
                            FireObjectValue.ACTIVATE);

                    var result = fRes.Item1;
                    bool r = fRes.Item2;

                    IsBusy = false;

                    if (!result.Successful)
                        OnVMMessage(ViewMessage.ERROR, result.ErrMsg);
                    else if (!r)
                        OnVMMessage(ViewMessage.ERROR, LocalizationWorker._("OperationFailed"));

                    // While polling runs, the next tick picks up the new state, so no extra fetch
                    // is started.
                    if (!IsRealTimeRunning && result.Successful && r)
                        await ((AsyncCommand<bool>)FetchDetailsCommand).ExecuteAsync(false);
                });

            // Toggles exclusion from the current `Bypassed` with the same refresh rule as
            // `OutputCommand`.
            BypassCommand = new AsyncCommand(
                async () =>
                {
                    if (!ParentPanel.ParentSystem.CanExclude)
                    {
                        OnVMMessage(ViewMessage.ERROR, LocalizationWorker._("SystemOpeNotEnabled"));
                        return;
                    }

                    IsBusy = true;

                    var fRes = await App.API.FireSetObjectStatusAsync(systemId,
                        panelId,
                        PointItemType,
                        pointAddress,
                        FireObjectOperation.EXCLUSION,
                        Bypassed ? FireObjectValue.INCLUDE : FireObjectValue.EXCLUDE);

                    var result = fRes.Item1;
                    bool r = fRes.Item2;

                    IsBusy = false;

                    if (!result.Successful)
                        OnVMMessage(ViewMessage.ERROR, result.ErrMsg);
                    else if (!r)
                        OnVMMessage(ViewMessage.ERROR, LocalizationWorker._("OperationFailed"));

                    if (!IsRealTimeRunning && result.Successful && r)
                        await ((AsyncCommand<bool>)FetchDetailsCommand).ExecuteAsync(false);
                }
            );

            // Toggles the LED from `RT_LedOn` without the capability check done by
            // `ChangeLEDCommand`; refresh rule as above.
            LEDCommand = new AsyncCommand(
                async () =>
                {
                    IsBusy = true;

                    var fRes = await App.API.FireSetObjectStatusAsync(systemId,
                        panelId,
                        PointItemType,
                        pointAddress,
                        FireObjectOperation.LED_ACTIVATION,
                        RT_LedOn ? FireObjectValue.RELEASE : FireObjectValue.PATTERN_1);

                    var result = fRes.Item1;
                    bool r = fRes.Item2;

                    IsBusy = false;

                    if (!result.Successful)
                        OnVMMessage(ViewMessage.ERROR, result.ErrMsg);
                    else if (!r)
                        OnVMMessage(ViewMessage.ERROR, LocalizationWorker._("OperationFailed"));

                    if (!IsRealTimeRunning && result.Successful && r)
                        await ((AsyncCommand<bool>)FetchDetailsCommand).ExecuteAsync(false);
                }
            );

            // Toggles exclusion of the point's parent zone based on the realtime `RT_ZoneDisabled`
            // flag; refresh rule as above.
            BypassZoneCommand = new AsyncCommand(
                async () =>
                {
                    if (!ParentPanel.ParentSystem.CanExclude)
                    {
                        OnVMMessage(ViewMessage.ERROR, LocalizationWorker._("SystemOpeNotEnabled"));
                        return;
                    }

                    IsBusy = true;

                    var fRes = await App.API.FireSetObjectStatusAsync(systemId,
                        panelId,
                        PointItemType,
                        pointAddress,
                        FireObjectOperation.PARENT_ZONE_EXCLUSION,
                        RT_ZoneDisabled ? FireObjectValue.INCLUDE : FireObjectValue.EXCLUDE);

                    var result = fRes.Item1;
                    bool r = fRes.Item2;

                    IsBusy = false;

                    if (!result.Successful)
                        OnVMMessage(ViewMessage.ERROR, result.ErrMsg);
                    else if (!r)
                        OnVMMessage(ViewMessage.ERROR, LocalizationWorker._("OperationFailed"));

                    if (!IsRealTimeRunning && result.Successful && r)
                        await ((AsyncCommand<bool>)FetchDetailsCommand).ExecuteAsync(false);
                }
            );
            #endregion Commands Initialization
        }

        #region Methods

        private FirePointScale _scale = new FirePointScale();
        /// <summary>
        /// Default instances let the RT_ and scale-derived getters return values before the first
        /// read completes.
        /// </summary>
        private FirePointRealTime _realTime = new FirePointRealTime();
        private bool appeared = false;

        /// <summary>
        /// Re-announces every model-backed property and clears `IsBusy`, which is how commands that
        /// stay busy on success get released by a later refresh.
        /// </summary>
        public void Invalidate()
        {
            OnPropertyChanged(nameof(Bypassed));
            OnPropertyChanged(nameof(OutputOn));
            OnPropertyChanged(nameof(Fault));
            OnPropertyChanged(nameof(AlarmStatus));
            OnPropertyChanged(nameof(Warning));
            OnPropertyChanged(nameof(Prealarm));
            OnPropertyChanged(nameof(Alarm));
            OnPropertyChanged(nameof(CurrentState));

            IsBusy = false;
        }

        /// <summary>
        /// Mirrors the model's alarm, fault, warning, output and bypass flags into the RT_
        /// properties so views bound to RT_ values also work for items refreshed through the device
        /// query.
        /// </summary>
        void Model_to_RT()
        {
            RT_Alarm = Alarm;
            RT_Fault = Fault;
            RT_EarlyWarning = Warning;
            RT_OutputOn = OutputOn;
            RT_Disabled = Bypassed;
        }

        #endregion Methods

        #region Commands

        public ICommand ChangeBypassedCommand { get; private set; }
        public ICommand ChangeOutputCommand { get; private set; }
        public ICommand ChangeLEDCommand { get; private set; }
        public ICommand FetchDetailsCommand { get; private set; }
        public ICommand ToggleAutoFetchCommand { get; private set; }
        public ICommand OutputCommand { get; private set; }
        public ICommand BypassCommand { get; private set; }
        public ICommand LEDCommand { get; private set; }
        public ICommand BypassZoneCommand { get; private set;}

        #endregion Commands

        /// <summary>
        /// Runs once per activation: starts a full fetch without awaiting it, then subscribes to
        /// point websocket responses. Only EVENT messages for this system and panel that list this
        /// point's UId trigger a refresh. Refreshes are skipped while polling runs, since the timer
        /// already reads the point.
        /// </summary>
        public void ActivateVM()
        {
            if (!appeared)
            {
                ((AsyncCommand<bool>)FetchDetailsCommand).ExecuteAsync(true);
                MessagingCenter.Subscribe<SystemsVM, WSResponse>(this, App.MSG_WS_POINT_RESPONSE,
                    async (sender, response) =>
                    {
                        if (ParentPanel.ParentSystem.Id != response.Data.Device_Id)
                            return;

                        if (response.Type == WSResponseType.EVENT)
                        {
                            if (ParentPanel.UId != response.Data.PanelUId)
                                return;

                            if (!IsRealTimeRunning)
                                if (response.Data.InnerData.Points.Contains(UId))
                                    await ((AsyncCommand<bool>)FetchDetailsCommand).ExecuteAsync(false);
                        }
                    }
                );
                appeared = true;
            }
        }

        /// <summary>
        /// Undoes `ActivateVM` and switches polling off, so a running timer stops on its next tick;
        /// a later `ActivateVM` will subscribe and fetch again.
        /// </summary>
        public void DeactivateVM()
        {
            if (appeared)
            {
                MessagingCenter.Unsubscribe<SystemsVM, WSResponse>(this, App.MSG_WS_POINT_RESPONSE);
                IsRealTimeRunning = appeared = false;
            }
        }
    }
}
