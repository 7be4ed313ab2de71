using Rg.Plugins.Popup.Extensions;
using Rg.Plugins.Popup.Pages;
using System.Windows.Input;
using Xamarin.Essentials;
using PriviRo.Helpers;

namespace PriviRo.Views
{
    public partial class FirstTimePopup : PopupPage
    {
        /// <summary>
        /// Reads back null if the binding context is not a FirstTimePopup.
        /// </summary>
        public FirstTimePopup ViewModel { get => this.BindingContext as FirstTimePopup; set => this.BindingContext = value; }

        public ICommand AcceptCommand { get; private set; }

        public FirstTimePopup ()
        {
            // command for the continue button
            AcceptCommand = new AsyncCommand(async () => {
                // mark the first time popup as shown in secure storage
                await SecureStorage.SetAsync("firstTime", true.ToString());

                // Pops only when the popup stack is not empty, so the command skips navigation
                // once no popup remains.
                if (Rg.Plugins.Popup.Services.PopupNavigation.Instance.PopupStack.Count > 0)
                    await this.Navigation.PopPopupAsync(true);
            });

            // don't close popup when background is clicked
            CloseWhenBackgroundIsClicked = false; 

            InitializeComponent();

            // keep reference to page for context
            ViewModel = this;
        }

        protected override bool OnBackButtonPressed()
        {
            // prevent back button from closing popup
            return true;
        }
    }
}
