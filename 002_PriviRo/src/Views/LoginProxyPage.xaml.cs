/*
 * Restores a saved session when this page appears. It reads the session token and server mode from
 * secure storage, builds the API client for the test or production endpoints, authenticates, and
 * keeps the websocket reconnecting after abrupt drops. On success it loads the user, registers the
 * device push token with the server when it has changed, and replaces the main page with the
 * installer or user shell. A missing token or failed authentication shows an error and returns to
 * the login page.
 */
using SellaNex;
using PriviRo.DependencyServices;
using PriviRo.Extensions;
using System;
using System.Globalization;
using System.Threading.Tasks;
using Xamarin.Essentials;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using W = PriviRo.Extensions.LocalizationWorker;

namespace PriviRo.Views
{
    public partial class LoginProxyPage : ContentPage
    {
        public LoginProxyPage()
        {
            InitializeComponent();
        }

        protected override void OnAppearing()
        {
            base.OnAppearing();

            // The storage reads and network calls run on a background task, so each UI change
            // below is sent to the main thread. The task is not awaited, so OnAppearing returns at
            // once.
            Task.Run(async () =>
            {
                var token = await SecureStorage.GetAsync("sesstok");

                if (token != null)
                {
                    // Only a stored value equal to ServerMode.TEST selects the test endpoints; any
                    // other number selects production.
                    var serverMode = int.Parse(await SecureStorage.GetAsync("servmode"),
                        CultureInfo.InvariantCulture);

                    // init API connection
                    if (serverMode == (int)ServerMode.TEST)
                    {
                        // App.API is replaced by a new client each time the page appears with a
                        // saved token.
                        App.API = new TalmenexAPI(
                            App.API_TEST_REST_URL,
                            App.API_TEST_WS_URL,
                            App.API_TEST_DATA_URL,
                            App.API_TEST_PUSH_URL,
                            CloudContext.FIRE,
                            "",
                            App.APP_NAME,
                            "",
                            App.API_CLIENT_APP);
                    }
                    else
                    {
                        App.API = new TalmenexAPI(
                            App.API_PROD_REST_URL,
                            App.API_PROD_WS_URL,
                            App.API_PROD_DATA_URL,
                            App.API_PROD_PUSH_URL,
                            CloudContext.FIRE,
                            "",
                            App.APP_NAME,
                            "",
                            App.API_CLIENT_APP);
                    }

                    // API authentication
                    if (await App.API.InitAPIAsync(App.ClientId, token))
                    {
                        // Retries WSOpenConnection every 3 seconds until it succeeds. Checking
                        // Initialized on each pass lets the loop stop once the API is no longer
                        // initialized. The handler is attached only after InitAPIAsync succeeds.
                        App.API.OnWSAbruptDisconnection += async () =>
                        {
                            // restore WS
                            while (App.API.Initialized && !(await App.API.WSOpenConnection()))
                            {
                                await System.Threading.Tasks.Task.Delay(3000);
                            }
                        };

                        // retrieve user info
                        var (header, data) = await App.API.GetUserInfoAsync();

                        if (header.Successful)
                        {
                            App.CurrentUser = data;

                            // init notifications, update token if it was changed
                            var currPushToken =
                                        DependencyService.Get<IPushNotification>().GetToken();

                            // A null or empty device token skips server registration and shows a
                            // warning instead. Login still continues.
                            if (!string.IsNullOrEmpty(currPushToken))
                            {
                                var pushToken =
                                    await SecureStorage.GetAsync("pushToken");

                                // Registers only when the device token differs from the stored
                                // one. For example, a stored "A" and a current "B" call
                                // ActivatePushAsync. The stored value changes only after the
                                // server accepts it, so a failed activation is tried again on the
                                // next appearance.
                                if (string.IsNullOrEmpty(pushToken) || pushToken != currPushToken)
                                {

                                    var resultPush = await App.API.ActivatePushAsync(
                                        currPushToken,
                                        Device.RuntimePlatform == Device.Android
                                            ? DeviceType.ANDROID : DeviceType.IOS);

                                    if (resultPush.Successful)
                                    {
                                        await SecureStorage.SetAsync(
                                            "pushToken", currPushToken);
                                    }
                                    else
                                    {
                                        // A push failure only warns. It does not block the
                                        // role-based navigation below.
                                        await Device.InvokeOnMainThreadAsync(() => DisplayAlert(
                                            W._("Warning"),
                                            $"Push Notifications: {resultPush.ErrMsg}",
                                            W._("Ok")));
                                    }
                                }
                            }
                            else
                            {
                                await Device.InvokeOnMainThreadAsync(() => DisplayAlert(
                                    W._("Warning"),
                                    $"Cannot register for push notifications.",
                                    W._("Ok")));
                            }

                            // The installer flag is checked first, so a user with both flags gets
                            // the installer shell. A user with neither flag stays on this page.
                            if (data.IsInstaller)
                            {
                                Device.BeginInvokeOnMainThread(() =>
                                {
                                    Application.Current.MainPage =
                                                                new ShellInstaller();
                                });
                            }
                            else if (data.IsSupervisor)
                            {
                                Device.BeginInvokeOnMainThread(() =>
                                {
                                    Application.Current.MainPage =
                                                                new ShellUser();
                                });
                            }
                        }
                        else
                        {
                            // When GetUserInfoAsync fails, the saved session token is left in
                            // storage, unlike the failed-authentication branch below.
                            Device.BeginInvokeOnMainThread(() =>
                            {
                                DisplayAlert(W._("Error"),
                                    W._("AuthenticateError"), W._("Ok"));

                                Application.Current.MainPage = new LoginPage();
                            });
                        }
                    }
                    else
                    {
                        // This lambda is async so the alert is awaited before the push token is
                        // deactivated and the page changes. The login page appears only after the
                        // user dismisses the alert.
                        Device.BeginInvokeOnMainThread(async () =>
                        {
                            await DisplayAlert(W._("Error"),
                                W._("AuthenticateError"), W._("Ok"));

                            // remove push token
                            var currPushToken =
                                    DependencyService.Get<IPushNotification>().GetToken();

                            if (!string.IsNullOrEmpty(currPushToken))
                            {

                                // Deactivation uses the client just built, even though
                                // authentication with it failed.
                                await App.API.DeactivatePushAsync(currPushToken,
                                    Device.RuntimePlatform == Device.Android
                                        ? DeviceType.ANDROID : DeviceType.IOS);
                            }

                            // remove saved session token
                            SecureStorage.Remove("sesstok");

                            // The rejected session token was removed first, so the next appearance
                            // of this page takes the no-token branch.
                            Application.Current.MainPage = new LoginPage();
                        });
                    }
                }
                else
                {
                    // With no stored token, the user goes straight to the login page. DisplayAlert
                    // is not awaited here, so the page switch does not wait for the alert to be
                    // dismissed.
                    Device.BeginInvokeOnMainThread(() =>
                    {
                        DisplayAlert(W._("Error"),
                            W._("AuthenticateError"), W._("Ok"));

                        Application.Current.MainPage = new LoginPage();
                    });
                }
            });
        }
    }
}
