/*
 * A modal popup that can only be closed through AcceptCommand, which saves the current disclaimer
 * version in secure storage under "disclaimer" and then closes a popup if one is open.
 */
using PriviRo.Helpers;
using Rg.Plugins.Popup.Services;
using System;
using System.Windows.Input;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using Xamarin.Essentials;
using Rg.Plugins.Popup.Extensions;

namespace PriviRo.Views
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class VersionDisclaimerPopup : Rg.Plugins.Popup.Pages.PopupPage
    {
        public ICommand AcceptCommand { get; private set; }
        public VersionDisclaimerPopup ViewModel
        {
            get
            {
                return BindingContext as VersionDisclaimerPopup;
            }
            set
            {
                BindingContext = value;
            }
        }
        public VersionDisclaimerPopup()
        {

            AcceptCommand = new AsyncCommand(async () =>
            {
                await SecureStorage.SetAsync("disclaimer", App.DISCLAIMER_VER.ToString());
                

                // The pop is skipped when the popup stack is empty, so that the call is not made
                // with nothing to close.
                if (Rg.Plugins.Popup.Services.PopupNavigation.Instance.PopupStack.Count > 0)
                {
                    await Navigation.PopPopupAsync();
                }
            });
            
            CloseWhenBackgroundIsClicked = false;
            InitializeComponent();
            // The page binds to itself so the XAML can reach AcceptCommand.
            this.ViewModel = this;
        }
        protected override bool OnBackButtonPressed()
        {
            // Returning true consumes the hardware back press.
            return true;
        }
    }
}
