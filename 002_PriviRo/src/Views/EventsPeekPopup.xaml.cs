/*
 * Code-behind for a popup page shown through Rg.Plugins.Popup, whose content is declared in XAML
 * and which adds no behaviour beyond loading that markup.
 */
using Rg.Plugins.Popup.Pages;
using Rg.Plugins.Popup.Animations;
using Rg.Plugins.Popup.Enums;
using Xamarin.Essentials;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using SellaNex;

namespace PriviRo.Views
{
#pragma warning disable CS1591 // Missing XML comment for publicly visible type or member
    // Compiles the XAML at build time, so markup errors surface when building.
    [XamlCompilation(XamlCompilationOptions.Compile)]
#pragma warning restore CS1591 // Missing XML comment for publicly visible type or member
    public partial class EventsPeekPopup : PopupPage
    {
        /// <summary>
        /// Construttore
        /// </summary>
        public EventsPeekPopup()
        {
            // Builds the XAML-declared content; any code touching named elements must come after
            // this call.
            InitializeComponent();
        }
    }
}
