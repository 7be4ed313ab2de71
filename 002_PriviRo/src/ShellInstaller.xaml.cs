/*
 * Sets up the app shell: it registers the "MapWindow" route to the map page, then attaches a
 * ShellVM as binding context on the main thread. Error messages from the view model appear as
 * alert dialogs.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using SellaNex;
using PriviRo.Extensions;
using Newtonsoft.Json;
using SkiaSharp;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using LinkApp = System.Action<string>;
using IParameters = System.Collections.Generic.IDictionary<string, string>;
using PriviRo.Controls;
using Rg.Plugins.Popup.Extensions;
using PriviRo.ViewModels;
using PriviRo.Converters;

namespace PriviRo
{
    public partial class ShellInstaller : Xamarin.Forms.Shell
    {
        public ViewModels.ShellVM ViewModel
        {
            // Yields null if the binding context is not a ShellVM.
            get { return BindingContext as ViewModels.ShellVM; }
            set { BindingContext = value; }
        }


        public ShellInstaller()
        {
            InitializeComponent();
            Routing.RegisterRoute("MapWindow", typeof(Views.MapPage));
            // Queued rather than run at once, so ViewModel stays null until this callback executes
            // after the constructor returns.
            Device.BeginInvokeOnMainThread(() =>
            {
                ViewModel = new ViewModels.ShellVM()
                {
                    OnVMMessage = (ViewMessage type, string msg) =>
                    {
                        // Other message types are ignored.
                        if (type == ViewMessage.ERROR)
                        {
                            // The alert is queued on the main thread wherever the message is
                            // raised.
                            Device.BeginInvokeOnMainThread(async () => await DisplayAlert(LocalizationWorker._("Error"), msg, LocalizationWorker._("Ok")));
                        }
                    }
                };
            });
        }

        protected override bool OnBackButtonPressed()
        {
            return base.OnBackButtonPressed();
        }
    }
}
