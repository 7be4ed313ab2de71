/*
 * Shows a popup that asks the user to accept a given privacy-policy revision and cannot be
 * dismissed any other way. The page is its own binding context, so the XAML binds to its commands
 * and revision text. A background lookup may replace the default terms and privacy URLs with ones
 * from the API. Accepting records the revision with the API when it is initialized, stores it
 * locally, runs the optional callback and closes the popup.
 */
using System;
using System.Windows.Input;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using Xamarin.Essentials;
using Rg.Plugins.Popup.Enums;
using System.Runtime.CompilerServices;
using PriviRo.Helpers;
using Rg.Plugins.Popup.Pages;
using Rg.Plugins.Popup.Animations;
using Rg.Plugins.Popup.Extensions;
using Rg.Plugins.Popup.Services;
using System.Threading.Tasks;

namespace PriviRo.Views
{
    public partial class PrivacyPolicyPopup : PopupPage
    {
        public PrivacyPolicyPopup ViewModel
        {
            get
            {
                // The as cast yields null if the binding context is not a popup of this type.
                return base.BindingContext as PrivacyPolicyPopup;
            }
            set
            {
                base.BindingContext = value;
            }
        }
        public ICommand AcceptCommand { get; private set; }
        public string PrivacyRevision { get; private set; }

        string TOSUrl = App.TOS_URL;
        string PrivacyUrl = App.PRIVACYPOLICY_URL;
        public ICommand OpenTOSCommand { get; private set; }
        public ICommand OpenPrivacyPolicyCommand { get; private set; }

        public PrivacyPolicyPopup(int newVersion, Action OnAcceptedCallback = null)
        {
            OpenTOSCommand = new AsyncCommand(async () => {
                await Browser.OpenAsync(App.CLOUD_TOS_URL);
                // Uses TOSUrl as it is when tapped, so the App default applies until the
                // background lookup has replaced it.
                await Browser.OpenAsync(TOSUrl);
            });
            OpenPrivacyPolicyCommand = new AsyncCommand(async () => {
                await Browser.OpenAsync(App.CLOUD_PRIVACYPOLICY_URL);
                await Browser.OpenAsync(PrivacyUrl);
            });
            AcceptCommand = new AsyncCommand(async () => {
                // Accept the policy
                if (App.API != null && App.API.Initialized)
                    await App.API.SetUserPrivacyAsync((uint)newVersion);

                // Stored as a decimal string, so revision 3 becomes "3".
                await SecureStorage.SetAsync("privacy", newVersion.ToString());

                OnAcceptedCallback?.Invoke();

                // Close the popup
                if (PopupNavigation.Instance.PopupStack.Count > 0)
                {
                    await Navigation.PopPopupAsync();
                }
            });
            this.CloseWhenBackgroundIsClicked = false;

            PrivacyRevision = newVersion.ToString();

            // Fire-and-forget, and skipped entirely when the API is null or not initialized.
            Task.Run(async () => {
                if (App.API != null && App.API.Initialized)
                {
                    var apiVersion = (await App.API.GetAPIVersionAsync()).Item2;

                    TOSUrl = apiVersion.termsUrl;
                    PrivacyUrl = apiVersion.privacyUrl;
                }
            });

            InitializeComponent();
            // Set after InitializeComponent so the XAML bindings resolve against this page.
            ViewModel = this;
        }

        protected override bool OnBackButtonPressed()
        {
            // Returning true consumes the back button, which together with the background setting
            // leaves accepting as the only way out.
            return true;
        }
    }
}
