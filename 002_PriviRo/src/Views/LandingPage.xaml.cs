/*
 * Binds the page to itself and, when the shared API is initialized, shows the current user's id
 * and name and whether push registration succeeded, then opens the websocket connection and checks
 * the privacy revision in the background. If a positive revision exists and a negative value is
 * stored locally, that revision is stored and sent to the server. If nothing is stored or the
 * user's revision is older, a privacy popup is shown instead.
 */
using System;
using System.Globalization;
using System.Threading.Tasks;
using System.ComponentModel;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

using SellaNex;
using SellaNex.Data;

using PriviRo.DependencyServices;

using Xamarin.Essentials;

using Rg.Plugins.Popup.Extensions;

namespace PriviRo.Views
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class LandingPage : ContentPage
    {
        /// <summary>
        /// Casts BindingContext back to LandingPage, so it yields null if the context is any other
        /// object.
        /// </summary>
        new public LandingPage ViewModel
        {
            get => BindingContext as LandingPage;
            set => BindingContext = value;
        }

        public string APIText { get; set; }

        new public String Name { get; private set; }

        public LandingPage()
        {
            InitializeComponent();

            // Binding to itself lets the XAML read APIText and Name directly from this page.
            ViewModel = this;

            if (App.API != null && App.API.Initialized)
            {
                APIText = App.CurrentUser.Id.ToString() + " - " + App.CurrentUser.Firstname + " " + App.CurrentUser.Lastname;

                APIText += Environment.NewLine + (
                    App.API.ActivatePush(
                        DependencyService.Get<IPushNotification>().GetToken(),
                        (Device.RuntimePlatform == Device.Android) ? DeviceType.ANDROID : DeviceType.IOS
                    ).Successful ? "Push Registered" : "Push NOT Registered");
                App.API.WSOpenConnection();

                // APIText is a plain auto-property, so the change is announced here once both
                // lines are built.
                OnPropertyChanged("APIText");

                // The constructor does not wait for this check; the page finishes building first.
                Task.Run(async () =>
                {
                    // Item2 of the returned tuple is taken as the revision; zero or below skips
                    // the whole check.
                    int privacy = (await App.API.GetPrivacyRevisionAsync()).Item2;
                    
                    if(privacy > 0)
                    {
                        string privacyStoredStr = await SecureStorage.GetAsync("privacy");

                        // For example, a stored "-1" parses to -1, so the current revision
                        // overwrites it without showing the popup.
                        if (privacyStoredStr != null && int.Parse(privacyStoredStr, CultureInfo.InvariantCulture) < 0)
                        {
                            // User select not to accept (dummy) privacy

                            await SecureStorage.SetAsync("privacy", privacy.ToString());

                            await App.API.SetUserPrivacyAsync((uint)privacy);
                        }
                        else if (privacyStoredStr == null || App.CurrentUser.Privacy < privacy)
                        {
                            await this.Navigation.PushPopupAsync(new PrivacyPolicyPopup(privacy, null));
                        }
                    }
                });
            }
            else
            {
                APIText = "API Uninitialized!";
            }
        }

        protected override void OnAppearing()
        {
            base.OnAppearing();
        }

        protected override void OnDisappearing()
        {
            base.OnDisappearing();
        }
    }
}
