/*
 * Builds, in code, the view for one customer entry on the customer detail page. It shows name,
 * serial number and enroll date, a strip of four counter badges, and an unbind icon.
 * CreateCustomerItemView lays out the root grid and hands each badge to CreateBadge. Both read
 * colors, fonts and a converter through FindResource. Text and counters bind to the view's
 * BindingContext, while the unbind tap binds its command to the page and passes the item itself.
 */
using PriviRo.Controls;
using PriviRo.Extensions;
using Microsoft.AppCenter.Analytics;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace PriviRo.Views
{
    [XamlFilePath("Views/CustomerDetailPage.xaml")]
    public partial class CustomerDetailPage : ContentPage
    {
        public CustomerDetailPage()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Looks in the page's own resources first, then in the application's. If neither holds the
        /// key, the result is null, and the callers' casts to Color, a struct, then throw
        /// NullReferenceException when unboxing.
        /// </summary>
        private object FindResource(string key)
        {
            if (Resources != null && Resources.TryGetValue(key, out object value))
                return value;
            // TryGetValue always assigns its out value, so a miss here resets value to null even
            // if the page lookup above failed.
            Application.Current.Resources.TryGetValue(key, out value);
            return value;
        }

        private View CreateCustomerItemView()
        {
            // Column 0 takes the remaining width for text, and column 1 is a fixed 40 units wide
            // for the unbind icon.
            var root = new Grid
            {
                Padding = new Thickness(5, 10, 5, 10),
                BackgroundColor = (Color)FindResource("GridBgColor"),
                RowSpacing = 0,
                ColumnSpacing = 2
            };
            // Rows 0 to 2 hold name, serial and enroll date, and row 3 holds the badge strip. Auto
            // height lets each row shrink to its content.
            root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            root.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Star });
            root.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(40) });

            var nameLabel = new Label
            {
                LineBreakMode = LineBreakMode.TailTruncation,
                FontSize = Device.GetNamedSize(NamedSize.Medium, typeof(Label)),
                TextColor = (Color)FindResource("ContrastTxtColor")
            };
            Grid.SetRow(nameLabel, 0);
            Grid.SetColumn(nameLabel, 0);
            nameLabel.SetBinding(Label.TextProperty, "Name");
            root.Children.Add(nameLabel);

            var serialLabel = new Label
            {
                FontSize = Device.GetNamedSize(NamedSize.Micro, typeof(Label)),
                TextColor = (Color)FindResource("ContrastTxtColor")
            };
            Grid.SetRow(serialLabel, 1);
            Grid.SetColumn(serialLabel, 0);
            // The serial label joins a translated prefix, a space and a bound span, so only the
            // last span follows the data.
            var serialValueSpan = new Span();
            serialValueSpan.SetBinding(Span.TextProperty, "SerialNumber");
            var serialText = new FormattedString();
            // ProvideValue is called with no service provider and the result is stored as plain
            // text. The prefix is therefore fixed at build time and is not refreshed later.
            serialText.Spans.Add(new Span { Text = (string)((IMarkupExtension)new TranslateExtension { Text = "SN" }).ProvideValue(null) });
            serialText.Spans.Add(new Span { Text = " " });
            serialText.Spans.Add(serialValueSpan);
            serialLabel.FormattedText = serialText;
            root.Children.Add(serialLabel);

            var enrollLabel = new Label
            {
                FontSize = Device.GetNamedSize(NamedSize.Micro, typeof(Label)),
                TextColor = (Color)FindResource("SecondaryTxtColor")
            };
            Grid.SetRow(enrollLabel, 2);
            Grid.SetColumn(enrollLabel, 0);
            enrollLabel.SetBinding(Label.TextProperty, "EnrollDate");
            root.Children.Add(enrollLabel);

            // This grid sits in row 3 across both root columns. Each badge picks its own column
            // from the index passed to CreateBadge.
            var badgeGrid = new Grid
            {
                ColumnSpacing = 0,
                Scale = 0.92,
                Margin = new Thickness(0, 10, 0, 0),
                Padding = new Thickness(30, 0, 30, 0)
            };
            Grid.SetRow(badgeGrid, 3);
            Grid.SetColumnSpan(badgeGrid, 2);
            badgeGrid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(40) });
            badgeGrid.Children.Add(CreateBadge(0, "\uE800", "AlarmCounter", "AlarmColor"));
            badgeGrid.Children.Add(CreateBadge(1, "\uE812", "FaultCounter", "FaultColor"));
            badgeGrid.Children.Add(CreateBadge(2, "\uE908", "TestCounter", "TestColor"));
            badgeGrid.Children.Add(CreateBadge(3, "\uE810", "MaintenanceCounter", "MaintenanceColor"));
            root.Children.Add(badgeGrid);

            var unbindImage = new Image
            {
                BackgroundColor = (Color)FindResource("SecondaryBgColor"),
                HeightRequest = 30,
                WidthRequest = 30,
                HorizontalOptions = LayoutOptions.Center,
                VerticalOptions = LayoutOptions.Center,
                Margin = new Thickness(5, 0, 5, 0),
                Source = new FontImageSource
                {
                    Size = 30,
                    FontFamily = (OnPlatform<string>)FindResource("MaterialFontFamily"),
                    Glyph = "\uF338",
                    Color = (Color)FindResource("ContrastTxtColor")
                }
            };
            Grid.SetColumn(unbindImage, 1);
            Grid.SetRow(unbindImage, 0);
            // Spanning rows 0 to 2 keeps the icon beside the three text lines, clear of the badge
            // strip below.
            Grid.SetRowSpan(unbindImage, 3);
            var unbindTap = new TapGestureRecognizer();
            // Setting source to the page makes the binding resolve UnbindCommand on the page
            // rather than on the item. The "." path on the next line passes the whole bound item
            // as the command parameter.
            unbindTap.SetBinding(TapGestureRecognizer.CommandProperty, new Binding("UnbindCommand", source: this));
            unbindTap.SetBinding(TapGestureRecognizer.CommandParameterProperty, new Binding("."));
            unbindImage.GestureRecognizers.Add(unbindTap);
            root.Children.Add(unbindImage);

            return root;
        }

        /// <summary>
        /// The same counterPath feeds two bindings: the count shown, and IsActive through the
        /// GreaterThanZero converter resource. So one counter property drives both. The fixed
        /// radius of 40 matches the strip's 40-unit row height.
        /// </summary>
        private BadgeCounter CreateBadge(int column, string icon, string counterPath, string colorKey)
        {
            var badge = new BadgeCounter();
            Grid.SetColumn(badge, column);
            badge.SetValue(BadgeCounter.BadgeIconProperty, icon);
            badge.SetValue(BadgeCounter.BadgeRadiusRequestProperty, 40d);
            badge.SetBinding(BadgeCounter.IsActiveProperty, new Binding(counterPath, converter: (IValueConverter)FindResource("GreaterThanZero")));
            badge.SetBinding(BadgeCounter.LabelCounterProperty, counterPath);
            badge.BadgeColor = (Color)FindResource(colorKey);
            badge.BadgeBorderColor = (Color)FindResource("GridBgColor");
            badge.BadgeLineColor = (Color)FindResource("ContrastTxtColor");
            badge.BadgeFontFamily = (OnPlatform<string>)FindResource("TalmenexFontFamily");
            badge.BadgeInactiveColor = (Color)FindResource("ContrastTxtColor");
            return badge;
        }
    }
}
