// Stand-in for Xamarin.Plugin.Calendar: the Calendar control (its bindable properties as the app sets and binds them;
// it shows a month header, the days of the shown month that have events, a day picker and the selected day's events
// through EventTemplate; a tap on a day goes to OnDateClicked and DayClicked), EventCollection (day -> that day's events,
// keyed by date), the day-title length enum and the DateTimeEventArgs of a day handler.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows.Input;
using Xamarin.Forms;
using Xamarin.Plugin.Calendar.DateArguments;
using Xamarin.Plugin.Calendar.Models;

namespace Xamarin.Plugin.Calendar
{
	public enum DaysTitleMaxLength { OneChar = 1, TwoChars = 2, ThreeChars = 3 }
}

namespace Xamarin.Plugin.Calendar.DateArguments
{
	public class DateTimeEventArgs : EventArgs
	{
		public DateTimeEventArgs(DateTime dateTime) { DateTime = dateTime; }
		public DateTime DateTime { get; }
	}
}

namespace Xamarin.Plugin.Calendar.Models
{
	public class EventCollection : Dictionary<DateTime, ICollection>
	{
		sealed class DateOnly : IEqualityComparer<DateTime>
		{
			public bool Equals(DateTime x, DateTime y) => x.Date == y.Date;
			public int GetHashCode(DateTime d) => d.Date.GetHashCode();
		}

		public EventCollection() : base(new DateOnly()) { }

		// raised when days are added or removed, so the calendar shows the change
		public event EventHandler CollectionChanged;

		public new void Add(DateTime date, ICollection events) { base.Add(date, events); CollectionChanged?.Invoke(this, EventArgs.Empty); }
		public new bool Remove(DateTime date) { bool r = base.Remove(date); CollectionChanged?.Invoke(this, EventArgs.Empty); return r; }
		public new void Clear() { base.Clear(); CollectionChanged?.Invoke(this, EventArgs.Empty); }
	}
}

namespace Xamarin.Plugin.Calendar.Controls
{
	/// <summary>
	/// Shows a row of buttons only for the days of the shown month that have events, then a date
	/// picker and the selected day's event list. The plugin's control instead draws a full grid of
	/// every day in the month.
	/// </summary>
	public class Calendar : ContentView
	{
		static BindableProperty P<T>(string name, object def = null, BindingMode mode = BindingMode.OneWay, BindingPropertyChangedDelegate changed = null)
			=> BindableProperty.Create(name, typeof(T), typeof(Calendar), def, mode, propertyChanged: changed);
		static void Rebuild(BindableObject b, object o, object n) => ((Calendar)b).Build();
		static void Reshow(BindableObject b, object o, object n) => ((Calendar)b).Refresh();

		public static readonly BindableProperty EventsProperty = P<EventCollection>(nameof(Events), changed: (b, o, n) => ((Calendar)b).EventsChanged(o as EventCollection, n as EventCollection));
		public static readonly BindableProperty SelectedDateProperty = P<DateTime>(nameof(SelectedDate), DateTime.Today, BindingMode.TwoWay, (b, o, n) => ((Calendar)b).ShowMonth((DateTime)n));
		/// <summary>
		/// DaysTitleMaximumLength and the colour properties below are only stored in this stub: no
		/// view reads them, so setting them changes nothing on screen. The plugin uses them to
		/// paint day titles, day labels and event indicators.
		/// </summary>
		public static readonly BindableProperty DaysTitleMaximumLengthProperty = P<DaysTitleMaxLength>(nameof(DaysTitleMaximumLength), DaysTitleMaxLength.ThreeChars);
		public static readonly BindableProperty CultureProperty = P<CultureInfo>(nameof(Culture), CultureInfo.CurrentCulture, changed: Reshow);
		public static readonly BindableProperty MonthLabelColorProperty = P<Color>(nameof(MonthLabelColor));
		public static readonly BindableProperty YearLabelColorProperty = P<Color>(nameof(YearLabelColor));
		public static readonly BindableProperty SelectedDateColorProperty = P<Color>(nameof(SelectedDateColor));
		public static readonly BindableProperty SelectedDayBackgroundColorProperty = P<Color>(nameof(SelectedDayBackgroundColor));
		public static readonly BindableProperty SelectedDayTextColorProperty = P<Color>(nameof(SelectedDayTextColor));
		public static readonly BindableProperty DaysTitleColorProperty = P<Color>(nameof(DaysTitleColor));
		public static readonly BindableProperty ArrowsColorProperty = P<Color>(nameof(ArrowsColor));
		public static readonly BindableProperty OtherMonthDayColorProperty = P<Color>(nameof(OtherMonthDayColor));
		public static readonly BindableProperty DeselectedDayTextColorProperty = P<Color>(nameof(DeselectedDayTextColor));
		public static readonly BindableProperty TodayOutlineColorProperty = P<Color>(nameof(TodayOutlineColor));
		public static readonly BindableProperty EventIndicatorColorProperty = P<Color>(nameof(EventIndicatorColor));
		public static readonly BindableProperty EventIndicatorSelectedColorProperty = P<Color>(nameof(EventIndicatorSelectedColor));
		public static readonly BindableProperty EventIndicatorTextColorProperty = P<Color>(nameof(EventIndicatorTextColor));
		public static readonly BindableProperty EventIndicatorSelectedTextColorProperty = P<Color>(nameof(EventIndicatorSelectedTextColor));
		public static readonly BindableProperty HeaderSectionTemplateProperty = P<DataTemplate>(nameof(HeaderSectionTemplate), changed: Rebuild);
		public static readonly BindableProperty FooterSectionTemplateProperty = P<DataTemplate>(nameof(FooterSectionTemplate), changed: Rebuild);
		public static readonly BindableProperty EventTemplateProperty = P<DataTemplate>(nameof(EventTemplate), changed: Rebuild);

