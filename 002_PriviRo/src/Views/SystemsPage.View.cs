/*
 * Builds the systems page entirely in code: counter badges, customer and system pickers with a
 * Next button, a dashboard of event tiles, and a busy indicator over a pull-to-refresh view.
 * Bindings with `source: this` read page properties and commands such as IsInstaller, PickerSpan
 * and the Peek commands. Bindings without a source read the BindingContext, such as Customers,
 * Systems, IsBusy and FetchAll. Two system pickers share one cell, and IsInstaller decides which
 * one shows.
 */
using SellaNex;
using PriviRo.Controls;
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
        /// Lets the tile template bind to the page, because inside a tile the BindingContext is the
        /// event item. InitializeComponent sets it first, and the template lambda reads it only
        /// later, when tiles are created.
        /// </summary>
        private SystemsPage ThisSystemsPage;
        private Picker systemsPicker;
        private Picker systemsPicker2;

        /// <summary>
        /// Builds the view: favorites toolbar item, the counter badges, the customer and
        /// system pickers with the "Next" button, the event tiles and the busy indicator
        /// </summary>
        private void InitializeComponent()
        {
            ThisSystemsPage = this;

            var favoritesItem = new ToolbarItem { Text = "Favorites" };
            favoritesItem.SetBinding(MenuItem.CommandProperty, new Binding("OpenFavoritesCommand", source: this));
            ToolbarItems.Add(favoritesItem);

            var mainLayout = new StackLayout { Padding = new Thickness(20, 10, 20, 0) };

            var countersGrid = new Grid { ColumnSpacing = 0 };
            countersGrid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(40) });
            for (int i = 0; i < 4; i++)
                countersGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Star });
            var maintenanceColumn = new ColumnDefinition();
            maintenanceColumn.SetBinding(ColumnDefinition.WidthProperty, new Binding("MaintenanceWidth", source: this));
            countersGrid.ColumnDefinitions.Add(maintenanceColumn);
            countersGrid.Children.Add(CreateCounterBadge(0, "\uE800", "AlarmCounter", "PeekAlarmEventsCommand"));
            countersGrid.Children.Add(CreateCounterBadge(1, "\uE812", "FaultCounter", "PeekFaultEventsCommand"));
            countersGrid.Children.Add(CreateCounterBadge(2, "\uE908", "TestCounter", "PeekTestEventsCommand"));
            countersGrid.Children.Add(CreateCounterBadge(3, "\uE80F", "CloudCounter", "PeekCloudEventsCommand"));
            var maintenanceBadge = CreateCounterBadge(4, "\uE810", "MaintenanceCounter", "PeekMaintenanceEventsCommand");
            maintenanceBadge.SetBinding(VisualElement.IsVisibleProperty, new Binding("IsInstaller", source: this));
            countersGrid.Children.Add(maintenanceBadge);
            mainLayout.Children.Add(countersGrid);

            var pickersGrid = new Grid { ColumnSpacing = 5 };
            pickersGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            var systemsRow = new RowDefinition();
            systemsRow.SetBinding(RowDefinition.HeightProperty, new Binding("SystemPickerHeight", source: this));
            pickersGrid.RowDefinitions.Add(systemsRow);
            for (int i = 0; i < 3; i++)
                pickersGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Star });

            var customersPicker = new Picker { Title = "Customer", ItemDisplayBinding = new Binding("DisplayName") };
            customersPicker.SetBinding(Picker.ItemsSourceProperty, "Customers");
            customersPicker.SetBinding(Picker.SelectedItemProperty, "SelectedCustomer");
            customersPicker.SetBinding(VisualElement.IsVisibleProperty, new Binding("IsInstaller", source: this));
            Grid.SetColumnSpan(customersPicker, 3);
            pickersGrid.Children.Add(customersPicker);

            systemsPicker = CreateSystemsPicker();
            systemsPicker.SetBinding(VisualElement.IsVisibleProperty, new Binding("IsInstaller", source: this));
            pickersGrid.Children.Add(systemsPicker);
            systemsPicker2 = CreateSystemsPicker();
            systemsPicker2.SetBinding(VisualElement.IsVisibleProperty, new Binding("IsInstaller", source: this, converter: new Converters.InvertBoolConverter()));
            pickersGrid.Children.Add(systemsPicker2);

            var nextButton = new Button { Text = "Next" };
            Grid.SetRow(nextButton, 1);
            Grid.SetColumn(nextButton, 2);
            nextButton.SetBinding(VisualElement.IsVisibleProperty, new Binding("NextBtnVisible", source: this));
            nextButton.SetBinding(Button.CommandProperty, new Binding("SelectedCommand", source: this));
            pickersGrid.Children.Add(nextButton);
            mainLayout.Children.Add(pickersGrid);

            var dashboard = new Dashboard { CustomTemplate = CreateSystemEventTemplate() };
            dashboard.SetBinding(Dashboard.ElementsProperty, new Binding("Elements", source: this));
            mainLayout.Children.Add(new ScrollView { Content = dashboard });

            var busyIndicator = new ActivityIndicator { VerticalOptions = LayoutOptions.CenterAndExpand, HorizontalOptions = LayoutOptions.CenterAndExpand };
            busyIndicator.SetBinding(ActivityIndicator.IsRunningProperty, "IsBusy");
            busyIndicator.SetBinding(VisualElement.IsVisibleProperty, "IsBusy");

            var refreshView = new RefreshView { Content = mainLayout };
            refreshView.SetBinding(RefreshView.IsRefreshingProperty, "IsRefreshing");
            refreshView.SetBinding(RefreshView.CommandProperty, "FetchAll");

            var rootGrid = new Grid();
            rootGrid.Children.Add(refreshView);
            rootGrid.Children.Add(busyIndicator);
            Content = rootGrid;
        }

        /// <summary>
        /// Both pickers sit in row 1, column 0, and share Systems and SelectedSystem, so choosing
        /// in either one updates the same selection. Their column span comes from the page's
        /// PickerSpan, so the span can shrink to leave column 2 free for the Next button.
        /// </summary>
        private Picker CreateSystemsPicker()
        {
            var picker = new Picker { Title = "System", ItemDisplayBinding = new Binding("OnlineString") };
            Grid.SetRow(picker, 1);
            picker.SetBinding(Picker.ItemsSourceProperty, "Systems");
            picker.SetBinding(Picker.SelectedItemProperty, "SelectedSystem");
            picker.SetBinding(Grid.ColumnSpanProperty, new Binding("PickerSpan", source: this));
            return picker;
        }

        /// <summary>
        /// Places a badge in the given grid column. The count is read from the BindingContext,
        /// while the command is read from the page.
        /// </summary>
        private BadgeCounter CreateCounterBadge(int column, string icon, string counterPath, string commandPath)
        {
            var badge = new BadgeCounter { BadgeIcon = icon };
            Grid.SetColumn(badge, column);
            // The badge is active only when GreaterThanZeroConverter returns true for the count,
            // so a count of 0 shows as inactive.
            badge.SetBinding(BadgeCounter.IsActiveProperty, new Binding(counterPath, converter: new Converters.GreaterThanZeroConverter()));
            badge.SetBinding(BadgeCounter.LabelCounterProperty, counterPath);
            badge.SetBinding(BadgeCounter.CommandProperty, new Binding(commandPath, source: this));
            return badge;
        }

        /// <summary>
        /// Builds the template of a single event tile: an icon spanning two rows,
        /// the amount above and the title below, tappable to select the event
        /// </summary>
        private DataTemplate CreateSystemEventTemplate()
        {
            // The factory runs once for each dashboard element, building a new grid for every
            // tile.
            return new DataTemplate(() =>
            {
                var grid = new Grid
                {
                    Margin = new Thickness(0d, 5d),
                    Padding = new Thickness(0d, 5d),
                    RowSpacing = 0d,
                    ColumnSpacing = 5d
                };
                // A relative basis of 0.48 takes 48% of a FlexLayout parent's main axis, so two
                // tiles fit on one line.
                FlexLayout.SetBasis(grid, new FlexBasis(0.48f, true));
                grid.SetBinding(VisualElement.BackgroundColorProperty, "BgColor");
                grid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(45d) });
                grid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(45d) });
                grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(45d) });
                grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Star });

                var tap = new TapGestureRecognizer();
                tap.SetBinding(TapGestureRecognizer.CommandProperty, new Binding("SelectedEventCommand", source: ThisSystemsPage));
                // "." passes the tile's own item as the command parameter.
                tap.SetBinding(TapGestureRecognizer.CommandParameterProperty, new Binding("."));
                grid.GestureRecognizers.Add(tap);

                object fontFamily;
                // Looks in the page resources first and falls back to the application resources.
                // If neither has the key, fontFamily stays null.
                if (!Resources.TryGetValue("TalmenexFontFamily", out fontFamily) && Application.Current != null)
                    Application.Current.Resources.TryGetValue("TalmenexFontFamily", out fontFamily);

                var iconLabel = new Label
                {
                    FontSize = 30d,
                    WidthRequest = 30d,
                    HeightRequest = 30d,
                    HorizontalTextAlignment = TextAlignment.Center,
                    VerticalTextAlignment = TextAlignment.Center,
                    FontFamily = fontFamily is OnPlatform<string> onPlatform ? onPlatform : fontFamily as string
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
