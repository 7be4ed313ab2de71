/*
 * Wraps a CalendarEvent for editing, passing each property through to the model and raising a
 * change notification. Date and time of day are edited separately: the date setters keep the
 * stored time, and the time setters keep the stored date. The start and end values present at
 * construction are kept as the initial dates.
 */
using System;

using SellaNex;
using SellaNex.Data;

namespace PriviRo.ViewModels
{
    public class EventModel : ABaseViewModel
    {
        /// <summary>
        /// Every pass-through property reads and writes this instance.
        /// </summary>
        protected CalendarEvent model;
        private SimpleFireSystemVM _system = null!;
        private SimpleCustomerVM _systemCustomer = null!;
        private Boolean _canEdit;

        public UInt32? Id { get => model.Id; set { model.Id = value; OnPropertyChanged(nameof(Id)); } }

        public String? Title { get => model.Title; set { model.Title = value; OnPropertyChanged(nameof(Title)); } }

        public String? Description { get => model.Description; set { model.Description = value; OnPropertyChanged(nameof(Description)); } }

        /// <summary>
        /// The getter needs a StartDate on the model; the setter keeps an existing time, so an
        /// existing 09:30 stays 09:30 on the new day, and with no start yet it uses midnight.
        /// </summary>
        public DateTime StartDate { get => model.StartDate!.Value; set { model.StartDate = value.Date + (model.StartDate.HasValue ? model.StartDate.Value.TimeOfDay : TimeSpan.Zero); OnPropertyChanged(nameof(StartDate)); } }

        /// <summary>
        /// Builds on StartDate, so a start must already exist; only StartTime is notified, not
        /// StartDate.
        /// </summary>
        public TimeSpan StartTime { get => StartDate.TimeOfDay; set { model.StartDate = StartDate.Date + value; OnPropertyChanged(nameof(StartTime)); } }

        /// <summary>
        /// Left at the default DateTime when the model had no start at construction.
        /// </summary>
        public DateTime InitialStartDate { get; set; }

        public DateTime EndDate { get => model.EndDate!.Value; set { model.EndDate = value.Date + (model.EndDate.HasValue ? model.EndDate.Value.TimeOfDay : TimeSpan.Zero); OnPropertyChanged(nameof(EndDate)); } }

        /// <summary>
        /// Uses the same date and time split as StartTime, applied to EndDate.
        /// </summary>
        public TimeSpan EndTime { get => EndDate.TimeOfDay; set { model.EndDate = EndDate.Date + value; OnPropertyChanged(nameof(EndTime)); } }

        public DateTime InitialEndDate { get; set; }

        public UInt32 SystemId { get => model.DeviceId; set { model.DeviceId = value; OnPropertyChanged(nameof(SystemId)); } }

        public SimpleFireSystemVM System { get => _system; set { _system = value; OnPropertyChanged(nameof(System)); } }

        public SimpleCustomerVM SystemCustomer { get => _systemCustomer; set { _systemCustomer = value; OnPropertyChanged(nameof(SystemCustomer)); OnPropertyChanged(nameof(CustomerFullname)); } }

        /// <summary>
        /// Empty when no customer is set; the SystemCustomer setter raises its change notification.
        /// </summary>
        public String CustomerFullname { get => (SystemCustomer == null ? String.Empty : SystemCustomer.Firstname + " " + SystemCustomer.Lastname); }

        public Boolean CanEdit { get => _canEdit; set { _canEdit = value; OnPropertyChanged(nameof(CanEdit)); } }

        public Int32 Notification { get => model.Notification; set { model.Notification = value; OnPropertyChanged(nameof(Notification)); } }

        public Boolean AllDay { get => model.AllDay; set { model.AllDay = value; OnPropertyChanged(nameof(AllDay)); } }

        public Boolean AttachReport { get => model.AttachReport; set { model.AttachReport = value; OnPropertyChanged(nameof(AttachReport)); } }

        /// <summary>
        /// Id is unsigned, so this is true for a null Id or 0.
        /// </summary>
        public Boolean IsNew { get => (Id == null || Id < 1); }

        public EventModel(CalendarEvent evt, Boolean canEdit = true) : base()
        {
            model = evt;
            CanEdit = canEdit;

            if (model.StartDate != null) { InitialStartDate = model.StartDate.Value; }
            if (model.EndDate != null) { InitialEndDate = model.EndDate.Value; }
        }

        /// <summary>
        /// Initializes a new Calendar event based on the given blueprint.
        /// </summary>
        public EventModel(EventModel blueprint) : base()
        {
            // Takes the blueprint's model along with its initial dates, system, customer and edit
            // right.
            model = blueprint.model;
            InitialStartDate = blueprint.InitialStartDate;
            InitialEndDate = blueprint.InitialEndDate;
            System = blueprint.System;
            SystemCustomer = blueprint.SystemCustomer;
            CanEdit = blueprint.CanEdit;
        }
    }
}