		public EventCollection Events { get => (EventCollection)GetValue(EventsProperty); set => SetValue(EventsProperty, value); }
		public DateTime SelectedDate { get => (DateTime)GetValue(SelectedDateProperty); set => SetValue(SelectedDateProperty, value); }
		public DaysTitleMaxLength DaysTitleMaximumLength { get => (DaysTitleMaxLength)GetValue(DaysTitleMaximumLengthProperty); set => SetValue(DaysTitleMaximumLengthProperty, value); }
		public CultureInfo Culture { get => (CultureInfo)GetValue(CultureProperty); set => SetValue(CultureProperty, value); }
		public Color MonthLabelColor { get => (Color)GetValue(MonthLabelColorProperty); set => SetValue(MonthLabelColorProperty, value); }
		public Color YearLabelColor { get => (Color)GetValue(YearLabelColorProperty); set => SetValue(YearLabelColorProperty, value); }
		public Color SelectedDateColor { get => (Color)GetValue(SelectedDateColorProperty); set => SetValue(SelectedDateColorProperty, value); }
		public Color SelectedDayBackgroundColor { get => (Color)GetValue(SelectedDayBackgroundColorProperty); set => SetValue(SelectedDayBackgroundColorProperty, value); }
		public Color SelectedDayTextColor { get => (Color)GetValue(SelectedDayTextColorProperty); set => SetValue(SelectedDayTextColorProperty, value); }
		public Color DaysTitleColor { get => (Color)GetValue(DaysTitleColorProperty); set => SetValue(DaysTitleColorProperty, value); }
		public Color ArrowsColor { get => (Color)GetValue(ArrowsColorProperty); set => SetValue(ArrowsColorProperty, value); }
		public Color OtherMonthDayColor { get => (Color)GetValue(OtherMonthDayColorProperty); set => SetValue(OtherMonthDayColorProperty, value); }
		public Color DeselectedDayTextColor { get => (Color)GetValue(DeselectedDayTextColorProperty); set => SetValue(DeselectedDayTextColorProperty, value); }
		public Color TodayOutlineColor { get => (Color)GetValue(TodayOutlineColorProperty); set => SetValue(TodayOutlineColorProperty, value); }
		public Color EventIndicatorColor { get => (Color)GetValue(EventIndicatorColorProperty); set => SetValue(EventIndicatorColorProperty, value); }
		public Color EventIndicatorSelectedColor { get => (Color)GetValue(EventIndicatorSelectedColorProperty); set => SetValue(EventIndicatorSelectedColorProperty, value); }
		public Color EventIndicatorTextColor { get => (Color)GetValue(EventIndicatorTextColorProperty); set => SetValue(EventIndicatorTextColorProperty, value); }
		public Color EventIndicatorSelectedTextColor { get => (Color)GetValue(EventIndicatorSelectedTextColorProperty); set => SetValue(EventIndicatorSelectedTextColorProperty, value); }
		public DataTemplate HeaderSectionTemplate { get => (DataTemplate)GetValue(HeaderSectionTemplateProperty); set => SetValue(HeaderSectionTemplateProperty, value); }
		public DataTemplate FooterSectionTemplate { get => (DataTemplate)GetValue(FooterSectionTemplateProperty); set => SetValue(FooterSectionTemplateProperty, value); }
		public DataTemplate EventTemplate { get => (DataTemplate)GetValue(EventTemplateProperty); set => SetValue(EventTemplateProperty, value); }

