/*
 * Holds the app's shared static state and fixed values: the chosen language, the API client, the
 * signed-in user, a per-device client id and a version label. The test and production cloud
 * endpoints are built once, when the class is first initialized, and each goes through CloudUrl,
 * so one environment variable can point all of them at another server. The message names and
 * routes are plain string keys, and the two timing values are in seconds.
 */
using System;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using Xamarin.Essentials;
using System.Resources;
using System.Globalization;
using Newtonsoft.Json;
using Xamarin.Forms.Maps;
using Plugin.Media;
using SellaNex;
using SellaNex.Data;
using PriviRo.DependencyServices;

namespace PriviRo
{
    public partial class App : Application
    {
        /// <summary>
        /// Each member has an explicit number and the numbers have gaps, so a member's value does
        /// not depend on its position; a new member needs its own unused number.
        /// </summary>
        public enum Language
        {
            DEFAULT = 0,
            ITA = 1,
            ENG = 2,
            FRE = 4,
            SPA = 5,
            POR = 6,
            CRO = 7,
            SLO = 8,
            SER = 9,
            DUT = 10,
            DAN = 11,
            FIN = 13,
            NOR = 20,
            HUN = 24,
            CZE = 26,
            MAC = 29
        }
        /// <summary>
        /// Stays DEFAULT (0) until other code assigns a language.
        /// </summary>
        public static Language CurrLanguage = Language.DEFAULT;

        public static TalmenexAPI API;
        public static User CurrentUser;

        public const string APP_NAME = "PriviRo";

        public static string ClientId
        {
            get
            {
                // Built again on each read by asking the platform's IDeviceId service, giving the
                // app name, a hyphen and the device's identifier.
                return $"{APP_NAME}-{DependencyService.Get<IDeviceId>().GetIdentifier()}";
            }
        }

        public static string Version
        {
            get
            {
                // For version 1.4 build 27 this reads "v1.4 (b27)".
                return $"v{VersionTracking.CurrentVersion} (b{VersionTracking.CurrentBuild})";
            }
        }

        // constants
        public static readonly int DISCLAIMER_VER = 1;

        // Data privacy & TOS 
        public static readonly String TOS_URL = "https://www.vendor.example/en/pages/terms-and-conditions#conditions-app";
        public static readonly String PRIVACYPOLICY_URL = "https://www.vendor.example/en/pages/privacy-policy#notice-app-en";
        public static readonly String CLOUD_TOS_URL = "https://my.firecloud.example/terms";
        public static readonly String CLOUD_PRIVACYPOLICY_URL = "https://my.firecloud.example/privacy-policy";

        // Registration
        public static readonly String REGISTRATION_URL = "https://my.firecloud.example/choose-profile";
        public static readonly String EMAIL_CONTACT = "fireapp@vendor.example";

        // API URLs
        public static readonly String API_TEST_REST_URL = CloudUrl("/rest", "https://api-test.firecloud.example");
        public static readonly String API_TEST_WS_URL = CloudUrl("/ws", "wss://ws-test.firecloud.example/events");
        public static readonly String API_TEST_DATA_URL = CloudUrl("/data", "https://data-test.firecloud.example");
        public static readonly String API_TEST_PUSH_URL = CloudUrl("/push", "https://push-test.firecloud.example/api");

        public static readonly String API_PROD_REST_URL = CloudUrl("/rest", "https://api.firecloud.example");
        public static readonly String API_PROD_WS_URL = CloudUrl("/ws", "wss://ws.firecloud.example/events");
        public static readonly String API_PROD_DATA_URL = CloudUrl("/data", "https://data.firecloud.example");
        public static readonly String API_PROD_PUSH_URL = CloudUrl("/push", "https://push.firecloud.example/api");


        // Here you'll need to use the Application's ID as it is on the push server
        public static readonly String API_CLIENT_APP = "YOUR_PUSH_CLIENT_APP_ID";

        // WebSocket Reponse Messages.
        public static readonly String MSG_WS_LOOP_RESPONSE = "WS_LOOP_RESPONSE";
        public static readonly String MSG_WS_POINT_RESPONSE = "WS_POINT_RESPONSE";
        public static readonly String MSG_WS_ZONE_RESPONSE = "WS_ZONE_RESPONSE";
        public static readonly String MSG_WS_GROUP_RESPONSE = "WS_GROUP_RESPONSE";
        public static readonly String MSG_WS_TIMER_RESPONSE = "WS_TIMER_RESPONSE";
        public static readonly String MSG_WS_DIALER_RESPONSE = "WS_DIALER_RESPONSE";
        public static readonly String MSG_WS_EXTING_RESPONSE = "WS_EXTING_RESPONSE";
        public static readonly String MSG_WS_SYSTEM_RESPONSE = "WS_SYSTEM_RESPONSE";
        public static readonly String MSG_WS_CUSTOMER_EVENT_RESPONSE = "WS_CUSTOMER_EVENT_REPSONSE";
        public static readonly String MSG_WS_REARM_EVENT_RESPONSE = "WS_REARM_EVENT_RESPONSE";
        public static readonly String MSG_WS_ALERTEVENT_EVENTREGISTER = "WS_ALERTEVENT_EVENTREGISTER";
        public static readonly String MSG_WS_TEST_START_ALERT_RESPONSE = "WS_TEST_START_ALERT_RESPONSE";
        public static readonly String MSG_WS_OUTPUT_ACT_TEST_ALERT_RESPONSE = "WS_OUTPUT_ACT_TEST_ALERT_RESPONSE";


        public static readonly String MSG_CHANGED_EVENTMODEL = "MSG_CHANGED_EVENTMODEL";

        public static readonly String SYSTEMS_ROUTE = "Systems";
        public static readonly String CALENDAR_ROUTE = "Calendar";

        public static readonly Double WAITPOLLBEFORECANCEL = 18; // in seconds
        public static readonly float WAIT_AFTER_ALERT = 6; // in seconds

        // PRIVIRO_CLOUD_URL (e.g. http://127.0.0.1:5055), when set, replaces the cloud addresses above
        internal static String CloudUrl(String path, String fallback)
        {
            // Trailing slashes are trimmed so that appending a path that starts with '/' never
            // yields a double slash.
            var baseUrl = Environment.GetEnvironmentVariable("PRIVIRO_CLOUD_URL")?.TrimEnd('/');
            // If the variable is unset or empty, the built-in address is used.
            if (string.IsNullOrEmpty(baseUrl))
                return fallback;
            return (path == "/ws" ? "ws" + baseUrl.Substring(4) : baseUrl) + path;
        }

    }
}
