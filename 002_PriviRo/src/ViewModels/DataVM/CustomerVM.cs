/*
 * Wraps a Customer record for data binding: each model-backed property writes straight through to
 * the model and raises its own change notification, and a PropertyChanged handler relays those
 * changes to the computed Fullname, DisplayName and IsLegit. Fetch, Update and Delete call the
 * API, return success as a bool and store the failing reply header in LastError, treating the
 * not-configured status code as success too. Create runs the same save as Update, which copies the
 * returned id into Id before taking a new backup. Close and leaving edit mode restore the model
 * from that backup.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Threading.Tasks;
using System.Windows.Input;
using PriviRo.Helpers;
using PriviRo.ViewModels.Foundation;
using SellaNex;
using SellaNex.Data;
using Xamarin.Forms;

namespace PriviRo.ViewModels.DataVM
{
	public class CustomerVM : ACRUDElement<Customer>
	{
		public ICommand EnterEditCommand { get; private set; }
		public uint Id { get { return model.Id; } set { model.Id = value; OnPropertyChanged("Id"); } }
		/// <summary>
		/// True only for a saved customer (nonzero Id) that is not being edited; its change is
		/// raised from the IsEditing case of the handler below.
		/// </summary>
		public bool IsLegit { get { return Id > 0 && !IsEditing; } }
		public string Firstname { get { return model.Firstname; } set { model.Firstname = value; OnPropertyChanged("Firstname"); } }
		public string Lastname { get { return model.Lastname; } set { model.Lastname = value; OnPropertyChanged("Lastname"); } }
		public string Fullname { get { return Firstname + " " + Lastname; } }
		/// <summary>
		/// Example: Company "Acme" and Fullname "Jo Li" give "Acme - Jo Li", while a null or empty
		/// Company gives "Jo Li"; the result then goes through Truncate with a limit of 32.
		/// </summary>
		public string DisplayName { get { return ((!string.IsNullOrEmpty(Company) ? Company + " - " : String.Empty) + Fullname).Truncate(32, true); } }
		public string Email { get { return model.Email; } set { model.Email = value; OnPropertyChanged("Email"); } }
		public string Company { get { return model.Company; } set { model.Company = value; OnPropertyChanged("Company"); } }
		public string Address { get { return model.Address; } set { model.Address = value; OnPropertyChanged("Address"); } }
		public string Phone { get { return model.Phone;  } set { model.Phone = value; OnPropertyChanged("Phone"); } }
		public string Mobile { get { return model.Mobile; } set { model.Mobile = value; OnPropertyChanged("Mobile"); } }
		public string Info { get { return model.Info; } set { model.Info = value; OnPropertyChanged("Info"); } }
		public string Services { get { return model.Services; } set { model.Services = value; OnPropertyChanged("Services"); } }
		public string Notes { get { return model.Notes; } set { model.Notes = value; OnPropertyChanged("Notes"); } }
		public ObservableCollection<FireSystemVM> BoundSystems { get { return _boundSystems; } set { _boundSystems = value; OnPropertyChanged("BoundSystems"); } }
		/// <summary>
		/// Names at most two systems: none gives an empty string, one gives "A", two give "A, B",
		/// and three or more give "A, B, ...".
		/// </summary>
		public string FirstBoundDevice { get { return BoundSystems.Count > 0 ? BoundSystems[0].Name + (BoundSystems.Count == 1 ? string.Empty : (", " + BoundSystems[1].Name + (BoundSystems.Count > 2 ? ", ..." : string.Empty))) : string.Empty; } }
		public ObservableCollection<FireSystemVM> _boundSystems = new ObservableCollection<FireSystemVM>();

		public CustomerVM(Customer model, ObservableCollection<FireSystemVM> systems)
		{
			this.model = model;
			BoundSystems = systems;
			// Toggles between Update and ReadOnly, and when switching back to ReadOnly the unsaved
			// edits are discarded through RestoreModel(true).
			EnterEditCommand = new Command(() => {
				Mode = (Mode == AccessMode.Update ? AccessMode.ReadOnly : AccessMode.Update);
				if(Mode == AccessMode.ReadOnly)
					RestoreModel(true);
			});
			// The backup is seeded before this instance subscribes to its own change events.
			BackupModel(new Customer());
			PropertyChanged += CustomerVM_PropertyChanged;
		}
		/// <summary>
		/// Fullname, DisplayName and IsLegit have no setters, so their notifications are raised
		/// here whenever a property they read changes.
		/// </summary>
		private void CustomerVM_PropertyChanged(object sender, PropertyChangedEventArgs e) { if(e.PropertyName == "IsEditing") OnPropertyChanged("IsLegit"); else if(e.PropertyName == "Firstname" || e.PropertyName == "Lastname" || e.PropertyName == "Company") { OnPropertyChanged("Fullname"); OnPropertyChanged("DisplayName"); } }

		/// <summary>
		/// A new customer starts empty, with an empty system list, in Create mode.
		/// </summary>
		public CustomerVM() : this (new Customer(), new ObservableCollection<FireSystemVM>()) { Mode = AccessMode.Create; }

		/// <summary>
		/// Loads every device under the INFO_DEVICE filter and wraps each one so its messages are
		/// forwarded to this view model. It keeps only the devices whose CustomerId equals Id. On a
		/// failed call it returns false and leaves BoundSystems unchanged.
		/// </summary>
		public async Task<bool> UpdateBoundSystems()
		{
			var x = await App.API.GetDevicesExtendedAsync(FireDeviceFilter.INFO_DEVICE);
			if(!x.Item1.Successful)
				return false;
			List<FireSystemVM> ls = new List<FireSystemVM>();
			for(int i=0;i<x.Item2.Length;i++)
				ls.Add(new FireSystemVM(x.Item2[i]) { OnVMMessage = (t, m) => OnVMMessage(t, m) });
			BoundSystems = new ObservableCollection<FireSystemVM>(ls.Where(sys => sys.CustomerId == Id).ToList());		
			return true;
		}

		public override async Task<bool> Fetch()
		{
			// Any exception is turned into a header carrying the cannot-connect status code and a
			// short label, and the method returns false.
			try
			{
				var x = await App.API.GetCustomersAsync(model.Id);
				if (x.Item1.Successful || (x.Item1.StatusCode == Consts.APINOTCONFIGURED_STATUSCODE))
				{
					// Only the first customer in the reply replaces the model.
					ReplaceModel(x.Item2[0]);
					return true;
				}
				LastError = x.Item1;
				return false;
			} catch { LastError = TalmenexAPI.MakeJObjectHeader(Consts.CANNOTCONNECT_STATUSCODE, "Read Error"); return false; }
		}

		public override async Task<bool> Delete()
		{
			try
			{
				var r = await App.API.DeleteCustomerAsync(model);
				if (r.Successful || (r.StatusCode == Consts.APINOTCONFIGURED_STATUSCODE))
					return true;
				LastError = r;
				return false;
			} catch { LastError = TalmenexAPI.MakeJObjectHeader(Consts.CANNOTCONNECT_STATUSCODE, "Delete Error"); return false; }
		}
		public override async Task<bool> Update()
		{
			try
			{
				var x = await App.API.SetCustomerAsync(model);
				var r = x.Item1;
				var id = x.Item2;
				if (r.Successful || (r.StatusCode == Consts.APINOTCONFIGURED_STATUSCODE))
				{
					// Id is set from the save reply before BackupModel, so the snapshot holds the
					// id; for a new customer this makes IsLegit true once editing ends.
					Id = id;
					BackupModel();
					return true;
				}
				LastError = r;
				return false;
			} catch { LastError = TalmenexAPI.MakeJObjectHeader(Consts.CANNOTCONNECT_STATUSCODE, "Write Error"); return false; }
		}
		public override async Task<bool> Create()
		{
			return await Update();
		}
		/// <summary>
		/// Drops unsaved edits with RestoreModel(false), then returns to ReadOnly.
		/// </summary>
		public override void Close()
		{
			RestoreModel(false);
			Mode = AccessMode.ReadOnly;
		}
	}
}
