using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Acr.UserDialogs;
using SellaNex;
using Xamarin.Essentials;

// The agenda of CalendarPage (Views/CalendarPage.Agenda.cs): its schedules and tasks, kept by the cloud, and the state it shares
namespace PriviRo.ViewModels
{
    /// <summary>
    /// Holds the agenda's shared state. Nearly all of it is static, so every instance sees the same
    /// lists and client.
    /// </summary>
    public class BaseViewModel : ABaseViewModel
    {
        // what the agenda is bound to
        public static BaseViewModel CalendarioLoadInfo { get; } = new BaseViewModel();

        public DateTime DateToday => DateTime.Today;

        bool isEnabledChoiceEvent = true;
        public bool IsEnabledChoiceEvent
        {
            get => isEnabledChoiceEvent;
            set => SetProperty(ref isEnabledChoiceEvent, value);
        }

        // the user's schedules, as the agenda last loaded them, and the tasks
        public static List<ScheduleRenderTalmenex> listSchedulesRegistered = new List<ScheduleRenderTalmenex>();
        public static List<Opportunity> listTasksBrateRen = new List<Opportunity>();

        // the cloud client (SellaNex), whose Task() and Event() serve the agenda
        public static TalmenexAPI SellaNex => App.API;

        public static bool IsConnected { get; private set; }

        /// <summary>
        /// Completes synchronously. IsConnected is true only for full internet access; constrained
        /// or local access counts as not connected.
        /// </summary>
        public static Task IsConnectedWiFi()
        {
            IsConnected = Connectivity.NetworkAccess == NetworkAccess.Internet;
            return Task.CompletedTask;
        }

        public static class Configuracoes
        {
            // the user logged in: the installer is the admin of his systems
            public static (string name, bool? isOwner, bool? isAdmin, bool? isTeamLeader) LoggedUser =>
                ($"{App.CurrentUser?.Firstname} {App.CurrentUser?.Lastname}", false, App.CurrentUser?.IsInstaller, false);
        }

        // The days of the calendar with their schedules (each day they cover) and tasks
        public static IEnumerable<(DateTime ID, ICollection Events)> ProcessCalendarEvents(List<ScheduleRenderTalmenex> schedules, List<Opportunity> tasks, bool onlyOpenTasks)
        {
            // A schedule is listed under every date from its start to its end, inclusive. Each
            // value's date is taken in its own offset. For example, 22:00 on day 3 to 01:00 on day
            // 5 gives three entries: days 3, 4 and 5. An end before the start still gives the
            // start day.
            var items = schedules.SelectMany(s => Enumerable.Range(0, Math.Max(0, (s.End.Date - s.Start.Date).Days) + 1).Select(i => (Day: s.Start.Date.AddDays(i), Item: (object)s)))
                .Concat(tasks.Where(t => !onlyOpenTasks || !t.Done).Select(t => (Day: t.Date.Date, Item: (object)t)));
            // Days come out in first-appearance order, not sorted, and days with no items are
            // absent. Each group's List is exposed as an ICollection.
            return items.GroupBy(x => x.Day, x => x.Item).Select(g => (g.Key, (ICollection)g.ToList()));
        }
    }

    // A schedule of the agenda
    public class ScheduleRenderTalmenex
    {
        public string Id { get; set; }
        public DateTimeOffset Start { get; set; }
        public DateTimeOffset End { get; set; }
        public bool IsAllDay { get; set; }
        public bool IsRecurring { get; set; }
        public string Title { get; set; }
        public bool IsPrivate { get; set; }
        public string Description { get; set; }
    }

    // A task of the agenda
    public class Opportunity
    {
        public string Id { get; set; }
        public string Title { get; set; }
        public string Description { get; set; }
        public DateTime Date { get; set; }
        public int Rating { get; set; }
        public bool Done { get; set; }
    }

