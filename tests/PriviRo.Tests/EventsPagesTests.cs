/*
 * Exercises the events pages of system 101 on the screen helper, with the root page, Pump and
 * Until coming from AppPageTests. The constructor fetches the systems once per test. OpenRegister
 * pushes EventRegisterPage for system 101 and pumps the UI until its first page of events is
 * loaded. Rows reads the descriptions straight from a page's cvItems list, so each test can
 * compare what is listed after a tap, a scroll or a filter. Tests then read the cloud through
 * App.API to check what was saved.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using PriviRo;
using PriviRo.Extensions;
using PriviRo.Helpers;
using PriviRo.ViewModels;
using PriviRo.Views;
using Rg.Plugins.Popup.Extensions;
using SellaNex;
using Xamarin.Forms;
using Xamarin.Forms.Internals;
using Xunit;

// The events pages on the screen stand-in, against the cloud stand-in started in-process.
[Collection("App")]
public class EventsPagesTests : AppPageTests
{
	/// <summary>
	/// Filled by the constructor; xUnit builds a new instance for each test, so each test starts
	/// from its own fetch.
	/// </summary>
	readonly SystemsVM systems;

	public EventsPagesTests() : base("events-tests")
	{
		systems = new SystemsVM();
		Wait(((AsyncCommand)systems.FetchAll).ExecuteAsync());
	}

	EventRegisterPage OpenRegister()
	{
		var page = new EventRegisterPage(new ObservableCollection<string> { "Plant North" }, systems.FireSystemVMById(101));
		Wait(root.Navigation.PushAsync(page));
		// Pumping for 1.5 seconds lets the register load its first page before a test reads the
		// rows.
		Pump(1.5);
		return page;
	}

	/// <summary>
	/// Throws if the page has no cvItems or its items are not ActiveEventVM; it works for any page
	/// or popup built on that list.
	/// </summary>
	internal static string[] Rows(Page page) => page.FindByName<CollectionView>("cvItems").ItemsSource.Cast<ActiveEventVM>().Select(e => e.Description).ToArray();

	[Fact]
	public void ActiveEventsOfTheSystemAreListedAndARowOpensItsPoint()
	{
		var page = new ActiveEventsPage(new ActiveEventsLVM(systems.CurrentSystemsIds, FireEventGroup.ALL));
		Wait(root.Navigation.PushAsync(page));
		Pump(1);

		Assert.Equal(new[] { "Fire alarm - Smoke office", "Fault - Input store" }, Rows(page));
		Assert.True(Screen.Tap("Fire alarm - Smoke office"));
		Pump(0.5);
		Assert.True(Screen.Tap("\uF2FD"));
		Pump(1);
		Assert.IsType<PointDetailPage>(Screen.CurrentPage);
	}

	[Fact]
	public void RegisterPagesThroughEventsAndFilters()
	{
		// Adding 52 drills to the seeded events makes more than one page, since the first page
		// holds 50 rows.
		for (int i = 0; i < 52; i++)
			Wait(App.API.CreateCustomDeviceEventAsync(101, EventType.TRAINING, "drill " + i));
		var page = OpenRegister();
		var list = page.FindByName<CollectionView>("cvItems");
		Assert.Equal(50, Rows(page).Length);

		// Raises the same event as scrolling near the end, which loads the next page and brings
		// the list to 57 rows.
		list.SendRemainingItemsThresholdReached();
		Pump(1);
		Assert.Equal(57, Rows(page).Length);
		Assert.Equal("Zone test - Zone 1 Offices", Rows(page).Last());

		// The filter button is found by its localized label, and only one listed event is an
		// alarm.
		Assert.True(Screen.Tap(LocalizationWorker.Lookup("Alarm", true)));
		Pump(1);
		Assert.Equal(new[] { "Fire alarm - Smoke office" }, Rows(page));
	}

	[Fact]
	public void NewCustomEventIsSavedOnlyWithTypeAndText()
	{
		var register = OpenRegister();
		Assert.True(Screen.Tap("NewEvent"._()));
		Pump(0.5);
		// Sending with no type and no text must be refused with an error alert, and the page stays
		// open until Ok is tapped.
		Assert.True(Screen.Tap("Send"._()));
		Pump(0.5);
		Assert.Contains($"[alert] {"Error"._()}: {"InvalidEventMessage"._()}", Screen.Outline());
		Screen.Tap("Ok");

		Assert.True(Screen.Type("pickEventType", "Training") && Screen.Type("txtMessage", "Evacuation drill"));
		Assert.True(Screen.Tap("Send"._()));
		Pump(1);
		Assert.Contains($"[alert] {"Info"._()}: {"EventSaved"._()}", Screen.Outline());
		Screen.Tap("Ok");
		Pump(0.5);
		// After Ok, the new-event page closes and the register is back on top.
		Assert.Same(register, Screen.CurrentPage);
		var (_, events) = Wait(App.API.GetFireDeviceEventsAsync((uint?)101, false));
		// The cloud returns the newest event first, so the saved event is the first one.
		Assert.Equal("Evacuation drill", events.First().Description);
	}

	[Fact]
	public void NoteIsAddedToAnEventAndListed()
	{
		OpenRegister();
		// Opens the notes of an event, and the saved notes are read back below for event 5004.
		Assert.True(Screen.Tap("\uF219"));
		Pump(1);
		var notes = Assert.IsType<NotesPage>(Screen.CurrentPage);
		Assert.Equal(new[] { "Checked on site, false alarm" }, notes.ViewModel.Notes.Select(n => n.Note));

		// The new-note form has to be toggled open before its Description field can be typed in.
		notes.ToggleNewNoteCommand.Execute(null);
		Assert.True(Screen.Type("Description"._(), "Checked again"));
		Assert.True(Screen.Tap("Add"._()));
		Pump(1);
		Assert.Contains($"[alert] {"Info"._()}: {"NoteAdded"._()}", Screen.Outline());
		Screen.Tap("Ok");
		Pump(0.5);
		Assert.IsType<EventRegisterPage>(Screen.CurrentPage);
		var (_, saved) = Wait(App.API.GetDeviceEventNotesAsync(5004));
		// The event already had one note, so two means the new note was stored.
		Assert.Equal(2, saved.Length);
	}

	[Fact]
	public void EventsAreSignedByDateRange()
	{
		OpenRegister();
		Assert.True(Screen.Tap("SignByDate"._()));
		Pump(0.5);
		var page = Assert.IsType<NoteSignByDatePage>(Screen.CurrentPage);
		// Going five years back puts the seeded events inside the range, and IsSigned makes the
		// action sign them.
		page.FromDate = DateTime.UtcNow.AddYears(-5);
		page.IsSigned = true;
		Assert.True(Screen.Type("Description"._(), "Yearly sign-off"));
		Assert.True(Screen.Tap("Add"._()));
		Pump(1);

		// The alert reports how many events were signed in the range.
		Assert.Contains($"[alert] {"Info"._()}: {"SignedEventsAmount"._()}: 4", Screen.Outline());
		var (_, events) = Wait(App.API.GetFireDeviceEventsAsync((uint?)101, false));
		Assert.All(events, e => Assert.True(e.Signed));
	}

	[Fact]
	public void CloudPeekResetsTheCountersAndOpensTheRegister()
	{
		bool reset = false;
		// The callback runs when the popup has reset its counters, and the test waits for it
		// before reading the list.
		Wait(root.Navigation.PushPopupAsync(new EventsPeekPopup(EventClass.CLOUD, 3, 10, 101) { PopupWithResetAppeared = () => reset = true }));
		Until(() => reset);
		// The popup is the last entry on the popup stack and uses the same cvItems list as the
		// pages, so Rows reads it too.
		Assert.Equal(new[] { "Quarterly check done" }, Rows(Rg.Plugins.Popup.Services.PopupNavigation.Instance.PopupStack.Last()));

		Assert.True(Screen.Tap("Quarterly check done"));
		Pump(1.5);
		Assert.IsType<EventRegisterPage>(Screen.CurrentPage);
		// Opening the register from a row also closes the popup.
		Assert.Empty(Rg.Plugins.Popup.Services.PopupNavigation.Instance.PopupStack);
	}
}
