/*
 * Builds, in code, the row view for one document in the test reports list. Each row is a grid
 * whose labels bind to the item's Description, CreatedAt, StartDate and EndDate. Its button runs
 * the page view model's DownloadChecklistCommand with the item as parameter. Colors, converter,
 * font and style come through FindResource, so those keys must exist in the page or application
 * resources.
 */
using PriviRo.ViewModels;
using SellaNex.Data;
using SkiaSharp;
using SkiaSharp.Views.Forms;
using System.Collections.Specialized;
using Xamarin.Essentials;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace PriviRo.Views
{
    public partial class TestReportsPage : ContentPage
    {
        /// <summary>
        /// Checks the page's own dictionary first, so a page-level key shadows an application one.
        /// A key found in neither falls through to the application indexer, which throws.
        /// </summary>
        private object FindResource(string key)
        {
            if (Resources != null && Resources.TryGetValue(key, out var value))
                return value;
            return Application.Current.Resources[key];
        }

        private View CreateDocumentItemView()
        {
            var grid = new Grid
            {
                Padding = new Thickness(5, 10, 5, 10),
                BackgroundColor = (Color)FindResource("GridBgColor")
            };
            grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            // Column 0 takes the remaining width, column 1 sizes to the date labels, and column 2
            // is fixed at 50 for the button.
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Star });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(50) });

            // Tail truncation keeps a long description inside the star column instead of crowding
            // the dates.
            var descriptionLabel = new Label
            {
                LineBreakMode = LineBreakMode.TailTruncation,
                FontSize = Device.GetNamedSize(NamedSize.Medium, typeof(Label)),
                TextColor = (Color)FindResource("ContrastTxtColor")
            };
            descriptionLabel.SetBinding(Label.TextProperty, "Description");
            grid.Children.Add(descriptionLabel, 0, 0);

            var createdAtLabel = new Label
            {
                FontSize = Device.GetNamedSize(NamedSize.Small, typeof(Label)),
                TextColor = (Color)FindResource("SecondaryTxtColor")
            };
            createdAtLabel.SetBinding(Label.TextProperty, "CreatedAt");
            grid.Children.Add(createdAtLabel, 0, 1);

            var startDateLabel = new Label
            {
                FontSize = Device.GetNamedSize(NamedSize.Small, typeof(Label)),
                TextColor = (Color)FindResource("SecondaryTxtColor")
            };
            startDateLabel.SetBinding(Label.TextProperty, new Binding("StartDate", converter: (IValueConverter)FindResource("DateToShortStr")));
            grid.Children.Add(startDateLabel, 1, 0);

            var endDateLabel = new Label
            {
                FontSize = Device.GetNamedSize(NamedSize.Small, typeof(Label)),
                TextColor = (Color)FindResource("SecondaryTxtColor")
            };
            endDateLabel.SetBinding(Label.TextProperty, new Binding("EndDate", converter: (IValueConverter)FindResource("DateToShortStr")));
            grid.Children.Add(endDateLabel, 1, 1);

            var downloadButton = new Button
            {
                HeightRequest = 40,
                HorizontalOptions = LayoutOptions.Center,
                VerticalOptions = LayoutOptions.Center,
                Padding = new Thickness(0),
                Margin = new Thickness(5, 0, 5, 0),
                FontFamily = (OnPlatform<string>)FindResource("MaterialFontFamily"),
                Text = "\uF1DA",
                FontSize = 30
            };
            // The source is the page, not the row, because the row's BindingContext is the
            // document item. The path reaches the page's view model, and the parameter binding
            // below passes the item itself.
            downloadButton.SetBinding(Button.CommandProperty, new Binding("BindingContext.DownloadChecklistCommand", source: this));
            downloadButton.SetBinding(Button.CommandParameterProperty, new Binding("."));
            downloadButton.Style = (Style)FindResource("DefaultButtonStyle");
            // Set locally so it takes precedence over any FontAttributes from DefaultButtonStyle.
            downloadButton.FontAttributes = FontAttributes.None;
            Grid.SetColumn(downloadButton, 2);
            // The button sits in column 2, in row 0 by default, and spans both rows so it stays
            // beside both text lines.
            Grid.SetRowSpan(downloadButton, 2);
            grid.Children.Add(downloadButton);

            return grid;
        }
    }
}
