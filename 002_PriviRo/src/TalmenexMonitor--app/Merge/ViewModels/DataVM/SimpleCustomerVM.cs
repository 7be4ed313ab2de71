using PriviRo.Helpers;
using SellaNex.Data;
using Xamarin.Forms;

namespace PriviRo.ViewModels.DataVM
{
	public class SimpleCustomerVM : ABaseViewModel
	{
		Customer model;
		public uint Id { get { return model.Id; } set { model.Id = value; OnPropertyChanged("Id"); } }
		public string Firstname { get { return model.Firstname; } set { model.Firstname = value; OnPropertyChanged("Firstname"); } }
		public string Lastname { get { return model.Lastname; } set { model.Lastname = value; OnPropertyChanged("Lastname"); } }
		public string Fullname { get { return Firstname + " " + Lastname; } }
		public SimpleCustomerVM(Customer customer)
		{
			model = customer;
		}
	}
}
