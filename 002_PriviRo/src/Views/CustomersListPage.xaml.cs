/*
 * Shows a searchable customer list whose view model is stored as the page's binding context,
 * wiring the view model's delete and selection hooks to a confirmation dialog, a search reset and
 * navigation to a detail page. A customer message from SystemsPage reloads the list at once if the
 * page is showing, or otherwise sets a flag so the next appearance reloads it. Appearing and
 * disappearing are handled only when this page is the root or the top of the navigation stack.
 */
using System;
using System.Threading.Tasks;

using Xamarin.Forms;
using Xamarin.Forms.Xaml;

using PriviRo.ViewModels.DataVM;
using PriviRo.Extensions;
using SellaNex.Data;

namespace PriviRo.Views
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class CustomersListPage : ContentPage
    {
        /// <summary>
        /// Together with dirty, decides in OnAppearing whether to fetch: on the first appearance,
        /// or after a customer message arrived while hidden.
        /// </summary>
        bool alreadyAppeared = false;
        bool pageShowing;
        bool dirty = false;

        //constructor
        public CustomersListPage()
        {
            this.InitializeComponent();
            this.ViewModel = new ViewModels.Lists.CustomersLVM();

            //hook on delete start
            this.ViewModel.DeleteOperation.PreCommand += async (item) =>
                await DisplayAlert(
                    PriviRo.Extensions.LocalizationWorker._("Warning"),
                    $"{PriviRo.Extensions.LocalizationWorker._("Delete")}?",
                    PriviRo.Extensions.LocalizationWorker._("Yes"),
                    PriviRo.Extensions.LocalizationWorker._("No")
                );

            //hook on delete end
            this.ViewModel.DeleteOperation.PostCommand += async (result, item) =>
            {
                //reset search
                this.searchBar.Text = String.Empty; //reset search
                await Task.FromResult(true);
            };

            // Each selection pushes a new detail page that shares this page's view model instance.
            this.ViewModel.ElementSelected += async (element) => { await Navigation.PushAsync(new CustomerDetailPage(this.ViewModel)); };

            MessagingCenter.Subscribe<SystemsPage, WSData>(this, App.MSG_WS_CUSTOMER_EVENT_RESPONSE, async (sender, data) =>
            {
                //se la pagina è effettivamente visibile allora effettuiamo il comando di aggiornamento
                if (pageShowing == true)
                {
                    // The command is cast to AsyncCommand so the fetch can be awaited inside the
                    // message handler.
                    await ((PriviRo.Helpers.AsyncCommand)this.ViewModel.FetchAllOperation.Command).ExecuteAsync();
                }
                else
                {
                    //altrimenti segnamo che i dati sono da aggiornare leggendoli dal server
                    dirty = true;
                }
            });
        }
        ViewModels.Lists.CustomersLVM ViewModel { get => base.BindingContext as ViewModels.Lists.CustomersLVM; set => base.BindingContext = value; }

        protected override void OnAppearing()
        {
            // The check passes if the stack holds one page or this page is on top, so events
            // raised while another page sits above it are ignored.
            if (Navigation.NavigationStack.Count == 1 || Navigation.NavigationStack[Navigation.NavigationStack.Count - 1] == this)
            {
                base.OnAppearing();
                searchBar.Text = String.Empty; //reset search text
                pageShowing = true;

                if (this.alreadyAppeared == false || this.dirty == true)
                {
                    this.dirty = false;
                    // The command is started with Execute and is not awaited, so the fetch can
                    // still be running when OnAppearing returns.
                    this.ViewModel.FetchAllOperation.Command.Execute(null); //fill up lists for the first time the page is loaded
                    alreadyAppeared = true;
                }

                //disattivo la selezione degli elementi presenti
                if (ViewModel.ActiveElement != null)
                {
                    ViewModel.ClearSelected();
                }
            }
        }

        protected override void OnDisappearing()
        {
            if (Navigation.NavigationStack.Count == 1 || Navigation.NavigationStack[Navigation.NavigationStack.Count - 1] == this)
            {
                base.OnDisappearing();
                pageShowing = false;
            }
        }

        private void searchBar_TextChanged(object sender, TextChangedEventArgs e)
        {
            // Filters on every text change, including the empty text set when the search is reset.
            ViewModel.FilterCommand.Execute(this.searchBar.Text);
        }
    }
}
