using System;
using System.Linq;
using PriviRo;
using PriviRo.Extensions;
using PriviRo.ViewModels;
using PriviRo.Views;
using Xamarin.Forms;
using Xamarin.Forms.Internals;
using Xunit;

// The agenda of the calendar page (CalendarPage.Agenda.cs) on the screen stand-in, against the cloud stand-in started in-process.
[Collection("App")]
public class AgendaTests : AppPageTests
{
	public AgendaTests() : base("agenda-tests")
	{
		Wait(root.Navigation.PushAsync(new CalendarPage()));
		// Pumps for 1.5 s so the page's first load of schedules and tasks lands before any test
		// reads the outline.
		Pump(1.5);
	}

	public override void Dispose()
	{
		// Connectivity.NetworkAccess is static, so it is reset here after
		// RefreshWithoutConnectionShowsItsToast sets it to None; otherwise later tests would start
		// offline.
		Xamarin.Essentials.Connectivity.NetworkAccess = Xamarin.Essentials.NetworkAccess.Internet;
		base.Dispose();
	}

	// the agenda part of the outline
	static string Agenda() { var o = Screen.Outline(); return o.Substring(o.IndexOf("#m_calendario")); }
	static void Touch(params string[] touches)
	{
		foreach (var t in touches)
		{
			// Splits on the first '=' only, so "name=value" types the value (which may contain
			// '=') and any other string is a tap; each failed step fails the assertion with the
			// step as its message.
			var typed = t.Split('=', 2);
			Assert.True(typed.Length == 2 ? Screen.Type(typed[0], typed[1]) : Screen.Tap(t), t);
			Pump(0.3);
		}
	}
	/// <summary>
	/// Reads a window from 30 days back to 60 days ahead, which holds every date these tests
	/// create.
	/// </summary>
	static ScheduleRenderTalmenex[] Schedules() => Wait(App.API.GetSchedulesAsync<ScheduleRenderTalmenex>(DateTime.Today.AddDays(-30), DateTime.Today.AddDays(60))).schedules;
	static Opportunity[] Tasks() => Wait(App.API.GetTasksAsync<Opportunity>(DateTime.Today.AddDays(-30), DateTime.Today.AddDays(60))).tasks;

