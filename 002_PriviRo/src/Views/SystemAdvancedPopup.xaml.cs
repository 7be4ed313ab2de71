/*
 * Offers advanced actions for one fire system view model: closing the popup, saving the device's
 * geographic position either from the phone's last known location or from an address the API
 * resolves, and asking the API to reload the system's configuration. The constructor builds every
 * command around the passed systemVM and then makes the page its own binding context, so bindings
 * resolve against the commands and properties declared here. API calls are awaited inside the
 * commands, and the result alert plus the popup dismissal are posted to the main thread with
 * Device.BeginInvokeOnMainThread.
 */
using PriviRo.Extensions;
using PriviRo.Helpers;
using PriviRo.ViewModels;
using Plugin.Permissions;
using Plugin.Permissions.Abstractions;
using Rg.Plugins.Popup.Extensions;
using Rg.Plugins.Popup.Services;
using System;
using System.Windows.Input;
using Xamarin.Essentials;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace PriviRo.Views
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class SystemAdvancedPopup : Rg.Plugins.Popup.Pages.PopupPage
    {
        /// <summary>
        /// Typed as the popup itself; the getter uses an as-cast, so it yields null whenever
        /// BindingContext holds some other object.
        /// </summary>
        public SystemAdvancedPopup ViewModel
        {
            get { return BindingContext as SystemAdvancedPopup; }
            set { this.BindingContext = value; }
        }

        public SystemAdvancedPopup(FireSystemVM systemVM)
        {
            InitializeComponent();

            // Pops only when the popup stack is not empty, so running the command after the popup
            // is already gone does not try to pop an empty stack.
            CloseCommand = new AsyncCommand(async () =>
            {
                if (PopupNavigation.Instance.PopupStack.Count > 0)
                {
                    await Navigation.PopPopupAsync();
                }
            });

            SetPositionCommand = new AsyncCommand(async () =>
            {
                try
                {
                    // The permission is checked first and requested only when it is not already
                    // granted, so the user is prompted only when needed.
                    var locationPermission = await CrossPermissions.Current.CheckPermissionStatusAsync<LocationPermission>();
                    Location location = null;

                    if (locationPermission != PermissionStatus.Granted)
                    {
                        locationPermission = await CrossPermissions.Current.RequestPermissionAsync<LocationPermission>();
                    }

                    if (locationPermission == PermissionStatus.Granted)
                    {
                        // The last known location can be null when the device has no cached fix;
                        // then no alert is shown and the popup stays open.
                        location = await Geolocation.GetLastKnownLocationAsync();
                    }

                    if (location != null)
                    {
                        // Latitude and longitude are narrowed from double to float, keeping about
                        // seven significant digits, so 45.123456789 is sent as roughly 45.12346;
                        // the three middle arguments are passed as null.
                        var setGeoPosRes = await App.API.SetDeviceInfoAsync(systemVM.Id, systemVM.Name, null, null, null, (float)location.Latitude, (float)location.Longitude);
                        // The continuation after the awaited API call may not run on the UI
                        // thread, so the alert and the dismissal are posted there.
                        Device.BeginInvokeOnMainThread(async () =>
                        {
                            if (setGeoPosRes.Successful)
                            {
                                await DisplayAlert(LocalizationWorker._("Info"), LocalizationWorker._("PositionUpdated"), LocalizationWorker._("Ok"));
                            }
                            else
                            {
                                await DisplayAlert(LocalizationWorker._("Error"), setGeoPosRes.ErrMsg, LocalizationWorker._("Ok"));
                            }
                            if (PopupNavigation.Instance.PopupStack.Count > 0)
                            {
                                // PopAllPopupAsync dismisses every open popup, not only this one.
                                await Navigation.PopAllPopupAsync();
                            }
                        });
                    }
                }
                catch (FeatureNotSupportedException fnsEx)
                {
                    // Handle not supported on device exception
                    Device.BeginInvokeOnMainThread(() =>
                    {
                        // The alert is not awaited, so the handler returns at once and the popup
                        // stays open.
                        DisplayAlert(LocalizationWorker._("Error"), fnsEx.Message, LocalizationWorker._("Ok"));
                    });
                }
                catch (FeatureNotEnabledException fneEx)
                {
                    // Handle not enabled on device exception
                    Device.BeginInvokeOnMainThread(() =>
                    {
                        DisplayAlert(LocalizationWorker._("Error"), fneEx.Message, LocalizationWorker._("Ok"));
                    });
                }
                catch (PermissionException pEx)
                {
                    // Handle permission exception
                    Device.BeginInvokeOnMainThread(() =>
                    {
                        DisplayAlert(LocalizationWorker._("Error"), pEx.Message, LocalizationWorker._("Ok"));
                    });
                }
                catch (Exception ex)
                {
                    // Catches anything the earlier handlers do not, including failures raised by
                    // the API call.
                    Device.BeginInvokeOnMainThread(() =>
                    {
                        DisplayAlert(LocalizationWorker._("Error"), ex.Message, LocalizationWorker._("Ok"));
                    });
                }
            });

            ReloadConfigurationCommand = new AsyncCommand(async () =>
            {
                // Requests a configuration poll for this system.
                var reload = await App.API.RequestPollAsync(systemVM.Id, SellaNex.PollType.CONFIGURATION, null, null);
                Device.BeginInvokeOnMainThread(async () =>
                {
                    if (reload.Successful)
                    {
                        // Sets the InnerCRCChanged flag on the view model that was passed in and
                        // is shared with the caller.
                        systemVM.InnerCRCChanged = true;
                        await DisplayAlert(LocalizationWorker._("Warning"), LocalizationWorker._("ReloadConfigWarning"), LocalizationWorker._("Ok"));
                    }
                    else
                    {
                        await DisplayAlert(LocalizationWorker._("Error"), reload.ErrMsg, LocalizationWorker._("Ok"));
                    }
                    if (PopupNavigation.Instance.PopupStack.Count > 0)
                    {
                        await Navigation.PopAllPopupAsync();
                    }
                });
            });

            SetResolvedAddressCommand = new AsyncCommand(async () =>
            {
                // Sends whatever text is currently bound to GeoAddress, including null when
                // nothing has been entered.
                var (res, data) = await App.API.ResolveAddressAsync(GeoAddress);
                // Successful is checked first, so data.Address is read only after the call reports
                // success; on failure the popup stays open.
                if (!res.Successful || data.Address == null)
                {
                    await DisplayAlert(LocalizationWorker._("Error"), LocalizationWorker._("CannotFindAddress"), LocalizationWorker._("Ok"));
                    return;
                }
                // The resolved address appears in quotes between two localized fragments, and Yes
                // makes the alert return true.
                var resConfirm = await DisplayAlert(LocalizationWorker._("Info"), LocalizationWorker._("AddressFoundAt") + " \"" + data.Address + "\". " + LocalizationWorker._("AddressFoundAt2"), LocalizationWorker._("Yes"), LocalizationWorker._("No"));
                // Answering No saves nothing and leaves the popup open.
                if (resConfirm)
                {
                    // The resolved coordinates are passed as they come, with no cast.
                    var setGeoPosRes = await App.API.SetDeviceInfoAsync(systemVM.Id, systemVM.Name, null, null, null, data.Lat, data.Lng);
                    Device.BeginInvokeOnMainThread(async () =>
                    {
                        if (setGeoPosRes.Successful)
                        {
                            await DisplayAlert(LocalizationWorker._("Info"), LocalizationWorker._("PositionUpdated"), LocalizationWorker._("Ok"));
                        }
                        else
                        {
                            await DisplayAlert(LocalizationWorker._("Error"), setGeoPosRes.ErrMsg, LocalizationWorker._("Ok"));
                        }
                        if (PopupNavigation.Instance.PopupStack.Count > 0)
                        {
                            await Navigation.PopAllPopupAsync();
                        }
                    });
                }
            });

            ShowGeopositioningCommand = new Command(() =>
            {
                GeopositioningVisible = true;
            });

            // Runs after every command is assigned, because the command setters raise no change
            // notification and bindings resolved earlier would have read null.
            ViewModel = this;
        }

        public ICommand CloseCommand { get; private set; }
        public ICommand SetPositionCommand { get; private set; }
        public ICommand ReloadConfigurationCommand { get; private set; }

        /// <summary>
        /// Raises a change notification on every assignment, even when the value is unchanged.
        /// </summary>
        public string GeoAddress
        {
            get
            {
                return _geoAddress;
            }
            set
            {
                _geoAddress = value;
                OnPropertyChanged(nameof(GeoAddress));
            }
        }

        /// <summary>
        /// Starts as "-"; nothing in this class assigns it afterwards.
        /// </summary>
        public string ResolvedAddress
        {
            get
            {
                return _resolvedAddress;
            }
            set
            {
                _resolvedAddress = value;
                OnPropertyChanged(nameof(ResolvedAddress));
            }
        }

        /// <summary>
        /// Starts false, and within this class only ShowGeopositioningCommand sets it, always to
        /// true.
        /// </summary>
        public bool GeopositioningVisible
        {
            get
            {
                return _geopositioningVisible;
            }
            set
            {
                _geopositioningVisible = value;
                OnPropertyChanged(nameof(GeopositioningVisible));
            }
        }

        public ICommand SetResolvedAddressCommand { get; private set; }
        public ICommand ShowGeopositioningCommand { get; private set; }

        private string _geoAddress;
        private string _resolvedAddress = "-";
        private bool _geopositioningVisible = false;
    }
}
