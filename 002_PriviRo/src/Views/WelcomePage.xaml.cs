/*
 * A welcome screen that serves as its own binding context, exposing a language list, three
 * localized labels and an accept command. On construction it selects the picker entry matching
 * App.CurrLanguage and fills the labels. Picking a different language updates App.CurrLanguage,
 * saves it to SecureStorage and reloads the labels. Accepting replaces the app's main page with
 * LoginPage.
 */
using PriviRo.Extensions;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Input;
using Xamarin.Essentials;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace PriviRo.Views
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class WelcomePage : ContentPage
    {
        /// <summary>
        /// The DEFAULT entry's label is localized once when the page is built; the other entries
        /// are fixed native names.
        /// </summary>
        public List<KeyValuePair<App.Language, string>> Languages { get; private set; } = new()
        {
            new KeyValuePair<App.Language, string>(App.Language.DEFAULT, LocalizationWorker._("DefaultLang")),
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
        public ICommand AcceptCommand { get; private set; }
        /// <summary>
        /// Returns the page itself once the constructor sets it, so XAML bindings resolve against
        /// this page's properties.
        /// </summary>
        public WelcomePage ViewModel { get => BindingContext as WelcomePage; set => BindingContext = value; }
        private string _welcomeTextBody;
        /// <summary>
        /// Raising the change notification lets bound labels refresh whenever SetTexts reassigns
        /// the text.
        /// </summary>
        public string WelcomeTextBody { get => _welcomeTextBody; set { _welcomeTextBody = value; OnPropertyChanged(nameof(WelcomeTextBody)); } }
        private string _okLabel;
        public string OkLabel { get => _okLabel; set { _okLabel = value; OnPropertyChanged(nameof(OkLabel)); } }
        private string _languageLabel;
        public string LanguageLabel { get => _languageLabel; set { _languageLabel = value; OnPropertyChanged(nameof(LanguageLabel)); } }

        public WelcomePage()
        {
            // Replacing MainPage discards this page rather than pushing LoginPage on top of it.
            AcceptCommand = new Command(() => Application.Current.MainPage = new LoginPage());
            InitializeComponent();
            ViewModel = this;
            // Each key appears once in Languages, so SingleOrDefault finds one match; an unlisted
            // language gives the default pair.
            langPicker.SelectedItem = Languages.SingleOrDefault(kv => kv.Key == App.CurrLanguage);
            SetTexts();
        }

        private void OnPickedLanguage(object sender, System.EventArgs args)
        {
            var chosenLang = ((KeyValuePair<App.Language, string>)(sender as Picker).SelectedItem).Key;
            // Reselecting the current language skips the save and reload.
            if (App.CurrLanguage != chosenLang)
            {
                App.CurrLanguage = chosenLang;
                // The language is stored as its enum integer, as a string under the "lang" key.
                SecureStorage.SetAsync("lang", ((int)App.CurrLanguage).ToString());
                SetTexts();
            }
        }

        /// <summary>
        /// Reads all three labels from LocalizationWorker for the language currently in
        /// App.CurrLanguage.
        /// </summary>
        private void SetTexts()
        {
            WelcomeTextBody = LocalizationWorker._("WelcomeTextBody");
            LanguageLabel = LocalizationWorker._("Language");
            OkLabel = LocalizationWorker._("Ok");
        }
    }
}
