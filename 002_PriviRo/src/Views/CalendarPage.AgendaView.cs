/*
 * Builds the calendar page's agenda in code. CreateAgendaView creates the controls, gives most of
 * them a StyleId through Named, wires their events and stacks them into m_calendario, with the
 * add-choice, new schedule, new task, details and edit panels starting hidden. The calendar draws
 * each event with CreateAgendaItemView, and a tap on a row fills the shared edit fields and opens
 * either the schedule details or the task tick. The save handlers validate their form, build a
 * ScheduleRenderTalmenex or an Opportunity and store it through ResumoDoDia.EditSchedule or
 * SaveTask. Only when that succeeds do they close the form and call OnAppearingAgenda to refresh.
 * CreateAgendaView has to run before any handler, since the handlers read the fields it assigns.
 */
using System;
using System.Globalization;
using System.Threading.Tasks;
using Acr.UserDialogs;
using PriviRo.ViewModels;
using SkiaSharp.Views.Forms;
using Xamarin.Forms;
using Calendar = Xamarin.Plugin.Calendar.Controls.Calendar;

namespace PriviRo.Views
{
    // The view of the agenda (CalendarPage.Agenda.cs names its controls and handles their events), written in C# as the page's other view
    public partial class CalendarPage : ContentPage
    {
        double maxScale = 1;
        uint easing = 250;

        Calendar calendar;
        StackLayout m_calendario, b_monthChoice, form_Choice, switchRecorrente, switchAllDay;
        Label lbl_UserLogged, lbl_scheduleRegisterDay, lbl_infoTasks, lbl_listSchedulesSaved, lbl_listTasksSaved, lbl_PopupCalendarioDetalhesTitle,
            lbl_EditSchedule, lbl_DescriptionEditSchedule, lbl_CheckEditSchedule;
        DatePicker dat_Today, dat_DateTask, dat_InfoData;
        NullableDatePicker entry_DateSchedule;
        TimePicker entry_startTime, entry_EndTime, picker_TimeTask;
        Entry entry_TitleSchedule, entry_TitleTarefa, entry_DescricaoTarefa;
        Editor entry_EditSchedule;
        Frame frm_Choice, frm_SchedulePlus, frm_TaskPlus, frm_CalendarioDetallesClosed, frm_CalendarioDetalles, frm_CalendarioEditScheduleClosed, frm_DescriptionEditSchedule;
        Grid grid_ChoiceSchedule, grid_ChoiceTask;
        BoxView b_boxChoice;
        Switch sw_Recorrente, sw_AllDay;
        Button btn_Event, btn_Tarefa, btn_saveSchedule, btn_CheckTask, record_desc_btn, resetSwitch_1, resetSwitch_2,
            btn_Jamuary, btn_February, btn_March, btn_April, btn_May, btn_June, btn_July, btn_August, btn_September, btn_October, btn_November, btn_December;
        Rating rating;

        /// <summary>
        /// The task last tapped in the agenda, which OnTaskDoneClicked marks and saves; it stays
        /// null until a task row has been tapped.
        /// </summary>
        Opportunity selectedTask;

        // the schedule form's date, that may be none (MinimumDate stands for none)
        class NullableDatePicker : DatePicker
        {
            /// <summary>
            /// Hides DatePicker.Date with a nullable one: reading gives null whenever the base date
            /// equals MinimumDate, and writing null stores MinimumDate, so picking MinimumDate
            /// itself also reads back as no date.
            /// </summary>
            public new DateTime? Date
            {
                get => base.Date == MinimumDate ? (DateTime?)null : base.Date;
                set => base.Date = value ?? MinimumDate;
            }
        }

        /// <summary>
        /// Sets StyleId and hands back the same element, so a control can be named inline inside an
        /// initializer, an assignment or a Row or Column call.
        /// </summary>
        static T Named<T>(T element, string name) where T : Element
        {
            element.StyleId = name;
            return element;
        }

        /// <summary>
        /// Without a name, StyleId is left null.
        /// </summary>
        static Button NewButton(string text, EventHandler clicked, string name = null)
        {
            var button = Named(new Button { Text = text }, name);
            button.Clicked += clicked;
            return button;
        }

        /// <summary>
        /// Children are added in argument order; called with no views it gives an empty row to fill
        /// later, as the star row is.
        /// </summary>
        static StackLayout Row(params View[] views)
        {
            var row = new StackLayout { Orientation = StackOrientation.Horizontal };
            foreach (var v in views) row.Children.Add(v);
            return row;
        }

