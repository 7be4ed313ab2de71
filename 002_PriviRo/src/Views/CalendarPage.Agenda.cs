/*
 * Loads events and tasks through BaseViewModel.SellaNex for a window from 90 days back to 1461
 * days ahead. It passes them to ResumoDoDia to build the day summary, then fills the calendar
 * control's EventCollection from BaseViewModel.ProcessCalendarEvents. The remaining handlers drive
 * several overlay frames: a choice between a new event and a new task, the two add forms, the
 * details and edit overlays, and the month picker. They do this by toggling IsVisible, IsEnabled
 * and InputTransparent and by committing height animations. The IsClosedEditPopup flag is shared:
 * the edit handlers set it, and the close handler reads it to decide whether to close everything
 * or return to the details frame. Most server calls first await BaseViewModel.IsConnectedWiFi and
 * then read BaseViewModel.IsConnected, showing a no-connection toast when offline.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using System.Windows.Input;

using PriviRo.Extensions;
using PriviRo.Helpers;
using PriviRo.ViewModels;

using Newtonsoft.Json;

using Acr.UserDialogs;

using Rg.Plugins.Popup.Extensions;
using Rg.Plugins.Popup.Services;

using SkiaSharp;
using SkiaSharp.Views.Forms;

using Xamarin.Essentials;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using Xamarin.Plugin.Calendar;
using Xamarin.Plugin.Calendar.DateArguments;
using Xamarin.Plugin.Calendar.Models;

namespace PriviRo.Views
{
    public partial class CalendarPage : ContentPage
    {
        #region Animations

        /// <summary>
        /// Each height animation field is replaced by a new Animation in the handler that commits
        /// it, so a field holds only the most recently built instance.
        /// </summary>
        Animation heightCalendar1Out;
        Animation heightCalendar2Out;

        Animation heightCalendar1In;
        Animation heightCalendar2In;

        Animation heightAgenda;
        Animation heightOffAgenda;

        /// <summary>
        /// Built by OnLoadFormPlusTapped to grow the event form from 8 to 375, and by
        /// OnCloseSchedulePlusTapped to shrink it from 500 to 0.
        /// </summary>
        Animation heightSchedulePlus;
        Animation heightOffSchedulePlus;

        /// <summary>
        /// Same pair as the schedule fields, but for frm_TaskPlus, built by OnLoadFormTaskTapped
        /// and OnCloseTaskPlusTapped.
        /// </summary>
        Animation heightTasksPlus;
        Animation heightOffTasksPlus;

        #endregion

        #region Vars and Definitions

        /// <summary>
        /// Ids of the item being added or edited. The close handlers reset IdSchedule (and IdTask
        /// for the task form) to null, so a later form never starts with a leftover id.
        /// IdSchedule_ForEdit becomes the Id of the schedule sent by OnCheckedEditScheduleSave.
        /// </summary>
        string IdSchedule { get; set; } = null;
        string IdTask { get; set; } = null;
        string IdSchedule_ForEdit { get; set; } = null;

        string TitleSchedule { get; set; } = "";

        string TitleTask { get; set; } = "";

        string titleSchedule_ForEdit { get; set; } = "";

        string DateScheduledForEdit { get; set; } = "";

        string TitleTask_ForEdit { get; set; } = "";

        /// <summary>
        /// Read when an edit is saved, with null treated as false for IsAllDay. It is set back to
        /// null after a description edit is saved.
        /// </summary>
        bool? allDaySchedulePlus_ForEdit { get; set; } = null;

        bool? allDaySchedulePlus { get; set; } = null;

        bool? taskPlusDated { get; set; } = null;

        bool? taskPlusDated_ForEdit { get; set; } = null;

        DateTime? dateSchedulePlus { get; set; } = null;

        DateTime? timeStartSchedulePlus { get; set; } = null;

        DateTime? timeEndSchedulePlus { get; set; } = null;

        /// <summary>
        /// These commands are bound by path name from the arrows built in CreateMonthArrow, so
        /// renaming them breaks the header bindings silently.
        /// </summary>
        public ICommand NextMonthCommand { get; private set; }
        public ICommand PrevMonthCommand { get; private set; }

        /// <summary>
        /// Bound one-way by the month span of MonthHeaderTemplate.
        /// </summary>
        public string MonthText { get; set; }

        string TitleScheduleBase { get; set; } = null;

        string MonthNamePlus { get; set; } = null;

        int YearPlus { get; set; } = 2021;

        /// <summary>
        /// Public so XAML bindings can reach it. OnEntryUnfocusedTask falls back to
        /// SelectedTimeTask when its time picker holds no value.
        /// </summary>
        public TimeSpan? SelectedTimeScheduleTemp { get; set; } = null;

        public TimeSpan? SelectedTimeScheduleTemp_ForEdit { get; set; } = null;

        public TimeSpan? SelectedTimeTask { get; set; } = null;

        /// <summary>
        /// Holds the description as typed in the edit entry (see OnEntryModify). It goes into the
        /// Description of the schedule built by OnCheckedEditScheduleSave and is reset to null once
        /// a description edit is saved.
        /// </summary>
        string DescScheduleForEdit { get; set; } = "";

        /// <summary>
        /// True while the edit flow is active. OnCheckedEditScheduleTapped and
        /// OnCheckedEditScheduleModDescTapped set it; a form gaining focus, opening the event add
        /// form, or cancelling the edit clears it. OnCloseCalendarDetallesTapped uses it to decide
        /// between closing every overlay and going back to the details frame.
        /// </summary>
        bool IsClosedEditPopup { get; set; } = false;

        #endregion

        /// <summary>
        /// Returns a success flag together with the event and task lists to display. The lists
        /// start as the cached copies in BaseViewModel, so offline or after a failed request the
        /// caller still receives the last known data and the flag stays false. Online, both lists
        /// are fetched for the range from 90 days before today to 1461 days after it, under a
        /// loading indicator.
        /// </summary>
        private async Task<(bool successMessage, List<ScheduleRenderTalmenex> listSchedulesRegisteredTemp, List<Opportunity>listTasksBrateRen)> CalendarioLoadInfo(bool loadMessageShow)
        {
            bool successMessage = false;

            // Only the event list is written back to the BaseViewModel cache on success. The
            // fetched task list is returned, but BaseViewModel.listTasksBrateRen keeps its
            // previous contents.
            List<ScheduleRenderTalmenex> listSchedulesRegisteredTemp = BaseViewModel.listSchedulesRegistered;
            List<Opportunity> listTasksBrateRen = BaseViewModel.listTasksBrateRen;

            await BaseViewModel.IsConnectedWiFi();

            if (BaseViewModel.IsConnected)
            {
                try
                {
                    // Disposing the Loading handle hides the indicator. Because of the using block
                    // this also happens when a request throws, before the catch runs.
                    using (UserDialogs.Instance.Loading())
                    {
                        // The chained assignment updates the shared cache and the returned local
                        // in one step. The window is relative to DateTime.Now, so it moves with
                        // the device clock.
                        listSchedulesRegisteredTemp = BaseViewModel.listSchedulesRegistered = await BaseViewModel.SellaNex.Event().ListarEventosPorData(DateTime.Now.Date.AddDays(-90), DateTime.Now.Date.AddDays(1461));

                        // Tasks are requested over the same window as events, so both sets of
                        // calendar markers cover the same days.
                        var loadTarefas = await BaseViewModel.SellaNex.Task().ListarTarefa(DateTime.Now.Date.AddDays(-90), DateTime.Now.Date.AddDays(1461));

                        listTasksBrateRen = loadTarefas.ToList();
                    }

                    // OnAppearingAgenda and the date-click handler both pass false, so in the
                    // shown code neither toast appears.
                    if (loadMessageShow)
                    {
                        UserDialogs.Instance.Toast("Calendário atualizado.");
                    }

                    successMessage = true;
                }
                catch (Exception e)
                {
                    // The error is always written to debug output; the toast appears only when the
                    // caller asked for messages. successMessage stays false and the cached lists
                    // are returned.
                    if (loadMessageShow)
                    {
                        UserDialogs.Instance.Toast("ERRO: Não foi possível atualizar o calendário.", TimeSpan.FromSeconds(3));
                    }
                    System.Diagnostics.Debug.WriteLine(string.Concat("ERRO: CALENDARIO Listar Tarefas - ERRO [", e.ToString() + "]"));

                }

            }

            return (successMessage, listSchedulesRegisteredTemp, listTasksBrateRen);
        }

        /// <summary>
        /// An async void handler: callers cannot await it, and any exception ends up only in the
        /// debug log below. Order: load data, build today's summary, fill the calendar markers,
        /// install the date-click handler, fill the header labels, then check connectivity to
        /// enable or disable m_calendario.
        /// </summary>
        private async void OnAppearingAgenda()
        {
            try
            {
                await Task.Delay(250);

                var (successMessage, listSchedulesRegisteredTemp, listTasksBrateRen) = await CalendarioLoadInfo(false);

                // The summary is built for today. The calendar markers are then taken from
                // ResumoDoDia's lists, not directly from the fetched lists.
                ResumoDoDia.UpdateResumo(listSchedulesRegisteredTemp, listTasksBrateRen, DateTime.Now);

                await Task.Delay(250);

                // A new EventCollection replaces the old one, so days that no longer have items
                // lose their markers. Each day group is stored under its ID.
                calendar.Events = new EventCollection();

                var listSchedulesRegisteredView = ResumoDoDia.ListSchedulesRegistered;

                var listTasksBrateRenView = ResumoDoDia.ListTasksBrateRen;

                var listEventsAgenda_temp = BaseViewModel.ProcessCalendarEvents(listSchedulesRegisteredView, listTasksBrateRenView, false);

                foreach (var dayGroup in listEventsAgenda_temp)
                {
                    calendar.Events[dayGroup.ID] = dayGroup.Events;
                }

                // A tap on a day at least 60 days from the calendar's current date reloads from
                // the server and rebuilds every marker. A nearer tap only re-runs UpdateResumo on
                // the lists captured when the page appeared. Example: with the current date on 1
                // March, tapping 5 May is 65 days away and reloads; tapping 20 March is 19 days
                // away and reuses the data.
                calendar.OnDateClicked = async (DateTime dT) =>
                {
                    // Math.Abs makes backward jumps count the same as forward ones. calendar.Date
                    // is compared before it is moved to the tapped day.
                    if (Math.Abs((dT.Date - calendar.Date.Date).TotalDays) >= 60)
                    {
                        calendar.Date = dT;

                        var (successMessage, listSchedulesRegisteredTemp, listTasksBrateRen) = await CalendarioLoadInfo(false);

                        ResumoDoDia.UpdateResumo(listSchedulesRegisteredTemp, listTasksBrateRen, dT);

                        calendar.Events = new EventCollection();

                        var listSchedulesRegisteredView = ResumoDoDia.ListSchedulesRegistered;

                        var listTasksBrateRenView = ResumoDoDia.ListTasksBrateRen;

                        var listEventsAgenda_temp = BaseViewModel.ProcessCalendarEvents(listSchedulesRegisteredView, listTasksBrateRenView, false);

                        foreach (var dayGroup in listEventsAgenda_temp)
                        {
                            calendar.Events[dayGroup.ID] = dayGroup.Events;
                        }

                        calendar.RefreshView();

                        // Both header labels show the tapped day in dd/MM/yyyy form, for example
                        // 05/05/2024.
                        lbl_infoTasks.Text = $"Tarefas para {dT:dd/MM/yyyy}";

                        lbl_scheduleRegisterDay.Text = $"Agenda {dT:dd/MM/yyyy}";
                    }
                    else
                    {
                        // In this branch the markers are not rebuilt; only the summary and the two
                        // labels follow the tapped day.
                        calendar.Date = dT;

                        ResumoDoDia.UpdateResumo(listSchedulesRegisteredTemp, listTasksBrateRen, dT);

                        var listSchedulesRegisteredView = ResumoDoDia.ListSchedulesRegistered;

                        var listTasksBrateRenView = ResumoDoDia.ListTasksBrateRen;

                        lbl_scheduleRegisterDay.Text = $"Agenda {dT:dd/MM/yyyy}";
                        lbl_infoTasks.Text = $"Tarefas para {dT:dd/MM/yyyy}";
                    }
                };

                // If Configuracoes.LoggedUser is null this throws. The rest of the method,
                // including the connectivity check, is then skipped and only logged.
                lbl_UserLogged.Text = $"{BaseViewModel.Configuracoes.LoggedUser.name} - ";

                dat_Today.TextColor = Color.Gray;
                dat_Today.Date = BaseViewModel.CalendarioLoadInfo.DateToday;

                dat_Today.Date = BaseViewModel.CalendarioLoadInfo.DateToday;

                // RefreshView runs after the markers and the handler are set, so the first draw
                // already shows them.
                calendar.RefreshView();

                // A second connectivity check, separate from the one in CalendarioLoadInfo,
                // decides whether m_calendario can be used.
                await BaseViewModel.IsConnectedWiFi();

                if (!BaseViewModel.IsConnected)
                {
                    UserDialogs.Instance.Toast(new ToastConfig("Sem conexão com a internet. Não é possível atualizar o Calendário.")
                    {
                        Duration = TimeSpan.FromSeconds(4),
                        Position = ToastPosition.Bottom,
                        Icon = "ic_wifi_off_close.png",
                        BackgroundColor = System.Drawing.Color.DarkRed,
                        MessageTextColor = System.Drawing.Color.White,
                    });
                    // With no connection m_calendario is disabled until the page appears again
                    // while online.
                    m_calendario.IsEnabled = false;
                }
                else
                {
                    m_calendario.IsEnabled = true;
                }

            }
            catch (Exception ex)
            {
                System.Diagnostics.Debug.WriteLine("ERRO: Calendario-OnAppearing[" + ex.ToString() + "]");
            }
        }

        /// <summary>
        /// Opens the details popup for the date in dat_Today. The date is converted to a nullable
        /// DateTimeOffset, and nothing opens when the picker holds no date.
        /// </summary>
        private async void OnDetallAppearingClicked(object sender, EventArgs e)
        {
            DateTimeOffset? dateAgenda = (DateTimeOffset?)dat_Today.Date;

            if (dateAgenda != null)
            {
                // The popup is pushed onto the Rg.Plugins.Popup stack above this page, not onto
                // the page's navigation stack.
                await PopupNavigation.PushAsync(new CalendarioDetallesPopup(dateAgenda));
            }
        }

        /// <summary>
        /// Moves the calendar to the date in dat_Today and redraws it.
        /// </summary>
        private void OnClickedAgenda(object sender, EventArgs e)
        {
            calendar.Date = dat_Today.Date;

            calendar.RefreshView();
        }

        /// <summary>
        /// Opens the choice overlay for adding an item and marks IsEnabledChoiceEvent false on the
        /// shared view model. Only owners, admins and team leaders get the recurrence and all-day
        /// switches shown and reset. For other users the switches keep whatever visibility they
        /// had; OnLoadFormPlusTapped hides them.
        /// </summary>
        private void OnClickedAddSchedule(object sender, EventArgs e)
        {
            bool showSwitches = false;

            frm_Choice.IsVisible = true;
            form_Choice.IsVisible = true;

            BaseViewModel.CalendarioLoadInfo.IsEnabledChoiceEvent = false;

            // Any one of the three role flags being true is enough; a flag that is false or not
            // set counts as no.
            if (BaseViewModel.Configuracoes.LoggedUser.isOwner == true || BaseViewModel.Configuracoes.LoggedUser.isAdmin == true || BaseViewModel.Configuracoes.LoggedUser.isTeamLeader == true)
            {
                showSwitches = true;
            }
            else
            {
                showSwitches = false;
            }

            if (showSwitches == true)
            {
                // The switches are turned off before they are shown, so each new event starts as
                // neither recurring nor all-day.
                sw_Recorrente.IsToggled = false;
                sw_AllDay.IsToggled = false;

                switchRecorrente.IsVisible = true;
                switchAllDay.IsVisible = true;
                resetSwitch_1.IsVisible = true;
                resetSwitch_2.IsVisible = true;
            }

        }

        #region CloseChoice/Definition

        /// <summary>
        /// Toggles the choice overlay. Both branches first clear the button highlights and
        /// IdSchedule. When frm_Choice is hidden it is shown again with both sub-grids collapsed.
        /// Otherwise every part of the overlay is hidden and the saved-list labels are emptied and
        /// hidden.
        /// </summary>
        private void OnCloseCalendarChoiceTapped(object sender, EventArgs e)
        {
            btn_Event.BackgroundColor = Color.Transparent;
            btn_Tarefa.BackgroundColor = Color.Transparent;

            IdSchedule = null;

            if (frm_Choice.IsVisible == false)
            {
                frm_Choice.IsVisible = true;
                grid_ChoiceTask.IsVisible = false;
                grid_ChoiceSchedule.IsVisible = false;
                form_Choice.IsVisible = true;
            }
            else
            {
                form_Choice.IsVisible = false;
                grid_ChoiceTask.IsVisible = false;
                grid_ChoiceSchedule.IsVisible = false;

                frm_Choice.IsVisible = false;

                lbl_listSchedulesSaved.Text = null;
                lbl_listSchedulesSaved.IsVisible = false;

                lbl_listTasksSaved.Text = null;
                lbl_listTasksSaved.IsVisible = false;
            }
        }

        /// <summary>
        /// Highlights the event button and shows only the schedule sub-grid.
        /// </summary>
        private void OnChoiceEventClicked(object sender, EventArgs e)
        {
            btn_Event.BackgroundColor = Color.LightGray;
            btn_Tarefa.BackgroundColor = Color.Transparent;

            grid_ChoiceTask.IsVisible = false;
            grid_ChoiceSchedule.IsVisible = true;
        }

        /// <summary>
        /// Highlights the task button and shows only the task sub-grid. The recurrence and all-day
        /// switches are reset because they apply only to events.
        /// </summary>
        private void OnChoiceTaskClicked(object sender, EventArgs e)
        {
            btn_Event.BackgroundColor = Color.Transparent;
            btn_Tarefa.BackgroundColor = Color.LightGray;

            grid_ChoiceTask.IsVisible = true;
            grid_ChoiceSchedule.IsVisible = false;

            sw_Recorrente.IsToggled = false;
            sw_AllDay.IsToggled = false;
        }
        #endregion

        #region CloseSchedulePlus
        /// <summary>
        /// Closes the event add form. When it is open, its height animates from 500 to 0 over 375
        /// ms with a step every 8 ms. After 100 ms the frame is hidden, before the animation has
        /// finished, and the method returns. When the form is not open, the tap shows the choice
        /// frame instead.
        /// </summary>
        private async void OnCloseSchedulePlusTapped(object sender, EventArgs e)
        {
            btn_Event.BackgroundColor = Color.Transparent;
            btn_Tarefa.BackgroundColor = Color.Transparent;

            IdSchedule = null;

            TitleScheduleBase = null;

            if (frm_SchedulePlus.IsVisible == true)
            {
                frm_Choice.IsVisible = false;

                form_Choice.IsVisible = false;

                grid_ChoiceTask.IsVisible = false;

                grid_ChoiceSchedule.IsVisible = false;

                // The animation callback writes HeightRequest on each tick, so the frame shrinks
                // in place.
                heightOffSchedulePlus = new Animation(v => frm_SchedulePlus.HeightRequest = v, 500, 0);
                heightOffSchedulePlus.Commit(this, "HeightOffAnimation", 8, 375, Easing.CubicInOut);

                await Task.Delay(100);

                frm_SchedulePlus.IsVisible = false;

                return;
            }

            // Reached only when the add form is already hidden.
            if (frm_SchedulePlus.IsVisible == false)
            {
                frm_Choice.IsVisible = true;
            }
            else
            {
                frm_Choice.IsVisible = false;
            }
        }
        #endregion

        #region CloseTaskPlus
        /// <summary>
        /// Same close sequence as the event form, applied to frm_TaskPlus. It also clears IdTask
        /// and sets the rating back to 0, so the next task starts unrated.
        /// </summary>
        private async void OnCloseTaskPlusTapped(object sender, EventArgs e)
        {
            btn_Event.BackgroundColor = Color.Transparent;
            btn_Tarefa.BackgroundColor = Color.Transparent;

            IdTask = null;

            IdSchedule = null;

            if (frm_TaskPlus.IsVisible == true)
            {
                frm_Choice.IsVisible = false;

                form_Choice.IsVisible = false;

                grid_ChoiceTask.IsVisible = false;

                grid_ChoiceSchedule.IsVisible = false;

                heightOffTasksPlus = new Animation(v => frm_TaskPlus.HeightRequest = v, 500, 0);
                heightOffTasksPlus.Commit(this, "HeightOffAnimation", 8, 375, Easing.CubicInOut);

                rating.Value = 0;

                await Task.Delay(100);

                frm_TaskPlus.IsVisible = false;

                return;
            }

            if (frm_TaskPlus.IsVisible == false)
            {
                frm_Choice.IsVisible = true;
            }
            else
            {
                frm_Choice.IsVisible = false;
            }
        }
        #endregion

        #region ClosePopups
        /// <summary>
        /// Opens the details overlay only when neither the details overlay nor the edit overlay is
        /// visible. First it puts the edit controls back into label mode: entry hidden at height
        /// 30, label shown at height 40, description frame hidden. After 100 ms
        /// frm_CalendarioDetallesClosed is disabled but left visible.
        /// </summary>
        private async void OnCheckTarefaClicked(object sender, EventArgs e)
        {
            if (frm_CalendarioDetallesClosed.IsVisible == false && frm_CalendarioEditScheduleClosed.IsVisible == false)
            {
                frm_CalendarioEditScheduleClosed.IsVisible = true;
                frm_CalendarioEditScheduleClosed.IsEnabled = true;
                frm_CalendarioEditScheduleClosed.InputTransparent = false;

                frm_CalendarioDetallesClosed.IsVisible = true;
                frm_CalendarioDetallesClosed.IsEnabled = true;
                frm_CalendarioDetallesClosed.InputTransparent = false;

                // The inner details frame stays hidden here; OnCloseCalendarDetallesTapped shows
                // it again only when returning from an edit.
                frm_CalendarioDetalles.IsVisible = false;

                btn_CheckTask.IsVisible = true;

                entry_EditSchedule.IsVisible = false;
                entry_EditSchedule.HeightRequest = 30;

                lbl_EditSchedule.HeightRequest = 40;
                lbl_EditSchedule.IsVisible = true;

                frm_DescriptionEditSchedule.IsVisible = false;

                await Task.Delay(100);

                frm_CalendarioDetallesClosed.IsEnabled = false;
                frm_CalendarioDetallesClosed.InputTransparent = false;
            }
        }

        /// <summary>
        /// Every branch starts by putting the edit controls back into label mode, then picks one of
        /// four cases. Details overlay open and not editing: close everything. Edit overlay open
        /// and not editing: close everything and disable both overlays. Details overlay open while
        /// editing: go back to the details frame and disable its overlay after 100 ms. Any other
        /// combination: close everything.
        /// </summary>
        private async void OnCloseCalendarDetallesTapped(object sender, EventArgs e)
        {
            // Read once; every branch compares against this copy.
            bool isClosedEdit = IsClosedEditPopup;

            btn_CheckTask.IsVisible = false;

            entry_EditSchedule.IsVisible = false;
            entry_EditSchedule.HeightRequest = 30;

            lbl_EditSchedule.HeightRequest = 40;
            lbl_EditSchedule.IsVisible = true;

            frm_DescriptionEditSchedule.IsVisible = false;


            // With IsClosedEditPopup false and only the details overlay visible, the tap means
            // close.
            if (frm_CalendarioDetallesClosed.IsVisible == true && frm_CalendarioEditScheduleClosed.IsVisible == false && isClosedEdit == false)
            {
                frm_CalendarioEditScheduleClosed.InputTransparent = false;
                frm_CalendarioEditScheduleClosed.IsVisible = false;

                frm_CalendarioDetallesClosed.IsVisible = false;

                frm_CalendarioDetalles.IsVisible = false;

                await Task.Delay(100);

                frm_CalendarioDetallesClosed.IsVisible = false;
                frm_CalendarioDetallesClosed.InputTransparent = false;

                return;
            }
            else if (frm_CalendarioDetallesClosed.IsVisible == false && frm_CalendarioEditScheduleClosed.IsVisible == true && isClosedEdit == false)
            {
                frm_CalendarioEditScheduleClosed.InputTransparent = false;
                frm_CalendarioEditScheduleClosed.IsVisible = false;
                frm_CalendarioEditScheduleClosed.IsEnabled = false;


                frm_CalendarioDetallesClosed.IsVisible = false;
                frm_CalendarioDetallesClosed.IsEnabled = false;

                frm_CalendarioDetalles.IsVisible = false;

                await Task.Delay(100);

                frm_CalendarioDetallesClosed.IsVisible = false;
                frm_CalendarioDetallesClosed.IsEnabled = false;
                frm_CalendarioDetallesClosed.InputTransparent = false;

                return;
            }
            else if (frm_CalendarioDetallesClosed.IsVisible == true && frm_CalendarioEditScheduleClosed.IsVisible == false && isClosedEdit == true)
            {
                frm_CalendarioEditScheduleClosed.InputTransparent = false;
                frm_CalendarioEditScheduleClosed.IsVisible = false;

                frm_CalendarioDetallesClosed.IsVisible = true;
                frm_CalendarioDetallesClosed.IsEnabled = true;
                frm_CalendarioDetallesClosed.InputTransparent = false;

                frm_CalendarioDetalles.IsVisible = true;

                await Task.Delay(100);

                frm_CalendarioDetallesClosed.IsEnabled = false;
                frm_CalendarioDetallesClosed.InputTransparent = false;

                return;
            }
            else
            {
                frm_CalendarioEditScheduleClosed.InputTransparent = false;
                frm_CalendarioEditScheduleClosed.IsVisible = false;

                frm_CalendarioDetallesClosed.IsVisible = false;

                frm_CalendarioDetalles.IsVisible = false;

                await Task.Delay(100);

                frm_CalendarioDetallesClosed.IsVisible = false;
                frm_CalendarioDetallesClosed.InputTransparent = false;

                return;
            }
        }

        #endregion

        #region Begin ButtonRating Vars/Definition
        /// <summary>
        /// Updated by OnPaintSurface with the size of the SkiaSharp canvas.
        /// </summary>
        private SKImageInfo imageInfo;

        /// <summary>
        /// Seven rating states, matching the ClassId values "0" to "6" handled in OnButtonClicked.
        /// Each has a label, a colour and a StarByte value made from that colour with the
        /// ToByteArray extension. States 5 and 6 share the green colour but have different labels.
        /// </summary>
        private Rating.StateViewModel Star_Gray0 = new Rating.StateViewModel
        {
            Text = "Não garantido",
            Color = Color.Gray,
            StarByte = Color.Gray.ToByteArray()
        };
        private Rating.StateViewModel Star_Red1 = new Rating.StateViewModel
        {
            Text = "Baixa",
            Color = Color.OrangeRed,
            StarByte = Color.OrangeRed.ToByteArray()
        };
        private Rating.StateViewModel Star_Orange2 = new Rating.StateViewModel
        {
            Text = "Baixa Média",
            Color = Color.Orange,
            StarByte = Color.Orange.ToByteArray()
        };
        private Rating.StateViewModel Star_Yellow3 = new Rating.StateViewModel
        {
            Text = "Média",
            Color = Color.Yellow,
            StarByte = Color.Yellow.ToByteArray()
        };
        private Rating.StateViewModel Star_YellowGreen4 = new Rating.StateViewModel
        {
            Text = "Média Alta",
            Color = Color.YellowGreen,
            StarByte = Color.YellowGreen.ToByteArray()
        };
        private Rating.StateViewModel Star_Green5 = new Rating.StateViewModel
        {
            Text = "Alta",
            Color = Color.Green,
            StarByte = Color.Green.ToByteArray()
        };
        private Rating.StateViewModel Star_Green6 = new Rating.StateViewModel
        {
            Text = "Percentual Completo",
            Color = Color.Green,
            StarByte = Color.Green.ToByteArray()
        };

        /// <summary>
        /// Records the width and height of the paint surface in imageInfo. Nothing is drawn here.
        /// </summary>
        private void OnPaintSurface(object sender, SKPaintSurfaceEventArgs e)
        {
            SKImageInfo surfaceInfo = e.Info;
            SKSurface surface = e.Surface;

            imageInfo = new SKImageInfo(surfaceInfo.Width, surfaceInfo.Height);
        }

        /// <summary>
        /// Maps the ClassId of the tapped Image, "0" to "6", to the same rating value. Any other
        /// ClassId leaves the rating unchanged. The sender must be an Image, otherwise the cast
        /// throws InvalidCastException.
        /// </summary>
        private void OnButtonClicked(object sender, EventArgs e)
        {
            Image image = (Image)sender;

            switch (image.ClassId)
            {
                case "0":
                    rating.Value = 0;
                    break;
                case "1":
                    rating.Value = 1;
                    break;
                case "2":
                    rating.Value = 2;
                    break;
                case "3":
                    rating.Value = 3;
                    break;
                case "4":
                    rating.Value = 4;
                    break;
                case "5":
                    rating.Value = 5;
                    break;
                case "6":
                    rating.Value = 6;
                    break;
            }
        }
        #endregion

        #region Resize bbox/resize sheet

        /// <summary>
        /// Opens the event add form. The role switches are hidden and IsClosedEditPopup is cleared.
        /// When the choice overlay is showing, PreResizeChoice resets the task inputs and sets
        /// b_boxChoice to 380, waits 100 ms, and b_boxChoice is then set to 300. ScaleTo is not
        /// awaited, so the scale and height animations run together.
        /// </summary>
        private async void OnLoadFormPlusTapped(object sender, EventArgs e)
        {
            switchRecorrente.IsVisible = false;
            switchAllDay.IsVisible = false;

            resetSwitch_1.IsVisible = false;
            resetSwitch_2.IsVisible = false;

            IsClosedEditPopup = false;

            if (frm_Choice.IsVisible == true)
            {
                await PreResizeChoice();

                frm_Choice.IsVisible = false;

                b_boxChoice.HeightRequest = 300;

                frm_SchedulePlus.IsVisible = true;

                frm_SchedulePlus.ScaleTo(maxScale, easing);

                // Grows the form's HeightRequest from 8 to 375 over 500 ms, with a step every 8
                // ms.
                heightSchedulePlus = new Animation(v => frm_SchedulePlus.HeightRequest = v, 8, 375);
                heightSchedulePlus.Commit(this, "HeightSchedulePlusAnimation", 8, 500, Easing.CubicInOut);

                form_Choice.IsVisible = false;

                grid_ChoiceTask.IsVisible = false;

                grid_ChoiceSchedule.IsVisible = true;

                grid_ChoiceSchedule.IsVisible = false;
            }
            else
            {
                frm_Choice.IsVisible = false;

                frm_SchedulePlus.IsVisible = true;

                frm_SchedulePlus.ScaleTo(maxScale, easing);

                heightSchedulePlus = new Animation(v => frm_SchedulePlus.HeightRequest = v, 8, 375);
                heightSchedulePlus.Commit(this, "HeightSchedulePlusAnimation", 8, 500, Easing.CubicInOut);

                form_Choice.IsVisible = false;

                grid_ChoiceTask.IsVisible = false;

                grid_ChoiceSchedule.IsVisible = true;

                grid_ChoiceSchedule.IsVisible = false;
            }

            btn_Event.BackgroundColor = Color.Transparent;
            btn_Tarefa.BackgroundColor = Color.Transparent;

        }

        /// <summary>
        /// Opens the task add form with the same sequence as the event form, leaving
        /// grid_ChoiceTask visible. Unlike OnLoadFormPlusTapped, it does not touch the switches or
        /// IsClosedEditPopup.
        /// </summary>
        private async void OnLoadFormTaskTapped(object sender, EventArgs e)
        {
            if (frm_Choice.IsVisible == true)
            {
                await PreResizeChoice();

                frm_Choice.IsVisible = false;

                b_boxChoice.HeightRequest = 300;

                frm_TaskPlus.IsVisible = true;

                frm_TaskPlus.ScaleTo(maxScale, easing);

                heightTasksPlus = new Animation(v => frm_TaskPlus.HeightRequest = v, 8, 375);
                heightTasksPlus.Commit(this, "HeightTasksPlusAnimation", 8, 500, Easing.CubicInOut);

                form_Choice.IsVisible = false;

                grid_ChoiceTask.IsVisible = true;

                grid_ChoiceSchedule.IsVisible = false;

                grid_ChoiceSchedule.IsVisible = false;
            }
            else
            {
                frm_Choice.IsVisible = false;

                frm_TaskPlus.IsVisible = true;

                frm_TaskPlus.ScaleTo(maxScale, easing);

                heightTasksPlus = new Animation(v => frm_TaskPlus.HeightRequest = v, 8, 375);
                heightTasksPlus.Commit(this, "HeightTasksPlusAnimation", 8, 500, Easing.CubicInOut);

                form_Choice.IsVisible = false;

                grid_ChoiceTask.IsVisible = true;

                grid_ChoiceSchedule.IsVisible = false;

                grid_ChoiceSchedule.IsVisible = false;
            }

            btn_Event.BackgroundColor = Color.Transparent;
            btn_Tarefa.BackgroundColor = Color.Transparent;
        }

        #endregion

        /// <summary>
        /// Maps val linearly from the range min_val to max_val (0 to 10 by default) onto min_target
        /// to max_target. Note that each range is given maximum first. Example: Interpolate(5, 100,
        /// 0) gives 100 * 5 / 10 + 0 = 50; Interpolate(2, 1, 0.5) gives 0.5 * 2 / 10 + 0.5 = 0.6.
        /// Equal max_val and min_val divide by zero and give Infinity or NaN, since these are
        /// doubles.
        /// </summary>
        public static double Interpolate(double val, double max_target, double min_target, double max_val = 10, double min_val = 0)
        {
            return ((max_target - min_target) * (val - min_val) / (max_val - min_val)) + min_target;
        }

        /// <summary>
        /// Only redraws the calendar; date selection itself is handled by calendar.OnDateClicked.
        /// </summary>
        private void OnDayClicked(object sender, DateTimeEventArgs e)
        {
            calendar.RefreshView();
        }

        #region Change Month
        /// <summary>
        /// Opens the month picker only when its height is exactly 0, so a second tap while it is
        /// open does nothing. The height animates from 0 to 54 over 200 ms with 1 ms steps.
        /// </summary>
        private void OnChangeMonthClicked(object sender, EventArgs e)
        {
            if (b_monthChoice.HeightRequest == 0)
            {
                b_monthChoice.IsVisible = true;

                Animation animationOpenBbox = new Animation(b => b_monthChoice.HeightRequest = b, 0, 54);
                animationOpenBbox.Commit(this, "HeightChangeMonthAnimation", 1, 200, Easing.CubicInOut);
            }
        }

        /// <summary>
        /// Shrinks the picker from 54 to 0 and waits the same 200 ms before hiding it, so it
        /// disappears after the animation ends. The height ends at 0, which lets
        /// OnChangeMonthClicked open it again.
        /// </summary>
        private async void OnCloseMonthPicker(object sender, EventArgs e)
        {
            if (b_monthChoice.IsVisible == true)
            {
                Animation animationCloseBbox = new Animation(b => b_monthChoice.HeightRequest = b, 54, 0);
                animationCloseBbox.Commit(this, "HeightChangeMonthAnimation", 1, 200, Easing.CubicInOut);

                await Task.Delay(200);

                b_monthChoice.IsVisible = false;
            }
        }

        /// <summary>
        /// Clears every month highlight, highlights the tapped month, and moves the calendar to
        /// that month in the same year. If the sender is none of the twelve buttons, only the
        /// highlights are cleared.
        /// </summary>
        public void OnMonthClicked(object sender, EventArgs e)
        {
            btn_Jamuary.BackgroundColor = Color.Transparent;
            btn_February.BackgroundColor = Color.Transparent;
            btn_March.BackgroundColor = Color.Transparent;
            btn_April.BackgroundColor = Color.Transparent;
            btn_May.BackgroundColor = Color.Transparent;
            btn_June.BackgroundColor = Color.Transparent;
            btn_July.BackgroundColor = Color.Transparent;
            btn_August.BackgroundColor = Color.Transparent;
            btn_September.BackgroundColor = Color.Transparent;
            btn_October.BackgroundColor = Color.Transparent;
            btn_November.BackgroundColor = Color.Transparent;
            btn_December.BackgroundColor = Color.Transparent;

            var monthSelected = sender as Button;

            if (monthSelected == btn_Jamuary)
            {
                btn_Jamuary.BackgroundColor = Color.LightGray;
                // AddMonths(target - current) stays in the current year. AddMonths keeps the day
                // where possible and clamps it at month end. Example: from 31 January, choosing
                // February adds 1 month and lands on 28 or 29 February.
                calendar.Date = calendar.Date.AddMonths(1 - calendar.Date.Month);

            }
            else if (monthSelected == btn_February)
            {
                btn_February.BackgroundColor = Color.LightGray;
                calendar.Date = calendar.Date.AddMonths(2 - calendar.Date.Month);

            }
            else if (monthSelected == btn_March)
            {
                btn_March.BackgroundColor = Color.LightGray;
                calendar.Date = calendar.Date.AddMonths(3 - calendar.Date.Month);

            }
            else if (monthSelected == btn_April)
            {
                btn_April.BackgroundColor = Color.LightGray;
                calendar.Date = calendar.Date.AddMonths(4 - calendar.Date.Month);

            }
            else if (monthSelected == btn_May)
            {
                btn_May.BackgroundColor = Color.LightGray;
                calendar.Date = calendar.Date.AddMonths(5 - calendar.Date.Month);

            }
            else if (monthSelected == btn_June)
            {
                btn_June.BackgroundColor = Color.LightGray;
                calendar.Date = calendar.Date.AddMonths(6 - calendar.Date.Month);

            }
            else if (monthSelected == btn_July)
            {
                btn_July.BackgroundColor = Color.LightGray;
                calendar.Date = calendar.Date.AddMonths(7 - calendar.Date.Month);

            }
            else if (monthSelected == btn_August)
            {
                btn_August.BackgroundColor = Color.LightGray;
                calendar.Date = calendar.Date.AddMonths(8 - calendar.Date.Month);

            }
            else if (monthSelected == btn_September)
            {
                btn_September.BackgroundColor = Color.LightGray;
                calendar.Date = calendar.Date.AddMonths(9 - calendar.Date.Month);

            }
            else if (monthSelected == btn_October)
            {
                btn_October.BackgroundColor = Color.LightGray;
                calendar.Date = calendar.Date.AddMonths(10 - calendar.Date.Month);

            }
            else if (monthSelected == btn_November)
            {
                btn_November.BackgroundColor = Color.LightGray;
                calendar.Date = calendar.Date.AddMonths(11 - calendar.Date.Month);

            }
            else if (monthSelected == btn_December)
            {
                btn_December.BackgroundColor = Color.LightGray;
                calendar.Date = calendar.Date.AddMonths(12 - calendar.Date.Month);

            }
        }
        #endregion

        #region Month header template

        /// <summary>
        /// A static template built in code, so every calendar using it shares one factory. Its
        /// bindings (ShowMonthPicker, MonthText, Year, MonthLabelColor, PrevMonthCommand,
        /// NextMonthCommand) resolve against whatever binding context the header receives, not
        /// against this page directly.
        /// </summary>
        public static DataTemplate MonthHeaderTemplate { get; } = new DataTemplate(LoadMonthHeaderTemplate);

        /// <summary>
        /// Three columns in a 1:3:1 star ratio: previous arrow, month-and-year label, next arrow.
        /// On a 300-unit-wide header that is 60, 180 and 60.
        /// </summary>
        private static View LoadMonthHeaderTemplate()
        {
            var header = new Grid
            {
                Margin = new Thickness(0, 2),
                Padding = new Thickness(0),
                HorizontalOptions = LayoutOptions.FillAndExpand,
                VerticalOptions = LayoutOptions.Start,
                RowDefinitions =
                {
                    new RowDefinition { Height = GridLength.Auto }
                },
                ColumnDefinitions =
                {
                    new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) },
                    new ColumnDefinition { Width = new GridLength(3, GridUnitType.Star) },
                    new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) }
                }
            };
            header.SetDynamicResource(VisualElement.BackgroundColorProperty, "PrimaryBgColor");
            // The whole header is shown or hidden through ShowMonthPicker on the binding context.
            header.SetBinding(VisualElement.IsVisibleProperty, "ShowMonthPicker");

            // The previous arrow is centred vertically, while the next arrow passes
            // CenterAndExpand.
            var prevMonth = CreateMonthArrow("\uF04D", "PrevMonthCommand", LayoutOptions.Center);
            Grid.SetColumn(prevMonth, 0);
            header.Children.Add(prevMonth);

            // The month, a space and the year are separate spans, each bound one-way, so either
            // can update without rebuilding the label.
            var monthYear = new FormattedString();
            var monthSpan = new Span();
            monthSpan.SetBinding(Span.TextProperty, "MonthText", BindingMode.OneWay);
            monthYear.Spans.Add(monthSpan);
            monthYear.Spans.Add(new Span { Text = " " });
            var yearSpan = new Span();
            yearSpan.SetBinding(Span.TextProperty, "Year", BindingMode.OneWay);
            monthYear.Spans.Add(yearSpan);

            var monthLabel = new Label
            {
                FontAttributes = FontAttributes.Bold,
                FontSize = Device.GetNamedSize(NamedSize.Medium, typeof(Label)),
                HorizontalOptions = LayoutOptions.Center,
                VerticalOptions = LayoutOptions.Center,
                FormattedText = monthYear
            };
            monthLabel.SetBinding(Label.TextColorProperty, "MonthLabelColor");
            Grid.SetColumn(monthLabel, 1);
            header.Children.Add(monthLabel);

            var nextMonth = CreateMonthArrow("\uF054", "NextMonthCommand", LayoutOptions.CenterAndExpand);
            Grid.SetColumn(nextMonth, 2);
            header.Children.Add(nextMonth);

            return header;
        }

        /// <summary>
        /// Builds a 36x36 frame with corner radius 18 (half the size, giving a circle) around a
        /// glyph label. The label is InputTransparent so taps reach the frame's gesture recognizer.
        /// That recognizer's Command is bound by the given path name.
        /// </summary>
        private static Frame CreateMonthArrow(string glyph, string commandPath, LayoutOptions verticalOptions)
        {
            var icon = new Label
            {
                FontSize = 25,
                HorizontalOptions = LayoutOptions.CenterAndExpand,
                HorizontalTextAlignment = TextAlignment.Center,
                InputTransparent = true,
                Text = glyph,
                VerticalOptions = LayoutOptions.CenterAndExpand,
                VerticalTextAlignment = TextAlignment.Center
            };
            // Dynamic resources let the font and colour follow resource dictionary changes at run
            // time.
            icon.SetDynamicResource(Label.FontFamilyProperty, "MaterialFontFamily");
            icon.SetDynamicResource(Label.TextColorProperty, "SecondaryTxtColor");

            var arrow = new Frame
            {
                Padding = new Thickness(0),
                CornerRadius = 18,
                HasShadow = false,
                HeightRequest = 36,
                WidthRequest = 36,
                HorizontalOptions = LayoutOptions.CenterAndExpand,
                VerticalOptions = verticalOptions,
                Content = icon
            };
            arrow.SetDynamicResource(VisualElement.BackgroundColorProperty, "GridBgColor");

            var tap = new TapGestureRecognizer();
            tap.SetBinding(TapGestureRecognizer.CommandProperty, commandPath);
            arrow.GestureRecognizers.Add(tap);

            return arrow;
        }

        #endregion

        #region [Methods to Choice/schedule/task preresize]

        /// <summary>
        /// Resets the rating and the task title and description, sets b_boxChoice to 380 and waits
        /// 100 ms. Both callers set the height to 300 right after awaiting it.
        /// </summary>
        private async Task PreResizeChoice()
        {
            rating.Value = 0;

            entry_TitleTarefa.Text = null;

            entry_DescricaoTarefa.Text = null;

            b_boxChoice.HeightRequest = 380;

            await Task.Delay(100);
        }

        #endregion

        #region [Helper methods for switches to schedule/task form]

        /// <summary>
        /// Keeps recurrence and all-day exclusive: turning recurrence on turns all-day off.
        /// </summary>
        private void OnCheckedChangedRecorrente(object sender, ToggledEventArgs e)
        {
            if (sw_Recorrente.IsToggled == true)
            {
                sw_AllDay.IsToggled = false;

            }
        }

        /// <summary>
        /// Turns recurrence off and moves focus to the all-day switch.
        /// </summary>
        private void OnResetAllDay(object sender, EventArgs e)
        {
            sw_Recorrente.IsToggled = false;

            sw_AllDay.Focus();
        }


        /// <summary>
        /// All-day on sets the times to 00:00–23:59 and turns recurrence off. All-day off restores
        /// a one-hour slot, 12:00–13:00. Setting recurrence to false does not loop back here,
        /// because OnCheckedChangedRecorrente acts only when recurrence is on.
        /// </summary>
        private void OnCheckedChangedAllDay(object sender, ToggledEventArgs e)
        {
            if (sw_AllDay.IsToggled == true)
            {
                sw_Recorrente.IsToggled = false;

                entry_startTime.Time = new TimeSpan(00, 00, 00);
                entry_EndTime.Time = new TimeSpan(23, 59, 00);
            }
            else
            {
                entry_startTime.Time = new TimeSpan(12, 00, 00);
                entry_EndTime.Time = new TimeSpan(13, 00, 00);
            }

            sw_Recorrente.Focus();
        }

        #endregion

        #region [All methods to form schedule]

        /// <summary>
        /// When an event-form field gains focus while online and a date is chosen, that single
        /// day's events and tasks are fetched and the day summary is rebuilt. Offline,
        /// btn_saveSchedule is hidden and a toast is shown. Errors are only logged.
        /// </summary>
        private async void OnEntryFocus(object sender, FocusEventArgs e)
        {
            IsClosedEditPopup = false;

            try
            {
                await BaseViewModel.IsConnectedWiFi();

                if (BaseViewModel.IsConnected)
                {
                    // A null Nullable<DateTime> formats as an empty string, so this passes only
                    // when the picker holds a date. The cast on the next line relies on that.
                    if (!string.IsNullOrEmpty(entry_DateSchedule.Date.ToString()))
                    {
                        var data = (DateTime)entry_DateSchedule.Date;

                        // Start and end are the same date, so the request covers only that day.
                        var listSchedulesRegisteredbyDatesTemp = await BaseViewModel.SellaNex.Event().ListarEventosPorData(data, data);

                        var listTasksBrateRen_temp = await BaseViewModel.SellaNex.Task().ListarTarefa(data, data);

                        ResumoDoDia.UpdateResumo(listSchedulesRegisteredbyDatesTemp, listTasksBrateRen_temp, data);
                    }
                }
                else
                {
                    btn_saveSchedule.IsVisible = false;

                    UserDialogs.Instance.Toast(new ToastConfig("Sem conexão com a internet. Não é possível continuar.")
                    {
                        Duration = TimeSpan.FromSeconds(4),
                        Position = ToastPosition.Bottom,
                        Icon = "ic_wifi_off_close.png",
                        BackgroundColor = System.Drawing.Color.DarkRed,
                        MessageTextColor = System.Drawing.Color.White,
                    });
                }
            }
            catch (Exception ex)
            {
                System.Diagnostics.Debug.WriteLine("[ERRO FORM SCHEDULE PLUS ONENTRYFOCUS]" + ex.ToString());
            }
        }

        /// <summary>
        /// Checks the event form when a field loses focus. The order is: title present, date
        /// chosen, end after start. Then, while online, it reloads that day's data.
        /// dateSchedulePlus, SelectedTimeScheduleTemp and allDaySchedulePlus are declared here as
        /// locals with the same names as fields, so these assignments leave the fields unchanged.
        /// </summary>
        private async void OnEntryUnfocused(object sender, FocusEventArgs e)
        {
            // eventTitleAlert is async void and is not awaited; this method continues at once.
            eventTitleAlert();

            DateTime? dateSchedulePlus = null;
            TimeSpan? SelectedTimeScheduleTemp = null;
            dateSchedulePlus = entry_DateSchedule.Date;

            if (entry_startTime.Time == null)
            {
                SelectedTimeScheduleTemp = SelectedTimeScheduleTemp;
            }
            else
            {
                SelectedTimeScheduleTemp = entry_startTime.Time;
            }
            System.Diagnostics.Debug.WriteLine($"TimeStart {SelectedTimeScheduleTemp}");

            TimeSpan? selectedTimeHourEnd = entry_EndTime.Time;
            System.Diagnostics.Debug.WriteLine($"TimeEnd {selectedTimeHourEnd}");

            // Nullable subtraction: the result is null if either time is null. Example: 12:00 to
            // 13:00 gives 01:00 and passes. 13:00 to 12:30 gives -00:30, and equal times give
            // zero; both are rejected below. A null result compares false with <=, so it is not
            // rejected.
            var totalValue = selectedTimeHourEnd - SelectedTimeScheduleTemp;
            System.Diagnostics.Debug.WriteLine($"TotalValue {totalValue}");

            bool? allDaySchedulePlus = null;
            allDaySchedulePlus = sw_AllDay.IsToggled;

            try
            {
                await BaseViewModel.IsConnectedWiFi();

                if (BaseViewModel.IsConnected)
                {
                    // Each failed check shows a toast and returns before any server call.
                    if (string.IsNullOrEmpty(entry_TitleSchedule.Text))
                    {
                        UserDialogs.Instance.Toast("Insira uma descrição no evento.");

                        return;
                    }

                    if (string.IsNullOrEmpty(entry_DateSchedule.Date.ToString()))
                    {
                        UserDialogs.Instance.Toast("Nenhuma data foi selecionada.");

                        return;
                    }

                    if (entry_startTime.Time == null)
                    {
                        SelectedTimeScheduleTemp = SelectedTimeScheduleTemp;
                    }
                    else
                    {
                        SelectedTimeScheduleTemp = entry_startTime.Time;
                    }

                    if (totalValue <= TimeSpan.Zero)
                    {
                        UserDialogs.Instance.Toast("O horário final deve ser maior que o horário inicial.");

                        return;
                    }

                    var data = (DateTime)entry_DateSchedule.Date;

                    var listSchedulesRegisteredbyDatesTemp = await BaseViewModel.SellaNex.Event().ListarEventosPorData(data, data);

                    var listTasksBrateRen_temp = await BaseViewModel.SellaNex.Task().ListarTarefa(data, data);

                    ResumoDoDia.UpdateResumo(listSchedulesRegisteredbyDatesTemp, listTasksBrateRen_temp, data);
                }
                else
                {
                    btn_saveSchedule.IsVisible = false;

                    UserDialogs.Instance.Toast(new ToastConfig("Sem conexão com a internet. Não é possível continuar.")
                    {
                        Duration = TimeSpan.FromSeconds(4),
                        Position = ToastPosition.Bottom,
                        Icon = "ic_wifi_off_close.png",
                        BackgroundColor = System.Drawing.Color.DarkRed,
                        MessageTextColor = System.Drawing.Color.White,
                    });
                }

            }
            catch (Exception ex)
            {
                System.Diagnostics.Debug.WriteLine("[ERRO FORM SCHEDULE PLUS ONENTRYUNFOCUS]" + ex.ToString());
            }
        }

        #endregion

        #region [All methods to form task]
        /// <summary>
        /// Only the offline case does anything. It hides btn_saveSchedule, the event form's save
        /// button, even though this handler belongs to the task form, and shows a toast.
        /// IsClosedEditPopup is cleared either way.
        /// </summary>
        private async void OnEntryFocusTask(object sender, FocusEventArgs e)
        {
            IsClosedEditPopup = false;

            await BaseViewModel.IsConnectedWiFi();

            if (BaseViewModel.IsConnected)
            {

            }
            else
            {
                btn_saveSchedule.IsVisible = false;

                UserDialogs.Instance.Toast(new ToastConfig("Sem conexão com a internet. Não é possível continuar.")
                {
                    Duration = TimeSpan.FromSeconds(4),
                    Position = ToastPosition.Bottom,
                    Icon = "ic_wifi_off_close.png",
                    BackgroundColor = System.Drawing.Color.DarkRed,
                    MessageTextColor = System.Drawing.Color.White,
                });
            }
        }

        /// <summary>
        /// Checks the task form when a field loses focus. The time is taken from picker_TimeTask,
        /// falling back to SelectedTimeTask when the picker holds none. Online, it requires a title
        /// and a date and shows a toast for the first one missing. Offline, it hides
        /// btn_saveSchedule and shows a toast.
        /// </summary>
        private async void OnEntryUnfocusedTask(object sender, FocusEventArgs e)
        {
            eventTitleAlert();

            TimeSpan? SelectedTimeScheduleTemp = null;

            if (picker_TimeTask.Time == null)
            {
                SelectedTimeScheduleTemp = SelectedTimeTask;
            }
            else
            {
                SelectedTimeScheduleTemp = picker_TimeTask.Time;
            }

            await BaseViewModel.IsConnectedWiFi();

            if (BaseViewModel.IsConnected)
            {
                if (string.IsNullOrEmpty(entry_TitleTarefa.Text))
                {
                    UserDialogs.Instance.Toast("Insira uma descrição na tarefa.");
                    return;
                }

                if (string.IsNullOrEmpty(dat_DateTask.Date.ToString()))
                {
                    UserDialogs.Instance.Toast("Nenhuma data foi selecionada.");
                    return;
                }

                if (picker_TimeTask.Time == null)
                {
                    SelectedTimeScheduleTemp = SelectedTimeTask;
                }
                else
                {
                    SelectedTimeScheduleTemp = picker_TimeTask.Time;
                }
            }
            else
            {
                btn_saveSchedule.IsVisible = false;

                UserDialogs.Instance.Toast(new ToastConfig("Sem conexão com a internet. Não é possível continuar.")
                {
                    Duration = TimeSpan.FromSeconds(4),
                    Position = ToastPosition.Bottom,
                    Icon = "ic_wifi_off_close.png",
                    BackgroundColor = System.Drawing.Color.DarkRed,
                    MessageTextColor = System.Drawing.Color.White,
                });
            }
        }

        #endregion

        #region Edit Schedule

        /// <summary>
        /// Waits 100 ms, then sets IsClosedEditPopup, even when the device is offline. When the
        /// details frame is showing and the device is online, it swaps the details overlay for the
        /// edit overlay. Offline, btn_saveSchedule is hidden and a toast is shown.
        /// </summary>
        private async void OnCheckedEditScheduleTapped(object sender, EventArgs e)
        {
            await Task.Delay(100);

            IsClosedEditPopup = true;

            if (frm_CalendarioDetalles.IsVisible == true)
            {
                await BaseViewModel.IsConnectedWiFi();

                if (BaseViewModel.IsConnected)
                {
                    frm_CalendarioDetalles.IsVisible = false;

                    frm_CalendarioDetallesClosed.IsEnabled = false;
                    frm_CalendarioDetallesClosed.InputTransparent = false;
                    frm_CalendarioDetallesClosed.IsVisible = false;

                    frm_CalendarioEditScheduleClosed.IsEnabled = true;
                    frm_CalendarioEditScheduleClosed.InputTransparent = false;
                    frm_CalendarioEditScheduleClosed.IsVisible = true;
                }
                else
                {
                    btn_saveSchedule.IsVisible = false;

                    UserDialogs.Instance.Toast(new ToastConfig("Sem conexão com a internet. Não é possível alterar o evento.")
                    {
                        Duration = TimeSpan.FromSeconds(4),
                        Position = ToastPosition.Bottom,
                        Icon = "ic_wifi_off_close.png",
                        BackgroundColor = System.Drawing.Color.DarkRed,
                        MessageTextColor = System.Drawing.Color.White,
                    });
                }
            }
        }

        /// <summary>
        /// Switches the event text from its read-only label to a 250-high editable entry, hides
        /// btn_CheckTask and shows record_desc_btn. It acts only while the label is visible, so
        /// repeated taps change nothing.
        /// </summary>
        private void OnCheckedEditScheduleModDescTapped(object sender, EventArgs e)
        {
            IsClosedEditPopup = true;

            if (lbl_EditSchedule.IsVisible == true)
            {
                btn_CheckTask.IsVisible = false;

                entry_EditSchedule.HeightRequest = 250;
                entry_EditSchedule.IsVisible = true;

                lbl_DescriptionEditSchedule.Text = "Alteração da descrição do evento";
                frm_DescriptionEditSchedule.IsVisible = true;

                lbl_EditSchedule.HeightRequest = 0;
                lbl_EditSchedule.IsVisible = false;

                record_desc_btn.IsVisible = true;
            }
        }

        /// <summary>
        /// Online with no label text, it shows the cancel message and sends nothing. Otherwise it
        /// builds the schedule first and then, if the description editor is open, clears the
        /// add-form and edit fields and reloads the day. Because the schedule was built before that
        /// reset, it still carries the edited text when ResumoDoDia.EditSchedule sends it. Offline,
        /// it restores label mode, shows a toast, and after 100 ms returns to the details frame
        /// with the label text as its title.
        /// </summary>
        private async void OnCheckedEditScheduleSave(object sender, EventArgs e)
        {
            await BaseViewModel.IsConnectedWiFi();

            if (BaseViewModel.IsConnected)
            {
                if (lbl_EditSchedule.Text == null)
                {
                    lbl_CheckEditSchedule.IsVisible = true;
                    lbl_CheckEditSchedule.Text = "Ação cancelada, nenhuma alteração foi efetuada.";

                    return;
                }

                // Start and End are both the date in dat_InfoData, with no time of day. Title is
                // the label that OnEntryModify fills from the entry; Description is
                // DescScheduleForEdit.
                ScheduleRenderTalmenex schedule = new ScheduleRenderTalmenex
                {
                    Id = IdSchedule_ForEdit,
                    Start = (DateTimeOffset)dat_InfoData.Date,
                    End = (DateTimeOffset)dat_InfoData.Date,
                    IsAllDay = allDaySchedulePlus_ForEdit ?? false,
                    Title = lbl_EditSchedule.Text,
                    IsPrivate = false,
                    Description = DescScheduleForEdit,
                };

                // The edit fields are cleared only when the description editor was open; a save
                // without it keeps them.
                if (lbl_DescriptionEditSchedule.IsVisible == true && entry_EditSchedule.IsVisible == true)
                {
                    lbl_CheckEditSchedule.IsVisible = false;

                    entry_TitleSchedule.Text = null;
                    entry_DateSchedule.Date = null;
                    sw_AllDay.IsToggled = false;

                    allDaySchedulePlus_ForEdit = null;
                    titleSchedule_ForEdit = null;
                    DateScheduledForEdit = null;
                    DescScheduleForEdit = null;

                    var data = dat_InfoData.Date;

                    var listSchedulesRegisteredbyDatesTemp = await BaseViewModel.SellaNex.Event().ListarEventosPorData(data, data);

                    var listTasksBrateRen_temp = await BaseViewModel.SellaNex.Task().ListarTarefa(data, data);

                    ResumoDoDia.UpdateResumo(listSchedulesRegisteredbyDatesTemp, listTasksBrateRen_temp, data);
                }

                // Runs in both online cases, after the optional reset above.
                await ResumoDoDia.EditSchedule(schedule);

                await Task.Delay(100);
            }
            else
            {
                btn_CheckTask.IsVisible = false;

                entry_EditSchedule.IsVisible = false;
                entry_EditSchedule.HeightRequest = 30;

                lbl_EditSchedule.HeightRequest = 40;
                lbl_EditSchedule.IsVisible = true;

                frm_DescriptionEditSchedule.IsVisible = false;


                UserDialogs.Instance.Toast(new ToastConfig("Sem conexão com a internet. Não é possível salvar o evento.")
                {
                    Duration = TimeSpan.FromSeconds(4),
                    Position = ToastPosition.Bottom,
                    Icon = "ic_wifi_off_close.png",
                    BackgroundColor = System.Drawing.Color.DarkRed,
                    MessageTextColor = System.Drawing.Color.White,
                });

                await Task.Delay(100);

                frm_CalendarioEditScheduleClosed.IsVisible = false;

                // The title of the details popup takes the label text, so after an offline save
                // attempt it shows the typed text even though nothing was saved.
                lbl_PopupCalendarioDetalhesTitle.Text = lbl_EditSchedule.Text;

                frm_CalendarioDetalles.IsVisible = true;
            }
        }

        /// <summary>
        /// Clears the edit flag and calls ResumoDoDia.DeleteSchedule with no arguments.
        /// </summary>
        private async void OnCheckedCancelarCalendarioEditTapped(object sender, EventArgs e)
        {
            IsClosedEditPopup = false;

            await ResumoDoDia.DeleteSchedule();
        }

        /// <summary>
        /// After 100 ms, copies the entry text into lbl_EditSchedule and DescScheduleForEdit. Text
        /// over 100 characters loses its last character. Setting Text raises TextChanged again, so
        /// a 105-character paste is trimmed one character per pass until it reaches 100. When the
        /// entry text is null, DescScheduleForEdit takes the label's current text instead.
        /// </summary>
        private async void OnEntryModify(object sender, TextChangedEventArgs e)
        {
            await Task.Delay(100);
            {

                int maxLength = 100;

                if (entry_EditSchedule.Text != null)
                {
                    int currentLength = entry_EditSchedule.Text.Length;

                    lbl_EditSchedule.Text = entry_EditSchedule.Text;

                    if (currentLength > maxLength)
                    {
                        string entryQtt = entry_EditSchedule.Text.Substring(0, entry_EditSchedule.Text.Length - 1);
                        entry_EditSchedule.Text = entryQtt;
                    }
                }

                DescScheduleForEdit = lbl_EditSchedule.Text;
            }
        }
        #endregion

        #region Message Require Fields

        /// <summary>
        /// async void, so callers go on without waiting. It sets the title placeholder colour to
        /// DarkGray and writes the end time back to itself, then does the same again 2.5 seconds
        /// later.
        /// </summary>
        private async void eventTitleAlert()
        {
            entry_TitleSchedule.PlaceholderColor = Color.DarkGray;
            entry_EndTime.Time = entry_EndTime.Time;

            await Task.Delay(2500);

            entry_TitleSchedule.PlaceholderColor = Color.DarkGray;
            entry_EndTime.Time = entry_EndTime.Time;

        }
        #endregion
    }
}
