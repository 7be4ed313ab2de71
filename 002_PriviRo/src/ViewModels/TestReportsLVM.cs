/*
 * The view model behind a fire system's test-report screen. It loads document templates (for
 * installers only), the system's checklists and its last report date through App.API, and offers
 * commands to download checklists, templates and maintenance reports or to ask for a new report.
 * Downloaded streams go to the view through the ChecklistDownloaded and TemplateDownloaded
 * delegates. The shared FireSystemVM supplies the system Id and online flag, and it is given the
 * fetched LastReportDate, after which the two properties derived from it are re-announced.
 * TestReportVM wraps one checklist record for binding and raises a change notification from each
 * setter.
 */
using System;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Windows.Input;

using SellaNex;
using PriviRo.Extensions;
using PriviRo.Helpers;
using PriviRo.Views;

using Xamarin.Forms;

namespace PriviRo.ViewModels {
	public class TestReportsLVM : ABaseViewModel {
		/// <summary>
		/// Shared with the caller; FetchAllCommand writes LastReportDate back into it, so other
		/// holders of the same instance see the new date.
		/// </summary>
		FireSystemVM fireSysVM;

		string _selectedTemplate = null;
		public string SelectedTemplate {
			get => _selectedTemplate;
			set {
				_selectedTemplate = value;
				OnPropertyChanged(nameof(SelectedTemplate));
			}
		}

		public ObservableCollection<string> Templates { get; private set; } = new ObservableCollection<string>();
		public ObservableCollection<TestReportVM> Reports { get; private set; } = new ObservableCollection<TestReportVM>();

		/// <summary>
		/// Both properties are computed from fireSysVM and raise no change events on their own;
		/// FetchAllCommand raises them after it updates the date.
		/// </summary>
		public bool HasSystemReport => fireSysVM.LastReportDate != null;
		public string LastSystemReportDateTime =>
			fireSysVM.LastReportDate == null ?
			"NoReportAvailable"._() :
			fireSysVM.LastReportDate.Value.ToString();

		public AsyncCommand FetchAllCommand { get; private set; }
		public ICommand DownloadChecklistCommand { get; private set; }
		public AsyncCommand DownloadTemplateCommand { get; private set; }

		public ICommand DownloadSystemReportPDFCommand { get; private set; }
		public ICommand DownloadSystemReportXLSCommand { get; private set; }
		public AsyncCommand RequestReportCommand { get; private set; }

		/// <summary>
		/// These start as empty lambdas, so invoking them before a view assigns a handler does
		/// nothing.
		/// </summary>
		public Action<Stream, string> ChecklistDownloaded = (Stream download, string filename) => { };
		public Action<Stream, string> TemplateDownloaded = (Stream download, string filename) => { };

