/*
 * A dashboard tile that shows an on/off state through its background colour and opacity, and runs
 * a wrapped command behind a busy lock.
 */
using System;
using System.Drawing;
using System.Windows.Input;

using static PriviRo.Controls.Dashboard;
using PriviRo.Helpers;

using Xamarin.Essentials;
using Xamarin.Forms;

using Color = Xamarin.Forms.Color;

namespace PriviRo.ViewModels
{
  public class ToggleDashboardElement : DashboardElement
  {
    private readonly Color onBgCol;
    private readonly Color offBgCol;
    private bool _isBusy = false;

    public ICommand ActionCommand { get; private set; }
    public ICommand InnerCommand { get; set; }
    public double Opacity { get { return IsToggled ? 1.0 : 0.5; } }
    private bool _isToggled { get; set; } = false;
    public bool IsToggled
    {
      get { return _isToggled; }
      set
      {
        _isToggled = value;
        // Opacity and BgColor are computed from IsToggled, so their notifications are raised here
        // as well.
        OnPropertyChanged("IsToggled");
        OnPropertyChanged("Opacity");
        OnPropertyChanged("BgColor");
      }
    }
    public Color BgColor { get { return IsToggled ? onBgCol : offBgCol; } }
    public bool IsBusy
    {
      get { return _isBusy; }
      set
      {
        _isBusy = value;
        OnPropertyChanged("IsBusy");
      }
    }

    public ToggleDashboardElement(Color onBgCol, Color offBgCol)
    {
      this.onBgCol = onBgCol;
      this.offBgCol = offBgCol;
      // InnerCommand must hold an AsyncCommand, or the cast throws. After the command finishes,
      // IsBusy stays true for ten more seconds. The timer callback returns the assigned value
      // false, so it fires only once.
      ActionCommand = new AsyncCommand(async () =>
      {
        IsBusy = true;
        await ((AsyncCommand)InnerCommand).ExecuteAsync();
        Device.StartTimer(TimeSpan.FromSeconds(10), () => IsBusy = false);
      },
      s => !IsBusy);
    }
  }
}
