/*
 * Wraps one fire-panel timer record for binding. The read-only properties read straight through to
 * that record. The two commands ask the API to exclude or include the timer, or to switch its
 * output. Both commands are disabled while IsBusy is set, and a confirmed request leaves it set so
 * the view stays locked until Invalidate clears it. The system, panel and timer ids are copied
 * from the record once, in the constructor, and reused for every request.
 */
using System;
using System.Windows.Input;

using SellaNex;

using PriviRo.Extensions;
using PriviRo.Helpers;

namespace PriviRo.ViewModels
{
  public class FireTimerVM : ABaseViewModel
  {
    private SellaNex.Data.FireTimer timer;
    private TimersVM ParentListVM;

    private readonly uint systemId;
    private readonly uint panelId;
    private readonly uint timerId;

    public FirePanelVM ParentPanel { get; private set; }

    public uint Id { get { return timer.Id; } }
    public ulong UId { get { return timer.UId; } }
    public string Name { get { return timer.Name; } }
    public bool Bypassed
    {
      get { return timer.Bypassed; }
      set
      {
        timer.Bypassed = value;
        Invalidate();
      }
    }
    public bool OutputOn
    {
      get { return timer.OutputOn; }
      set
      {
        timer.OutputOn = value;
        Invalidate();
      }
    }
    public FireItemState CurrentState { get { return timer.CurrentState; } }

    /// <summary>
    /// Raises the state notifications and clears IsBusy, which re-enables both commands after a
    /// confirmed request.
    /// </summary>
    public void Invalidate()
    {
      OnPropertyChanged("Bypassed");
      OnPropertyChanged("OutputOn");
      OnPropertyChanged("CurrentState");
      IsBusy = false;
    }

    public ICommand ChangeBypassedCommand { get; private set; }
    public ICommand ChangeOutputCommand { get; private set; }




    /// <summary>
    /// Only this constructor sets ParentListVM, which the output command needs for its follow-up
    /// refresh.
    /// </summary>
    public FireTimerVM(SellaNex.Data.FireTimer tmr, FirePanelVM panelVM, TimersVM listVM) : this(tmr, panelVM)
    {
      ParentListVM = listVM;
    }

    public FireTimerVM(SellaNex.Data.FireTimer tmr, FirePanelVM panelVM)
    {
      timer = tmr;
      (systemId, panelId, timerId) = timer.HierarchyIds;

      ParentPanel = panelVM;

      ChangeBypassedCommand = new AsyncCommand<bool?>(async s =>
      {
        if(!ParentPanel.ParentSystem.CanExclude)
        {
          OnVMMessage?.Invoke(ViewMessage.ERROR, "SystemOpeNotEnabled"._());
          return;
        }
        // The argument is the wanted bypass state, and null means toggle. With s null and Bypassed
        // true the request is INCLUDE; with s true it is EXCLUDE.
        IsBusy = true;
        (ReplyHeader reply, bool rtn) = await App.API.FireSetObjectStatusAsync(systemId, panelId, FireItem.TIMER, timerId, FireObjectOperation.EXCLUSION, (!s.HasValue?Bypassed:!s.Value)?FireObjectValue.INCLUDE:FireObjectValue.EXCLUDE);
        if (!reply.Successful) OnVMMessage?.Invoke(ViewMessage.ERROR, reply.ErrMsg);
        else if (!rtn) OnVMMessage?.Invoke(ViewMessage.ERROR, "OperationFailed"._());
        // After a confirmed request IsBusy stays true for Invalidate to clear.
        if (!reply.Successful || !rtn) IsBusy = false;
      }, o => !IsBusy);
      ChangeOutputCommand = new AsyncCommand<bool?>(async s =>
      {
        if(!ParentPanel.ParentSystem.CanActivate)
        {
          OnVMMessage?.Invoke(ViewMessage.ERROR, "SystemOpeNotEnabled"._());
          return;
        }
        // The output mapping works the same way: s null with OutputOn true sends INACTIVATE, s
        // false sends INACTIVATE, and s true sends ACTIVATE.
        IsBusy = true;
        (ReplyHeader reply, bool rtn) = await App.API.FireSetObjectStatusAsync(systemId, panelId, FireItem.TIMER, timerId, FireObjectOperation.ACTIVATION, (!s.HasValue?OutputOn:!s.Value)?FireObjectValue.INACTIVATE:FireObjectValue.ACTIVATE);
        if (!reply.Successful)
        {
          OnVMMessage?.Invoke(ViewMessage.ERROR, reply.ErrMsg);
          IsBusy = false;
        }
        else if (!rtn)
        {
          OnVMMessage?.Invoke(ViewMessage.ERROR, "OperationFailed"._());
          IsBusy = false;
        }
        // The parent list's delayed output refresh for this timer id runs only on a confirmed
        // request and only when the list constructor was used.
        if (reply.Successful && rtn && ParentListVM != null) await ParentListVM.DelayedUpdateOutput(timer.Id);

      }, o => !IsBusy);
    }
  }
}