        static StackLayout Column(params View[] views)
        {
            var column = new StackLayout();
            foreach (var v in views) column.Children.Add(v);
            return column;
        }

        View CreateAgendaView()
        {
            lbl_UserLogged = Named(new Label(), "lbl_UserLogged");
            dat_Today = Named(new DatePicker(), "dat_Today");

            // AbbreviatedMonthNames has thirteen entries with an empty last one, so only indexes 0
            // to 11 are used, and the button texts follow the current culture.
            var months = CultureInfo.CurrentCulture.DateTimeFormat.AbbreviatedMonthNames;
            b_monthChoice = Named(Row(
                btn_Jamuary = NewButton(months[0], OnMonthClicked, "btn_Jamuary"), btn_February = NewButton(months[1], OnMonthClicked, "btn_February"),
                btn_March = NewButton(months[2], OnMonthClicked, "btn_March"), btn_April = NewButton(months[3], OnMonthClicked, "btn_April"),
                btn_May = NewButton(months[4], OnMonthClicked, "btn_May"), btn_June = NewButton(months[5], OnMonthClicked, "btn_June"),
                btn_July = NewButton(months[6], OnMonthClicked, "btn_July"), btn_August = NewButton(months[7], OnMonthClicked, "btn_August"),
                btn_September = NewButton(months[8], OnMonthClicked, "btn_September"), btn_October = NewButton(months[9], OnMonthClicked, "btn_October"),
                btn_November = NewButton(months[10], OnMonthClicked, "btn_November"), btn_December = NewButton(months[11], OnMonthClicked, "btn_December"),
                NewButton("Fechar meses", OnCloseMonthPicker)), "b_monthChoice");
            // Hidden and with zero height, so the month row takes no room until it is shown.
            b_monthChoice.IsVisible = false;
            b_monthChoice.HeightRequest = 0;

            // Every event the calendar shows is drawn by CreateAgendaItemView through this
            // template.
            calendar = Named(new Calendar { HeaderSectionTemplate = MonthHeaderTemplate, EventTemplate = new DataTemplate(CreateAgendaItemView) }, "calendar");
            calendar.DayClicked += OnDayClicked;

            // In a custom format the "/" is replaced by the current culture's date separator, so
            // the text can differ from dd/MM/yyyy on some devices.
            lbl_scheduleRegisterDay = Named(new Label { Text = $"Agenda {DateTime.Today:dd/MM/yyyy}" }, "lbl_scheduleRegisterDay");
            lbl_infoTasks = Named(new Label { Text = $"Tarefas para {DateTime.Today:dd/MM/yyyy}" }, "lbl_infoTasks");
            lbl_listSchedulesSaved = Named(new Label { IsVisible = false }, "lbl_listSchedulesSaved");
            lbl_listTasksSaved = Named(new Label { IsVisible = false }, "lbl_listTasksSaved");

            // the choice of what to add: a schedule (with its switches) or a task
            sw_Recorrente = Named(new Switch(), "sw_Recorrente");
            sw_Recorrente.Toggled += OnCheckedChangedRecorrente;
            sw_AllDay = Named(new Switch(), "sw_AllDay");
            sw_AllDay.Toggled += OnCheckedChangedAllDay;
            resetSwitch_1 = NewButton("Repor", OnResetAllDay, "resetSwitch_1");
            resetSwitch_2 = NewButton("Repor", OnResetAllDay, "resetSwitch_2");
            switchRecorrente = Named(Row(new Label { Text = "Recorrente" }, sw_Recorrente, resetSwitch_1), "switchRecorrente");
            switchAllDay = Named(Row(new Label { Text = "Dia todo" }, sw_AllDay, resetSwitch_2), "switchAllDay");
            // A chained assignment that hides both switch rows and both reset buttons at once.
            switchRecorrente.IsVisible = switchAllDay.IsVisible = resetSwitch_1.IsVisible = resetSwitch_2.IsVisible = false;
            // The schedule branch of the choice, with the two switch rows above its continue
            // button; the task branch holds only a continue button.
            grid_ChoiceSchedule = Named(new Grid { IsVisible = false, Children = { Column(switchRecorrente, switchAllDay, NewButton("Continuar evento", OnLoadFormPlusTapped)) } }, "grid_ChoiceSchedule");
            grid_ChoiceTask = Named(new Grid { IsVisible = false, Children = { NewButton("Continuar tarefa", OnLoadFormTaskTapped) } }, "grid_ChoiceTask");
            form_Choice = Named(Row(btn_Event = NewButton("Evento", OnChoiceEventClicked, "btn_Event"), btn_Tarefa = NewButton("Tarefa", OnChoiceTaskClicked, "btn_Tarefa")), "form_Choice");
            frm_Choice = Named(new Frame { IsVisible = false, Content = Column(NewButton("✕", OnCloseCalendarChoiceTapped), form_Choice, grid_ChoiceSchedule, grid_ChoiceTask) }, "frm_Choice");
            b_boxChoice = Named(new BoxView(), "b_boxChoice");

            // the new schedule
            entry_TitleSchedule = Named(new Entry { Placeholder = "Título do evento" }, "entry_TitleSchedule");
            entry_TitleSchedule.Focused += OnEntryFocus;
            entry_TitleSchedule.Unfocused += OnEntryUnfocused;
            // Setting null stores MinimumDate, so the form starts without a date and
            // OnSaveScheduleClicked refuses to save until one is picked.
            entry_DateSchedule = Named(new NullableDatePicker { Date = null }, "entry_DateSchedule");
            // The defaults of 12:00 to 13:00 already pass the end-after-start check in
            // OnSaveScheduleClicked.
            entry_startTime = Named(new TimePicker { Time = new TimeSpan(12, 0, 0) }, "entry_startTime");
            entry_EndTime = Named(new TimePicker { Time = new TimeSpan(13, 0, 0) }, "entry_EndTime");
            btn_saveSchedule = NewButton("Salvar evento", OnSaveScheduleClicked, "btn_saveSchedule");
            frm_SchedulePlus = Named(new Frame { IsVisible = false, Content = Column(NewButton("✕ Evento", OnCloseSchedulePlusTapped),
                entry_TitleSchedule, entry_DateSchedule, Row(entry_startTime, entry_EndTime), btn_saveSchedule) }, "frm_SchedulePlus");

            // the new task, with its rating (a star image for each value)
            entry_TitleTarefa = Named(new Entry { Placeholder = "Título da tarefa" }, "entry_TitleTarefa");
            entry_TitleTarefa.Focused += OnEntryFocusTask;
            entry_TitleTarefa.Unfocused += OnEntryUnfocusedTask;
            entry_DescricaoTarefa = Named(new Entry { Placeholder = "Descrição da tarefa" }, "entry_DescricaoTarefa");
            dat_DateTask = Named(new DatePicker(), "dat_DateTask");
            picker_TimeTask = Named(new TimePicker { Time = new TimeSpan(9, 0, 0) }, "picker_TimeTask");
            var stars = Row();
            // The loop runs for i from 0 to 6, giving seven images, star0.png to star6.png;
            // ClassId carries each index as invariant digits, so its text is the same under any
            // culture.
            for (int i = 0; i <= 6; i++)
            {
                var star = new Image { ClassId = i.ToString(CultureInfo.InvariantCulture), Source = $"star{i}.png" };
                var tap = new TapGestureRecognizer();
                tap.Tapped += OnButtonClicked;
                star.GestureRecognizers.Add(tap);
                stars.Children.Add(star);
            }
            var starsCanvas = new SKCanvasView();
            starsCanvas.PaintSurface += OnPaintSurface;
            rating = Named(new Rating(), "rating");
            // The Grid places starsCanvas and the star row in the same cell, and the row, added
            // later, is drawn on top of the canvas.
            frm_TaskPlus = Named(new Frame { IsVisible = false, Content = Column(NewButton("✕ Tarefa", OnCloseTaskPlusTapped),
                entry_TitleTarefa, entry_DescricaoTarefa, Row(dat_DateTask, picker_TimeTask), new Grid { Children = { starsCanvas, stars } }, rating,
                NewButton("Salvar tarefa", OnSaveTaskClicked)) }, "frm_TaskPlus");

            // the details of a schedule
            lbl_PopupCalendarioDetalhesTitle = Named(new Label(), "lbl_PopupCalendarioDetalhesTitle");
            dat_InfoData = Named(new DatePicker(), "dat_InfoData");
            frm_CalendarioDetalles = Named(new Frame { Content = Column(lbl_PopupCalendarioDetalhesTitle, dat_InfoData,
                NewButton("Editar", OnCheckedEditScheduleTapped), NewButton("Fechar", OnCloseCalendarDetallesTapped)) }, "frm_CalendarioDetalles");
            // The details frame sits inside this hidden wrapper, so OnAgendaItemTapped has to make
            // both visible to show it.
            frm_CalendarioDetallesClosed = Named(new Frame { IsVisible = false, Content = frm_CalendarioDetalles }, "frm_CalendarioDetallesClosed");

            // the edit of a schedule (its text, delete) or the tick of a task
            lbl_EditSchedule = Named(new Label(), "lbl_EditSchedule");
            var modifyDescription = new TapGestureRecognizer();
            modifyDescription.Tapped += OnCheckedEditScheduleModDescTapped;
            lbl_EditSchedule.GestureRecognizers.Add(modifyDescription);
            lbl_DescriptionEditSchedule = Named(new Label(), "lbl_DescriptionEditSchedule");
            frm_DescriptionEditSchedule = Named(new Frame { IsVisible = false, Content = lbl_DescriptionEditSchedule }, "frm_DescriptionEditSchedule");
            entry_EditSchedule = Named(new Editor { IsVisible = false }, "entry_EditSchedule");
            entry_EditSchedule.TextChanged += OnEntryModify;
            record_desc_btn = NewButton("Gravar", OnCheckedEditScheduleSave, "record_desc_btn");
            btn_CheckTask = NewButton("Concluir tarefa", OnTaskDoneClicked, "btn_CheckTask");
            record_desc_btn.IsVisible = btn_CheckTask.IsVisible = false;
            lbl_CheckEditSchedule = Named(new Label { IsVisible = false }, "lbl_CheckEditSchedule");
            // The button has two Clicked handlers that run in subscription order: first the panel
            // closes, then the lambda refreshes the agenda.
            var closeEdit = NewButton("Fechar edição", OnCloseCalendarDetallesTapped);
            closeEdit.Clicked += (s, e) => OnAppearingAgenda();
            frm_CalendarioEditScheduleClosed = Named(new Frame { IsVisible = false, Content = Column(lbl_EditSchedule, frm_DescriptionEditSchedule, entry_EditSchedule,
                record_desc_btn, btn_CheckTask, lbl_CheckEditSchedule, NewButton("Excluir evento", OnCheckedCancelarCalendarioEditTapped), closeEdit) }, "frm_CalendarioEditScheduleClosed");

            // The children's order is their top-to-bottom order on screen, so the header row comes
            // first, then the month row and the calendar, then every panel below the calendar.
            m_calendario = Named(Column(
                Row(lbl_UserLogged, dat_Today, NewButton("Hoje", OnClickedAgenda), NewButton("Detalhes", OnDetallAppearingClicked), NewButton("Meses", OnChangeMonthClicked),
                    NewButton("+", OnClickedAddSchedule)),
                b_monthChoice, calendar, lbl_scheduleRegisterDay, lbl_infoTasks, lbl_listSchedulesSaved, lbl_listTasksSaved,
                frm_Choice, b_boxChoice, frm_SchedulePlus, frm_TaskPlus, frm_CalendarioDetallesClosed, frm_CalendarioEditScheduleClosed), "m_calendario");
            return m_calendario;
        }

