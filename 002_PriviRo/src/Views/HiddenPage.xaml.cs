/*
 * A page that serves as its own binding context. It exposes commands that each delete one or two
 * SecureStorage keys and then confirm with an alert, plus commands to open MapPage modally and to
 * close itself. Every command is built in the constructor before the XAML is loaded, and
 * BindingContext is set last so bindings see the finished commands. Alert titles and buttons go
 * through the "_" string extension, while the messages are passed as literal text.
 */
using PriviRo.Helpers;
using System;
using System.Collections.Generic;
using System.Linq;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using Xamarin.Essentials;
using System.Windows.Input;
using PriviRo.Extensions;

namespace PriviRo.Views
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class HiddenPage : ContentPage
    {
        /// <summary>
        /// Typed view of BindingContext; the getter yields null if the context is anything other
        /// than a HiddenPage.
        /// </summary>
        public HiddenPage ViewModel
        {
            get => BindingContext as HiddenPage;
            set => BindingContext = value;
        }

        public ICommand ClearLangKeyCommand { get; private set; }
        public ICommand ClearWelcomeKeyCommand { get; private set; }
        public ICommand ClearFavoritesKeyCommand { get; private set; }
        public ICommand ClearPrivacyKeyCommand { get; private set; }
        public ICommand ClearDisclaimerKeyCommand { get; private set; }
        public ICommand ClearTokenKeyCommand { get; private set; }
        public ICommand CloseCommand { get; private set; }
        public ICommand OpenMapPageCommand { get; private set; }
        public ICommand ClearFirstTimeKeyCommand { get; private set; }

        /// <summary>
        /// Read from App.CurrentUser on every get, not cached.
        /// </summary>
        public bool IsInstaller { get => App.CurrentUser.IsInstaller; }

        /// <summary>
        /// The command properties raise no change notification, so they must be assigned before
        /// ViewModel is set below, or bindings would pick up null commands.
        /// </summary>
        public HiddenPage()
        {
            ClearLangKeyCommand = new AsyncCommand(async () =>
            {
                // The result of Remove is ignored, so the alert appears even when the key was
                // already absent.
                SecureStorage.Remove("lang");
                await DisplayAlert("Info"._(), $"User selected language cleared.", "Ok"._());
            });

            ClearWelcomeKeyCommand = new AsyncCommand(async () =>
            {
                SecureStorage.Remove("notFirst");
                await DisplayAlert("Info"._(), $"Welcome screen already shown cleared.", "Ok"._());
            });

            ClearFavoritesKeyCommand = new AsyncCommand(async () =>
            {
                SecureStorage.Remove("favorites");
                await DisplayAlert("Info"._(), $"Favorite systems list cleared.", "Ok"._());
            });

            ClearPrivacyKeyCommand = new AsyncCommand(async () =>
            {
                SecureStorage.Remove("privacy");
                await DisplayAlert("Info"._(), $"Privacy agreement status cleared.", "Ok"._());
            });

            ClearDisclaimerKeyCommand = new AsyncCommand(async () =>
            {
                SecureStorage.Remove("disclaimer");
                await DisplayAlert("Info"._(), $"Version disclaimer agreement status cleared.", "Ok"._());
            });

            ClearTokenKeyCommand = new AsyncCommand(async () =>
            {
                // The session token and server mode keys are dropped together; only stored keys
                // change here, and the alert leaves logging out to the user.
                SecureStorage.Remove("sesstok");
                SecureStorage.Remove("servmode");
                await DisplayAlert("Info"._(), $"Cloud session cleared. Please logout from the app.", "Ok"._());
            });

            ClearFirstTimeKeyCommand = new AsyncCommand(async () =>
            {
                SecureStorage.Remove("firstTime");
                await DisplayAlert("Info"._(), $"First time message cleared. Please logout from the app.", "Ok"._());
            });

            OpenMapPageCommand = new AsyncCommand(async () =>
            {
                // MapPage is stacked modally above this page.
                await Navigation.PushModalAsync(new MapPage());
            });

            CloseCommand = new AsyncCommand(async () =>
            {
                // Pops the topmost modal page, so this page is expected to have been opened with
                // PushModalAsync.
                await Navigation.PopModalAsync();
            });

            InitializeComponent();

            // Binding to itself makes the page's own command and IsInstaller properties the
            // binding sources for the XAML.
            ViewModel = this;
        }
    }
}
