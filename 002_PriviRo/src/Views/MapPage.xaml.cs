/*
 * Shows fleet systems as pins on a map and can recenter the map on the user's last known location.
 * The page binds to itself, so XAML can reach ReloadCommand. Each time the page appears, it runs
 * that command on a background task with recentering on. The command checks or requests location
 * permission, reads the last known location, and then works on the main thread. There it moves the
 * map, fetches devices with their info and counters, and rebuilds the pin collections. Any
 * exception ends in an error alert showing that exception's message.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Windows.Input;
using SellaNex;
using SellaNex.Data;
using PriviRo.Controls;
using PriviRo.Extensions;
using PriviRo.Helpers;
using Plugin.Permissions;
using Plugin.Permissions.Abstractions;
using Xamarin.Essentials;
using Xamarin.Forms;
using Xamarin.Forms.Maps;
using Xamarin.Forms.Xaml;
using PermissionStatus = Plugin.Permissions.Abstractions.PermissionStatus;

namespace PriviRo.Views
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class MapPage : ContentPage
    {
        public MapPage ViewModel
        {
            // Returns null if the binding context is not a MapPage; the constructor sets it to the
            // page itself.
            get => BindingContext as MapPage;
            set => BindingContext = value;
        }

        public ICommand ReloadCommand { get; private set; }

        public MapPage()
        {
            // The argument is nullable: only an explicit true recenters, while null or false just
            // reloads the pins.
            ReloadCommand = new AsyncCommand<bool?>(async (withRecenter) =>
            {
                try
                {
                    PermissionStatus status = await CrossPermissions.Current.CheckPermissionStatusAsync<LocationPermission>();
                    // Stays null when permission is refused or no location is cached, and then the
                    // map is not moved.
                    Location location = null;

                    if (status != PermissionStatus.Granted)
                    {
                        status = await CrossPermissions.Current.RequestPermissionAsync<LocationPermission>();
                    }
                    if (status == PermissionStatus.Granted)
                    {
                        location = await Geolocation.GetLastKnownLocationAsync();
                    }

                    // The map and alerts are touched here on the main thread. The device fetch
                    // also runs inside this block, and its exceptions come back through this await
                    // to the catch blocks below.
                    await Device.InvokeOnMainThreadAsync(async () =>
                    {
                        if (withRecenter.HasValue && withRecenter.Value && location != null)
                        {
                            // A span of 0.01 degrees each way zooms in on roughly a neighbourhood
                            // around the user.
                            map.MoveToRegion(new MapSpan(new Position(location.Latitude, location.Longitude), 0.01f, 0.01f));
                        }

                        var res = await App.API.GetDevicesExtendedAsync(FireDeviceFilter.INFO_DEVICE | FireDeviceFilter.INFO_COUNTERS);
                        var reply = res.Item1;
                        var systems = res.Item2;

                        if (reply.Successful && systems != null)
                        {
                            // Both collections are cleared before refilling, so pins from an
                            // earlier load do not pile up.
                            map.Pins.Clear();
                            map.CustomPins.Clear();

                            foreach (var system in systems)
                            {
                                // Systems with no customer are skipped. So is any system with a
                                // zero coordinate: Lat 45.1 with Lng 0 fails the check and gets no
                                // pin.
                                if (system.CustomerId > 0 && system.Lat != 0 && system.Lng != 0)
                                {
                                    CustomPin newPin = new CustomPin()
                                    {
                                        Label = system.Name,
                                        Position = new Position(system.Lat, system.Lng),
                                        IsOnline = system.IsOnline,
                                        Status = system.IsOnline ? LocalizationWorker._("Online") : LocalizationWorker._("Offline"),
                                        AlarmsCount = (int)system.AlarmCounter,
                                        FaultsCount = (int)system.FaultCounter,
                                        TestsCount = (int)system.TestCounter,
                                        SystemId = system.Id
                                    };

                                    map.CustomPins.Add(newPin);
                                    // The same pin object goes into both collections, keeping
                                    // CustomPins and Pins in step.
                                    map.Pins.Add(newPin);
                                }
                            }

                            // Lets the custom map renderer redraw, if one has set this callback.
                            map.UpdatePins?.Invoke();
                        }
                        else
                        {
                            await DisplayAlert(LocalizationWorker._("Error"), "Error loading map", LocalizationWorker._("Ok"));
                        }
                    });
                }
                catch (FeatureNotSupportedException fnsEx)
                {
                    Device.BeginInvokeOnMainThread(() =>
                    {
                        DisplayAlert(LocalizationWorker._("Error"), fnsEx.Message, LocalizationWorker._("Ok"));
                    });
                }
                catch (FeatureNotEnabledException fneEx)
                {
                    Device.BeginInvokeOnMainThread(() =>
                    {
                        DisplayAlert(LocalizationWorker._("Error"), fneEx.Message, LocalizationWorker._("Ok"));
                    });
                }
                catch (PermissionException pEx)
                {
                    Device.BeginInvokeOnMainThread(() =>
                    {
                        DisplayAlert(LocalizationWorker._("Error"), pEx.Message, LocalizationWorker._("Ok"));
                    });
                }
                catch (Exception ex)
                {
                    Device.BeginInvokeOnMainThread(() =>
                    {
                        DisplayAlert(LocalizationWorker._("Error"), ex.Message, LocalizationWorker._("Ok"));
                    });
                }
            });

            InitializeComponent();

            if (map.CustomPins == null)
            {
                // XAML may leave CustomPins unset; without a list here, the reload's Clear and Add
                // calls would throw.
                map.CustomPins = new List<CustomPin>();
            }

            ViewModel = this;
        }

        protected override void OnAppearing()
        {
            base.OnAppearing();

            Task.Run(async () =>
            {
                // The cast depends on the constructor having made ReloadCommand an
                // AsyncCommand<bool?>. Passing true recenters the map on every appearance.
                await ((AsyncCommand<bool?>)ReloadCommand).ExecuteAsync(true);
            });
        }
    }
}
