/*
 * Shows a one-time password obtained from App.API.CreateOTPAsync, with a countdown until it
 * expires. The page is its own binding context, so the OTP, ETA and HasOTP setters raise change
 * notifications for the XAML. A one-second timer recomputes ETA and requests a new code when it
 * reaches zero. While the page is visible, a messaging subscription clears the code and shows an
 * alert.
 */
using System;
using System.Net.Http;
using System.Threading.Tasks;
using System.Windows.Input;
using SellaNex;
using SellaNex.Data;
using PriviRo.Extensions;
using PriviRo.Helpers;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace PriviRo.Views
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class EnrollSupervisorPage : ContentPage
    {
        TimeSpan _ETA = TimeSpan.Zero;
        public TimeSpan ETA 
        { 
            get => _ETA; 
            set 
            {
                _ETA = value;
                OnPropertyChanged(nameof(ETA));
            }
        }

        string _OTP = "-";
        public string OTP 
        { 
            get => _OTP; 
            set 
            {
                _OTP = value;
                OnPropertyChanged(nameof(OTP));
            }
        }

        bool _hasOTP;
        public bool HasOTP
        {
            get => _hasOTP;
            set
            {
                _hasOTP = value;
                OnPropertyChanged(nameof(HasOTP));
            }
        }

        public ICommand RefreshCommand { get; private set; }

        public EnrollSupervisorPage()
        {
            RefreshCommand = new AsyncCommand(() => GenerateOTP());
            
            InitializeComponent();

            // Setting the binding context to this page lets the XAML bind to its own properties
            // and RefreshCommand.
            ViewModel = this;
        }
        private void ClearOTP()
        {
            isOTPing = false;
            OTP = "-";
            ETA = TimeSpan.Zero;
            HasOTP = false;
        }

        // Need for the back side binding
        public EnrollSupervisorPage ViewModel
        {
            get => this.BindingContext as EnrollSupervisorPage;
            set => this.BindingContext = value;
        }

        bool pageShowing;
        bool isOTPing;
        async Task GenerateOTP()
        {
            base.IsBusy = true;

            // Clearing first means a failed request leaves "-" shown instead of a stale code.
            ClearOTP();

            var (response, data) = await App.API.CreateOTPAsync();
            if (response.Successful)
            {
                isOTPing = true;
                OTP = data.OTP;
                // ETA is the expiry minus local time, so an expiry 30 seconds ahead starts the
                // countdown at 0:30.
                ETA = data.Expire.Value - DateTime.Now;
                HasOTP = true;
                
                Device.StartTimer(TimeSpan.FromSeconds(1), () =>
                    {
                        // A newer code or ClearOTP has replaced this one, so this older timer
                        // stops.
                        if (OTP != data.OTP) return false;
                        ETA = data.Expire.Value - DateTime.Now;
                        if (ETA <= TimeSpan.Zero)
                        {
                            // Runs off the timer callback; this timer then stops because ETA is no
                            // longer positive.
                            System.Threading.Tasks.Task.Run(async () => await GenerateOTP());
                        }
                        // Returning false stops the timer, so ticks end once the page disappears
                        // or the code is cleared.
                        return (isOTPing && pageShowing && ETA > TimeSpan.Zero);
                    });
            }

            base.IsBusy = false;
        }

		protected override void OnAppearing()
		{
			base.OnAppearing();
            
            Task.Run(() => GenerateOTP());

            pageShowing = true;

            MessagingCenter.Subscribe<SystemsPage, WSData>(this, App.MSG_WS_CUSTOMER_EVENT_RESPONSE, (sender, data) => 
                {
                    Device.BeginInvokeOnMainThread(async () => 
                        {
                            ClearOTP();
                            await DisplayAlert(@"Info"._(), @"SystemAdded"._(), @"Ok"._());
                        });

                });
		}

		protected override void OnDisappearing()
		{
			base.OnDisappearing();
            pageShowing = false;
            // Unsubscribing stops alerts from reaching the page while it is hidden.
            MessagingCenter.Unsubscribe<SystemsPage, WSData>(this, App.MSG_WS_CUSTOMER_EVENT_RESPONSE);
		}
    }
}
