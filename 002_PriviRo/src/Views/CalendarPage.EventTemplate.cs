/*
 * Builds, in code, the item template for calendar events. Each event becomes a grid with its title
 * and system name, customer name and description stacked in the left column, plus an icon button
 * on the right. Tapping the grid runs the page's EditCommand and the button runs
 * DeleteEventCommand, each receiving the bound event as its parameter. Colors, button style and
 * font family are read from application resources by key, so those keys must exist when an item is
 * created.
 */
using Plugin.Permissions;
using System;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace PriviRo.Views
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class CalendarPage : ContentPage
    {
        /// <summary>
        /// The factory lambda runs once for each realized item, so every event gets its own grid,
        /// labels and gesture.
        /// </summary>
        DataTemplate LoadDataTemplate() =>
            new DataTemplate(() =>
            {
                var grid = new Grid { Padding = new Thickness(10, 5), Margin = new Thickness(0, 0, 0, 5), BackgroundColor = (Color)Application.Current.Resources["GridBgColor"] };
                // The star column takes whatever width is left, and the two fixed 50-unit columns
                // follow it. Only the last one is filled, so the button sits at the right edge
                // with an empty 50-unit gap before it. No rows are declared, so the grid creates
                // rows for indexes 0 to 2 from the children.
                grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(50) });
                grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(50) });

                //Add title and customer fullname
                var editGesture = new TapGestureRecognizer();
                // The source is set explicitly because the template's binding context is the event
                // item, while the command is reached from ThisCalendarPage.
                editGesture.SetBinding(TapGestureRecognizer.CommandProperty, new Binding("EditCommand", source: ThisCalendarPage));
                // "." binds the parameter to the event item itself.
                editGesture.SetBinding(TapGestureRecognizer.CommandParameterProperty, new Binding("."));
                grid.GestureRecognizers.Add(editGesture);

                var titleSpan = new Span();
                titleSpan.SetBinding(Span.TextProperty, "Title");
                var systemNameSpan = new Span();
                // A dotted path reads Name from the item's System property.
                systemNameSpan.SetBinding(Span.TextProperty, "System.Name");
                // The spans render as "Title [SystemName]".
                var title = new Label
                {
                    TextColor = (Color)Application.Current.Resources["SecondaryTxtColor"],
                    FontAttributes = FontAttributes.Bold,
                    FontSize = Device.GetNamedSize(NamedSize.Small, typeof(Label)),
                    FormattedText = new FormattedString
                    {
                        Spans =
                        {
                            titleSpan,
                            new Span { Text = " [" },
                            systemNameSpan,
                            new Span { Text = "]" }
                        }
                    }
                };
                Grid.SetRow(title, 0);
                grid.Children.Add(title);

                // Tail truncation cuts long names with an ellipsis at the end.
                var customerFullname = new Label
                {
                    LineBreakMode = LineBreakMode.TailTruncation,
                    TextColor = (Color)Application.Current.Resources["SecondaryTxtColor"],
                    FontSize = Device.GetNamedSize(NamedSize.Small, typeof(Label))
                };
                Grid.SetRow(customerFullname, 1);
                customerFullname.SetBinding(Label.TextProperty, "CustomerFullname");
                grid.Children.Add(customerFullname);

                //Adding details
                var details = new Label
                {
                    LineBreakMode = LineBreakMode.TailTruncation,
                    TextColor = (Color)Application.Current.Resources["ContrastTxtColor"],
                    FontSize = Device.GetNamedSize(NamedSize.Small, typeof(Label))
                };
                Grid.SetRow(details, 2);
                details.SetBinding(Label.TextProperty, "Description");
                grid.Children.Add(details);


                //Add delete button
                var removeEvent = new Button
                {
                    VerticalOptions = LayoutOptions.Start,
                    Padding = new Thickness(0),
                    Margin = new Thickness(0),
                    Style = (Style)Application.Current.Resources["DefaultButtonStyle"],
                    FontAttributes = FontAttributes.None,
                    Text = "\uF1C0",
                    FontSize = 24,
                    FontFamily = (OnPlatform<string>)App.Current.Resources["MaterialFontFamily"]
                };
                Grid.SetColumn(removeEvent, 2);
                // Spanning all three rows with VerticalOptions Start keeps the button top-aligned
                // beside the whole text block.
                Grid.SetRowSpan(removeEvent, 3);
                removeEvent.SetBinding(Button.CommandProperty, new Binding("DeleteEventCommand", source: ThisCalendarPage));
                removeEvent.SetBinding(Button.CommandParameterProperty, new Binding("."));
                grid.Children.Add(removeEvent);

                return grid;
            });
    }
}
