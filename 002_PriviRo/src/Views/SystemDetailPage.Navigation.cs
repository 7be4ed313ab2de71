/*
 * Handles the system detail page's navigation: tile taps, view-model event shortcuts and popups
 * each push a new page or popup built from the page's PathSegments and/or ViewModel. Tile taps
 * dispatch on the tile's Tag. Guards show a localized alert instead of navigating when the target
 * cannot be opened. Counter refreshes are queued onto the UI thread, and view messages become
 * localized alerts.
 */
using SellaNex;
using static PriviRo.Controls.Dashboard;
using PriviRo.Extensions;
using PriviRo.ViewModels;
using Rg.Plugins.Popup.Extensions;
using System;
using System.Threading.Tasks;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace PriviRo.Views
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class SystemDetailPage : ContentPage
    {
        async Task onTileTapped(DashboardElement e)
        {
            // Tags not listed fall through the switch and do nothing.
            switch (e.Tag)
            {
                case "TILE_TESTS":
                    await Navigation.PushAsync(new TestReportsPage(PathSegments, ViewModel));
                    break;
                case "TILE_EVENTS":
                    await Navigation.PushAsync(new EventRegisterPage(PathSegments, ViewModel, EventRegisterPage.EventFilter.ALL));
                    break;
                case "TILE_TREE":
                    // Connectivity is checked before Panels, so an offline system reports not
                    // connected even when it also has no panels.
                    if (!ViewModel.IsOnline)
                        await DisplayAlert(LocalizationWorker._("Error"), LocalizationWorker._("SystemNotConnected"), LocalizationWorker._("Ok"));
                    else if (ViewModel.Panels == null)
                        await DisplayAlert(LocalizationWorker._("Warning"), LocalizationWorker._("NoPanels"), LocalizationWorker._("Ok"));
                    else
                        await Navigation.PushAsync(new PanelsPage(PathSegments, new PanelsVM(ViewModel)));
                    break;
                case "TILE_MAPS":
                    if (ViewModel.HasMaps)
                        await Navigation.PushAsync(new SystemMapPage(ViewModel));
                    else
                        await DisplayAlert(LocalizationWorker._("Warning"), LocalizationWorker._("NoSysMaps"), LocalizationWorker._("Ok"));
                    break;
            }
        }

        /// <summary>
        /// The three shortcuts differ only in the EventFilter they pass; the events tile opens the
        /// same page with ALL.
        /// </summary>
        async Task onVMAlarmEvents()
        {
            await Navigation.PushAsync(new EventRegisterPage(PathSegments, ViewModel, EventRegisterPage.EventFilter.ALARMS));
        }

        async Task onVMFaultEvents()
        {
            await Navigation.PushAsync(new EventRegisterPage(PathSegments, ViewModel, EventRegisterPage.EventFilter.FAULTS));
        }

        async Task onVMTestEvents()
        {
            await Navigation.PushAsync(new EventRegisterPage(PathSegments, ViewModel, EventRegisterPage.EventFilter.TESTS));
        }

        async Task onMaintenancePress()
        {
            await Navigation.PushPopupAsync(new EventsPeekPopup(EventClass.CALENDAR, (uint)ViewModel.MaintenanceCounter, 10, ViewModel.Id)
            {
                PopupWithResetAppeared = () => Device.BeginInvokeOnMainThread(UpdateCounters)
            });
        }

        void onCountersChanged()
        {
            // Queues UpdateCounters instead of calling it, so it runs on the UI thread whichever
            // thread raises the change.
            Device.BeginInvokeOnMainThread(UpdateCounters);
        }

        async Task onAdvancedSys(FireSystemVM system)
        {
            await Navigation.PushPopupAsync(new SystemAdvancedPopup(system));
        }
        async Task OnCommands(FireSystemVM system)
        {
            await Navigation.PushPopupAsync(new SystemCommandsPopup(system));
        }

        async void showGenericMessage(ViewMessage type, string msg)
        {
            // ERROR prefixes msg with the CannotConcludeOpe text, while INFO and SUCCESS show msg
            // as it is; any other type shows nothing.
            if (type == ViewMessage.ERROR)
                await DisplayAlert(LocalizationWorker._("Error"), $"{LocalizationWorker._("CannotConcludeOpe")} {msg}", LocalizationWorker._("Ok"));
            else if (type == ViewMessage.INFO || type == ViewMessage.SUCCESS)
                await DisplayAlert(LocalizationWorker._("Info"), msg, LocalizationWorker._("Ok"));
        }
    }
}
