using Xamarin.Essentials;
using SellaNex.Data;
using PriviRo.ViewModels;
using PriviRo.ViewModels.Details;
using Newtonsoft.Json;
using Plugin.Permissions;
using Plugin.Permissions.Abstractions;
using System;
using System.Threading.Tasks;
using PriviRo.Controls;
using PriviRo.Helpers;
using PriviRo.CustomRenderers;
using System.IO;
using PriviRo.Services;
using PriviRo.Extensions;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using System.IO.Compression;
using static Xamarin.Essentials.Permissions;
using Rg.Plugins.Popup.Contracts;
using Rg.Plugins.Popup.Services;
using PermissionStatus = Plugin.Permissions.Abstractions.PermissionStatus;

namespace PriviRo.Views
{
    public partial class TestReportsPage : ContentPage
    {
        private async Task CreateReportCommand()
        {
            await Navigation.PushAsync(new NewTestReportPage(systemVM.Id, new TestReportVM(new TestReport { CreatedAt = DateTime.Now, StartDate = DateTime.Now, EndDate = DateTime.Now }))); ;
        }

        private async Task DownloadActionCommand()
        {
            if (templatePicker.SelectedItem == null)
                return;

            await ViewModel.DownloadTemplateCommand.ExecuteAsync();
            templatePicker.SelectedItem = null;
            ToggleShowTemplatesCommand.Execute(null);
        }

        private void ToggleShowTemplates()
        {
            if (show)
            {
                DownloadLinkText = LocalizationWorker._("ShowTemplates");
                PickerHeight = 0;
                ShowPicker = show = false;
            }
            else
            {
                DownloadLinkText = LocalizationWorker._("Hide");
                PickerHeight = -1;
                ShowPicker = show = true;
            }
            OnPropertyChanged("DownloadLinkText");
            OnPropertyChanged("PickerHeight");
            OnPropertyChanged("ShowPicker");
        }

        private async Task RequestReport()
        {
            if (await DisplayAlert(LocalizationWorker._("Info"), LocalizationWorker._("RequestReportConfirmation"), LocalizationWorker._("Yes"), LocalizationWorker._("No")))
            {
                await ViewModel.RequestReportCommand.ExecuteAsync();
            }
        }

        private async void GetDocument(Stream download, string filename)
        {
            if(download == null)
            {
                Device.BeginInvokeOnMainThread(() =>
                {
                    DisplayAlert(LocalizationWorker._("Error"), LocalizationWorker._("DownloadFileError"), LocalizationWorker._("Ok"));
                });
                return;
            }

            var status = await CrossPermissions.Current.CheckPermissionStatusAsync<StoragePermission>();
            if (status != PermissionStatus.Granted)
            {
                status = await CrossPermissions.Current.RequestPermissionAsync<StoragePermission>();
            }

            if (status == PermissionStatus.Granted)
            {
                var path = Path.Combine(FileSystem.CacheDirectory, filename);
                byte[] bytes = new byte[download.Length];
                download.Read(bytes, 0, (int)download.Length);
                File.WriteAllBytes(path, bytes);

                await Launcher.OpenAsync(new OpenFileRequest
                {
                    File = new ReadOnlyFile(path)
                });
            }
            else
            {
                Device.BeginInvokeOnMainThread(() =>
                {
                    DisplayAlert(LocalizationWorker._("Error"), LocalizationWorker._("StoragePermissionError"), LocalizationWorker._("Ok"));
                });
            }
        }
        private async void GetInspectionReport(Stream download, string filename)
        {
            if (download == null)
            {
                Device.BeginInvokeOnMainThread(() =>
                {
                    DisplayAlert(LocalizationWorker._("Error"), LocalizationWorker._("DownloadFileError"), LocalizationWorker._("Ok"));
                });
                return;
            }

            var status = await CrossPermissions.Current.CheckPermissionStatusAsync<StoragePermission>();
            if (status != PermissionStatus.Granted)
            {
                status = await CrossPermissions.Current.RequestPermissionAsync<StoragePermission>();
            }

            if (status == PermissionStatus.Granted)
            {
                var path = Path.Combine(FileSystem.CacheDirectory, filename);
                byte[] bytes = new byte[download.Length];
                download.Read(bytes, 0, (int)download.Length);
                File.WriteAllBytes(path, bytes);

                await Launcher.OpenAsync(new OpenFileRequest
                {
                    File = new ReadOnlyFile(path)
                });
            }
            else
            {
                Device.BeginInvokeOnMainThread(() =>
                {
                    DisplayAlert(LocalizationWorker._("Error"), LocalizationWorker._("StoragePermissionError"), LocalizationWorker._("Ok"));
                });
            }
        }

        private void MessageReceived(ViewMessage type, string message)
        {
            if (type == ViewMessage.Message)
                Device.BeginInvokeOnMainThread(async () => await DisplayAlert(LocalizationWorker._("Info"), message, LocalizationWorker._("Ok")));
            else
                Device.BeginInvokeOnMainThread(async () => await DisplayAlert(LocalizationWorker._("Error"), message, LocalizationWorker._("Ok")));
        }

        private void DataReceived(SystemsPage sender, WSData data)
        {
            if (data.Device_Id == systemVM.Id)
            {
                if (pageShowing)
                {
                    ViewModel.FetchAllCommand.ExecuteAsync();
                }
                else
                {
                    dirty = true;
                }
            }
        }
    }
}
