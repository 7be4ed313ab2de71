using System;
using System.Windows.Input;

using SellaNex;

using PriviRo.Helpers;

using Rg.Plugins.Popup.Animations;
using Rg.Plugins.Popup.Pages;
using Rg.Plugins.Popup.Services;
using Rg.Plugins.Popup.Extensions;

using Xamarin.Forms;
using Xamarin.Forms.Xaml;


namespace PriviRo.Views {

    public partial class TimedOperationPopup : PopupPage {

        public ICommand TimedBypassCommand { get; private set; }

        public TimedOperationPopup ViewModel {

            get {
                return BindingContext as TimedOperationPopup;
            }
            set {
                BindingContext = value;
            }
        }

        public TimedOperationPopup(uint systemId, uint panelId, FireItem item, uint address) {

            // Set the command for the timed bypass
            TimedBypassCommand = new AsyncCommand<Int16>(async timeout => {

                // Do any timed operation
                if (timeout > 0) {
                    // A timeout of zero or less skips the exclusion request, but the popup is
                    // still closed.
                    await App.API.FireSetObjectStatusAsync(systemId, panelId, item, address, FireObjectOperation.EXCLUSION, FireObjectValue.EXCLUDE, timeout);
                }

                // Move away the timed popup
                if (PopupNavigation.Instance.PopupStack.Count > 0) {
                    // Popping only happens when the popup stack is not empty.
                    await Navigation.PopPopupAsync();
                }
            });

            InitializeComponent();
            // The page is its own binding context, so the XAML can bind TimedBypassCommand. This
            // is set after InitializeComponent.
            ViewModel = this;
        }
    }
}
