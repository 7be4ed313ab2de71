/*
 * Lists customers and binds the given fire system to the one the user picks. Picking a customer
 * asks for confirmation. On yes, it calls the API, shows any error and closes the page. On no, it
 * clears the selection. The list is fetched only on the first appearance.
 */
using System;
using SellaNex;
using PriviRo.Extensions;
using PriviRo.ViewModels;
using PriviRo.ViewModels.DataVM;
using PriviRo.ViewModels.Lists;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using static PriviRo.Extensions.LocalizationWorker;

namespace PriviRo.Views
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class UserBindingPage : ContentPage
    {
        /// <summary>
        /// Keeps the list from being fetched again when the page reappears.
        /// </summary>
        private bool alreadyAppeared = false;

        private CustomersLVM ViewModel
        {
            get => BindingContext as CustomersLVM;
            set => BindingContext = value;
        }

        public UserBindingPage(FireSystemVM sys)
        {
            InitializeComponent();

            ViewModel = new CustomersLVM();

            ViewModel.ElementSelected += async (CustomerVM customer) =>
            {
                if (await DisplayAlert(
                    @_("Info"), 
                    @_("AskToBind") + " " + sys.Name + " " + @_("To").ToLower() + " " + customer.Fullname + "?", 
                    @_("Ok"), 
                    @_("No")))
                {
                    ReplyHeader reply = await App.API.SetCustomerDeviceAsync(sys.Id, customer.Id);

                    if (!reply.Successful)
                        await DisplayAlert(@_("Error"), reply.ErrMsg, @_("Ok"));

                    // The page closes after a failed bind as well, once the error has been shown.
                    await Navigation.PopAsync();
                }
                else
                    ViewModel.ClearSelected();
            };
        }

        protected override void OnAppearing()
        {
            base.OnAppearing();

            if (!alreadyAppeared)
            {
                ViewModel.FetchAllOperation.Command.Execute(null);
                alreadyAppeared = true;
            }

            // Clears any selection still set when the page was last hidden.
            if (ViewModel.ActiveElement != null)
                ViewModel.ClearSelected();
        }

        protected override void OnDisappearing()
        {
            base.OnDisappearing();
        }

        void searchBar_TextChanged(object sender, TextChangedEventArgs e)
        {
            // Each text change reruns the filter with the bar's full current text.
            ViewModel.FilterCommand.Execute(searchBar.Text);
        }
    }
}
