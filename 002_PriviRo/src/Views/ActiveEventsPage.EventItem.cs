/*
 * Builds in code the view for one active-event row. It is a four-row grid: a header with a
 * description, an end path and a type icon, then an action strip that shows only when the row is
 * expanded, then a path breadcrumb and a timestamp. Each visual value comes from bindings on the
 * row's BindingContext, so the same construction serves any item. The action labels are the
 * exception: they bind their commands to the page and pass the item as the parameter. Colors and
 * fonts are read through FindResource.
 */
#pragma warning disable 1591

using SellaNex;
using PriviRo.Controls;
using Xamarin.Forms;

namespace PriviRo.Views {
    
    
    /// <summary>
    /// ActiveEventsPage
    /// </summary>
    public partial class ActiveEventsPage : global::Xamarin.Forms.ContentPage {

        private View CreateEventItemView()
        {
            // The four Auto rows hold the header (row 0), the actions strip (row 1), the
            // breadcrumb path (row 2) and the timestamp (row 3), each placed with Grid.SetRow
            // below.
            var root = new Grid
            {
                Padding = new Thickness(5),
                BackgroundColor = FindResource<Color>("GridBgColor"),
                RowSpacing = 0,
                RowDefinitions =
                {
                    new RowDefinition { Height = GridLength.Auto },
                    new RowDefinition { Height = GridLength.Auto },
                    new RowDefinition { Height = GridLength.Auto },
                    new RowDefinition { Height = GridLength.Auto }
                }
            };

            // The star column gives the two text lines all the width left after the fixed 35-unit
            // icon column.
            var header = new Grid
            {
                Margin = new Thickness(0),
                Padding = new Thickness(0),
                RowSpacing = 0,
                ColumnDefinitions =
                {
                    new ColumnDefinition { Width = GridLength.Star },
                    new ColumnDefinition { Width = new GridLength(35) }
                },
                RowDefinitions =
                {
                    new RowDefinition { Height = GridLength.Auto },
                    new RowDefinition { Height = GridLength.Auto }
                }
            };

            var description = new Label
            {
                LineBreakMode = LineBreakMode.TailTruncation,
                FontSize = Device.GetNamedSize(NamedSize.Medium, typeof(Label)),
                TextColor = FindResource<Color>("ContrastTxtColor")
            };
            // Binding paths are resolved against whatever item becomes the row's BindingContext,
            // not against the page.
            description.SetBinding(Label.TextProperty, "Description");
            header.Children.Add(description, 0, 0);

            var endPath = new Label
            {
                LineBreakMode = LineBreakMode.TailTruncation,
                TextColor = FindResource<Color>("AlternativeTxtColor")
            };
            endPath.SetBinding(Label.TextProperty, "EndPathLabel");
            header.Children.Add(endPath, 0, 1);

            // The single-space text keeps the label's height when no trigger matches, so an
            // unknown ObjectType shows a blank icon.
            var icon = new Label
            {
                VerticalTextAlignment = TextAlignment.Center,
                HorizontalTextAlignment = TextAlignment.Center,
                FontSize = 30,
                Text = " ",
                FontFamily = FindResource<string>("TalmenexFontFamily"),
                TextColor = FindResource<Color>("SecondaryTxtColor")
            };
            // Each trigger fires only while ObjectType equals its value; some types share a glyph,
            // such as LOOP and POINT.
            icon.Triggers.Add(ObjectTypeIcon(FireItem.TIMER, "\uE823"));
            icon.Triggers.Add(ObjectTypeIcon(FireItem.ZONE, "\uE928"));
            icon.Triggers.Add(ObjectTypeIcon(FireItem.GROUP, "\uE912"));
            icon.Triggers.Add(ObjectTypeIcon(FireItem.LOOP, "\uE91A"));
            icon.Triggers.Add(ObjectTypeIcon(FireItem.POINT, "\uE91A"));
            icon.Triggers.Add(ObjectTypeIcon(FireItem.IFM4IO, "\uE912"));
            icon.Triggers.Add(ObjectTypeIcon(FireItem.IFM4R, "\uE915"));
            icon.Triggers.Add(ObjectTypeIcon(FireItem.PSU, "\uE920"));
            icon.Triggers.Add(ObjectTypeIcon(FireItem.IFM16IO, "\uE916"));
            icon.Triggers.Add(ObjectTypeIcon(FireItem.DIALER, "\uE90B"));
            icon.Triggers.Add(ObjectTypeIcon(FireItem.EXTINCTION, "\uE910"));
            // Column 1 with a row span of 2 places the icon beside both the description and the
            // end path.
            Grid.SetColumn(icon, 1);
            Grid.SetRowSpan(icon, 2);
            header.Children.Add(icon);

            Grid.SetRow(header, 0);
            root.Children.Add(header);

            var actions = new Grid
            {
                RowSpacing = 0,
                ColumnSpacing = 5,
                Padding = new Thickness(0),
                Margin = new Thickness(0),
                ColumnDefinitions =
                {
                    new ColumnDefinition { Width = GridLength.Star },
                    new ColumnDefinition { Width = new GridLength(40) },
                    new ColumnDefinition { Width = new GridLength(40) },
                    new ColumnDefinition { Width = new GridLength(40) },
                    new ColumnDefinition { Width = new GridLength(40) }
                },
                RowDefinitions =
                {
                    new RowDefinition { Height = GridLength.Auto }
                }
            };
            // The strip's opacity and height come from the item, and IsExpanded drives both
            // IsEnabled and IsVisible, so a collapsed row neither shows its actions nor takes
            // their taps.
            actions.SetBinding(VisualElement.OpacityProperty, "RowOpacity");
            actions.SetBinding(VisualElement.HeightRequestProperty, "RowHeight");
            actions.SetBinding(VisualElement.IsEnabledProperty, "IsExpanded");
            actions.SetBinding(VisualElement.IsVisibleProperty, "IsExpanded");

            var detailPath = new Breadcrumb
            {
                HorizontalOptions = LayoutOptions.Start,
                Padding = new Thickness(0),
                TextColor = FindResource<Color>("SecondaryTxtColor"),
                SeparatorFontFamily = FindResource<string>("MaterialFontFamily")
            };
            // The separator is a glyph, so it is drawn with the MaterialFontFamily set as
            // SeparatorFontFamily.
            detailPath.SetValue(Breadcrumb.SeparatorProperty, "\uF337");
            detailPath.SetBinding(Breadcrumb.SegmentsProperty, "DetailPathSegments");
            Grid.SetColumn(detailPath, 0);
            actions.Children.Add(detailPath);

            // The labels go into the fixed 40-unit columns 2, 3 and 4, to the right of the detail
            // breadcrumb in the star column.
            actions.Children.Add(ActionLabel("CanJumpToMap", "\uF34E", 2, "OpenMapCommand"));
            actions.Children.Add(ActionLabel("CanSnapshot", "\uF567", 3, "RequestSnapshotCommand"));
            actions.Children.Add(ActionLabel("CanJumpTo", "\uF2FD", 4, "OpenDetailCommand"));

            Grid.SetRow(actions, 1);
            root.Children.Add(actions);

            // The End alignment keeps this breadcrumb right-aligned under the action strip, unlike
            // detailPath, which is aligned to Start.
            var path = new Breadcrumb
            {
                HorizontalOptions = LayoutOptions.End,
                TextColor = FindResource<Color>("SecondaryTxtColor"),
                SeparatorFontFamily = FindResource<string>("MaterialFontFamily")
            };
            path.SetValue(Breadcrumb.SeparatorProperty, "\uF337");
            path.SetBinding(Breadcrumb.SegmentsProperty, "PathSegments");
            Grid.SetRow(path, 2);
            root.Children.Add(path);

            var timestamp = new Label
            {
                LineBreakMode = LineBreakMode.TailTruncation,
                HorizontalOptions = LayoutOptions.End,
                TextColor = FindResource<Color>("AlternativeTxtColor")
            };
            timestamp.SetBinding(Label.TextProperty, "Timestamp");
            Grid.SetRow(timestamp, 3);
            root.Children.Add(timestamp);

            return root;
        }