        // A row of the agenda: a schedule (its hours) or a task (its hour, ✓ when done); a tap shows the schedule's details or ticks the task
        View CreateAgendaItemView()
        {
            // Only the title is bound; the hours text depends on the item's type, so it is set in
            // code when the binding context changes.
            var title = new Label();
            title.SetBinding(Label.TextProperty, "Title");
            var hours = new Label();
            var row = Row(title, hours);
            row.BindingContextChanged += (s, e) =>
                hours.Text = row.BindingContext is ScheduleRenderTalmenex schedule ? (schedule.IsAllDay ? "dia todo" : $"{schedule.Start:HH:mm}-{schedule.End:HH:mm}") + (schedule.IsRecurring ? " ↻" : "")
                    : row.BindingContext is Opportunity task ? $"{task.Date:HH:mm}" + (task.Done ? " ✓" : "") : null;
            var tap = new TapGestureRecognizer();
            tap.Tapped += OnAgendaItemTapped;
            row.GestureRecognizers.Add(tap);
            return row;
        }

        private void OnAgendaItemTapped(object sender, EventArgs e)
        {
            // The sender is the row the recognizer is attached to, and the row's BindingContext is
            // the agenda item it draws.
            var item = ((BindableObject)sender).BindingContext;
            if (item is ScheduleRenderTalmenex schedule)
            {
                // Keeps the schedule and its id, all-day flag and description in the page's shared
                // edit fields, so the details and edit handlers work on this schedule.
                ResumoDoDia.Schedule = schedule;
                IdSchedule_ForEdit = schedule.Id;
                allDaySchedulePlus_ForEdit = schedule.IsAllDay;
                DescScheduleForEdit = schedule.Description;
                lbl_PopupCalendarioDetalhesTitle.Text = lbl_EditSchedule.Text = schedule.Title;
                dat_InfoData.Date = schedule.Start.Date;
                frm_CalendarioDetallesClosed.IsEnabled = frm_CalendarioDetallesClosed.IsVisible = frm_CalendarioDetalles.IsVisible = true;
            }
            else if (item is Opportunity task)
            {
                // Clears any schedule picked earlier, so only the task stays selected while its
                // tick panel is open.
                ResumoDoDia.Schedule = null;
                selectedTask = task;
                lbl_EditSchedule.Text = task.Title;
                OnCheckTarefaClicked(sender, e);
            }
        }

