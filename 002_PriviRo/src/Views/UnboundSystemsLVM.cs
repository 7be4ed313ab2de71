/*
 * Fetches info devices from the API and lists those with no customer, wrapping each in a
 * FireSystemVM for binding, with IsBusy raised while the fetch runs.
 */
using System;
using Xamarin.Forms;
using System.IO.Compression;
using System.Collections.ObjectModel;
using Microsoft.AppCenter.Analytics;
using System.Linq;
using SellaNex.Data;
using PriviRo.Helpers;
using SellaNex;

namespace PriviRo.Views
{
    public class UnboundSystemsLVM : ViewModels.ABaseViewModel
    {
        public ObservableCollection<ViewModels.FireSystemVM> Systems { get; private set; } = new ObservableCollection<ViewModels.FireSystemVM>();

        public System.Windows.Input.ICommand FetchAllCommand { get; private set; }

        public UnboundSystemsLVM()
        {
            FetchAllCommand = new AsyncCommand(async () =>
            {
                IsBusy = true;

                var (header, systems) = await App.API.GetDevicesExtendedAsync(FireDeviceFilter.INFO_DEVICE);

                if (header.Successful)
                {
                    // The list is cleared only after a successful response, so a failed fetch
                    // leaves the previous results shown.
                    Systems.Clear();
                    // A null CustomerId is treated as 0, so systems with a null or zero customer
                    // are both kept.
                    systems.Where(sys => (sys.CustomerId ?? 0) == 0).ToList().ForEach(sys =>
                    {
                        Systems.Add(new ViewModels.FireSystemVM(sys));
                    });
                }

                IsBusy = false;
            });
        }
    }
}
