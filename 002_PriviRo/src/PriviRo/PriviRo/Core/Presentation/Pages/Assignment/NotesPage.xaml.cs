using System;
using SellaNex;
using PriviRo.Core.Presentation.Popups;
using PriviRo.EditorPages;
using PriviRo.ViewModels.EditorPageModels;
using Rg.Plugins.Popup.Extensions;
using Xamarin.Forms;
using UpdateState = SellaNex.UpdateState;

namespace PriviRo.Views
{
    public partial class NotesPage : ContentPage
    {
        readonly bool _isGames;

        public NotesPage(string assignmentCode, string teamName, string teamCode, bool isGames = false)
        {
            var viewModel = new NotesPageModel(Navigation, assignmentCode, teamName, teamCode);

            InitializeComponent();
            BindingContext = viewModel;

            _isGames = isGames;
        }

        protected override void OnAppearing()
        {
            base.OnAppearing();
        }

        async void SearchBar_Search(object sender, EventArgs e)
        {
            await Navigation.PopPopupAsync();
            await Navigation.PushPopupAsync(new SearchPage(_isGames));
            
            return;
        }

        private async void MainPanel_OnSwiped(object sender, EventArgs e)
        {
            await Navigation.PopPopupAsync();
        }
    }
}
