/*
 * Page listing the test reports of one fire system, with commands to add a report, request a
 * report and download a template picked from a list. The constructor creates the commands first,
 * then builds the layout, makes a TestReportsLVM the binding context and subscribes to its
 * download and message events. Downloaded streams are written to the cache directory and handed to
 * the platform launcher once storage permission is granted. Alert events for the same device
 * refetch the list at once while the page is visible, or mark it dirty so OnAppearing refetches.
 */
using System;
using System.Collections.ObjectModel;
using System.IO;
using System.Windows.Input;
using SellaNex.Data;
using PriviRo.Extensions;
using PriviRo.Helpers;
using PriviRo.ViewModels;
using Plugin.Permissions;
using Plugin.Permissions.Abstractions;
using Xamarin.Essentials;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace PriviRo.Views
{
	[XamlCompilation(XamlCompilationOptions.Compile)]
	[XamlFilePath("Views/TestReportsPage.xaml")]
	public partial class TestReportsPage : ContentPage
	{
		/// <summary>
		/// Its Id is given to new reports and filters incoming alert events.
		/// </summary>
		FireSystemVM systemVM = null;

		/// <summary>
		/// Whether the template picker is expanded; the toggle command flips it together with
		/// ShowPicker.
		/// </summary>
		bool show = false;
		
		/// <summary>
		/// Typed view of BindingContext; yields null when the context is not a TestReportsLVM.
		/// </summary>
		public TestReportsLVM ViewModel
		{
			get
			{
				return BindingContext as TestReportsLVM;
			}
			set
			{
                BindingContext = value;
			}
		}

		public ObservableCollection<string> PathSegments { get; private set; }

		public ICommand AddNewCommand { get; private set; }

		public ICommand DownloadTemplateCommand { get; private set; }

		public ICommand ToggleShowTemplatesCommand { get; private set; }

		public ICommand RequestReportCommand { get; private set; }

		/// <summary>
		/// Set to 0 while the picker is hidden and -1 while shown; no change event of its own, so
		/// the toggle raises it.
		/// </summary>
		public double PickerHeight { get; set; }

		public string DownloadLinkText { get; set; } = LocalizationWorker._("ShowTemplates");

		public bool ShowPicker { get; set; } = false;

		public bool IsInstaller
		{
			get
			{
                return App.CurrentUser.IsInstaller;
			}
		}

		public TestReportsPage(ObservableCollection<string> path, FireSystemVM sysVM)
		{
            PathSegments = path;

			this.systemVM = sysVM;
            AddNewCommand = new AsyncCommand(async () =>
			{
				// A new report starts with creation, start and end all set to the current local
				// time.
				await Navigation.PushAsync(new NewTestReportPage(systemVM.Id, new TestReportVM(new TestReport()
				{
					CreatedAt = DateTime.Now,
					StartDate = DateTime.Now,
					EndDate = DateTime.Now,
				})));
			});

			DownloadTemplateCommand = new AsyncCommand(async () =>
			{
				// Without a selected template the command returns and shows nothing.
				if (templatePicker.SelectedItem == null)
					return;
				await ViewModel.DownloadTemplateCommand.ExecuteAsync();
				// Clearing the selection and toggling collapses the picker, since the toggle flips
				// the current show state.
				templatePicker.SelectedItem = null;
				ToggleShowTemplatesCommand.Execute(null);
			});

			ToggleShowTemplatesCommand = new Command(() =>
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

				// These are plain auto-properties, so bindings refresh only through these explicit
				// notifications.
				OnPropertyChanged(nameof(DownloadLinkText));
				OnPropertyChanged(nameof(PickerHeight));
				OnPropertyChanged(nameof(ShowPicker));
			});
			RequestReportCommand = new AsyncCommand(async () =>
			{
				// DisplayAlert returns true for Yes; only then is the request sent.
				if (
					await DisplayAlert(LocalizationWorker._("Info"),
									   LocalizationWorker._("RequestReportConfirmation"),
									   LocalizationWorker._("Yes"), LocalizationWorker._("No")))
				{
					await ViewModel.RequestReportCommand.ExecuteAsync();
				}
			});

			InitializeComponent();
			// Each list item view is created by CreateDocumentItemView.
			cvItems.ItemTemplate = new DataTemplate(CreateDocumentItemView);

			ViewModel = new TestReportsLVM(systemVM);
			ViewModel.ChecklistDownloaded += async (Stream download, string filename) =>
			{

				// A null stream means the download failed; the alert is posted to the main thread,
				// where UI calls must run.
				if (download == null)
				{
					Device.BeginInvokeOnMainThread(() =>
					{
						DisplayAlert(LocalizationWorker._("Error"), LocalizationWorker._("DownloadFileError"), LocalizationWorker._("Ok"));
					});
					return;
				}

				// Permission is requested only when the check does not already report Granted.
				var status = await CrossPermissions.Current.CheckPermissionStatusAsync<StoragePermission>();
				if (status != PermissionStatus.Granted)
				{
					status = await CrossPermissions.Current.RequestPermissionAsync<StoragePermission>();
				}

				// Only the file-name part of filename is kept, so the copy lands directly in the
				// cache directory and replaces any earlier file of that name.
				if (status == PermissionStatus.Granted)
				{
					//Open Report
					var tempPath = System.IO.Path.Combine(FileSystem.CacheDirectory, System.IO.Path.GetFileName(filename));
					// The buffer is sized from the stream's Length, cast to int.
					var fileBytes = new byte[download.Length];
					download.Read(fileBytes, 0, (int)download.Length);
					File.WriteAllBytes(tempPath, fileBytes);

					await Launcher.OpenAsync(new OpenFileRequest()
					{
						File = new ReadOnlyFile(tempPath)
					});
				}
				else
				{
					Device.BeginInvokeOnMainThread(() =>
					{
						DisplayAlert(LocalizationWorker._("Error"), LocalizationWorker._("StoragePermissionError"), LocalizationWorker._("Ok"));
					});
				}
			};
			// Same flow as checklist downloads: null check, storage permission, cache copy,
			// launch.
			ViewModel.TemplateDownloaded += async (Stream download, string filename) =>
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
					//Open Report
					var tempPath = System.IO.Path.Combine(FileSystem.CacheDirectory, System.IO.Path.GetFileName(filename));
					var fileBytes = new byte[download.Length];
					download.Read(fileBytes, 0, (int)download.Length);
					File.WriteAllBytes(tempPath, fileBytes);

					await Launcher.OpenAsync(new OpenFileRequest()
					{
						File = new ReadOnlyFile(tempPath)
					});
				}
				else
				{
					Device.BeginInvokeOnMainThread(() =>
					{
						DisplayAlert(LocalizationWorker._("Error"), LocalizationWorker._("StoragePermissionError"), LocalizationWorker._("Ok"));
					});
				}


			};
			// SUCCESS shows an Info title; any other message type shows Error.
			ViewModel.OnVMMessage += (ViewMessage type, string message) =>
			{
				if (type == ViewMessage.SUCCESS)
				{

					Device.BeginInvokeOnMainThread(async () =>
					{
						await DisplayAlert(LocalizationWorker._("Info"), message, LocalizationWorker._("Ok"));
					});
				}
				else
				{
					Device.BeginInvokeOnMainThread(async () =>
					{
						await DisplayAlert(LocalizationWorker._("Error"), message, LocalizationWorker._("Ok"));
					});
				}
			};

			// Only alerts sent by SystemsPage for this system's Id affect the list.
			MessagingCenter.Subscribe<SystemsPage, WSData>(this, App.MSG_WS_ALERTEVENT_EVENTREGISTER, (sender, data) =>
			{
				if (data.Device_Id == systemVM.Id)
				{
					if (pageShowing)
					{
						// Visible page: refetch at once without awaiting the result.
						ViewModel.FetchAllCommand.ExecuteAsync();
					}
					else
					{
						// Hidden page: defer the refetch until the next OnAppearing.
						dirty = true;
					}
				}
			});
		}

		bool alreadyAppeared = false;
		bool pageShowing = false;
		bool dirty = false;
		protected override void OnAppearing()
		{
			base.OnAppearing();

			pageShowing = true;

			// Fetches on the first appearance, or later when an alert arrived while hidden.
			if (!alreadyAppeared || dirty)
			{
				ViewModel.FetchAllCommand.ExecuteAsync();
			}
			alreadyAppeared = true;
		}
		protected override void OnDisappearing()
		{
			base.OnDisappearing();

			// Cleared so alerts arriving while hidden set dirty instead of fetching.
			pageShowing = false;

		}
	}
}