	[Fact]
	public void AgendaListsTheSchedulesAndTasksAroundToday()
	{
		var agenda = Agenda();
		Assert.Contains("Label \"Site visit Acme\"", agenda);
		Assert.Contains("Label \"Call Acme about the renewal\"", agenda);
		// Only days in the current month are checked, since later days show up in the next month's
		// grid; if today is the 28th of a 30-day month, only +0 and +1 stay.
		foreach (var day in new[] { 0, 1, 4 }.Select(d => DateTime.Today.AddDays(d)).Where(d => d.Month == DateTime.Today.Month))
			Assert.Contains($"Button \"{day.Day}\"", agenda);
		Assert.Contains($"Label #lbl_UserLogged \"Ina Staller - \"", agenda);

		// a day clicked 60 days or more from the agenda's date reloads the lists: they keep their events
		DateTime far = DateTime.Today.AddDays(90);
		// "@2" picks the second element matching calendarDay.
		Touch($"@2 calendarDay={far:yyyy-MM-dd}");
		// Counts the month steps from today to far, for example from November to February of the
		// next year: 1*12 + 2 - 11 = 3 taps.
		for (int i = (far.Year - DateTime.Today.Year) * 12 + far.Month - DateTime.Today.Month; i > 0; i--)
			Touch("@2 \uF04D");
		string today = $"Button \"{DateTime.Today.Day}\"", outline = Screen.Outline();
		// Counts how many lines above #m_calendario read as today's button, then taps the next
		// match, which is today's button inside the agenda.
		Touch($"@{outline.Substring(0, outline.IndexOf("#m_calendario")).Split('\n').Count(l => l.Trim() == today) + 1} {DateTime.Today.Day}");
		Assert.Contains("Label \"Site visit Acme\"", Agenda());
	}

	[Fact]
	public void NewSchedulesAreSavedAllDayOrRecurringWithTheirHours()
	{
		string day = DateTime.Today.AddDays(5).ToString("yyyy-MM-dd");
		// all day fills the hours and clears recurring
		Touch("+", "Evento", "sw_Recorrente", "sw_AllDay", "Continuar evento", "entry_DateSchedule=" + day, "entry_TitleSchedule=Yearly audit", "btn_saveSchedule");
		// recurring clears all day; the hours are the ones typed
		Touch("+", "Evento", "sw_AllDay", "sw_Recorrente", "Continuar evento", "entry_DateSchedule=" + day, "entry_startTime=09:00", "entry_EndTime=10:30",
			"entry_TitleSchedule=Boiler check", "btn_saveSchedule");

		var audit = Schedules().Single(s => s.Title == "Yearly audit");
		Assert.True(audit.IsAllDay && !audit.IsRecurring);
		Assert.Equal((new TimeSpan(0, 0, 0), new TimeSpan(23, 59, 0)), (audit.Start.TimeOfDay, audit.End.TimeOfDay));
		var boiler = Schedules().Single(s => s.Title == "Boiler check");
		Assert.True(boiler.IsRecurring && !boiler.IsAllDay);
		// 10.5 hours is 10:30, the end time typed above.
		Assert.Equal((DateTime.Parse(day).AddHours(9), DateTime.Parse(day).AddHours(10.5)), (boiler.Start.DateTime, boiler.End.DateTime));
		Assert.Contains("Label #lbl_listSchedulesSaved \"Yearly audit Boiler check \"", Agenda());
	}

	[Fact]
	public void CalendarEventSavedWhileTheCalendarWaitsToRefreshIsSent()
	{
		var calendar = (CalendarPage)Screen.CurrentPage;
		Until(() => !calendar.IsBusy); // its systems and customers read
		// Runs AddCommand directly and waits for it to finish, instead of going through a tap.
		Wait(((PriviRo.Helpers.AsyncCommand)calendar.AddCommand).ExecuteAsync());
		Until(() => Screen.CurrentPage is NewCalendarEventPage);
		MessagingCenter.Send<SystemsPage, SellaNex.Data.WSData>(null, App.MSG_WS_CUSTOMER_EVENT_RESPONSE, new SellaNex.Data.WSData()); // a bind on the cloud meanwhile
		// The event form is filled only after the message above arrives, so the save runs while
		// the calendar still has a refresh pending.
		Touch("CustomerPicker=Acme Srl - Carla Rossi", "@2 Picker=Plant North", "Title=Sprinkler audit", "Description=Yearly check", "Save"._(), "Yes"._());
		// Polls until the cloud lists the event.
		Until(() => Wait(App.API.GetCalendarEventsAsync()).Item2.Any(e => e.Title == "Sprinkler audit"));
	}

	[Fact]
	public void ScheduleWithoutDateIsNotSaved()
	{
		Touch("+", "Evento", "Continuar evento", "entry_TitleSchedule=Boiler check", "btn_saveSchedule");
		Assert.Contains("toast: Nenhuma data foi selecionada.", Screen.Recorded);
		Assert.DoesNotContain(Schedules(), s => s.Title == "Boiler check");
	}

	[Fact]
	public void NewTaskIsSavedWithItsRating()
	{
		string day = DateTime.Today.AddDays(2).ToString("yyyy-MM-dd");
		Touch("+", "Tarefa", "Continuar tarefa", "dat_DateTask=" + day, "picker_TimeTask=15:30", "entry_DescricaoTarefa=Panel spares", "star4.png",
			"entry_TitleTarefa=Order batteries", "Salvar tarefa");

		Pump(1);
		var task = Tasks().Single(t => t.Title == "Order batteries");
		// 15.5 hours is the 15:30 typed into picker_TimeTask, and the rating 4 comes from tapping
		// star4.png.
		Assert.Equal((DateTime.Parse(day).AddHours(15.5), 4, "Panel spares", false), (task.Date, task.Rating, task.Description, task.Done));
		Assert.Contains($"Button \"{DateTime.Parse(day).Day}\"", Agenda());
		// Invisible elements are left out of the outline, so the choice frame is gone once the
		// task is saved.
		Assert.DoesNotContain("#frm_Choice", Agenda());
	}

	[Fact]
	public void TickedTaskIsDone()
	{
		Touch("Call Acme about the renewal", "btn_CheckTask");
		Pump(1);
		Assert.True(Tasks().Single(t => t.Title == "Call Acme about the renewal").Done);
		Assert.Contains(" ✓\"", Agenda());
	}

	[Fact]
	public void ScheduleIsEditedThenDeleted()
	{
		Touch("Site visit Acme", "Editar", "lbl_EditSchedule", "entry_EditSchedule=Site visit Acme North", "record_desc_btn");
		Assert.Equal("Site visit Acme North", Schedules().Single(s => s.Id == "s1").Title);
		Assert.Equal("Site visit Acme North", Schedules().Single(s => s.Id == "s1").Description); // the edited description is sent

		Touch("Excluir evento", "Fechar edição");
		Pump(1);
		Assert.DoesNotContain(Schedules(), s => s.Id == "s1");
		Assert.DoesNotContain("Site visit", Agenda());
	}

	[Fact]
	public void MonthButtonsMoveTheAgenda()
	{
		Touch($"@2 calendarDay={DateTime.Today.Year}-01-31", "Meses", "btn_February"); // the agenda's 31st: February's last day
		Assert.Contains($"Label \"February {DateTime.Today.Year}\"", Agenda());
		// DaysInMonth yields 29 in a leap year, else 28; "d" is the current-culture short date.
		Assert.Contains("#calendarDay " + new DateTime(DateTime.Today.Year, 2, DateTime.DaysInMonth(DateTime.Today.Year, 2)).ToString("d"), Agenda());
		Touch("Fechar meses");
		Assert.DoesNotContain("#b_monthChoice", Agenda());
	}

	[Fact]
	public void DetailsPopupListsTheDay()
	{
		Touch("Detalhes");
		Pump(0.5);
		var popup = Screen.Outline();
		// The popup layer is printed after the page's own layer, so cutting at its marker keeps
		// only the popup's lines.
		popup = popup.Substring(popup.IndexOf("[popup CalendarioDetallesPopup]"));
		Assert.Contains("Label \"Site visit Acme\"", popup);
		Assert.Contains("Label \"Call Acme about the renewal\"", popup);
		Touch("Fechar");
		Assert.DoesNotContain("CalendarioDetallesPopup", Screen.Outline());
	}

	[Fact]
	public void RefreshWithoutConnectionShowsItsToast()
	{
		Xamarin.Essentials.Connectivity.NetworkAccess = Xamarin.Essentials.NetworkAccess.None;
		// Pushing and popping a blank page shows the calendar again, which starts its refresh
		// while offline.
		Wait(root.Navigation.PushAsync(new ContentPage()));
		Wait(root.Navigation.PopAsync());
		Pump(1.5);
		Assert.Contains("toast: Sem conexão com a internet. Não é possível atualizar o Calendário.", Screen.Recorded);
		Assert.Contains("StackLayout #m_calendario (disabled)", Screen.Outline());
	}
}