    // The summary of the day the agenda shows: its lists, and the schedule shown in its details (that EditSchedule and DeleteSchedule change)
    public static class ResumoDoDia
    {
        public static List<ScheduleRenderTalmenex> ListSchedulesRegistered { get; private set; } = new List<ScheduleRenderTalmenex>();
        public static List<Opportunity> ListTasksBrateRen { get; private set; } = new List<Opportunity>();
        public static ScheduleRenderTalmenex Schedule { get; set; }

        // the lists are kept whole: the agenda marks each of their days
        public static void UpdateResumo(List<ScheduleRenderTalmenex> schedules, List<Opportunity> tasks, DateTime dia)
        {
            // Stores the callers' lists by reference, so later changes to them show here.
            ListSchedulesRegistered = schedules;
            ListTasksBrateRen = tasks;
        }

        // Saves a schedule (a new one when it has no Id)
        public static async Task EditSchedule(ScheduleRenderTalmenex schedule)
        {
            try
            {
                // Schedule becomes the saved one only after the cloud accepts it. On an API error
                // the previous Schedule stays and the message is toasted; other exceptions
                // propagate.
                await BaseViewModel.SellaNex.Event().SalvarEvento(schedule);
                Schedule = schedule;
            }
            catch (TalmenexAPIEXception e)
            {
                UserDialogs.Instance.Toast(e.Message);
            }
        }

        public static async Task DeleteSchedule()
        {
            // With no schedule shown, there is nothing to delete.
            if (Schedule == null) return;
            try
            {
                // Schedule is cleared only on success, so a failed delete keeps the details on it.
                await BaseViewModel.SellaNex.Event().ExcluirEvento(Schedule.Id);
                Schedule = null;
            }
            catch (TalmenexAPIEXception e)
            {
                UserDialogs.Instance.Toast(e.Message);
            }
        }
    }

    // SellaNex.Task() and SellaNex.Event(): the agenda's tasks and schedules on the cloud
    public static class SellaNexAgenda
    {
        /// <summary>
        /// Task() and Event() both return a new AgendaService over the same client.
        /// </summary>
        public static AgendaService Task(this TalmenexAPI api) => new AgendaService(api);
        public static AgendaService Event(this TalmenexAPI api) => new AgendaService(api);
    }

    public class AgendaService
    {
        readonly TalmenexAPI api;
        public AgendaService(TalmenexAPI api) { this.api = api; }

        /// <summary>
        /// Unwraps a reply: returns the value on success, otherwise throws TalmenexAPIEXception
        /// carrying the server's message.
        /// </summary>
        static async Task<T> Checked<T>(Task<(ReplyHeader header, T value)> request)
        {
            (ReplyHeader header, T value) = await request;
            return header.Successful ? value : throw new TalmenexAPIEXception(header.ErrMsg);
        }

        public async Task<List<Opportunity>> ListarTarefa(DateTime from, DateTime to) => (await Checked(api.GetTasksAsync<Opportunity>(from, to))).ToList();

        /// <summary>
        /// The Id returned by the server is written back, so a new task carries its server Id
        /// afterwards.
        /// </summary>
        public async Task SalvarTarefa(Opportunity task) => task.Id = await Checked(api.SetTaskAsync(task));

        public async Task<List<ScheduleRenderTalmenex>> ListarEventosPorData(DateTime from, DateTime to) => (await Checked(api.GetSchedulesAsync<ScheduleRenderTalmenex>(from, to))).ToList();

        public async Task SalvarEvento(ScheduleRenderTalmenex schedule) => schedule.Id = await Checked(api.SetScheduleAsync(schedule));

        /// <summary>
        /// DeleteScheduleAsync returns only a header, so Checked does not fit here.
        /// </summary>
        public async Task ExcluirEvento(string id)
        {
            ReplyHeader header = await api.DeleteScheduleAsync(id);
            if (!header.Successful) throw new TalmenexAPIEXception(header.ErrMsg);
        }
    }
}
