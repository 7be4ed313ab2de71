/*
 * Keeps a customer list in two collections: unfilteredElements holds every loaded customer, while
 * Elements is what is shown and may be a filtered subset. Every add and remove touches both, so
 * FilterCommand can always rebuild Elements from the full set. Each CRUD override returns false at
 * once when preResult is false. It hands the work to the given or selected CustomerVM and copies
 * that element's LastError onto the matching operation, so callers can read HasError.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Input;
using SellaNex;
using SellaNex.Data;
using PriviRo.Helpers;
using PriviRo.ViewModels.DataVM;
using PriviRo.ViewModels.Foundation;
using Microsoft.AppCenter.Crashes;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace PriviRo.ViewModels.Lists
{
    public class CustomersLVM: ACRUDList<CustomerVM>
    {
        public ICommand FilterCommand { get; private set; }
        ObservableCollection<CustomerVM> unfilteredElements = new ObservableCollection<CustomerVM>();

        public CustomersLVM()
        {
            // Matches a case-insensitive substring of DisplayName, skipping null elements and
            // names; for example "ab" keeps "Abbey". A null or empty string restores the whole
            // list.
            FilterCommand = new Command<string>((string str) =>
            {
                Elements.Clear();

                if (string.IsNullOrEmpty(str))
                {
                    unfilteredElements.ToList().ForEach((el) => { Elements.Add(el); });
                    return;
                }

                unfilteredElements.Where(
                    (el) => el != null && el.DisplayName != null && el.DisplayName.ToLower().Contains(str.ToLower())
                    ).ToList().ForEach((el) => { Elements.Add(el); });

            });
        }

        //
        // ACRUDList Virtual Methods Realization
        public override async Task<bool> Delete(bool preResult, CustomerVM item)
        {
            if (!preResult) return false;
            IsBusy = true;

            bool result = await item.Delete();

            // Copied so DeleteOperation.HasError reflects this item's failure; the lists are
            // pruned only when Delete returned true.
            DeleteOperation.LastError = item.LastError;

            if (result) //delete this cutomer from the stack
            { 
                Elements.Remove(item);
                unfilteredElements.Remove(item);
                }

            IsBusy = false;
            return result;
        }

        public override async Task<bool> DeleteSelected(bool preResult)
        {
            if (!preResult) return false;
            IsBusy = true;

            // The command yields no value, so success is judged afterwards by the element's
            // LastError.
            await ((AsyncCommand)ActiveElement.DeleteCommand).ExecuteAsync();

            DeleteSelectedOperation.LastError = ActiveElement.LastError;

            if (!DeleteSelectedOperation.HasError) 
            {
                Elements.Remove(ActiveElement); unfilteredElements.Remove(ActiveElement);
            }

            IsBusy = false;
            return !DeleteSelectedOperation.HasError;
        }

        public override async Task<bool> UpdateSelected(bool preResult)
        {
            if (!preResult) return false;
            // With no selection, reading ActiveElement.UpdateCommand throws
            // NullReferenceException; it is reported to App Center and the call returns false.
            try
            {
                IsBusy = true;
                await ((AsyncCommand)ActiveElement.UpdateCommand).ExecuteAsync();
                UpdateSelectedOperation.LastError = ActiveElement.LastError;
            }
            catch (NullReferenceException ex)
            {
                Crashes.TrackError(new Exception($"CustomersLVM Update Selected exception {ex.Message}", ex));
                IsBusy = false;
                return false;
            }

            IsBusy = false;
            return !UpdateSelectedOperation.HasError;
        }

        public override async Task<bool> FetchAll(bool preResult)
        {
            if (!preResult) return false;
            IsBusy = true;

            (ReplyHeader result, Customer[] data) = await App.API.GetCustomersAsync();
            // Assigning false to IsBusy and returning it both clears the busy state and yields
            // false.
            if (!result.Successful) return IsBusy = false;
            (ReplyHeader devicesResult, FireSystem[] devices) = await App.API.GetDevicesExtendedAsync(FireDeviceFilter.INFO_DEVICE | FireDeviceFilter.INFO_COUNTERS);
            if (!devicesResult.Successful) return IsBusy = false;

            List<FireSystemVM> systems = new List<FireSystemVM>();
            for (int i = 0; i < devices.Length; i++)
            {
                systems.Add(new FireSystemVM(devices[i]) { OnVMMessage = (t, m) => OnVMMessage(t, m) });
            }

            // Cleared only after both requests succeed, so a failed fetch keeps the previous list.
            Elements.Clear();
            unfilteredElements.Clear();

            IsBusy = false;
            for (int i = 0; i < data.Length; i++)
            {
                // Each customer gets its own collection of the systems whose CustomerId equals its
                // Id; systems matching no customer are added nowhere. Elements.Last() is the
                // customer just added.
                Elements.Add(new CustomerVM(data[i], new ObservableCollection<FireSystemVM>(systems.Where((sys) => sys.CustomerId == data[i].Id).ToList())));
                unfilteredElements.Add(Elements.Last());
            }
            return !(IsBusy = false);
        }

        /// <summary>
        /// Sends no request: it only switches the item to update mode and selects it, and
        /// UpdateSelected later runs the selected item's UpdateCommand.
        /// </summary>
        public override async Task<bool> Update(bool preResult, CustomerVM item)
        {
            if (!preResult) return false;
            item.Mode = AccessMode.Update;
            ActiveElement = item;
            return await Task.FromResult(true);
        }


        public override Task<bool> OpenNew(bool preResult)
        {
            if (!preResult) return Task.FromResult(false);
            // The blank customer is only selected; it joins both lists when Create succeeds.
            ActiveElement = new CustomerVM();
            return Task.FromResult(true);
        }

        public override async Task<bool> Create(bool preResult)
        {
            if (!preResult) return false;
            IsBusy = true;

            try
            {
                var newCustomer = ActiveElement;
                // With no selection nothing is attempted and no error is recorded, so the call
                // returns false while HasError stays false.
                if (newCustomer != null)
                {
                    if (await newCustomer.Create())
                    {
                        Elements.Add(newCustomer);
                        unfilteredElements.Add(Elements.Last());
                        return !(IsBusy = false);
                    }
                    else
                    {
                        CreateOperation.LastError = ActiveElement.LastError;
                    }
                }
            }
            catch (NullReferenceException ex)
            {
                Crashes.TrackError(new Exception($"CustomersLVM Create exception {ex.Message}", ex));
            }


            // Reached on failure, a null selection or a caught exception; returns false with
            // IsBusy cleared.
            return IsBusy = false;
        }

    }
}
