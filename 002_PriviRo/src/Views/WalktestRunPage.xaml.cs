/*
 * Runs a walk test for one panel's points and lets the user leave it. The tests start on the
 * page's first appearance. Alert messages for the same system then mark points through the view
 * model. Every setup step is spread over the constructor and OnAppearing: the subscriptions,
 * keeping the screen on, the disabled flyout and the connectivity handler. They are all undone
 * together, either in EndCommand or in the error branch of OnVMMessage, before the page pops.
 * Whenever TestComplete is true, at construction or later, the user is asked whether to end the
 * test.
 */
using PriviRo.Extensions;
using PriviRo.Helpers;
using PriviRo.Models;
using PriviRo.ViewModels;
using SellaNex;
using SellaNex.Data;
using Microsoft.AppCenter.Analytics;
using Microsoft.AppCenter.Crashes;
using SkiaSharp;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Xamarin.Essentials;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using System.Windows.Input;

namespace PriviRo.Views
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class WalktestRunPage : ContentPage
    {
        private bool _canOperate;
        public bool CanOperate
        {
            get => _canOperate;
            // The string passed to OnPropertyChanged must match the property name, or bindings to
            // CanOperate will not refresh.
            set { _canOperate = value; OnPropertyChanged("CanOperate"); }
        }

        /// <summary>
        /// OnAppearing can fire again for the same page. Without this flag the tests would restart
        /// and the handlers would be added twice.
        /// </summary>
        private bool alreadyAppeared;

        /// <summary>
        /// Reads BindingContext through an "as" cast, so it is null whenever the binding context is
        /// not a WalktestVM.
        /// </summary>
        public WalktestVM ViewModel { get => BindingContext as WalktestVM; set => BindingContext = value; }

        public ICommand EndCommand { get; private set; }
        public WalktestRunPage(WalktestVM vm)
        {
            // This is only a starting value. Connectivity_ConnectivityChanged keeps it current,
            // but that handler is attached in OnAppearing, not here.
            CanOperate = Connectivity.NetworkAccess == NetworkAccess.Internet;

            EndCommand = new AsyncCommand(async () =>
            {
                // A confirmation is asked only while the test is incomplete. If the user answers
                // No, nothing below runs and the page stays.
                if (!ViewModel.TestComplete && 
                    !(await DisplayAlert(LocalizationWorker._("Warning"), LocalizationWorker._("WalktestNotCompleted"), LocalizationWorker._("Yes"), LocalizationWorker._("No"))))
                    return;

                // The alert subscriptions are removed first, so alerts that arrive while
                // StopTestsAsync is awaited no longer reach SetPointTested.
                MessagingCenter.Unsubscribe<SystemsPage, WSData>(this, App.MSG_WS_TEST_START_ALERT_RESPONSE);
                MessagingCenter.Unsubscribe<SystemsPage, WSData>(this, App.MSG_WS_OUTPUT_ACT_TEST_ALERT_RESPONSE);

                    await ViewModel.StopTestsAsync();
                    DeviceDisplay.KeepScreenOn = false;
                    MessagingCenter.Unsubscribe<SystemsVM, WSResponse>(this, App.MSG_WS_SYSTEM_RESPONSE);
                    Shell.Current.FlyoutBehavior = FlyoutBehavior.Flyout;
                    // Detaching from the static Connectivity event and from the view model keeps
                    // the popped page from being held and updated by them.
                    Connectivity.ConnectivityChanged -= Connectivity_ConnectivityChanged;
                    ViewModel.PropertyChanged -= ViewModel_PropertyChanged;
                    await Navigation.PopAsync();                
            });
            
            InitializeComponent();
            // The item and group header templates are built in code, not in XAML.
            cvPoints.ItemTemplate = new DataTemplate(CreateWalktestItemView);
            cvPoints.GroupHeaderTemplate = CreateTitleTemplate();

            MessagingCenter.Subscribe<SystemsPage, WSData>(this, App.MSG_WS_TEST_START_ALERT_RESPONSE, (sender, data) =>
            {
                // Only alerts whose Device_Id equals this system's Id are handled. The filter
                // reads the captured vm, while SetPointTested goes through ViewModel.
                if (data.Device_Id == vm.ParentPanel.ParentSystem.Id)
                {
                    ViewModel.SetPointTested(SellaNexHelper.ComposePointUId(
                        data.Device_Id,
                        data.Payload.Panel,
                        data.Payload.BlockToLoopTypeIdx,
                        data.Payload.Point
                        ), true);
                }
            });
            MessagingCenter.Subscribe<SystemsPage, WSData>(this, App.MSG_WS_OUTPUT_ACT_TEST_ALERT_RESPONSE, (sender, data) =>
            {
                if (data.Device_Id == vm.ParentPanel.ParentSystem.Id)
                {
                    // This is the same filter as the start alert, but it passes false instead of
                    // true to SetPointTested.
                    ViewModel.SetPointTested(SellaNexHelper.ComposePointUId(
                        data.Device_Id,
                        data.Payload.Panel,
                        data.Payload.BlockToLoopTypeIdx,
                        data.Payload.Point
                        ), false);
                }
            });

            ViewModel = vm;
            ViewModel.PropertyChanged += ViewModel_PropertyChanged;
            // RunTestsAsync runs through Task.Run, so this event may be raised off the UI thread.
            // The alerts and navigation are therefore posted to the main thread.
            ViewModel.OnVMMessage += (type, msg) =>
            {
                Device.BeginInvokeOnMainThread(async () =>
                {
                    // An ERROR shows an alert and then leaves the page, a WARNING only shows an
                    // alert, and any other type is ignored.
                    if (type == ViewMessage.ERROR)
                    {
                        await DisplayAlert(LocalizationWorker._("Error"), msg, LocalizationWorker._("Ok"));
                        // leaves as EndCommand does, the tests being stopped already
                        MessagingCenter.Unsubscribe<SystemsPage, WSData>(this, App.MSG_WS_TEST_START_ALERT_RESPONSE);
                        MessagingCenter.Unsubscribe<SystemsPage, WSData>(this, App.MSG_WS_OUTPUT_ACT_TEST_ALERT_RESPONSE);
                        DeviceDisplay.KeepScreenOn = false;
                        MessagingCenter.Unsubscribe<SystemsVM, WSResponse>(this, App.MSG_WS_SYSTEM_RESPONSE);
                        Shell.Current.FlyoutBehavior = FlyoutBehavior.Flyout;
                        Connectivity.ConnectivityChanged -= Connectivity_ConnectivityChanged;
                        ViewModel.PropertyChanged -= ViewModel_PropertyChanged;
                        await Navigation.PopAsync();
                    }
                    else if (type == ViewMessage.WARNING)
                    {
                        await DisplayAlert(LocalizationWorker._("Warning"), msg, LocalizationWorker._("Ok"));
                    }
                });
            };

            // ViewModel_PropertyChanged only sees later changes, so a test that is already
            // complete is prompted for here. The call is not awaited, and the constructor returns
            // at once.
            if (ViewModel.TestComplete)
            {
                Device.InvokeOnMainThreadAsync(async () =>
                {
                    if (await DisplayAlert(LocalizationWorker._("Info"), LocalizationWorker._("WalktestCompleted"), LocalizationWorker._("Yes"), LocalizationWorker._("No")))
                    {
                        await ((AsyncCommand)EndCommand).ExecuteAsync();
                    }
                });
            }
        }

        private void ViewModel_PropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            // Only a change of TestComplete to true prompts the user. A change back to false shows
            // nothing.
            if(e.PropertyName == nameof(ViewModel.TestComplete))
                if (ViewModel.TestComplete)
                {
                    // This is marshalled to the main thread because the property may change on the
                    // background thread that runs the tests.
                    Device.InvokeOnMainThreadAsync(async () =>
                    {
                        if(await DisplayAlert(LocalizationWorker._("Info"), LocalizationWorker._("WalktestCompleted"), LocalizationWorker._("Yes"), LocalizationWorker._("No")))
                        {
                            await ((AsyncCommand)EndCommand).ExecuteAsync();
                        }
                    });
                }
        }

        protected override void OnAppearing()
        {
            base.OnAppearing();

            if(!alreadyAppeared)
            {
                // Logs one analytics event per page instance, tagged with the system Id.
                Analytics.TrackEvent("Walktest", new Dictionary<string, string> { { "System", ViewModel.ParentPanel.ParentSystem.Id.ToString() } });

                DeviceDisplay.KeepScreenOn = true;

                // The page does not wait for the tests. Progress comes back through
                // PropertyChanged, OnVMMessage and the MessagingCenter alerts.
                Task.Run(async () => { await ViewModel.RunTestsAsync(); });

                MessagingCenter.Subscribe<SystemsVM, WSResponse>(this, App.MSG_WS_SYSTEM_RESPONSE, (sender, response) =>
                {
                    // System-level responses go to SystemsPage's static handler, with this page,
                    // the system Id and the system's InnerCRCChanged.
                    SystemsPage.HandleSystemResponse(this, ViewModel.ParentPanel.ParentSystem.Id, response, ViewModel.ParentPanel.ParentSystem.InnerCRCChanged);
                });

                // Disabling the flyout stops the user from leaving through the shell menu.
                // EndCommand restores it.
                Shell.Current.FlyoutBehavior = FlyoutBehavior.Disabled;

                Connectivity.ConnectivityChanged += Connectivity_ConnectivityChanged;

                alreadyAppeared = true;
            }
        }

        private void Connectivity_ConnectivityChanged(object sender, ConnectivityChangedEventArgs e)
        {
            // CanOperate is updated on every connectivity change. The error alert, which is not
            // awaited, shows only when internet access is lost.
            CanOperate = e.NetworkAccess == NetworkAccess.Internet;
            if (!CanOperate)
            {
                DisplayAlert(LocalizationWorker._("Error"), LocalizationWorker._("ConnectivityError"), LocalizationWorker._("Ok"));
            }
        }

        protected override bool OnBackButtonPressed()
        {
            Device.InvokeOnMainThreadAsync(async () =>
            {
                await ((AsyncCommand)EndCommand).ExecuteAsync();
            });
            
            // Returning true cancels the default back navigation. EndCommand then decides whether
            // to leave and pops the page itself.
            return true;
        }
    }
}
