/*
 * Lets the user build a test report for the given system id by picking files into an observable
 * list, where each file is kept as an open read stream, and then sending them. The send command
 * checks that at least one file and a description are present, then uploads the files with the
 * report's dates. Adding a file first makes sure storage permission is granted and turns away a
 * second file with the same name. Removing a file disposes its stream.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Windows.Input;
using SellaNex;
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
	public partial class NewTestReportPage : ContentPage
	{
		/// <summary>
		/// Holds the most recent picker result and is overwritten on every pick.
		/// </summary>
		private FileResult fileData;

		public TestReportVM ViewModel { get => BindingContext as TestReportVM; set => BindingContext = value; }
		public ICommand SendCommand { get; private set; }
		public ICommand AddFileCommand { get; private set; }
		public ICommand RemoveFileCommand { get; private set; }

		/// <summary>
		/// Each entry keeps its stream open until the entry is removed from the list.
		/// </summary>
		public ObservableCollection<TestReportFileVM> Files { get; private set; } = new ObservableCollection<TestReportFileVM>();
		
		
		public NewTestReportPage(uint systemId, TestReportVM report)
		{
			SendCommand = new AsyncCommand(async () =>
			{
				// Missing files are checked before the description, so only the first failing
				// check is shown.
				if (Files.Count == 0)
				{
					await DisplayAlert(LocalizationWorker._("Error"), LocalizationWorker._("AttachAtLeastOneFile"), LocalizationWorker._("Ok"));
				}
				else if (string.IsNullOrEmpty(ViewModel.Description))
				{
					await DisplayAlert(LocalizationWorker._("Error"), LocalizationWorker._("DescriptionTooShort"), LocalizationWorker._("Ok"));
				}
				else
				{
					IsBusy = true;
					// Files are sent as stream and name pairs in list order, and only the reply
					// header (Item1) of the returned tuple is read.
					var replyHdr = (await App.API.UploadDeviceCheckListAsync(systemId, ViewModel.StartDate, ViewModel.EndDate, ViewModel.Description, Files.Select(f => (f.FileStream, f.FileName)).ToArray())).Item1;

					IsBusy = false;
					if (!replyHdr.Successful)
					{
						await DisplayAlert(LocalizationWorker._("Error"), replyHdr.ErrMsg, LocalizationWorker._("Ok"));
						return;
					}

					await DisplayAlert(LocalizationWorker._("Info"), LocalizationWorker._("ReportAdded"), LocalizationWorker._("Ok"));
					// The page closes only after the user dismisses the success alert.
					await Navigation.PopAsync();
				}
			});
			
			AddFileCommand = new AsyncCommand(async () =>
			{
				try
				{
					if (await CrossPermissions.Current.CheckPermissionStatusAsync<StoragePermission>() != PermissionStatus.Granted)
					{
						await CrossPermissions.Current.RequestPermissionAsync<StoragePermission>();
					}

					// The status is read a second time because the user may decline the request.
					if (await CrossPermissions.Current.CheckPermissionStatusAsync<StoragePermission>() ==
					    PermissionStatus.Granted)
					{
						fileData = await FilePicker.PickAsync();

						if (fileData != null)
						{
							// Duplicates are found by exact, case-sensitive file name, so "a.pdf"
							// and "A.pdf" can both be added.
							if (Files.Count(f => f.FileName == fileData.FileName) > 0)
							{
								await DisplayAlert(LocalizationWorker._("Error"),
									LocalizationWorker._("FileAlreadyExisting"), LocalizationWorker._("Ok"));
							}
							else
							{
								Files.Add(new TestReportFileVM()
								{
									 FileStream = await fileData.OpenReadAsync(),
									 FileName = fileData.FileName
								});
							}
						}
					}
					else
					{
						await DisplayAlert(LocalizationWorker._("Error"), LocalizationWorker._("CannotAttachFile"),
							LocalizationWorker._("Ok"));
					}
				}
				catch (Exception ex)
				{
					// Failures from the permission check, the picker or opening the stream all end
					// up here, with the exception message added.
					await DisplayAlert(LocalizationWorker._("Error"), LocalizationWorker._("CannotAttachFile") + " " + ex.Message,
						LocalizationWorker._("Ok"));
				}
			});
			
			RemoveFileCommand = new Command<TestReportFileVM>(file =>
			{
				// Only the stream of an entry that is actually in the list gets disposed.
				if(Files.Contains(file))
				{
					Files.Remove(file);
					file.FileStream?.Dispose();
				}
			});

			InitializeComponent();
			
			ViewModel = report;
		}
	}
}