		public TestReportsLVM(FireSystemVM fireSysVM) {
			this.fireSysVM = fireSysVM;

			FetchAllCommand = new AsyncCommand(async () => {
				IsBusy = true;
				// Templates are listed only for installers; for other users the collection keeps
				// whatever it already held.
				if (App.CurrentUser.IsInstaller) {
					var (res, templatesData) = await App.API.ListFireDocTemplatesAsync();
					if (res.Successful && templatesData != null) {
						// The Templates collection is cleared and refilled inside
						// BeginInvokeOnMainThread, so those changes run on the UI thread.
						Device.BeginInvokeOnMainThread(() => {
							Templates.Clear();
							templatesData.ToList().ForEach(template => Templates.Add(template));
						});
					}
				}

				var (reportsRes, checklistsData) = await App.API.ListDeviceCheckListsAsync(fireSysVM.Id);
				if (reportsRes.Successful && checklistsData != null) {
					Reports.Clear();
					checklistsData.ToList().ForEach(report => Reports.Add(new TestReportVM(report)));
				}

				var (sysRes, systemData) = await App.API.GetDevicesExtendedAsync(FireDeviceFilter.INFO_DEVICE, new uint[] { fireSysVM.Id });
				if (sysRes.Successful && systemData != null) {
					// Only one Id is passed in the request, so the first element is taken as this
					// system's data.
					fireSysVM.LastReportDate = systemData[0].LastReportDate;
					OnPropertyChanged(nameof(HasSystemReport));
					OnPropertyChanged(nameof(LastSystemReportDateTime));
				}

				IsBusy = false;
			});

			DownloadChecklistCommand = new AsyncCommand<TestReportVM>(async tRep => {
				IsBusy = true;
				var (res, download) = await App.API.GetDeviceCheckListAsync(tRep.Id);
				var random = new Random();
				// Five characters are each picked at random from the 36 lowercase letters and
				// digits, so the name looks like Checklist_<yyyyMMdd>_k3x9a.zip and two checklists
				// saved on the same day get different names.
				string zipName = new string(Enumerable.Repeat("abcdefghijklmnopqrstuvwxyz0123456789", 5)
					.Select(s => s[random.Next(s.Length)]).ToArray());

				IsBusy = false;
				ChecklistDownloaded(download, $"Checklist_{DateTime.Now:yyyyMMdd}_{zipName}.zip");
			});

			DownloadTemplateCommand = new AsyncCommand(async () => {
				IsBusy = true;
				var (res, download) = await App.API.GetFireDocTemplateAsync(SelectedTemplate);

				IsBusy = false;
				TemplateDownloaded(download, SelectedTemplate);
			});

			DownloadSystemReportPDFCommand = new AsyncCommand(async () => {
				IsBusy = true;
				var (res, download) = await App.API.GetMaintenanceReportAsync(fireSysVM.Id, FileType.PDF);

				IsBusy = false;
				// The PDF and XLS system reports also go through ChecklistDownloaded, so the view
				// saves them with the checklist handler; only the extension differs.
				ChecklistDownloaded(download, $"SystemReport_{DateTime.Now:yyyyMMdd}.pdf");
			});

			DownloadSystemReportXLSCommand = new AsyncCommand(async () => {
				IsBusy = true;
				var (res, download) = await App.API.GetMaintenanceReportAsync(fireSysVM.Id, FileType.XLS);

				IsBusy = false;
				ChecklistDownloaded(download, $"SystemReport_{DateTime.Now:yyyyMMdd}.xls");
			});

			RequestReportCommand = new AsyncCommand(async () => {
				IsBusy = true;
				// A report is requested only when the system is online; otherwise an error message
				// is shown and the API is not called.
				if (fireSysVM.IsOnline) {
					var res = await App.API.RequestReportAsync(fireSysVM.Id);
					if (res.Successful)
						OnVMMessage(ViewMessage.SUCCESS, "RequestReportSuccess"._());
					else
						OnVMMessage(ViewMessage.ERROR, "RequestReportError"._() + " - " + res.ErrMsg);
				}
				else OnVMMessage(ViewMessage.ERROR, "SystemNotConnected"._());
				IsBusy = false;
			});
		}
	}

	/// <summary>
	/// Wraps a TestReport record for binding, and each setter writes straight through to that
	/// record.
	/// </summary>
	public class TestReportVM : ABaseViewModel {
		private SellaNex.Data.TestReport testReport;

		public uint Id {
			get => testReport.Id;
			set {
				testReport.Id = value;
				OnPropertyChanged(nameof(Id));
			}
		}
		public string Description {
			get => testReport.Description;
			set {
				testReport.Description = value;
				OnPropertyChanged(nameof(Description));
			}
		}

		public DateTime CreatedAt {
			// The date getters unwrap nullable values with .Value, so the record must carry
			// CreatedAt, StartDate and EndDate before they are read.
			get => testReport.CreatedAt.Value;
			set {
				testReport.CreatedAt = value;
				OnPropertyChanged(nameof(CreatedAt));
			}
		}
		public DateTime StartDate {
			get => testReport.StartDate.Value;
			set {
				testReport.StartDate = value;
				OnPropertyChanged(nameof(StartDate));
			}
		}
		public DateTime EndDate {
			get => testReport.EndDate.Value;
			set {
				testReport.EndDate = value;
				OnPropertyChanged(nameof(EndDate));
			}
		}

		public TestReportVM(SellaNex.Data.TestReport testReport) {
			this.testReport = testReport;
		}
	}
}