        /// <summary>
        /// Builds a 40-unit square glyph button whose visibility follows the boolean at visiblePath
        /// on the item. A tap runs the page command named by commandPath, with the row item as its
        /// parameter.
        /// </summary>
        private Label ActionLabel(string visiblePath, string glyph, int column, string commandPath)
        {
            var label = new Label
            {
                FontFamily = FindResource<string>("MaterialFontFamily"),
                Text = glyph,
                TextColor = FindResource<Color>("ContrastTxtColor"),
                BackgroundColor = FindResource<Color>("SecondaryBgColor"),
                HeightRequest = 40,
                HorizontalTextAlignment = TextAlignment.Center,
                VerticalTextAlignment = TextAlignment.Center,
                FontSize = 18,
                Margin = new Thickness(0)
            };
            label.SetBinding(VisualElement.IsVisibleProperty, visiblePath);
            Grid.SetColumn(label, column);

            var tap = new TapGestureRecognizer();
            // source: this is needed because the label's BindingContext is the item, which has no
            // command properties. The command is read from the page instead.
            tap.SetBinding(TapGestureRecognizer.CommandProperty, new Binding(commandPath, source: this));
            // The "." path binds the parameter to the BindingContext itself, so the page command
            // receives the whole row item.
            tap.SetBinding(TapGestureRecognizer.CommandParameterProperty, new Binding("."));
            label.GestureRecognizers.Add(tap);

            return label;
        }

        /// <summary>
        /// Builds a trigger that sets a Label's Text to glyph while the bound ObjectType equals
        /// objectType. When the value stops matching, the trigger's setter no longer applies.
        /// </summary>
        private static DataTrigger ObjectTypeIcon(FireItem objectType, string glyph)
        {
            var trigger = new DataTrigger(typeof(Label))
            {
                Binding = new Binding("ObjectType"),
                Value = objectType
            };
            trigger.Setters.Add(new Setter { Property = Label.TextProperty, Value = glyph });
            return trigger;
        }

        /// <summary>
        /// Looks up a resource in the page first and the application second. A value wrapped in
        /// OnPlatform&lt;T&gt; is unwrapped to the current platform's value through its conversion
        /// operator.
        /// </summary>
        private T FindResource<T>(string key)
        {
            // The page's Resources may be null when no page-level dictionary exists, so it is
            // checked before TryGetValue.
            if (Resources != null && Resources.TryGetValue(key, out var value))
                return (T)value;
            // Unlike the page lookup, this indexer has no TryGetValue fallback. A key missing from
            // the application's resources surfaces here, and Application.Current must already be
            // set.
            var appValue = Application.Current.Resources[key];
            // The OnPlatform<T> case is tested first because a direct cast of the wrapper to T
            // would fail. Any other value of the wrong type throws InvalidCastException.
            return appValue is OnPlatform<T> onPlatform ? (T)onPlatform : (T)appValue;
        }
    }
}
#pragma warning restore 1591
