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

            ViewModel = this;

            if (App.API != null && App.API.Initialized)
            {
                APIText = App.CurrentUser.Id.ToString() + " - " + App.CurrentUser.Firstname + " " + App.CurrentUser.Lastname;

                APIText += Environment.NewLine + (
                    App.API.ActivatePush(
                        DependencyService.Get<IPushNotification>().GetToken(),
                        (Device.RuntimePlatform == Device.Android) ? DeviceType.Android : DeviceType.iOS
                    ).Successful ? "Push Registered" : "Push NOT Registered");
                App.API.WSOpenConnection();

                OnPropertyChanged("APIText");

                App.API.OnWSResponse += API_OnWSResponse;

                Task.Run(async () =>
                {
                    int privacy = (await App.API.GetPrivacyRevisionAsync()).Item2;
                    
                    if(privacy > 0)
                    {
                        string privacyStoredStr = await SecureStorage.GetAsync("privacy");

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

        private void API_OnWSResponse(WSResponse wsResponse)
        {
            WSDataType type = wsResponse.Data.Type;
            WSDataCategory category = wsResponse.Data.Category;

            if (wsResponse.Type == WSResponseType.DATA)
            {
                if (type == WSDataType.RESPONSE)
                {
                    if (category == WSDataCategory.CUSTOMER)
                        MessagingCenter.Send<LandingPage, WSData>(this, App.MSG_WS_CUSTOMER_EVENT_RESPONSE, wsResponse.Data);
                    else if (category == WSDataCategory.EVENTS)
                        MessagingCenter.Send<LandingPage, WSData>(this, App.MSG_WS_ALERTEVENT_EVENTREGISTER, wsResponse.Data);
                }
            }
            else if (wsResponse.Type == WSResponseType.REPLY)
            {
                if (type == WSDataType.REPLY)
                {
                    if (category == WSDataCategory.TEST_START_ALARM)
                        MessagingCenter.Send<LandingPage, WSData>(this, App.MSG_WS_TEST_START_ALERT_RESPONSE, wsResponse.Data);
                    else if (category == WSDataCategory.COMPLETE_ACTIVATION)
                        MessagingCenter.Send<LandingPage, WSData>(this, App.MSG_WS_OUTPUT_ACT_TEST_ALERT_RESPONSE, wsResponse.Data);
                }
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
