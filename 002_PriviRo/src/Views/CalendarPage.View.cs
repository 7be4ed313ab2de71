/*
 * Builds the page in code: bound toolbar buttons, themed bound calendar, second-row view, busy
 * overlay.
 */
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using Xamarin.Plugin.Calendar.Controls;
using PriviRo.Extensions;

namespace PriviRo.Views
{
    public partial class CalendarPage : ContentPage
    {
        CalendarPage ThisCalendarPage;

        private void InitializeComponent()
        {
            ThisCalendarPage = this;

            Title = (string)((IMarkupExtension)new TranslateExtension { Text = "Calendar" }).ProvideValue(null);

            BackgroundColor = (Color)Application.Current.Resources["NavbarBgColor"];

            FontImageSource icon = new FontImageSource{
                FontFamily = (OnPlatform<string>)Application.Current.Resources["MaterialFontFamily"],
                Glyph = "\uF450"
            };
            ToolbarItem refreshBtn = new ToolbarItem{
                IconImageSource = icon
            };
            refreshBtn.SetBinding(MenuItem.CommandProperty, "RefreshCommand");

            ToolbarItems.Add(refreshBtn);

            ToolbarItem addBtn = new ToolbarItem{
                IconImageSource = new FontImageSource{ FontFamily = icon.FontFamily, Glyph = "\uF415" }
            };
            addBtn.SetBinding(MenuItem.CommandProperty, "AddCommand");

            ToolbarItems.Add(addBtn);

            Calendar calendar = new Calendar {
                VerticalOptions = LayoutOptions.FillAndExpand,
                HorizontalOptions = LayoutOptions.FillAndExpand,
                Padding = new Thickness(10, 5),
                MonthLabelColor = (Color)Application.Current.Resources["ContrastTxtColor"],
                YearLabelColor = (Color)Application.Current.Resources["AppColor"],
                SelectedDateColor = (Color)Application.Current.Resources["ContrastTxtColor"],
                SelectedDayBackgroundColor = (Color)Application.Current.Resources["AppColor"],
                DaysTitleColor = (Color)Application.Current.Resources["SecondaryTxtColor"],
                ArrowsColor = (Color)Application.Current.Resources["AppAccentColor"],
                OtherMonthDayColor = (Color)Application.Current.Resources["AlternativeTxtColor"],
                DeselectedDayTextColor = (Color)Application.Current.Resources["ContrastTxtColor"],
                TodayOutlineColor = (Color)Application.Current.Resources["AppAccentColor"],
                EventIndicatorColor = (Color)Application.Current.Resources["AppColor"],
                EventIndicatorSelectedColor = (Color)Application.Current.Resources["AppAccentColor"],
                EventIndicatorTextColor = (Color)Application.Current.Resources["ContrastTxtColor"],
                SelectedDayTextColor = (Color)Application.Current.Resources["ContrastTxtColor"],
                EventIndicatorSelectedTextColor = (Color)Application.Current.Resources["ContrastTxtColor"],

                HeaderSectionTemplate = new DataTemplate(() => {
                    return LoadMonthHeaderTemplate();
                }),

                EventTemplate = new DataTemplate(() => {
                    return LoadDataTemplate().CreateContent();
                })
            };
            calendar.SetBinding(Calendar.EventsProperty, "Events");
            calendar.SetBinding(Calendar.SelectedDateProperty, "CurrentDate");
            calendar.SetBinding(Calendar.DaysTitleMaximumLengthProperty, "DaysTitleMaximumLength", BindingMode.OneWay);
            calendar.SetBinding(Calendar.CultureProperty, "CurrentCulture", BindingMode.OneWay);

            Frame myFrame = new Frame{
                BackgroundColor = (Color)Application.Current.Resources["PrimaryBgColor"],
                Margin = new Thickness(10),
                Padding = new Thickness(0),
                Content = calendar
            };

            Grid myGrid = new Grid();
            myGrid.Children.Add(myFrame);
            myGrid.Children.Add(CreateAgendaView(), 0, 1);
            
            //Loading Page Indicator:
            ContentView loadingPageIndicator = new ContentView();
            loadingPageIndicator.SetBinding(IsVisibleProperty, "IsBusy");
            loadingPageIndicator.SetBinding(IsEnabledProperty, "IsBusy");
            loadingPageIndicator.BackgroundColor = (Color)Application.Current.Resources["LoadingBgColor"];

            ActivityIndicator loadingPage = new ActivityIndicator{
                VerticalOptions = LayoutOptions.CenterAndExpand,
                HorizontalOptions = LayoutOptions.CenterAndExpand,
                Style = (Style)Application.Current.Resources["DefaultActivityIndicatoryStyle"]
            };
            loadingPage.SetBinding(ActivityIndicator.IsRunningProperty, "IsBusy");
            loadingPageIndicator.Content = loadingPage;
            myGrid.Children.Add(loadingPageIndicator);
            
            Content = myGrid;              
        }
        
    }
}
