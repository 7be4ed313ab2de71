/*
 * Creates the walktest run page without arguments and loads its XAML layout.
 */
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using PriviRo.ViewModels;

namespace PriviRo.Views
{
    public partial class WalktestRunPage : ContentPage
    {
        public WalktestRunPage()
        {
            InitializeComponent();
        }

    }
}
