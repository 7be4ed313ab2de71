/*
 * Creates the points page and builds its controls from XAML.
 */
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using PriviRo.ViewModels;
using Rg.Plugins.Popup.Extensions;


namespace PriviRo.Views
{
    public partial class PointsPage : ContentPage
    {
        public PointsPage()
        {
            // Controls named in XAML stay null until this call.
            InitializeComponent();
        }
    }
}
