using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using SellaNex;
using PriviRo.Common;
using PriviRo.Db;
using PriviRo.Extensions;
using PriviRo.Pages;
using PriviRo.Pages.Admin;
using PriviRo.Pages.Admin.Tables;
using PriviRo.Pages.Boss;
using PriviRo.Pages.Firefighter;
using PriviRo.Pages.Trainer;
using PriviRo.Properties;
using Newtonsoft.Json;
using SkiaSharp;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using ItemTapp = System.Func<object, RepeteadTappedEventArgs, System.Threading.Tasks.Task>;
using LinkApp = System.Action<string>;
using TappApp = System.Action<object, RepeteadTappedEventArgs>;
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
            get { return BindingContext as ViewModels.ShellVM; }
            set { BindingContext = value; }
        }


        public ShellInstaller()
        {
            InitializeComponent();
            Device.BeginInvokeOnMainThread(() =>
            {
                ViewModel = new ViewModels.ShellVM()
                {
                    OnVMMessage = (ViewMessage type, string msg) =>
                    {
                        if (type == ViewMessage.ERROR)
                        {
                            Device.BeginInvokeOnMainThread(async () => await DisplayAlert(LocalizationWorker._("Error", false, false, false, false), msg, LocalizationWorker._("Ok", false, false, false, false)));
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
