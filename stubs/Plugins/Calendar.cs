// Stand-in for Xamarin.Plugin.Calendar: the Calendar control as a property holder (its bindable properties as the
// app sets and binds them), EventCollection (day -> that day's events), the day-title length enum and the
// DateTimeEventArgs of a day handler.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using Xamarin.Forms;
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
	}
}

namespace Xamarin.Plugin.Calendar.Controls
{
	public class Calendar : ContentView
	{
		static BindableProperty P<T>(string name, object def = null, BindingMode mode = BindingMode.OneWay)
			=> BindableProperty.Create(name, typeof(T), typeof(Calendar), def, mode);

		public static readonly BindableProperty EventsProperty = P<EventCollection>(nameof(Events));
		public static readonly BindableProperty SelectedDateProperty = P<DateTime>(nameof(SelectedDate), DateTime.Today, BindingMode.TwoWay);
		public static readonly BindableProperty DaysTitleMaximumLengthProperty = P<DaysTitleMaxLength>(nameof(DaysTitleMaximumLength), DaysTitleMaxLength.ThreeChars);
		public static readonly BindableProperty CultureProperty = P<CultureInfo>(nameof(Culture), CultureInfo.CurrentCulture);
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
		public static readonly BindableProperty HeaderSectionTemplateProperty = P<DataTemplate>(nameof(HeaderSectionTemplate));
		public static readonly BindableProperty FooterSectionTemplateProperty = P<DataTemplate>(nameof(FooterSectionTemplate));
		public static readonly BindableProperty EventTemplateProperty = P<DataTemplate>(nameof(EventTemplate));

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
	}
}
