/*
 * Login screen that binds to itself, gates sign-in on an agreement checkbox, and builds an API
 * client for either test or production endpoints. A successful login stores the session token and
 * server choice, loads the user, registers for push notifications and replaces the main page based
 * on the user's role. A hidden server picker appears only after the enable command has run ten
 * times. Each time the page appears, a privacy popup is shown if nothing is stored under the
 * privacy key.
 */
using System;
using System.Threading.Tasks;
using System.Windows.Input;
using SellaNex;
using PriviRo.DependencyServices;
using PriviRo.Extensions;
using PriviRo.Helpers;
using Rg.Plugins.Popup.Extensions;
using Xamarin.Essentials;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace PriviRo.Views
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class LoginPage
    {
        private string _username;
        private string _password;
        /// <summary>
        /// Counts runs of EnableServerPickerCommand and is never reset, so the picker can be
        /// revealed only once per page instance.
        /// </summary>
        private int enableServerCounter;
        private bool _showServerPicker;
        private bool _isLoading;
        public const string                       APP_NAME = "PriviRo";

        /// <summary>
        /// The page is its own binding context; the constructor assigns it last.
        /// </summary>
        public LoginPage ViewModel
        {
            get => BindingContext as LoginPage;
            set => BindingContext = value;
        }

        public string Username
        {
            get => _username;
            set
            {
                _username = value;
                OnPropertyChanged();
            }
        }

        public string Password
        {
            get => _password;
            set
            {
                _password = value;
                OnPropertyChanged();
            }
        }

        /// <summary>
        /// Starts true so the password entry begins masked; TogglePasswordCommand flips it.
        /// </summary>
        private bool _isPassword = true;

        public bool IsPassword
        {
            get => _isPassword;
            set
            {
                _isPassword = value;
                OnPropertyChanged();
            }
        }
        
        /// <summary>
        /// Subroutine for login execution.
        /// </summary>
        /// <value>The login command.</value>
        public ICommand LoginCommand { get; private set; }
        public ICommand OpenTOSCommand { get; private set; }
        public ICommand OpenPrivacyPolicyCommand { get; private set; }
        public ICommand OpenRegistrationCommand { get; private set; }
        public ICommand CheckAgreementCommand { get; private set; }
        public ICommand TogglePasswordCommand { get; private set; }
        
        public bool ShowServerPicker
        {
            get { return _showServerPicker; }
            set
            {
                _showServerPicker = value;
                OnPropertyChanged();
            }
        }

        public ICommand EnableServerPickerCommand { get; private set; }
        
        public bool IsLoading
        {
            get { return _isLoading; }
            set
            {
                _isLoading = value;
                OnPropertyChanged();
            }
        }

        public string Version => App.Version;

        public LoginPage()
        {
            InitializeComponent();

            // Opens two pages one after another, waiting for each open call to finish before the
            // next.
            OpenTOSCommand = new AsyncCommand(async () =>
            {
                await Browser.OpenAsync(App.CLOUD_TOS_URL);
                await Browser.OpenAsync(App.TOS_URL);
            });
            OpenPrivacyPolicyCommand = new AsyncCommand(async () =>
            {
                await Browser.OpenAsync(App.CLOUD_PRIVACYPOLICY_URL);
                await Browser.OpenAsync(App.PRIVACYPOLICY_URL);
            });            
            OpenRegistrationCommand = new AsyncCommand(async () =>
            {
                await Browser.OpenAsync(App.REGISTRATION_URL);
            });   
            CheckAgreementCommand = new Command(() => chkAgreement.IsChecked = !chkAgreement.IsChecked);
            TogglePasswordCommand = new Command(() => IsPassword = !IsPassword);

            LoginCommand = new AsyncCommand(async () =>
            {
                // Returns before IsLoading is set, so a refused attempt never shows the loading
                // state.
                if (!chkAgreement.IsChecked)
                {
                    await DisplayAlert(LocalizationWorker._("Warning"), LocalizationWorker._("YouMustAgree"), LocalizationWorker._("Ok"));
                    return;
                }
                IsLoading = true;
                    
                // Any client from an earlier attempt is disposed before a new one replaces it.
                if (App.API != null)
                    App.API.Dispose();

                // Index 0 picks the test endpoints. Any other index, including -1 when the hidden
                // picker was never used, picks production.
                if (serverPicker.SelectedIndex == 0)
                    App.API = new TalmenexAPI(App.API_TEST_REST_URL, App.API_TEST_WS_URL, App.API_TEST_DATA_URL, App.API_TEST_PUSH_URL, CloudContext.FIRE, "", APP_NAME, "", App.API_CLIENT_APP);
                else
                    App.API = new TalmenexAPI(App.API_PROD_REST_URL, App.API_PROD_WS_URL, App.API_PROD_DATA_URL, App.API_PROD_PUSH_URL, CloudContext.FIRE, "", APP_NAME, "", App.API_CLIENT_APP);
                        
                VersionTracking.Track(); // track current version so we can get from API the right push messages

                (ReplyHeader header, bool connected) = await App.API.InitAPIAsync(Username, Password, App.ClientId, DeviceInfo.Name, DeviceInfo.Manufacturer + " " + DeviceInfo.Model + " (" + DeviceInfo.DeviceType + " " + DeviceInfo.Idiom + ")", App.API_CLIENT_APP, VersionTracking.CurrentVersion, DeviceInfo.Platform + " " + DeviceInfo.VersionString);

                if (connected)
                {
                    App.API.OnWSAbruptDisconnection += async () =>
                    {
                        // Retries every 3 seconds and stops once the API reports it is no longer
                        // initialized. A failed reconnect does not end the loop.
                        while (App.API.Initialized && !await App.API.WSOpenConnection()) // try to reconnect forever until API is disposed
                            await Task.Delay(3000);
                    };

                    // Token and server index are saved before user info is fetched, so they
                    // persist even if that request then fails.
                    await SecureStorage.SetAsync("sesstok", App.API.UserToken);
                    await SecureStorage.SetAsync("servmode", serverPicker.SelectedIndex.ToString());

                    (ReplyHeader h, SellaNex.Data.User userInfo) = await App.API.GetUserInfoAsync();
                    if (h.Successful)
                    {
                        App.CurrentUser = userInfo;

                        // A null or empty token skips push activation and only shows a warning;
                        // login still continues.
                        string currentToken = DependencyService.Get<IPushNotification>().GetToken();

                        if (!string.IsNullOrEmpty(currentToken))
                        {
                            // The device type comes from the runtime platform: Android maps to
                            // ANDROID, and every other platform maps to IOS.
                            ReplyHeader pushReply = await App.API.ActivatePushAsync(currentToken, Device.RuntimePlatform == "Android" ? SellaNex.DeviceType.ANDROID : SellaNex.DeviceType.IOS);
                            if (pushReply.Successful)
                                await SecureStorage.SetAsync("pushToken", currentToken);
                            else
                                await DisplayAlert(LocalizationWorker._("Warning"), $"Push Notifications: {pushReply.ErrMsg}", LocalizationWorker._("Ok"));
                        }
                        else
                            await DisplayAlert(LocalizationWorker._("Warning"), "Cannot register for push notifications.", LocalizationWorker._("Ok"));
                            
                        // Installer is checked first, so a user with both flags gets the installer
                        // shell. A user with neither flag stays on this page with IsLoading still
                        // true.
                        if (userInfo.IsInstaller)
                            Application.Current.MainPage = new ShellInstaller();
                        else if (userInfo.IsSupervisor)
                            Application.Current.MainPage = new ShellUser();
                    }                        
                    else
                    {
                        // IsLoading is cleared after the alert so the user can retry.
                        await DisplayAlert(LocalizationWorker._("Error"), h.ErrMsg, LocalizationWorker._("Ok"));
                        IsLoading = false;
                    }
                }
                else
                {
                    // Only the password is cleared after a failed connection; the username stays
                    // for the next try.
                    Password = string.Empty;
                    await DisplayAlert(LocalizationWorker._("Error"), header.ErrMsg, LocalizationWorker._("Ok"));
                    IsLoading = false;
                }
            });
            
            EnableServerPickerCommand = new Command(() =>
            {
                // Pre-increment means the tenth run shows the picker: runs 1 to 9 do nothing, and
                // run 10 makes the counter equal 10. Later runs push it past 10, so the condition
                // never matches again.
                if (++enableServerCounter == 10)
                    ShowServerPicker = true;
            });

            // Assigned after every command is created, because the command setters raise no change
            // notification and bindings read the values only when the context is set.
            ViewModel = this;
        }        

        protected override void OnAppearing()
        {
            base.OnAppearing();
            
            // popup privacy
            Task.Run(async () =>
            {
                // A null value means nothing has been stored yet, so the popup is pushed. Any
                // stored value, even an empty one, suppresses it.
                string storedPrivacy = await SecureStorage.GetAsync("privacy");
                if (storedPrivacy == null)
                {
                    await Navigation.PushPopupAsync(new PrivacyPolicyPopup(-1, () =>
                    {
                        // The callback may run off the UI thread because the check runs inside
                        // Task.Run, so the checkbox update is marshalled to the main thread.
                        Device.BeginInvokeOnMainThread(() =>
                        {
                            chkAgreement.IsChecked = true;
                        });
                    }));
                }
            });
        }
    }
}