        private async void OnSaveScheduleClicked(object sender, EventArgs e)
        {
            // A schedule needs a title, a picked date and an end strictly after its start; for
            // example 12:00 to 12:00 is refused and only OnEntryUnfocused runs.
            if (string.IsNullOrEmpty(entry_TitleSchedule.Text) || entry_DateSchedule.Date == null || entry_EndTime.Time <= entry_startTime.Time)
            {
                OnEntryUnfocused(sender, null);
                return;
            }
            // Value cannot be null here because the check above returned on a null date.
            DateTime day = entry_DateSchedule.Date.Value.Date;
            var schedule = new ScheduleRenderTalmenex
            {
                Title = entry_TitleSchedule.Text,
                Start = day + entry_startTime.Time,
                End = day + entry_EndTime.Time,
                IsAllDay = sw_AllDay.IsToggled,
                IsRecurring = sw_Recorrente.IsToggled
            };
            await ResumoDoDia.EditSchedule(schedule);
            // If the schedule still has no Id after the call, the method stops, so the form stays
            // open and nothing is listed.
            if (schedule.Id == null) return;
            // Each saved title is appended with a trailing space, so two saves show "Reunião
            // Almoço " in one label.
            lbl_listSchedulesSaved.Text = $"{lbl_listSchedulesSaved.Text}{schedule.Title} ";
            lbl_listSchedulesSaved.IsVisible = true;
            OnCloseSchedulePlusTapped(sender, e);
            OnAppearingAgenda();
        }

