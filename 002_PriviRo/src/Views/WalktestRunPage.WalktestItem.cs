/*
 * Builds, in code, the row view for one walk-test point: a swipe view whose left actions mark the
 * point as tested or untested, over a grid with a coloured state bar, a name and zone header, a
 * status or test-time line, output and LED switches with tap buttons laid over them, and a busy
 * overlay. Bindings without an explicit source resolve against the point the row is bound to.
 * Bindings sourced from the page reach the page's binding context and pass the point in as the
 * command parameter. Every style value comes through FindStaticResource, which checks the page's
 * resources before the application's.
 */
using System;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace PriviRo.Views
{
    public partial class WalktestRunPage : ContentPage
    {
        /// <summary>
        /// Returns a SwipeView typed as object. Resource values are read once here, so later
        /// changes to either resource dictionary do not reach a row that is already built.
        /// </summary>
        private object CreateWalktestItemView()
        {
            var invertBool = (IValueConverter)FindStaticResource("InvertBool");
            var contrastTxtColor = (Color)FindStaticResource("ContrastTxtColor");

            // Local factory for the content of both swipe actions; the 20-unit horizontal margin
            // widens the area around the glyph.
            Label CreateSwipeLabel(string glyph) => new Label
            {
                Margin = new Thickness(20, 0),
                VerticalTextAlignment = TextAlignment.Center,
                HorizontalTextAlignment = TextAlignment.Center,
                Text = glyph,
                TextColor = contrastTxtColor,
                FontFamily = (OnPlatform<string>)FindStaticResource("MaterialFontFamily"),
                FontSize = 18
            };

            // Shorthands for the MultiTrigger and DataTrigger parts below: When(path, value) holds
            // while the bound property equals value, and Set(...) is applied while its trigger
            // holds.
            BindingCondition When(string path, bool value) =>
                new BindingCondition { Binding = new Binding(path), Value = value };

            Setter Set(BindableProperty property, object value) =>
                new Setter { Property = property, Value = value };

            // Swipe actions
            var testedItem = new SwipeItemView { BackgroundColor = Color.Green, Content = CreateSwipeLabel("\uFE6E") };
            // The two swipe actions have opposite visibility on TestDone, so only one of them is
            // offered at a time: this one while the point is untested.
            testedItem.SetBinding(VisualElement.IsVisibleProperty, new Binding("TestDone", converter: invertBool));
            // The command is taken from the page's binding context, not from the point, because
            // the row inherits the point as its context; Binding(".") then hands the point itself
            // to that command.
            testedItem.SetBinding(SwipeItemView.CommandProperty, new Binding("BindingContext.TestedCommand", source: this));
            testedItem.SetBinding(SwipeItemView.CommandParameterProperty, new Binding("."));

            var untestItem = new SwipeItemView { BackgroundColor = Color.Orange, Content = CreateSwipeLabel("數") };
            untestItem.SetBinding(VisualElement.IsVisibleProperty, new Binding("TestDone"));
            untestItem.SetBinding(SwipeItemView.CommandProperty, new Binding("BindingContext.UntestCommand", source: this));
            untestItem.SetBinding(SwipeItemView.CommandParameterProperty, new Binding("."));

            // Four columns: a 5-unit state bar, the text area taking the remaining width, then two
            // 50-unit columns for the output and LED controls. Both rows size to their content.
            var grid = new Grid
            {
                Padding = new Thickness(5, 10, 5, 10),
                BackgroundColor = (Color)FindStaticResource("GridBgColor"),
                RowDefinitions =
                {
                    new RowDefinition { Height = GridLength.Auto },
                    new RowDefinition { Height = GridLength.Auto }
                },
                ColumnDefinitions =
                {
                    new ColumnDefinition { Width = new GridLength(5) },
                    new ColumnDefinition { Width = GridLength.Star },
                    new ColumnDefinition { Width = new GridLength(50) },
                    new ColumnDefinition { Width = new GridLength(50) }
                }
            };

            // State bar
            var stateBar = new BoxView();
            Grid.SetColumn(stateBar, 0);
            // Spanning both rows turns the BoxView into a full-height coloured strip beside the
            // text.
            Grid.SetRowSpan(stateBar, 2);
            stateBar.SetBinding(BoxView.ColorProperty, "WTState");
            grid.Children.Add(stateBar);

            // Header: type icon, name and zone
            var header = new StackLayout { Orientation = StackOrientation.Horizontal };
            Grid.SetRow(header, 0);
            Grid.SetColumn(header, 1);

            var typeIcon = new Label
            {
                VerticalTextAlignment = TextAlignment.End,
                HorizontalTextAlignment = TextAlignment.Center,
                FontSize = 30,
                FontFamily = (OnPlatform<string>)FindStaticResource("TalmenexFontFamily"),
                TextColor = (Color)FindStaticResource("AlternativeTxtColor")
            };
            // The PointToIcon converter turns the point's Type into text, drawn with the icon font
            // set just above.
            typeIcon.SetBinding(Label.TextProperty, new Binding("Type", converter: (IValueConverter)FindStaticResource("PointToIcon")));
            header.Children.Add(typeIcon);

            var nameLabel = new Label
            {
                LineBreakMode = LineBreakMode.TailTruncation,
                VerticalTextAlignment = TextAlignment.Center,
                FontSize = Device.GetNamedSize(NamedSize.Medium, typeof(Label)),
                TextColor = contrastTxtColor
            };
            nameLabel.SetBinding(Label.TextProperty, "Name");
            header.Children.Add(nameLabel);

            // The spans concatenate, so a ParentZone of "Hall" shows as "(Hall)".
            var zoneText = new FormattedString();
            zoneText.Spans.Add(new Span { Text = "(" });
            var zoneSpan = new Span();
            zoneSpan.SetBinding(Span.TextProperty, "ParentZone");
            zoneText.Spans.Add(zoneSpan);
            zoneText.Spans.Add(new Span { Text = ")" });

            var zoneLabel = new Label
            {
                LineBreakMode = LineBreakMode.TailTruncation,
                VerticalTextAlignment = TextAlignment.Center,
                TextColor = contrastTxtColor,
                FormattedText = zoneText
            };
            // The zone appears only after the test; before it, the header shows just the icon and
            // name.
            zoneLabel.SetBinding(VisualElement.IsVisibleProperty, "TestDone");
            header.Children.Add(zoneLabel);
            grid.Children.Add(header);

            // Current state, shown until the point is tested
            var stateLabel = new Label { VerticalTextAlignment = TextAlignment.End };
            // This label and the test-time label share row 1 of column 1 and have opposite
            // visibility on TestDone, so only one occupies the cell.
            Grid.SetRow(stateLabel, 1);
            Grid.SetColumn(stateLabel, 1);
            stateLabel.SetBinding(VisualElement.IsVisibleProperty, new Binding("TestDone", converter: invertBool));
            // Text and colour come from separate converters on the same CurrentState value, so the
            // wording and colour change together.
            stateLabel.SetBinding(Label.TextProperty, new Binding("CurrentState", converter: (IValueConverter)FindStaticResource("StatusToLabel")));
            stateLabel.SetBinding(Label.TextColorProperty, new Binding("CurrentState", converter: (IValueConverter)FindStaticResource("StatusToColor")));
            grid.Children.Add(stateLabel);

            // Test time, shown once the point is tested
            var testTimeLabel = new Label
            {
                VerticalTextAlignment = TextAlignment.End,
                TextColor = (Color)FindStaticResource("SecondaryTxtColor")
            };
            Grid.SetRow(testTimeLabel, 1);
            Grid.SetColumn(testTimeLabel, 1);
            testTimeLabel.SetBinding(VisualElement.IsVisibleProperty, "TestDone");
            testTimeLabel.SetBinding(Label.TextProperty, "TestDateTime");
            grid.Children.Add(testTimeLabel);

            // Output switch
            var outputSwitch = new Switch
            {
                IsVisible = false,
                IsEnabled = false,
                HorizontalOptions = LayoutOptions.Center,
                Style = (Style)FindStaticResource("AccentSwitchStyle")
            };
            Grid.SetRow(outputSwitch, 0);
            Grid.SetColumn(outputSwitch, 2);
            Grid.SetRowSpan(outputSwitch, 2);
            outputSwitch.SetBinding(Switch.IsToggledProperty, "OutputOn");
            // All three conditions must hold together: no output reset, point not yet tested, and
            // the point has an output. When any stops holding, IsVisible returns to the false set
            // above.
            outputSwitch.Triggers.Add(new MultiTrigger(typeof(Switch))
            {
                Conditions = { When("OutputReset", false), When("TestDone", false), When("HasOutput", true) },
                Setters = { Set(VisualElement.IsVisibleProperty, true) }
            });
            grid.Children.Add(outputSwitch);

            // Button that switches the output on
            var outputOnButton = new Button
            {
                IsVisible = false,
                IsEnabled = false,
                Text = "",
                BackgroundColor = Color.Transparent
            };
            Grid.SetRow(outputOnButton, 0);
            Grid.SetColumn(outputOnButton, 2);
            Grid.SetRowSpan(outputOnButton, 2);
            // This command is bound on the point itself, unlike the off command, which comes from
            // the page's context.
            outputOnButton.SetBinding(Button.CommandProperty, "OutputOnCommand");
            // The on and off buttons share three conditions and differ only in OutputTested (false
            // here, true for the off button), so at most one of them is visible over the switch at
            // a time.
            outputOnButton.Triggers.Add(new MultiTrigger(typeof(Button))
            {
                Conditions = { When("OutputReset", false), When("OutputTested", false), When("TestDone", false), When("HasOutput", true) },
                Setters = { Set(VisualElement.IsVisibleProperty, true), Set(VisualElement.IsEnabledProperty, true) }
            });
            grid.Children.Add(outputOnButton);

            // Button that switches the output off
            var outputOffButton = new Button
            {
                IsVisible = false,
                IsEnabled = true,
                Text = "",
                BackgroundColor = Color.Transparent
            };
            Grid.SetRow(outputOffButton, 0);
            Grid.SetColumn(outputOffButton, 2);
            Grid.SetRowSpan(outputOffButton, 2);
            // Bound to the page's context with the point as parameter, the same pattern as the
            // swipe actions.
            outputOffButton.SetBinding(Button.CommandProperty, new Binding("BindingContext.OutputOffCommand", source: this));
            outputOffButton.SetBinding(Button.CommandParameterProperty, new Binding("."));
            outputOffButton.Triggers.Add(new MultiTrigger(typeof(Button))
            {
                Conditions = { When("OutputReset", false), When("OutputTested", true), When("TestDone", false), When("HasOutput", true) },
                Setters = { Set(VisualElement.IsVisibleProperty, true), Set(VisualElement.IsEnabledProperty, true) }
            });
            grid.Children.Add(outputOffButton);

            // LED switch and the button that toggles it
            var ledSwitch = new Switch
            {
                IsEnabled = false,
                HorizontalOptions = LayoutOptions.Center,
                Style = (Style)FindStaticResource("AccentSwitchStyle")
            };
            Grid.SetRow(ledSwitch, 0);
            Grid.SetColumn(ledSwitch, 3);
            Grid.SetRowSpan(ledSwitch, 2);
            // Both LED controls are hidden once TestDone is true, leaving column 3 empty for a
            // tested point.
            ledSwitch.SetBinding(VisualElement.IsVisibleProperty, new Binding("TestDone", converter: invertBool));
            ledSwitch.SetBinding(Switch.IsToggledProperty, "RT_LedOn");
            grid.Children.Add(ledSwitch);

            var ledButton = new Button
            {
                Text = "",
                BackgroundColor = Color.Transparent
            };
            Grid.SetRow(ledButton, 0);
            Grid.SetColumn(ledButton, 3);
            Grid.SetRowSpan(ledButton, 2);
            ledButton.SetBinding(VisualElement.IsVisibleProperty, new Binding("TestDone", converter: invertBool));
            ledButton.SetBinding(Button.CommandProperty, "ChangeLEDCommand");
            grid.Children.Add(ledButton);

            // Busy overlay
            var busyIndicator = new ActivityIndicator
            {
                Color = (Color)FindStaticResource("AppColor"),
                IsRunning = false,
                VerticalOptions = LayoutOptions.CenterAndExpand,
                HorizontalOptions = LayoutOptions.CenterAndExpand
            };
            // Two separate triggers, so the indicator runs while IsBusy is true or while
            // WaitingForOutputTested is true.
            busyIndicator.Triggers.Add(new DataTrigger(typeof(ActivityIndicator))
            {
                Binding = new Binding("IsBusy"),
                Value = true,
                Setters = { Set(ActivityIndicator.IsRunningProperty, true) }
            });
            busyIndicator.Triggers.Add(new DataTrigger(typeof(ActivityIndicator))
            {
                Binding = new Binding("WaitingForOutputTested"),
                Value = true,
                Setters = { Set(ActivityIndicator.IsRunningProperty, true) }
            });

            // Starts hidden and disabled. It is added to the grid last, so when the triggers show
            // it, it lies over both control columns and takes the taps that would otherwise reach
            // the output and LED buttons.
            var busyOverlay = new ContentView
            {
                Padding = new Thickness(0),
                Margin = new Thickness(0),
                IsVisible = false,
                IsEnabled = false,
                BackgroundColor = (Color)FindStaticResource("LoadingBgColor")
            };
            // No row is set, so it starts in row 0, and the two-row span then covers the full
            // height of columns 2 and 3.
            Grid.SetColumn(busyOverlay, 2);
            Grid.SetColumnSpan(busyOverlay, 2);
            Grid.SetRowSpan(busyOverlay, 2);
            busyOverlay.Triggers.Add(new DataTrigger(typeof(ContentView))
            {
                Binding = new Binding("IsBusy"),
                Value = true,
                Setters = { Set(VisualElement.IsVisibleProperty, true), Set(VisualElement.IsEnabledProperty, true) }
            });
            // Mirrors the indicator's triggers, so the overlay is shown and enabled in exactly the
            // states where its spinner runs.
            busyOverlay.Triggers.Add(new DataTrigger(typeof(ContentView))
            {
                Binding = new Binding("WaitingForOutputTested"),
                Value = true,
                Setters = { Set(VisualElement.IsVisibleProperty, true), Set(VisualElement.IsEnabledProperty, true) }
            });
            busyOverlay.Content = busyIndicator;
            grid.Children.Add(busyOverlay);

            // Only left swipe items are set, so the actions appear only when swiping from the left
            // edge; their visibility bindings leave a single action in the list.
            return new SwipeView
            {
                LeftItems = new SwipeItems { testedItem, untestItem },
                Content = grid
            };
        }

        /// <summary>
        /// A key on the page's own Resources wins over the same key in the application's resources.
        /// A key absent from both makes the application dictionary's indexer throw, so every key
        /// used above must exist in one of the two.
        /// </summary>
        private object FindStaticResource(string key)
        {
            if (Resources.TryGetValue(key, out var value))
                return value;
            return Application.Current.Resources[key];
        }
    }
}
