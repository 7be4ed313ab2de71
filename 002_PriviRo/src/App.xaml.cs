/*
 * Sets up the app at launch (UI flags, stored language, analytics and crash reporting, and the
 * first page) and sends incoming notifications and broadcasts to the systems page once the shell
 * and that page exist. Settings are read synchronously from secure storage as strings.
 */
using SellaNex;
using PriviRo.DependencyServices;
using PriviRo.Views;
using Microsoft.AppCenter;
using Microsoft.AppCenter.Analytics;
using Microsoft.AppCenter.Crashes;
using SellaNex.Data;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Threading.Tasks;
using Xamarin.Essentials;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace PriviRo
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class App : Application
    {
        /// <summary>
        /// Polls every 50 ms until both the shell and the systems page instance exist, then hands
        /// over the notification, navigates to the systems route and resets that page to its root
        /// before it handles the notification. Any exception is swallowed, so a failure drops the
        /// notification silently.
        /// </summary>
        public static async Task HandleNotification(NotificationDetail notification)
        {
            try
            {
                int safeGuard = 3000; //wait for 2.5 Min max
                // The pre-decrement allows at most 2999 waits of 50 ms, about 150 seconds. Once
                // both are ready the check short-circuits and the counter stays above zero.
                while ((Shell.Current == null || SystemsPage.SpaghettiCode_Instance == null) && --safeGuard > 0)
                    await Task.Delay(50);

                // The counter only reaches 0 when the wait ran out.
                if (safeGuard < 1)
                    return; //Fail


                // Stored on the page before navigating, because the page's HandleNotification
                // takes no argument.
                SystemsPage.InboundNotification = notification;
                await Shell.Current.GoToAsync($"//{SYSTEMS_ROUTE}");
                await SystemsPage.SpaghettiCode_Instance.HACK_ToRootPage();
                await SystemsPage.SpaghettiCode_Instance.HandleNotification();
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Same wait and navigation as HandleNotification, but the title, content and content type
        /// are passed straight to the page.
        /// </summary>
        public static async Task HandleBroadcastNotification(string title, string content, string contentType)
        {
            try
            {
                int safeGuard = 3000; //wait for 2.5 Min max
                while ((Shell.Current == null || SystemsPage.SpaghettiCode_Instance == null) && --safeGuard > 0)
                    await Task.Delay(50);

                if (safeGuard < 1)
                    return; //Fail

                await Shell.Current.GoToAsync($"//{SYSTEMS_ROUTE}");
                await SystemsPage.SpaghettiCode_Instance.HACK_ToRootPage();
                await SystemsPage.SpaghettiCode_Instance.HandleBroadcast(title, content, contentType);
            }
            catch (Exception)
            {
            }
        }


        /// <summary>
        /// A missing or empty "servmode" value means not test mode; otherwise the stored text is
        /// parsed as an invariant-culture integer and compared with ServerMode.TEST.
        /// </summary>
        public static bool IS_IN_TEST_MODE()
        {
            var servModeText = SecureStorage.GetAsync("servmode").Result;
            if (string.IsNullOrEmpty(servModeText))
                return false;

            var servMode = int.Parse(servModeText, System.Globalization.CultureInfo.InvariantCulture);

            return servMode == (int)ServerMode.TEST;
        }

        public App()
        {
            Device.SetFlags(new List<string>{ "SwipeView_Experimental", "Brush_Experimental" });

            // On first launch the current CurrLanguage value is saved, so the parse below always
            // has a value.
            if (SecureStorage.GetAsync("lang").Result == null)
                SecureStorage.SetAsync("lang", ((int)CurrLanguage).ToString()).Wait();

            int langVal = int.Parse(SecureStorage.GetAsync("lang").Result, CultureInfo.InvariantCulture);
            // An undefined stored number is overwritten with DEFAULT, but CurrLanguage keeps its
            // existing value.
            if (Enum.IsDefined(typeof(Language), langVal))
                CurrLanguage = (Language)langVal;
            else
                SecureStorage.SetAsync("lang", ((int)Language.DEFAULT).ToString());
           

            AppCenter.Start($"android=<android-app-secret>;" + 
                            $"ios=<ios-app-secret>;",
                              typeof(Analytics), typeof(Crashes));

            InitializeComponent();

            // First launch shows WelcomePage and marks later launches; without a session token
            // LoginPage is shown; otherwise LoginProxyPage is shown.
            if(SecureStorage.GetAsync("notFirst").Result == null)
            {
                //First Time User!
                SecureStorage.SetAsync("notFirst", "true");
                MainPage = new WelcomePage();
            }
            else if(SecureStorage.GetAsync("sesstok").Result == null) 
            {
                //Existing user, login needed
                MainPage = new LoginPage();
            }
            else //We do have a session token
            {
                //Proxy page - auto login
                MainPage = new LoginProxyPage();
            }

        }

        protected override void OnStart()
        {
        }

        protected override void OnSleep()
        {
        }

        protected override void OnResume()
        {
        }
    }
}
