/*
 * A page for creating a custom event on a fire system: the user picks an event type and types a
 * message, and InsertCommand checks the input, sends it to the API for the system given to the
 * constructor, and reports the reply in an alert. On success the page closes itself. The page
 * serves as its own binding context, so XAML bindings reach InsertCommand on it.
 */
using SellaNex;
using PriviRo.Extensions;
using PriviRo.Helpers;
using PriviRo.ViewModels;
using Rg.Plugins.Popup.Extensions;
using Rg.Plugins.Popup.Services;
using System;
using System.Windows.Input;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace PriviRo.Views
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class NewEventPage : ContentPage
    {
        /// <summary>
        /// Only the Id of this system is read, as the target of the new event.
        /// </summary>
        readonly FireSystemVM systemVM;

        public ICommand InsertCommand { get; private set; }

        public NewEventPage ViewModel
        {
            get { return this.BindingContext as NewEventPage; }
            set { this.BindingContext = value; }
        }

        public NewEventPage(FireSystemVM sysVM)
        {
            systemVM = sysVM;

            InitializeComponent();

            InsertCommand = new AsyncCommand(async () =>
            {
                // Validate
                if (pickEventType.SelectedIndex < 0 || string.IsNullOrEmpty(txtMessage.Text))
                {
                    // Nothing is sent when no type is picked or the message is empty.
                    await DisplayAlert(LocalizationWorker._("Error"), LocalizationWorker._("InvalidEventMessage"), LocalizationWorker._("Ok"));
                    return;
                }

                // Create Event
                EventType eventCode = pickEventType.SelectedIndex switch
                {
                    0 => EventType.CUSTOM,
                    1 => EventType.TRAINING,
                    2 => EventType.NONCOMPLIANCE,
                    3 => EventType.EVACUATIONTEST,
                    4 => EventType.CLOUDMAINTENANCE,
                    _ => EventType.CUSTOM,
                };
                // When the add-note box is checked, the message text is also sent as the note. A
                // signature is requested only if both boxes are checked.
                var reply = await App.API.CreateCustomDeviceEventAsync(systemVM.Id, 
                    eventCode, 
                    txtMessage.Text,
                    chkAddNote.IsChecked ? txtMessage.Text : null,
                    chkAddNote.IsChecked && chkSignNote.IsChecked);

                // Save reply
                if (reply.Successful)
                {
                    await DisplayAlert(LocalizationWorker._("Info"), LocalizationWorker._("EventSaved"), LocalizationWorker._("Ok"));
                    // The page closes only after the user dismisses the confirmation.
                    await Navigation.PopAsync();
                }
                else await DisplayAlert(LocalizationWorker._("Error"), reply.ErrMsg, LocalizationWorker._("Ok"));
            });
            // This is set after InsertCommand is assigned because that property raises no change
            // notification, so an earlier binding would keep reading null.
            ViewModel = this;
        }
    }
}