        private async void OnSaveTaskClicked(object sender, EventArgs e)
        {
            // The title is the only field checked; the description can be empty and the date and
            // time always hold a value.
            if (string.IsNullOrEmpty(entry_TitleTarefa.Text))
            {
                OnEntryUnfocusedTask(sender, null);
                return;
            }
            var task = new Opportunity
            {
                Title = entry_TitleTarefa.Text,
                Description = entry_DescricaoTarefa.Text,
                Date = dat_DateTask.Date.Date + picker_TimeTask.Time,
                Rating = rating.Value
            };
            if (!await SaveTask(task)) return;
            lbl_listTasksSaved.Text = $"{lbl_listTasksSaved.Text}{task.Title} ";
            lbl_listTasksSaved.IsVisible = true;
            OnCloseTaskPlusTapped(sender, e);
            OnAppearingAgenda();
        }

        private async void OnTaskDoneClicked(object sender, EventArgs e)
        {
            // Done is set on the object before saving, and the method relies on a task row having
            // been tapped first to set selectedTask.
            selectedTask.Done = true;
            if (!await SaveTask(selectedTask)) return;
            OnCloseCalendarDetallesTapped(sender, e);
            OnAppearingAgenda();
        }

        /// <summary>
        /// Returns false only for a TalmenexAPIEXception, whose message is shown as a toast; the
        /// callers use that false result to leave their panel open.
        /// </summary>
        static async Task<bool> SaveTask(Opportunity task)
        {
            try
            {
                await BaseViewModel.SellaNex.Task().SalvarTarefa(task);
                return true;
            }
            catch (SellaNex.TalmenexAPIEXception ex)
            {
                UserDialogs.Instance.Toast(ex.Message);
                return false;
            }
        }
    }
}
