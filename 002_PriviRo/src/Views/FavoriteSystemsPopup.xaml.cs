/*
 * Shows the current user's favorite systems in a popup that binds to itself, and lets the user
 * open or remove one. When the popup appears, stored favorites are checked against the systems the
 * parent page has bound, stale ones are deleted or renamed, and the list is refilled sorted by
 * description. Choosing a favorite stores its id on SystemsPage and asks the parent page to enter
 * it, then closes the popup.
 */
using System;
using PriviRo.ViewModels;
using System.Threading.Tasks;
using System.Collections.ObjectModel;
using PriviRo.Helpers;
using System.Windows.Input;
using Rg.Plugins.Popup.Extensions;
using Rg.Plugins.Popup.Services;
using PriviRo.Models;
using System.Linq;
using System.Collections.Generic;
using Xamarin.Forms;

namespace PriviRo.Views
{
    public partial class FavoriteSystemsPopup
	{
		public FavoriteSystemsPopup ViewModel
		{
			get => BindingContext as FavoriteSystemsPopup;
			set => BindingContext = value;
		}
		
        public ICommand CloseCommand { get; private set; }

        public ICommand SelectedFavoriteCommand { get; private set; }
        public ICommand RemoveFavoriteCommand { get; private set; }

		public ObservableCollection<FavoriteSystem> FavoriteSystems { get; private set; } = new ObservableCollection<FavoriteSystem>();

		private SystemsPage systemsPage;

		public FavoriteSystemsPopup(SystemsPage parentPage)
		{
			systemsPage = parentPage;

			CloseCommand = new AsyncCommand(async () =>
			{
                // Popping only when the popup stack has entries avoids calling PopPopupAsync with
                // nothing open.
                if(PopupNavigation.Instance.PopupStack.Count > 0) await Navigation.PopPopupAsync();
            });

			SelectedFavoriteCommand = new AsyncCommand(async () =>
			{
				if (cvItems.SelectedItem != null)
				{
					SystemsPage.FavoriteSystemId = (cvItems.SelectedItem as FavoriteSystem).Id.ToString();
					systemsPage.EnterSelectedFavorite();
					// Clearing the selection lets the same favorite be chosen again next time.
					cvItems.SelectedItem = null;
                    if (PopupNavigation.Instance.PopupStack.Count > 0) await Navigation.PopPopupAsync();
				}
			}, (arg) => !IsBusy);

			RemoveFavoriteCommand = new AsyncCommand<FavoriteSystem>(async (system) =>
			{
				await FavoriteSystemVM.RemoveFavorite(system.Id, App.CurrentUser.Id);
				
				List<FavoriteSystem> favorites = await FavoriteSystemVM.GetFavorites();
				// The list is rebuilt from storage with the same user filter and Description
				// ordering that LoadFavorites uses.
				FavoriteSystems.Clear();
				favorites.Where(fav => fav.UserId == App.CurrentUser.Id).OrderBy(fav => fav.Description).ToList().ForEach(fav =>
				{
					FavoriteSystems.Add(fav);
				});
            });

            InitializeComponent();
            // Binding to itself exposes the commands and FavoriteSystems to the XAML bindings.
            ViewModel = this;
        }

		private async Task LoadFavorites()
		{
			List<FireSystemVM> currentSystems = systemsPage.ViewModel.GetAllBoundSystems();
            List<FavoriteSystem> favorites = await FavoriteSystemVM.GetFavorites();
			bool loadFavorites = false;

			foreach(FavoriteSystem fav in favorites.Where(favorite => favorite.UserId == App.CurrentUser.Id))
			{
				// A favorite whose id matches no bound system is deleted, and one whose
				// description differs from the system's current name is renamed, e.g. stored "Pump
				// A" becomes "Pump A1".
				if(!currentSystems.Any(sys => sys.Id == fav.Id))
				{
					await FavoriteSystemVM.RemoveFavorite(fav);
					loadFavorites = true;
				}
				else if(currentSystems.First(sys => sys.Id == fav.Id).Name != fav.Description)
				{
					await FavoriteSystemVM.UpdateFavoriteSystemName(fav, currentSystems.First(sys => sys.Id == fav.Id).Name);
					loadFavorites = true;
				}
			}

			// Storage is read again only if something changed.
			if (loadFavorites)
			{
				favorites = await FavoriteSystemVM.GetFavorites();
			}
			
			// LoadFavorites runs through Task.Run, so the ObservableCollection is changed on the
			// main thread.
			Device.BeginInvokeOnMainThread(() =>
			{
				FavoriteSystems.Clear();
				favorites.Where(fav => fav.UserId == App.CurrentUser.Id).OrderBy(fav => fav.Description).ToList().ForEach(fav =>
				{
					FavoriteSystems.Add(fav);
				});
			});
		}

		protected override void OnAppearing()
		{
			base.OnAppearing();
			Task.Run(LoadFavorites);
		}
    }
}
