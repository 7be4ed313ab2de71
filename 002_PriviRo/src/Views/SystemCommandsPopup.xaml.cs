/*
 * Shows a popup of fire-system actions (reset, silence, release, silence buzzer), plus a close
 * command. Each action command awaits the matching command on the view model, then dismisses the
 * popup. The commands are built before InitializeComponent, so they already exist when the XAML
 * loads.
 */
using PriviRo.Helpers;
using PriviRo.ViewModels;
using Rg.Plugins.Popup.Extensions;
using Rg.Plugins.Popup.Services;
using System;
using System.Windows.Input;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace PriviRo.Views
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class SystemCommandsPopup
    {
        public FireSystemVM ViewModel
        {
            // Returns null when BindingContext is not a FireSystemVM; the wrapped commands below
            // read it, so it must hold one before they run.
            get => BindingContext as FireSystemVM;
            set => BindingContext = value;
        }

        public ICommand CloseCommand { get; private set; }
        public ICommand ResetCommand { get; private set; }
        public ICommand SilenceCommand { get; private set; }
        public ICommand ReleaseCommand { get; private set; }
        public ICommand SilenceBuzzerCommand { get; private set; }

        public SystemCommandsPopup(FireSystemVM fireSystemVM)
        {
            CloseCommand = new AsyncCommand(async () =>
            {
                // Pops only when the popup stack is non-empty, so running close with nothing open
                // does nothing.
                if (PopupNavigation.Instance.PopupStack.Count > 0)
                    await Navigation.PopPopupAsync();
            });

            ResetCommand = new AsyncCommand(async () =>
            {
                // The cast to AsyncCommand lets the popup await the view-model action, so it
                // closes only after that action finishes.
                await ((AsyncCommand)ViewModel.ResetCommand).ExecuteAsync();
                if (PopupNavigation.Instance.PopupStack.Count > 0)
                    await Navigation.PopPopupAsync();
            });

            SilenceCommand = new AsyncCommand(async () =>
            {
                await ((AsyncCommand)ViewModel.SilenceCommand).ExecuteAsync();
                if (PopupNavigation.Instance.PopupStack.Count > 0)
                    await Navigation.PopPopupAsync();
            });

            ReleaseCommand = new AsyncCommand(async () =>
            {
                await ((AsyncCommand)ViewModel.ReleaseCommand).ExecuteAsync();
                if (PopupNavigation.Instance.PopupStack.Count > 0)
                    await Navigation.PopPopupAsync();
            });

            SilenceBuzzerCommand = new AsyncCommand(async () =>
            {
                await ((AsyncCommand)ViewModel.SilenceBuzzerCommand).ExecuteAsync();
                if (PopupNavigation.Instance.PopupStack.Count > 0)
                    await Navigation.PopPopupAsync();
            });

            InitializeComponent();
            // Assigned after InitializeComponent, so it replaces any binding context set while the
            // XAML loads.
            ViewModel = fireSystemVM;
        }
    }
}
