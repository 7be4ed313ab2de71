/*
 * Wraps a customer record in a bindable view model for display. Contact fields read and write the
 * record. Each contact setter also notifies its matching Has flag, while the name shown in lists
 * is derived from the company and name fields on every read.
 */
using SellaNex.Data;
using PriviRo.Extensions;
using PriviRo.Helpers;

namespace PriviRo.ViewModels
{
    public class SimpleCustomerVM : ABaseViewModel
    {
        private readonly Customer model;

        public uint Id { get { return model.Id; } set { model.Id = value; OnPropertyChanged(nameof(Id)); } }
        public string Firstname { get { return model.Firstname; } set { model.Firstname = value; OnPropertyChanged(nameof(Firstname)); } }
        public string Lastname { get { return model.Lastname; } set { model.Lastname = value; OnPropertyChanged(nameof(Lastname)); } }
        public string Company { get { return model.Company; } set { model.Company = value; OnPropertyChanged(nameof(Company)); } }
        /// <summary>
        /// A null first or last name concatenates as empty, leaving a stray space, e.g. " L".
        /// </summary>
        public string Fullname { get { return Firstname + " " + Lastname; } }
        /// <summary>
        /// Prefixes the company with " - " when it is set, then passes the result to Truncate with
        /// a limit of 32. Example: company "C", names "F" and "L" give "C - F L". Setting
        /// Firstname, Lastname or Company raises only its own name, not Fullname or DisplayName.
        /// </summary>
        public string DisplayName { get { return ((!string.IsNullOrEmpty(Company) ? Company + " - " : string.Empty) + Fullname).Truncate(32, true); } }
        /// <summary>
        /// The derived HasPhone flag is notified together with Phone, so bindings on both update.
        /// </summary>
        public string Phone { get { return model.Phone; } set { model.Phone = value; OnPropertyChanged(nameof(Phone)); OnPropertyChanged(nameof(HasPhone)); } }
        public bool HasPhone { get { return !string.IsNullOrEmpty(Phone); } }
        public string Mobile { get { return model.Mobile; } set { model.Mobile = value; OnPropertyChanged(nameof(Mobile)); OnPropertyChanged(nameof(HasMobile)); } }
        public bool HasMobile { get { return !string.IsNullOrEmpty(Mobile); } }
        public string Email { get { return model.Email; } set { model.Email = value; OnPropertyChanged(nameof(Email)); OnPropertyChanged(nameof(HasEmail)); } }
        public bool HasEmail { get { return !string.IsNullOrEmpty(Email); } }

        public SimpleCustomerVM(Customer customer)
        {
            model = customer;
        }
    }
}
