/*
 * Shows the view model's list of systems, fetching it when the page first appears and again after
 * a customer event message arrives. A message that arrives while the page is visible reloads the
 * list at once. One that arrives while the page is hidden sets a flag, and OnAppearing reloads
 * when it sees that flag. Selecting an item opens UserBindingPage for that system and then clears
 * the selection.
 */
using SellaNex.Data;
using PriviRo.Helpers;
using PriviRo.ViewModels;
using Rg.Plugins.Popup.Services;
using System;
using System.Timers;
using System.Windows.Input;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace PriviRo.Views
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class EnrollInstallerPage : ContentPage
    {
        public UnboundSystemsLVM ViewModel
        {
            get { return BindingContext as UnboundSystemsLVM; }
            set { BindingContext = value; }
        }
        public string InstallerId { get; private set; }

        public bool IsInstaller { get; private set; }

        private bool pageShowing;
        private bool hasAppeared;

        public ICommand SelectedCommand { get; private set; }

        private bool dirty;

        public EnrollInstallerPage()
        {

            InstallerId = App.CurrentUser.InstallerId;
            IsInstaller = App.CurrentUser.IsInstaller;

            SelectedCommand = new AsyncCommand(async () =>
            {
                if (cvItems.SelectedItem != null)
                {
                    FireSystemVM system = cvItems.SelectedItem as FireSystemVM;
                    await Navigation.PushAsync(new UserBindingPage(system));
                    // Resetting the selection after the push lets the same system be picked again
                    // later.
                    cvItems.SelectedItem = null;
                }
            });

            InitializeComponent();

            ViewModel = new UnboundSystemsLVM();

            // A reload waiting behind dirty starts with no delay on the next OnAppearing.
            MessagingCenter.Subscribe<SystemsPage, WSData>(this, App.MSG_WS_CUSTOMER_EVENT_RESPONSE, (sender, data) =>
            {
                if (pageShowing)
                {
                    LoadData();
                }
                else
                {
                    dirty = true;
                }
            });
            
        }

        private void LoadData()
        {
            // The callback returns false, so this timer fires only once. It fires at once when a
            // reload was pending, otherwise after half a second.
            Device.StartTimer(TimeSpan.FromSeconds(dirty ? 0 : 0.5f), () =>
            {
                ((AsyncCommand)ViewModel.FetchAllCommand).ExecuteAsync();
                return false;
            });
            // The flag is cleared as soon as the fetch is scheduled, before the fetch itself runs.
            dirty = false;
        }

        protected override void OnAppearing()
        {
            base.OnAppearing();
            // The first appearance always loads; later appearances load only when a message has
            // marked the data dirty.
            if (!hasAppeared || dirty)
            {
                LoadData();
            }
            hasAppeared = true;
            pageShowing = true;
        }

        protected override void OnDisappearing()
        {
            base.OnDisappearing();
            pageShowing = false;
        }
    }
}
