/*
 * Shows one customer's details and bound systems from a CustomersLVM and offers commands to unbind
 * a system, open a system, dial numbers and send email. The constructor builds every command and
 * handler once. OnAppearing attaches the handlers to the view model's delete, update and create
 * operations and to its message event. OnDisappearing detaches them and closes the active element,
 * so these handlers only react while the page is visible. A messaging subscription refreshes the
 * bound systems on customer events, gated by pageShowing.
 */
using System;
using System.Collections.Generic;
using System.Windows.Input;
using Newtonsoft.Json;
using Xamarin.Essentials;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

using PriviRo.Helpers;
using PriviRo.ViewModels;
using PriviRo.ViewModels.Foundation;
using PriviRo.ViewModels.Lists;

namespace PriviRo.Views
{
	[XamlCompilation(XamlCompilationOptions.Compile)]
	public partial class CustomerDetailPage : ContentPage
	{
		/// <summary>
		/// Reads and writes BindingContext directly, so the getter returns null whenever the
		/// binding context is not a CustomersLVM.
		/// </summary>
		public CustomersLVM ViewModel
		{
			get { return BindingContext as CustomersLVM; }
			set { BindingContext = value; }
		}

		public ICommand UnbindCommand { get; private set; }
		public ICommand SystemSelectedCommand { get; private set; }
		public ICommand PhoneCallCommand { get; private set; }
		public ICommand MobileCallCommand { get; private set; }
		public ICommand SendEmailCommand { get; private set; }

		public CustomerDetailPage(CustomersLVM vm)
		{
			// Asks for confirmation with the system's name in the text, and only on Yes runs the
			// system's own UnbindCommand, cast to AsyncCommand so it can be awaited.
			UnbindCommand = new AsyncCommand<FireSystemVM>(async sys =>
			{
				if (await DisplayAlert(Extensions.LocalizationWorker._("Info"), Extensions.LocalizationWorker._("AskUnbindingSystem") + " " + $"{sys.Name} " + Extensions.LocalizationWorker._("FromThisCustomer"), Extensions.LocalizationWorker._("Yes"), Extensions.LocalizationWorker._("No")))
				{
					await ((AsyncCommand)sys.UnbindCommand).ExecuteAsync();
				}
			}, null, null, false);

			// Stores the chosen id for SystemsPage, then pops this stack to its root, switches the
			// shell to the systems route and finally asks the SystemsPage instance to go to its
			// root page, in that order.
			SystemSelectedCommand = new AsyncCommand<FireSystemVM>(async (system) =>
			{
				SystemsPage.FavoriteSystemId = system.Id.ToString();
				cvItems.ItemsSource = new List<dynamic>();

				await Navigation.PopToRootAsync();

				await Shell.Current.GoToAsync($"//{App.SYSTEMS_ROUTE}");

				await SystemsPage.SpaghettiCode_Instance.HACK_ToRootPage();
			}, null, null, false);

			// An empty number or a device without a dialer is told, not thrown
			void Dial(string number, string numberKey)
			{
				// The failure kind picks the message: an ArgumentException when dialing the mobile
				// number shows the text for "MobileNumber", while a missing dialer shows
				// "FeatureNotSupported".
				try
				{
					PhoneDialer.Open(number);
				}
				catch (Exception ex) when (ex is ArgumentException || ex is FeatureNotSupportedException)
				{
					DisplayAlert(Extensions.LocalizationWorker._("Error"), Extensions.LocalizationWorker._(ex is ArgumentException ? numberKey : "FeatureNotSupported"), Extensions.LocalizationWorker._("Ok"));
				}
			}

			PhoneCallCommand = new Command(() =>
			{
				Dial(ViewModel.ActiveElement.Phone, "PhoneNumber");
			});

			MobileCallCommand = new Command(() =>
			{
				Dial(ViewModel.ActiveElement.Mobile, "MobileNumber");
			});

			SendEmailCommand = new AsyncCommand(async () =>
			{
				try
				{
					// Opens a draft with an empty subject and body addressed only to the active
					// customer's email.
					await Email.ComposeAsync("", "", new string[] { ViewModel.ActiveElement.Email });
				}
				catch (FeatureNotSupportedException)
				{
					// The alert is posted to the main thread and adds App.EMAIL_CONTACT so the
					// user still has an address to write to.
					Device.BeginInvokeOnMainThread(async () =>
					{
						await DisplayAlert(Extensions.LocalizationWorker._("Error"), Extensions.LocalizationWorker._("FeatureNotSupported") + "\nEmail: " + App.EMAIL_CONTACT, Extensions.LocalizationWorker._("Ok"));
					});
				}
				catch (InvalidOperationException invEx)
				{
					// An InvalidOperationException is reported to App Center with its message and
					// inner exception, and nothing is shown to the user.
					Microsoft.AppCenter.Crashes.Crashes.TrackError(new Exception("XamarinEssentials temp on ComposeAsync (1) " + invEx.Message, invEx));
				}
			}, null, null, false);

			// InitializeComponent must run first, because cvItems exists only after it; each list
			// item is then built by CreateCustomerItemView.
			InitializeComponent();
			cvItems.ItemTemplate = new DataTemplate(CreateCustomerItemView);

			ViewModel = vm;

			// Used as the delete operation's PreCommand; its result is the user's Yes or No
			// answer.
			askDelete = async () =>
			{
				return await DisplayAlert(Extensions.LocalizationWorker._("Delete") + "?", Extensions.LocalizationWorker._("Delete") + "?", Extensions.LocalizationWorker._("Yes"), Extensions.LocalizationWorker._("No"));
			};

			//Main successful delete
			deleted = async result =>
			{
				if (result)
				{
					await Navigation.PopAsync();
				}
				else if (ViewModel.DeleteSelectedOperation?.HasError == true) // no error when answered No: nothing was deleted
				{
					Device.BeginInvokeOnMainThread(async () =>
					{
						if (ViewModel.DeleteSelectedOperation?.LastError != null)
						{
							// The text comes from ErrMsg only when LastError is a
							// SellaNex.ReplyHeader; otherwise the message is null.
							await DisplayAlert(Extensions.LocalizationWorker._("Error"), (ViewModel.DeleteSelectedOperation.LastError as SellaNex.ReplyHeader?)?.ErrMsg, Extensions.LocalizationWorker._("Ok"));
						}
						else
						{
							await DisplayAlert(Extensions.LocalizationWorker._("Error"), Extensions.LocalizationWorker._("Error"), Extensions.LocalizationWorker._("Ok"));
						}
					});
				}
			};

			//Main successful update
			updated = async result =>
			{
				if (result)
				{
					await Navigation.PopAsync();
				}
				else
				{
					// Unlike delete, any false result shows an error here, because an update has
					// no confirmation step that could be declined.
					Device.BeginInvokeOnMainThread(async () =>
					{
						if (ViewModel.UpdateSelectedOperation?.LastError != null)
						{
							await DisplayAlert(Extensions.LocalizationWorker._("Error"), (ViewModel.UpdateSelectedOperation.LastError as SellaNex.ReplyHeader?)?.ErrMsg, Extensions.LocalizationWorker._("Ok"));
						}
						else
						{
							await DisplayAlert(Extensions.LocalizationWorker._("Error"), Extensions.LocalizationWorker._("Error"), Extensions.LocalizationWorker._("Ok"));
						}
					});
				}
			};

			//Main successful create
			created = async result =>
			{
				if (result)
				{
					await Navigation.PopAsync();
				}
				else
				{
					Device.BeginInvokeOnMainThread(async () =>
					{
						if (ViewModel.CreateOperation?.LastError != null)
						{
							await DisplayAlert(Extensions.LocalizationWorker._("Error"), (ViewModel.CreateOperation.LastError as SellaNex.ReplyHeader?)?.ErrMsg, Extensions.LocalizationWorker._("Ok"));
						}
						else
						{
							await DisplayAlert(Extensions.LocalizationWorker._("Error"), Extensions.LocalizationWorker._("Error"), Extensions.LocalizationWorker._("Ok"));
						}
					});
				}
			};

			// Only ERROR and SUCCESS raise an alert; any other message type is ignored.
			showMessage = async (type, msg) =>
			{
				if (type == ViewMessage.ERROR)
				{
					await DisplayAlert(Extensions.LocalizationWorker._("Error"), msg, Extensions.LocalizationWorker._("Ok"));
				}
				else if (type == ViewMessage.SUCCESS)
				{
					await DisplayAlert(Extensions.LocalizationWorker._("Info"), msg, Extensions.LocalizationWorker._("Ok"));
				}
			};

			// Registered once in the constructor, so the pageShowing check keeps the page from
			// refreshing while it is hidden.
			MessagingCenter.Subscribe<SystemsPage, SellaNex.Data.WSData>(this, App.MSG_WS_CUSTOMER_EVENT_RESPONSE, async (sender, data) =>
			{
				if (pageShowing)
				{
					await ViewModel.ActiveElement.UpdateBoundSystems();
				}
			});
		}

