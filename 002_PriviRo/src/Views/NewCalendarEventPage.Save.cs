/*
 * Validates a calendar event, asks the user to confirm, copies the chosen system and customer into
 * the view model, then broadcasts it and closes the modal page. Each failed check or declined
 * prompt returns early with the model unchanged.
 */
using Microsoft.AppCenter.Crashes;
using System;
using System.Threading.Tasks;
using Xamarin.Essentials;
using Xamarin.Forms;

namespace PriviRo.Views
{
    public partial class NewCalendarEventPage : ContentPage
    {
        async Task SaveCalendarAsync()
        {

            if (SelectedSystem == null)
            {
                await DisplayAlert(Extensions.LocalizationWorker._("Error"), Extensions.LocalizationWorker._("PickASystem"), Extensions.LocalizationWorker._("Ok"));
                return;
            }

            // Title and description each need at least three characters, so a title like "Hi"
            // fails.
            if (ViewModel.Title.Length < 3 || ViewModel.Description.Length < 3)
            {
                await DisplayAlert(Extensions.LocalizationWorker._("Error"), Extensions.LocalizationWorker._("TitleDescriptionTooShort"), Extensions.LocalizationWorker._("Ok"));
                return;
            }

            if (!await DisplayAlert(Extensions.LocalizationWorker._("Confirm"), ViewModel.IsNew ? Extensions.LocalizationWorker._("AskAddEvent") : Extensions.LocalizationWorker._("AskEditEvent"), Extensions.LocalizationWorker._("Yes"), Extensions.LocalizationWorker._("No")))
                return;


            ViewModel.SystemId = SelectedSystem.Id;
            ViewModel.System = SelectedSystem;
            ViewModel.SystemCustomer = SelectedCustomer;

            // All-day events are set to run from 00:00:00 to 23:59:59 on the start date. EndDate
            // is overwritten, so a multi-day range becomes one day.
            if (ViewModel.AllDay)
            {
                ViewModel.StartTime = new TimeSpan(0, 0, 0);
                ViewModel.StartDate = ViewModel.StartDate.Date;
                ViewModel.EndTime = new TimeSpan(23, 59, 59);
                ViewModel.EndDate = ViewModel.StartDate.Date;
            }

            // Subscribers get the updated model before the page is popped.
            MessagingCenter.Send<NewCalendarEventPage, ViewModels.EventModel>(this, App.MSG_CHANGED_EVENTMODEL, ViewModel);

            await Navigation.PopModalAsync();

            
        }
    }
}
