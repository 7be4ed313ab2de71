/*
 * Creates the active-events page with no arguments and builds it from its compiled XAML.
 */
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

using PriviRo.Extensions;

namespace PriviRo.Views
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class ActiveEventsPage : ContentPage
    {
        public ActiveEventsPage()
        {
            // Named XAML elements stay null until this runs.
            InitializeComponent();
        }
    }
}
