/*
 * Runs a walk test over a chosen set of fire zones. The constructor groups each zone's testable
 * points under the zone name and subscribes to point alerts. As points pass, they are moved into a
 * shared completed group at the top of its list, and TestComplete becomes true once no zone group
 * holds points. RunTestsAsync puts the zones into test, fetches each point's details and then
 * watches zone alerts. StopTestsAsync drops both subscriptions and takes the zones out of test
 * again. All changes to GroupedPoints go through the main thread because the collection is bound
 * to the view.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Input;

using SellaNex;
using SellaNex.Data;

using PriviRo.Extensions;
using PriviRo.Helpers;
using Xamarin.Forms;

namespace PriviRo.ViewModels
{
  public class WalktestVM : ABaseViewModel
  {
    /// <summary>
    /// Title of the completed group. Groups are found by title, so a zone with this same name would
    /// be treated as the completed group.
    /// </summary>
    private readonly string COMPLETED = "_COMPLETED"._();
    private List<FireZoneVM> zones;
    public readonly FirePanelVM ParentPanel;

    public ObservableCollection<GroupedObservableCollection<WalktestFirePointVM>> GroupedPoints { get; private set; } = new ObservableCollection<GroupedObservableCollection<WalktestFirePointVM>>();

    public ICommand TestedCommand { get; private set; }
    public ICommand UntestCommand { get; private set; }
    public ICommand OutputOffCommand { get; private set; }

    private bool _testComplete = false;
    public bool TestComplete
    {
      get { return _testComplete; }
      set
      {
        _testComplete = value;
        OnPropertyChanged("TestComplete");
      }
    }
    private double _walktestLoadingProgress = 0;
    public double WalktestLoadingProgress
    {
      get { return _walktestLoadingProgress; }
      set
      {
        _walktestLoadingProgress = value;
        OnPropertyChanged("WalktestLoadingProgress");
      }
    }

    private bool _walktestStarted = false;
    public bool WalktestStarted
    {
      get { return _walktestStarted; }
      set
      {
        _walktestStarted = value;
        OnPropertyChanged("WalktestStarted");
      }
    }

    public WalktestVM(FirePanelVM panelVM, List<FireZoneVM> selectedZones)
    {
      zones = selectedZones;
      ParentPanel = panelVM;
      int totalTestedCount = 0;
      foreach (FireZoneVM zone in selectedZones)
      {
        // A point is kept only when it is not a pure input and it hangs off a loop. A zone with no
        // such points gets no group at all.
        List<FirePoint> points = zone.Points.Where(point => point.IOType != PointIOType.INPUT && point.ParentItemType == FireItem.LOOP).ToList(); // EXCLUDE INPUTS
        if (points.Count < 1) continue;
        totalTestedCount += points.Count;
        List<WalktestFirePointVM> wtFirePointVMs = new List<WalktestFirePointVM>();
        points.ForEach(point =>
        {
          // Messages from a point are passed on as warnings, whatever type the point raised.
          wtFirePointVMs.Add(
            new WalktestFirePointVM(point, zone.ParentPanel) { 
              ParentZone = zone.Name, 
              OnVMMessage = 
              (ViewMessage type, string msg) => OnVMMessage?.Invoke(ViewMessage.WARNING, msg)});
        });
        GroupedPoints.Add(new GroupedObservableCollection<WalktestFirePointVM>(zone.Name, wtFirePointVMs));
      }
      // With nothing to test, the walk test counts as complete from the start.
      if (totalTestedCount < 1) TestComplete = true;

      TestedCommand = new AsyncCommand<WalktestFirePointVM>(async selectedPoint =>
      {
        // An output that is still on is switched off first, and only then is the point marked done
        // and moved.
        if (selectedPoint.HasOutput && selectedPoint.OutputOn) await ((AsyncCommand<WalktestFirePointVM>)OutputOffCommand).ExecuteAsync(selectedPoint);
        selectedPoint.TestDone = true;
        await MovePointToTested(selectedPoint);
      });

      // Reverses a pass. The point leaves the completed group and goes back to its zone's group,
      // matched by zone name.
      UntestCommand = new Command<WalktestFirePointVM>(selectedPoint =>
      {
        if (selectedPoint.TestDone)
        {
          selectedPoint.TestDone = false;
          selectedPoint.OutputReset = false;
          TestComplete = false;

          GroupedObservableCollection<WalktestFirePointVM> targetGroup = GroupedPoints.FirstOrDefault(group => group.Title.Equals(selectedPoint.ParentZone));
          GroupedObservableCollection<WalktestFirePointVM> completedGroup = GroupedPoints.FirstOrDefault(group => group.Title.Equals(COMPLETED));

          Device.BeginInvokeOnMainThread(() =>
          {
            completedGroup.Remove(selectedPoint);
            // An emptied completed group is dropped here, so the recreated zone group below lands
            // either before it or at the end.
            if (completedGroup.Count == 0) GroupedPoints.Remove(completedGroup);
            //Insert point in original control group
            if (targetGroup != null) targetGroup.Add(selectedPoint);
            //If no control group exists re-create it 
            else GroupedPoints.Insert(GroupedPoints.Count - (GroupedPoints.Contains(completedGroup) ? 1 : 0), new GroupedObservableCollection<WalktestFirePointVM>(selectedPoint.ParentZone, new List<WalktestFirePointVM> { selectedPoint }));
          });
        }
      });

      OutputOffCommand = new AsyncCommand<WalktestFirePointVM>(async selectedPoint =>
      {
        await ((AsyncCommand<bool?>)selectedPoint.ChangeOutputCommand).ExecuteAsync(false);
        // Because && binds tighter than ||, the point moves when its output is now off and it
        // either has input and output with the input already tested, or is output-only.
        if (selectedPoint.HasInputOutput && selectedPoint.InputTested && !selectedPoint.OutputOn || !selectedPoint.HasInputOutput && selectedPoint.HasOutput && !selectedPoint.OutputOn) await MovePointToTested(selectedPoint);
      });

      // Alerts are ignored unless they belong to this system and this panel. The matching point is
      // refreshed in whichever group holds it, including the completed group.
      MessagingCenter.Subscribe<SystemsVM, WSResponse>(this, App.MSG_WS_POINT_RESPONSE, (sender, response) =>
      {
        if (response.Data.Device_Id != ParentPanel.ParentSystem.Id) return;
        //Update status of tested points on WS alarms
        if (response.Type == WSResponseType.ALERT)
        {
          if (response.Data.Payload.Panel != ParentPanel.Id) return;

          ulong uid = response.Data.PointUId_FromAlert;
          foreach (GroupedObservableCollection<WalktestFirePointVM> groupedPoints in GroupedPoints)
          {
            if (!groupedPoints.Where(point => point.UId == uid).Any()) continue;
            WalktestFirePointVM point = groupedPoints.Where(point => point.UId == uid).FirstOrDefault();
            if (point != null) point.Invalidate();
          }
        }
      });
    }

    /// <summary>
    /// Turns the point's LED off first if it is lit, then moves the point on the main thread.
    /// </summary>
    private async Task MovePointToTested(WalktestFirePointVM point)
    {
      if (point.RT_LedOn) await ((AsyncCommand<bool?>)point.ChangeLEDCommand).ExecuteAsync(false);
      Device.BeginInvokeOnMainThread(() =>
      {
        //If no completed group exists, recreate it
        if (GroupedPoints.Count(group => group.Title == COMPLETED) < 1) GroupedPoints.Add(new GroupedObservableCollection<WalktestFirePointVM>(COMPLETED, new List<WalktestFirePointVM>()));
        GroupedObservableCollection<WalktestFirePointVM> destinationGroup = GroupedPoints.First(group => group.Title == COMPLETED);
        if (destinationGroup.Contains(point)) return; //Already moved (by its output going off)
        GroupedObservableCollection<WalktestFirePointVM> source = null;
        foreach (var group in GroupedPoints)
        {
          if (group.Contains(point))
          {
            group.Remove(point);
            // Inserting at index 0 keeps the most recently passed point at the top of the
            // completed group.
            destinationGroup.Insert(0, point);
            if (group.Count >= 1) break; //Only difference between exists or not is couting this point we are deleting
            source = group;//Cant delete inside this loop or it will fail
            break;
          }
        }
        if (source != null) GroupedPoints.Remove(source);
        // The walk test is complete when no group other than the completed one still holds a
        // point.
        TestComplete = GroupedPoints.Count(group => group.Title != COMPLETED && group.Count > 0) < 1;
      });
    }

    /// <summary>
    /// Marks the input or the output of the first untested point with this uid. If that finishes
    /// the point's test, the point is moved to the completed group on a background task. Points
    /// already in the completed group are skipped.
    /// </summary>
    public void SetPointTested(ulong pointUId, bool inputTested)
    {
      foreach (GroupedObservableCollection<WalktestFirePointVM> groupedCollection in GroupedPoints)
      {
        if (groupedCollection.Title == COMPLETED) continue;
        if (groupedCollection.Count(point => point.UId == pointUId) > 0)
        {
          WalktestFirePointVM point = groupedCollection.First(p => p.UId == pointUId);
          if (inputTested) point.InputTested = true;
          else point.OutputTested = true;
          if (point.TestDone)
          {
            Task.Run(async () =>
            {
              await MovePointToTested(point);
            });
          }
          break;
        }
      }
    }

    public async Task RunTestsAsync()
    {
      IsBusy = true;
      WalktestStarted = false;

      // Each zone and each point counts as one progress step. For example, 2 zones and 6 points
      // give 8 steps of 0.125, so progress reaches 1 after the last point. With no zones the step
      // is infinite, but both loops are empty and progress stays at 0.
      int pointsToBeTested = GroupedPoints.Sum(c => c.Count) + zones.Count;
      double progressStep = 1.0 / pointsToBeTested;
      WalktestLoadingProgress = 0;

      // A fire-object update poll for the panel is requested before any zone is put into test. The
      // delays below space the zone and point requests apart.
      await App.API.RequestPollAsync(ParentPanel.ParentSystem.Id, PollType.FIRE_OBJECT_UPDATE, ParentPanel.Id, FireItem.PANEL);
      foreach (FireZoneVM zone in zones)
      {
        await zone.SetTestAsync(true);
        await Task.Delay(500);
        WalktestLoadingProgress += progressStep;
      }
      foreach (GroupedObservableCollection<WalktestFirePointVM> groupedPoints in GroupedPoints)
      {
        foreach (WalktestFirePointVM point in groupedPoints)
        {
          // Each point's details are fetched one at a time, in group order.
          await ((AsyncCommand<bool>)point.FetchDetailsCommand).ExecuteAsync(false);
          await Task.Delay(100);
          WalktestLoadingProgress += progressStep;
        }
      }

      // Zone alerts are watched only once setup has finished. If one of the selected zones is
      // reported as no longer in test, the whole walk test is stopped and an error is shown.
      MessagingCenter.Subscribe<SystemsVM, WSResponse>(this, App.MSG_WS_ZONE_RESPONSE, async (sender, response) =>

      {
        if (response.Data.Device_Id != ParentPanel.ParentSystem.Id) return;
        //Check if zone was put off test by external factors
        if (response.Type == WSResponseType.ALERT)
        {
          if (response.Data.Payload.Panel != ParentPanel.Id) return;

          ulong uid = response.Data.ZoneUId_FromAlert;
          if (zones.Count(zone => zone.UId == uid) > 0)//Confirm its the zone we are concered about
          {
            if (!zones.First(zone => zone.UId == uid).Test)
            {
              await StopTestsAsync();
              OnVMMessage?.Invoke(ViewMessage.ERROR, "ZonePutOutOfTest"._());
            }
          }
        }
      });

      WalktestStarted = true;
      IsBusy = false;
    }
    public async Task StopTestsAsync()
    {
      IsBusy = true;
      // The point subscription made in the constructor is also dropped here, so point alerts are
      // no longer handled after stopping.
      MessagingCenter.Unsubscribe<SystemsVM, WSResponse>(this, App.MSG_WS_ZONE_RESPONSE);
      MessagingCenter.Unsubscribe<SystemsVM, WSResponse>(this, App.MSG_WS_POINT_RESPONSE);
      foreach (FireZoneVM zone in zones)
      {
        await zone.SetTestAsync(false);
        await Task.Delay(500);
      }
      IsBusy = false;
    }
  }
  /// <summary>
  /// A fire point with walk-test tracking: separate input-tested, output-tested and output-reset
  /// flags, which together decide TestDone and the state colour.
  /// </summary>
  public class WalktestFirePointVM : FirePointVM
  {
    public WalktestFirePointVM(FirePoint pnt, FirePanelVM panelVM) : base(pnt, panelVM)
    {
      // Marks the point as waiting for its output test, then asks for the output to be switched
      // on.
      OutputOnCommand = new AsyncCommand(async () =>
      {
        WaitingForOutputTested = true;
        await ((AsyncCommand<bool?>)ChangeOutputCommand).ExecuteAsync(true);
      });
    }
    private string _parentZone;
    public string ParentZone
    {
      get { return _parentZone; }
      set
      {
        _parentZone = value;
        OnPropertyChanged("ParentZone");
      }
    }

    private DateTime _testDateTime;
    public DateTime TestDateTime
    {
      get { return _testDateTime; }
      set
      {
        _testDateTime = value;
        OnPropertyChanged("TestDateTime");
      }
    }

    /// <summary>
    /// Done points, and input-and-output points with both sides tested, are green. Input tested
    /// alone gives the fault colour, and output tested alone gives the blue status colour. An
    /// output-only point is green once its output is tested.
    /// </summary>
    public Color WTState
    {
      get
      {
        if (TestDone) return Color.Green;
        if (HasInputOutput)
        {
          if (OutputTested && InputTested) return Color.Green;
          if (InputTested && !OutputTested) return (Color)Application.Current.Resources["FaultColor"];
          if (OutputTested && !InputTested) return (Color)Application.Current.Resources["StatusBlueColor"];
          return (Color)Application.Current.Resources["SecondaryBgColor"];
        }
        if (!HasInput && HasOutput && OutputTested) return Color.Green;
        return (Color)Application.Current.Resources["SecondaryBgColor"];
      }
    }

    private bool _outputReset = false;
    public bool OutputReset
    {
      get { return _outputReset; }
      set
      {
        _outputReset = value;
        OnPropertyChanged("OutputReset");
        OnPropertyChanged("TestDone");
      }
    }
    private bool _waitingForOutputTested = false;
    public bool WaitingForOutputTested
    {
      get { return _waitingForOutputTested; }
      set
      {
        _waitingForOutputTested = value;
        OnPropertyChanged("WaitingForOutputTested");
      }
    }

    public ICommand OutputOnCommand { get; private set; }

    /// <summary>
    /// This hides the base property, so this setter runs only when the point is used as a
    /// WalktestFirePointVM.
    /// </summary>
    public new bool OutputOn
    {
      get { return base.OutputOn; }
      set
      {
        // OutputReset becomes true when an off value arrives while the stored state is already
        // off.
        if (!base.OutputOn && !value) //We have set on & off since last call
          OutputReset = true;
        base.OutputOn = value;
        // Once the output is on and already counted as tested, the point no longer waits.
        if (value && OutputTested) WaitingForOutputTested = false;
      }
    }
    private bool _inputTested = false;
    public bool InputTested
    {
      get { return _inputTested; }
      set
      {
        if (value) TestDateTime = DateTime.Now;
        _inputTested = value;
        OnPropertyChanged("InputTested");
        OnPropertyChanged("WTState");
        // TestDone is computed partly from InputTested, so its notification is raised here too.
        OnPropertyChanged("TestDone");
      }
    }
    private bool _outputTested = false;
    public bool OutputTested
    {
      get { return _outputTested; }
      set
      {
        if (value)
        {
          TestDateTime = DateTime.Now;
          // Setting OutputTested to true while the output is on ends the wait for the output test.
          if (OutputOn) WaitingForOutputTested = false;
        }
        _outputTested = value;
        OnPropertyChanged("OutputTested");
        OnPropertyChanged("WTState");
      }
    }

    public bool TestDone
    {
      get
      {
        // An input-and-output point needs both sides tested plus an output reset. An input-only
        // point needs its input tested. An output-only point needs its output tested plus a reset.
        return HasInputOutput && InputTested && OutputTested && OutputReset ||
        HasInput && !HasOutput && InputTested ||
        HasOutput && !HasInput && OutputTested && OutputReset;
      }
      set
      {
        if (value) TestDateTime = DateTime.Now;
        // The tested flags are written through their fields, which skips their setters'
        // notifications and timestamps. OutputReset goes through its property, so it still raises
        // its own notifications.
        if (HasInputOutput) _inputTested = _outputTested = OutputReset = value;
        else if (HasInput) _inputTested = value;
        else if (HasOutput) _outputTested = OutputReset = value;
        OnPropertyChanged("TestDone");
        OnPropertyChanged("WTState");
      }
    }
  }
}
