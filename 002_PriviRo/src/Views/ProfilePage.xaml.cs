/*
 * Builds the profile screen for the signed-in user: a language picker, an installer code shown
 * only to installers, and commands that open terms and privacy pages, change the avatar and send a
 * test push. The constructor creates the commands, sets up a fresh UserVM as the binding context,
 * hooks its failure callback and preselects the current language. The preselection happens before
 * pageConstructed is set, so the language handler ignores it. Changing the avatar runs the view
 * model's own command and then copies the new image to the header of whichever shell matches the
 * user's role. Data is fetched once, on the first appearance.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Input;
using PriviRo.Extensions;
using PriviRo.Helpers;
using Microsoft.AppCenter.Crashes;
using Xamarin.Essentials;
using Xamarin.Forms;

namespace PriviRo.Views
{
    public partial class ProfilePage : ContentPage
    {
        public ViewModels.DataVM.UserVM ViewModel
        {
            // The cast yields null if the binding context holds some other type.
            get => BindingContext as ViewModels.DataVM.UserVM;
            set => BindingContext = value;
        }

        public ICommand OpenTOSCommand { get; private set; }

        public ICommand OpenPrivacyPolicyCommand { get; private set; }

        public ICommand ChangeAvatarCommand { get; private set; }

        public ICommand TestPushCommand { get; private set; }

        /// <summary>
        /// Read from App.CurrentUser on every access, not cached.
        /// </summary>
        public bool IsInstaller => App.CurrentUser.IsInstaller;

        public string InstallerCode { get; private set; }

        /// <summary>
        /// The DEFAULT entry's label goes through the `_` extension; every other label is a fixed
        /// native language name.
        /// </summary>
        public List<KeyValuePair<App.Language, string>> Languages { get; private set; } = new List<KeyValuePair<App.Language, string>>()
        {
            new KeyValuePair<App.Language, string>(App.Language.DEFAULT, "DefaultLang"._()),
            new KeyValuePair<App.Language, string>(App.Language.ENG, "English"),
            new KeyValuePair<App.Language, string>(App.Language.CZE, "Čeština"),
            new KeyValuePair<App.Language, string>(App.Language.DAN, "Dansk"),
            new KeyValuePair<App.Language, string>(App.Language.SPA, "Español"),
            new KeyValuePair<App.Language, string>(App.Language.FRE, "Français"),
            new KeyValuePair<App.Language, string>(App.Language.CRO, "Hrvatski"),
            new KeyValuePair<App.Language, string>(App.Language.ITA, "Italiano"),
            new KeyValuePair<App.Language, string>(App.Language.MAC, "Mакедонски"),
            new KeyValuePair<App.Language, string>(App.Language.HUN, "Magyar"),
            new KeyValuePair<App.Language, string>(App.Language.DUT, "Nederlands"),
            new KeyValuePair<App.Language, string>(App.Language.NOR, "Norsk"),
            new KeyValuePair<App.Language, string>(App.Language.POR, "Português"),
            new KeyValuePair<App.Language, string>(App.Language.SLO, "Slovenščina"),
            new KeyValuePair<App.Language, string>(App.Language.SER, "Srpski"),
            new KeyValuePair<App.Language, string>(App.Language.FIN, "Suomi")
        };

        bool alreadyAppeared;
        /// <summary>
        /// Set as the constructor's last step, so OnPickedLanguage returns early for any selection
        /// made while the page is still being built.
        /// </summary>
        readonly bool pageConstructed;

        public ProfilePage()
        {
            OpenTOSCommand = new AsyncCommand(async () =>
            {
                try
                {
                    // The cloud terms page opens first and the second page only after that call
                    // returns; a failure in the first skips the second.
                    await Browser.OpenAsync(App.CLOUD_TOS_URL);
					await Browser.OpenAsync(App.TOS_URL);
                }
                catch (System.InvalidOperationException e)
                {
                    Crashes.TrackError(new Exception($"ProfilePage could not open browser (1) {e.Message}", e));
                }
            });

            OpenPrivacyPolicyCommand = new AsyncCommand(async () =>
            {
                try
                {
                    await Browser.OpenAsync(App.CLOUD_PRIVACYPOLICY_URL);
					await Browser.OpenAsync(App.PRIVACYPOLICY_URL);
                }
                catch (System.InvalidOperationException e)
                {
                    Crashes.TrackError(new Exception($"ProfilePage could not open browser (2) {e.Message}", e));
                }
            });

            ChangeAvatarCommand = new AsyncCommand(async () =>
            {
                // Delegates the picking and upload to the view model, whose AvatarStream is read
                // right after.
                await (ViewModel.ChangeAvatarCommand as AsyncCommand).ExecuteAsync();

                if (ViewModel.AvatarStream != null)
                {
                    // The factory builds a new stream from a byte copy each time it is called, so
                    // the image can be loaded more than once.
                    var img = ImageSource.FromStream(() => {
                        return new MemoryStream(ViewModel.AvatarStream.ToArray());
                    });

                    // A user who is neither installer nor supervisor gets no header update.
                    if (App.CurrentUser.IsInstaller)
                    {
                        (Shell.Current as ShellInstaller).ViewModel.Avatar = img;
                    }
                    else if (App.CurrentUser.IsSupervisor)
                    {
                        (Shell.Current as ShellUser).ViewModel.Avatar = img;
                    }
                }
            });

            TestPushCommand = new AsyncCommand(async () =>
            {
				// Sends a fixed title and body; it is bound for testing notifications.
				await App.API.TestPushAsync("Talmenex Fire", "TEST TEST TEST");
            });

            // Stays null for users who are not installers.
            if (IsInstaller)
                InstallerCode = App.CurrentUser.InstallerId;
            
			InitializeComponent();

            ViewModel = new ViewModels.DataVM.UserVM();
            // Only failures react: the view model's LastError, cast to a reply header, supplies
            // the message, and Restore is called after the alert closes.
            ViewModel.OperationCallback += async (operation, result) =>
            {
                if (!result) 
                {
                    await DisplayAlert("Error"._(), ((SellaNex.ReplyHeader)ViewModel.LastError).ErrMsg, "Ok"._());
                    ViewModel.Restore();
                }
            };

            // If no entry matches App.CurrLanguage, a default pair is selected.
            langPicker.SelectedItem = Languages.SingleOrDefault(kv => kv.Key == App.CurrLanguage);
            pageConstructed = true;
        }

        void OnPickedLanguage(object sender, EventArgs args)
        {
            if (!pageConstructed)
                return;
            
            App.Language newLanguage = ((KeyValuePair<App.Language, string>)(sender as Picker).SelectedItem).Key;

            // Picking the language already in use changes nothing and shows no warning.
            if (App.CurrLanguage != newLanguage)
            {
                App.CurrLanguage = newLanguage;
                // Stores the enum's numeric value as text under "lang"; neither this write nor the
                // alert is awaited.
                SecureStorage.SetAsync("lang", ((int)App.CurrLanguage).ToString());
                DisplayAlert("Warning"._(), "ChangeLanguageWarning"._(), "Ok"._());
            }
        }

        protected override void OnAppearing()
        {
            base.OnAppearing();

            // Fetching on appearing is sometimes late - first appearing fetches here
            if (!alreadyAppeared)
            {
                // Later appearances do not refetch, so data shown after returning to the page is
                // what the first fetch left.
                ViewModel.FetchCommand.Execute(null);
                alreadyAppeared = true;
            }
        }
    }
}
