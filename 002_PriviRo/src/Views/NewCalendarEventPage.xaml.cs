/*
 * Backs a modal page for creating or editing a calendar event. The constructor turns the given
 * systems and customers into picker view models, writes the start and end into the event and binds
 * it, then restores the reminder controls from the stored minute count. The reminder checkbox,
 * number entry and unit picker all feed ChangeNotificationValue, which writes the reminder in
 * minutes back to the event. Picking a customer refills Systems from the full system list.
 */
using PriviRo.Helpers;
using PriviRo.ViewModels;
using SellaNex.Data;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows.Input;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace PriviRo.Views
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class NewCalendarEventPage : ContentPage
    {
        private SimpleCustomerVM _selectedCustomer;
        private SimpleFireSystemVM _selectedSystem;

        /// <summary>
        /// Reads BindingContext through an as-cast, so it returns null when the context is not an
        /// EventModel.
        /// </summary>
        public EventModel ViewModel
        {
            get { return this.BindingContext as EventModel; }
            set { this.BindingContext = value; }
        }

        public ICommand AddCommand { get; private set; }

        public ICommand CancelCommand { get; private set; }

        public ICommand PhoneCallCommand { get; private set; }

        public ICommand MobileCallCommand { get; private set; }

        public ICommand SendEmailCommand { get; private set; }

        public ObservableCollection<SimpleCustomerVM> Customers { get; set; }

        /// <summary>
        /// The setter raises OnPropertyChanged so that bindings to the page see each new selection.
        /// </summary>
        public SimpleCustomerVM SelectedCustomer
        {
            get
            {
                return _selectedCustomer;
            }
            set
            {
                _selectedCustomer = value;
                OnPropertyChanged(nameof(SelectedCustomer));
            }
        }

        /// <summary>
        /// Systems of the selected customer
        /// </summary>
        public ObservableCollection<SimpleFireSystemVM> Systems { get; set; }

        public SimpleFireSystemVM SelectedSystem
        {
            get
            {
                return _selectedSystem;
            }
            set
            {
                _selectedSystem = value;
                OnPropertyChanged(nameof(SelectedSystem));
            }
        }

        /// <summary>
        /// Built once in the constructor; CustomerPicker_SelectedIndexChanged filters from it, so
        /// systems of every customer stay available.
        /// </summary>
        private readonly List<SimpleFireSystemVM> unfilteredSystems;

        public NewCalendarEventPage(DateTime start, DateTime end, FireSystem[] systems, Customer[] customers, EventModel ev)
        {
            AddCommand = new AsyncCommand(SaveCalendarAsync);
            CancelCommand = new AsyncCommand(async () => await Navigation.PopModalAsync());

            unfilteredSystems = systems.Select(s => new SimpleFireSystemVM(s)).ToList();
            Customers = new ObservableCollection<SimpleCustomerVM>(customers.Select(c => new SimpleCustomerVM(c)));
            Systems = new ObservableCollection<SimpleFireSystemVM>();

            // Each bound value is stored twice: the full DateTime and its TimeOfDay.
            ev.StartDate = start;
            ev.StartTime = start.TimeOfDay;
            ev.EndDate = end;
            ev.EndTime = end.TimeOfDay;

            // Must run before chkNotification and the other named controls are used below, because
            // it creates them.
            InitializeComponent();
            ViewModel = ev;

            int notification = ev.Notification;
            SelectedCustomer = Customers.FirstOrDefault(c => c.Id == ev.SystemCustomer?.Id);
            SelectedSystem = Systems.FirstOrDefault(s => s.Id == ev.System?.Id);
            if (notification > 0)
            {
                // Picks the largest unit that divides evenly: 2880 gives 2 (days) and shows 2, 120
                // gives 1 (hours) and shows 2, 90 gives 0 (minutes) and shows 90. The index
                // matches the cases in ChangeNotificationValue.
                int unit = notification % 1440 == 0 ? 2 : notification % 60 == 0 ? 1 : 0;
                chkNotification.IsChecked = true;
                pkrNotificationTimeType.SelectedIndex = unit;
                txtNotificationTime.Text = (notification / (unit == 2 ? 1440 : unit == 1 ? 60 : 1)).ToString();
            }
        }

        /// <summary>
        /// Converts the entry and unit into minutes on ViewModel.Notification, or writes -1 when
        /// the reminder is off or the number is not positive.
        /// </summary>
        private void ChangeNotificationValue()
        {
            int notificationValue;
            // Empty or non-numeric text counts as 0, which takes the else branch.
            if (string.IsNullOrEmpty(txtNotificationTime.Text) || !int.TryParse(txtNotificationTime.Text, out notificationValue))
            {
                notificationValue = 0;
            }
            if (chkNotification.IsChecked && notificationValue > 0)
            {
                int notificationMinutes;
                switch (pkrNotificationTimeType.SelectedIndex)
                {
                    case 1:
                        notificationMinutes = 60;
                        break;
                    case 2:
                        notificationMinutes = 1440;
                        break;
                    default:
                        notificationMinutes = 1;
                        break;
                }

                // For example, 2 with unit index 1 gives 2 × 60 = 120 minutes.
                ViewModel.Notification = notificationValue * notificationMinutes;

                scrollView.ScrollToAsync(0, scrollView.Height, false);
            }
            else
            {
                // -1 stands for no reminder, and AttachReport is cleared with it.
                ViewModel.Notification = -1;
                ViewModel.AttachReport = false;
            }
        }

        private void txtNotificationTime_TextChanged(object sender, TextChangedEventArgs e)
        {
            ChangeNotificationValue();
        }

        private void pkrNotificationTimeType_SelectedIndexChanged(object sender, EventArgs e)
        {
            ChangeNotificationValue();
        }

        private void chkNotification_CheckedChanged(object sender, CheckedChangedEventArgs e)
        {
            // The handlers are detached while the defaults are written, so the two writes don't
            // each recompute from half-updated controls; one recompute runs at the end.
            txtNotificationTime.TextChanged -= txtNotificationTime_TextChanged;
            pkrNotificationTimeType.SelectedIndexChanged -= pkrNotificationTimeType_SelectedIndexChanged;

            // All-day events default to 1 day and others to 30 minutes. This runs on both checking
            // and unchecking, and when unchecked the final call still writes -1.
            if (chkAllDay.IsChecked)
            {
                txtNotificationTime.Text = 1.ToString();
                pkrNotificationTimeType.SelectedIndex = 2;
            }
            else
            {
                txtNotificationTime.Text = 30.ToString();
                pkrNotificationTimeType.SelectedIndex = 0;
            }

            txtNotificationTime.TextChanged += txtNotificationTime_TextChanged;
            pkrNotificationTimeType.SelectedIndexChanged += pkrNotificationTimeType_SelectedIndexChanged;

            ChangeNotificationValue();
        }

        private void CustomerPicker_SelectedIndexChanged(object sender, EventArgs e)
        {
            // Clears and refills the same collection instead of replacing it, so bindings keep
            // pointing at this instance.
            Systems.Clear();
            unfilteredSystems.Where(s => s.CustomerId == SelectedCustomer.Id).ToList().ForEach(s => Systems.Add(s));
            // With exactly one system it is selected automatically; otherwise SelectedSystem keeps
            // its previous value.
            if (Systems.Count == 1)
            {
                SelectedSystem = Systems[0];
            }
        }
    }
}