		// the month shown (the header's arrows move it) and what the header binds
		DateTime shown = DateTime.Today;
		public ICommand PrevMonthCommand { get; }
		public ICommand NextMonthCommand { get; }
		public string MonthText => shown.ToString("MMMM", Culture ?? CultureInfo.CurrentCulture);
		public int Year => shown.Year;
		public bool ShowMonthPicker => true;

		readonly StackLayout days = new StackLayout { Orientation = StackOrientation.Horizontal };
		readonly DatePicker dayPicker = new DatePicker { StyleId = "calendarDay" };
		readonly CollectionView dayEvents = new CollectionView { EmptyView = "no events" };

		public Calendar()
		{
			PrevMonthCommand = new Command(() => ShowMonth(shown.AddMonths(-1)));
			NextMonthCommand = new Command(() => ShowMonth(shown.AddMonths(1)));
			dayPicker.SetBinding(DatePicker.DateProperty, new Binding(nameof(SelectedDate), BindingMode.TwoWay, source: this));
			Build();
		}

		void Build()
		{
			var header = HeaderSectionTemplate?.CreateContent() as View ?? DefaultHeader();
			header.BindingContext = this;
			var page = new StackLayout { Children = { header, days, dayPicker, dayEvents } };
			if (FooterSectionTemplate?.CreateContent() is View footer) { footer.BindingContext = this; page.Children.Add(footer); }
			dayEvents.ItemTemplate = EventTemplate;
			Content = page;
			Refresh();
		}

		View DefaultHeader()
		{
			var month = new Label();
			month.SetBinding(Label.TextProperty, nameof(MonthText));
			var year = new Label();
			year.SetBinding(Label.TextProperty, nameof(Year));
			var prev = new Button { Text = "<" };
			prev.SetBinding(Button.CommandProperty, nameof(PrevMonthCommand));
			var next = new Button { Text = ">" };
			next.SetBinding(Button.CommandProperty, nameof(NextMonthCommand));
			return new StackLayout { Orientation = StackOrientation.Horizontal, Children = { prev, month, year, next } };
		}

		void ShowMonth(DateTime date)
		{
			shown = new DateTime(date.Year, date.Month, 1);
			OnPropertyChanged(nameof(MonthText));
			OnPropertyChanged(nameof(Year));
			Refresh();
		}

		void EventsChanged(EventCollection o, EventCollection n)
		{
			if (o != null) o.CollectionChanged -= OnEventsChanged;
			if (n != null) n.CollectionChanged += OnEventsChanged;
			Refresh();
		}

		void OnEventsChanged(object sender, EventArgs e) => Refresh();

		// the days of the shown month with events (a tap selects the day) and the selected day's events
		void Refresh()
		{
			days.Children.Clear();
			if (Events == null) { dayEvents.ItemsSource = null; return; }
			days.Children.Add(new Label { Text = "events on:" });
			foreach (var day in Events.Keys.Select(k => k.Date).Where(d => d.Year == shown.Year && d.Month == shown.Month).Distinct().OrderBy(d => d))
			{
				var date = day;
				days.Children.Add(new Button { Text = day.Day.ToString(CultureInfo.InvariantCulture), Command = new Command(() => DayTapped(date)) });
			}
			dayEvents.ItemsSource = Events.TryGetValue(SelectedDate, out var list) ? list : null;
		}

		// what the agenda (CalendarPage.Agenda.cs) calls: the date shown, the day-tap callback that moves it (else a tap selects the day), the day-tap event and a redraw
		public DateTime Date { get => SelectedDate; set => SelectedDate = value; }
		public Action<DateTime> OnDateClicked { get; set; }
		public event EventHandler<DateTimeEventArgs> DayClicked;
		public void RefreshView() => Refresh();

		void DayTapped(DateTime date)
		{
			if (OnDateClicked != null) OnDateClicked(date); else SelectedDate = date;
			DayClicked?.Invoke(this, new DateTimeEventArgs(date));
		}
	}
}