		private bool pageShowing = false;
		/// <summary>
		/// Kept in fields so that OnDisappearing can remove the same delegate instances that
		/// OnAppearing added; new lambdas would not unsubscribe.
		/// </summary>
		CompositeOperation.Operation askDelete;
		CompositeOperation.ConditionalOperation deleted, updated, created;
		Action<ViewMessage, string> showMessage;

		protected override void OnAppearing()
		{
			base.OnAppearing();
			pageShowing = true;
			// Attached on every appearance and removed on every disappearance, so each handler is
			// subscribed at most once while the page is visible.
			ViewModel.DeleteSelectedOperation.PreCommand += askDelete;
			ViewModel.DeleteSelectedOperation.PostCommand += deleted;
			ViewModel.UpdateSelectedOperation.PostCommand += updated;
			ViewModel.CreateOperation.PostCommand += created;
			ViewModel.OnVMMessage += showMessage;
		}

		protected override void OnDisappearing()
		{
			base.OnDisappearing();
			ViewModel.DeleteSelectedOperation.PreCommand -= askDelete;
			ViewModel.DeleteSelectedOperation.PostCommand -= deleted;
			ViewModel.UpdateSelectedOperation.PostCommand -= updated;
			ViewModel.CreateOperation.PostCommand -= created;
			ViewModel.OnVMMessage -= showMessage;

			// Runs after the handlers are detached, so the page no longer reacts to anything the
			// active element does after closing.
			ViewModel.ActiveElement.Close();

			pageShowing = false;
		}
	}
}
