/*
 * Shows one agenda day's events and tasks in a popup. The constructor fixes the day and builds a
 * date header, a list and a close button. Each time the popup appears, the list is refilled from
 * two cloud queries for that day.
 */
using System;
using System.Linq;
using Acr.UserDialogs;
using PriviRo.ViewModels;
using Rg.Plugins.Popup.Pages;
using Rg.Plugins.Popup.Services;
using Xamarin.Forms;

namespace PriviRo.Views
{
    // The details of a day of the agenda: its schedules and tasks, read from the cloud
    public class CalendarioDetallesPopup : PopupPage
    {
        readonly DateTime day;
        readonly CollectionView items = new CollectionView { EmptyView = "Nada para este dia" };

        public CalendarioDetallesPopup(DateTimeOffset? date)
        {
            // The date must have a value, or Value throws. Only its date part is kept.
            day = date.Value.Date;
            items.ItemTemplate = new DataTemplate(() =>
            {
                var title = new Label();
                title.SetBinding(Label.TextProperty, "Title");
                return title;
            });
            var close = new Button { Text = "Fechar" };
            close.Clicked += async (s, e) => await PopupNavigation.Instance.RemovePageAsync(this);
            Content = new Frame
            {
                Content = new StackLayout { Children = { new Label { Text = $"{day:dd/MM/yyyy}", FontAttributes = FontAttributes.Bold }, items, close } }
            };
        }

        protected override async void OnAppearing()
        {
            base.OnAppearing();
            try
            {
                var schedules = await BaseViewModel.SellaNex.Event().ListarEventosPorData(day, day);
                var tasks = await BaseViewModel.SellaNex.Task().ListarTarefa(day, day);
                // Cast<object> lets the two result kinds share one list, with events before tasks.
                // If either query throws a TalmenexAPIEXception, the list keeps its previous items
                // and a toast shows the message.
                items.ItemsSource = schedules.Cast<object>().Concat(tasks).ToList();
            }
            catch (SellaNex.TalmenexAPIEXception e)
            {
                UserDialogs.Instance.Toast(e.Message);
            }
        }
    }
}
