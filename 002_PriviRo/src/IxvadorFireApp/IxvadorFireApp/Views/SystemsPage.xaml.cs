using SellaNex;
using PriviRo.Controls;
using PriviRo.Core;
using PriviRo.Models;
using PriviRo.ViewModels;
using Xamarin.Essentials;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace PriviRo.Views
{
    /// <summary>
    /// Displays a page showing multiple systems
    /// </summary>
    public partial class SystemsPage : ContentPage
    {
        /// <summary>
        /// Builds the template of a single event tile: an icon spanning two rows,
        /// the amount above and the title below, tappable to select the event
        /// </summary>
        private DataTemplate CreateSystemEventTemplate()
        {
            return new DataTemplate(() =>
            {
                var grid = new Grid
                {
                    Margin = new Thickness(0d, 5d),
                    Padding = new Thickness(0d, 5d),
                    RowSpacing = 0d,
                    ColumnSpacing = 5d
                };
                FlexLayout.SetBasis(grid, new FlexBasis(0.48f, true));
                grid.SetBinding(VisualElement.BackgroundColorProperty, "BgColor");
                grid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(45d) });
                grid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(45d) });
                grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(45d) });
                grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Star });

                var tap = new TapGestureRecognizer();
                tap.SetBinding(TapGestureRecognizer.CommandProperty, new Binding("SelectedEventCommand", source: ThisSystemsPage));
                tap.SetBinding(TapGestureRecognizer.CommandParameterProperty, new Binding("."));
                grid.GestureRecognizers.Add(tap);

                object fontFamily;
                if (!Resources.TryGetValue("TalmenexFontFamily", out fontFamily) && Application.Current != null)
                    Application.Current.Resources.TryGetValue("TalmenexFontFamily", out fontFamily);

                var iconLabel = new Label
                {
                    FontSize = 30d,
                    WidthRequest = 30d,
                    HeightRequest = 30d,
                    HorizontalTextAlignment = TextAlignment.Center,
                    VerticalTextAlignment = TextAlignment.Center,
                    FontFamily = fontFamily as string
                };
                Grid.SetColumn(iconLabel, 0);
                Grid.SetRowSpan(iconLabel, 2);
                iconLabel.SetBinding(Label.TextProperty, "Image");
                iconLabel.SetBinding(Label.TextColorProperty, "TxtColor");
                grid.Children.Add(iconLabel);

                var amountLabel = new Label
                {
                    VerticalOptions = LayoutOptions.End,
                    FontSize = 20d
                };
                Grid.SetColumn(amountLabel, 1);
                Grid.SetRow(amountLabel, 0);
                amountLabel.SetBinding(Label.TextColorProperty, "TxtColor");
                amountLabel.SetBinding(Label.TextProperty, "Amount");
                grid.Children.Add(amountLabel);

                var titleLabel = new BestFitLabel
                {
                    LineBreakMode = LineBreakMode.WordWrap,
                    Margin = new Thickness(0d, 0d, 5d, 5d),
                    FontSize = 15d
                };
                Grid.SetColumn(titleLabel, 1);
                Grid.SetRow(titleLabel, 1);
                titleLabel.SetBinding(Label.TextColorProperty, "TxtColor");
                titleLabel.SetBinding(Label.TextProperty, "Title");
                grid.Children.Add(titleLabel);

                return grid;
            });
        }
    }
}
