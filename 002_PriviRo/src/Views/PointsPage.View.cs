/*
 * Builds the page in code: a breadcrumb, a header, a pull-to-refresh list bound to Points, and a
 * busy overlay. PointTemplateLoader loads each list row from PointsPage.xaml with the page's
 * resources.
 */
using PriviRo.Controls;
using PriviRo.Converters;
using PriviRo.Extensions;
using Xamarin.Forms;
using Xamarin.Forms.Internals;
using Xamarin.Forms.Xaml;

namespace PriviRo.Views
{
    public partial class PointsPage : ContentPage
    {
        private PointsPage ThisPointsPage;
        private CollectionView cvItems;

        private void InitializeComponent()
        {
            object StaticResource(string key) =>
                Resources.TryGetValue(key, out var value) ? value : Application.Current.Resources[key];

            string Translate(string text, bool isPlural = false) =>
                (string)((IMarkupExtension)new TranslateExtension { IsPlural = isPlural, Text = text }).ProvideValue(null);

            ThisPointsPage = this;
            cvItems = new CollectionView();

            Resources = new ResourceDictionary
            {
                { "InvertBool", new InvertBoolConverter() },
                { "StatusToColor", new TalmenexStatusToColorConverter() },
                { "StatusToLabel", new TalmenexStatusToLabelConverter() },
                { "PointToIcon", new TalmenexPointTypeToIcon() }
            };

            Title = Translate("Point", true);
            BackgroundColor = (Color)StaticResource("PrimaryBgColor");

            var rootGrid = new Grid();
            var mainStack = new StackLayout
            {
                Padding = new Thickness(0, 10, 0, 0),
                Spacing = 0
            };

            var breadcrumb = new Breadcrumb
            {
                Margin = new Thickness(0, 0, 0, 10)
            };
            breadcrumb.SetBinding(Breadcrumb.SegmentsProperty, new Binding("PathSegments", source: this));
            breadcrumb.TextColor = (Color)StaticResource("SecondaryTxtColor");
            breadcrumb.SetValue(Breadcrumb.SeparatorProperty, "\uF337");
            breadcrumb.SeparatorFontFamily = (OnPlatform<string>)StaticResource("MaterialFontFamily");
            mainStack.Children.Add(breadcrumb);

            var headerGrid = new Grid
            {
                Margin = new Thickness(30, 0, 10, 0),
                Padding = new Thickness(0),
                ColumnSpacing = 2,
                ColumnDefinitions =
                {
                    new ColumnDefinition { Width = GridLength.Star },
                    new ColumnDefinition { Width = new GridLength(55) },
                    new ColumnDefinition { Width = new GridLength(55) }
                },
                RowDefinitions =
                {
                    new RowDefinition { Height = GridLength.Auto }
                }
            };

            var titleLabel = new Label
            {
                Text = Translate("Point", true),
                TextColor = (Color)StaticResource("ContrastTxtColor")
            };
            Grid.SetColumn(titleLabel, 0);
            headerGrid.Children.Add(titleLabel);

            var firstIconLabel = new Label
            {
                Text = "\uF159",
                HorizontalTextAlignment = TextAlignment.Center,
                FontFamily = (OnPlatform<string>)StaticResource("MaterialFontFamily"),
                TextColor = (Color)StaticResource("ContrastTxtColor"),
                Margin = new Thickness(0, 0, 5, 0),
                FontSize = 18
            };
            Grid.SetColumn(firstIconLabel, 1);
            headerGrid.Children.Add(firstIconLabel);

            var secondIconLabel = new Label
            {
                Text = "\uF335",
                HorizontalTextAlignment = TextAlignment.Center,
                FontFamily = (OnPlatform<string>)StaticResource("MaterialFontFamily"),
                TextColor = (Color)StaticResource("ContrastTxtColor"),
                Margin = new Thickness(0, 0, 0, 0),
                FontSize = 18
            };
            Grid.SetColumn(secondIconLabel, 2);
            headerGrid.Children.Add(secondIconLabel);

            mainStack.Children.Add(headerGrid);

            var refreshView = new RefreshView
            {
                RefreshColor = (OnPlatform<Color>)StaticResource("RefreshViewColor")
            };
            refreshView.SetBinding(RefreshView.CommandProperty, "RequestPollCommand");
            refreshView.SetBinding(VisualElement.IsEnabledProperty, new Binding("IsBusy", converter: (IValueConverter)StaticResource("InvertBool")));

            cvItems.SelectionMode = SelectionMode.Single;
            cvItems.SetBinding(SelectableItemsView.SelectionChangedCommandProperty, new Binding("SelectedCommand", source: this));
            cvItems.Margin = new Thickness(0, 10, 0, 0);
            cvItems.SetBinding(ItemsView.ItemsSourceProperty, "Points");
            cvItems.ItemsLayout = new GridItemsLayout(ItemsLayoutOrientation.Vertical)
            {
                VerticalItemSpacing = 5
            };

            var pointTemplate = new DataTemplate();
            var pointTemplateLoader = new PointTemplateLoader
            {
                parentValues = new object[] { pointTemplate, cvItems, refreshView, mainStack, rootGrid, this },
                root = this
            };
            ((IDataTemplate)pointTemplate).LoadTemplate = pointTemplateLoader.LoadDataTemplate;
            cvItems.ItemTemplate = pointTemplate;

            var emptyLabel = new Label
            {
                Text = Translate("PointEmptyList"),
                TextColor = (Color)StaticResource("ContrastTxtColor"),
                HorizontalTextAlignment = TextAlignment.Center
            };
            var emptyView = new StackLayout();
            emptyView.Children.Add(emptyLabel);
            cvItems.EmptyView = emptyView;

            refreshView.Content = cvItems;
            mainStack.Children.Add(refreshView);
            rootGrid.Children.Add(mainStack);

            var loadingView = new ContentView();
            loadingView.SetBinding(VisualElement.IsVisibleProperty, "IsBusy");
            loadingView.SetBinding(VisualElement.IsEnabledProperty, "IsBusy");
            loadingView.BackgroundColor = (Color)StaticResource("LoadingBgColor");

            var activityIndicator = new ActivityIndicator
            {
                Style = (Style)StaticResource("DefaultActivityIndicatoryStyle"),
                VerticalOptions = LayoutOptions.CenterAndExpand,
                HorizontalOptions = LayoutOptions.CenterAndExpand
            };
            activityIndicator.SetBinding(ActivityIndicator.IsRunningProperty, "IsBusy");
            loadingView.Content = activityIndicator;
            rootGrid.Children.Add(loadingView);

            Content = rootGrid;
        }

        // The point row is the content of PointsPage.xaml; its resources are the page's.
        private sealed class PointTemplateLoader
        {
            internal object[] parentValues;
            internal PointsPage root;

            internal object LoadDataTemplate()
            {
                // Sharing the page's Resources lets the row XAML find the converters added in
                // InitializeComponent.
                var holder = new ContentPage { Resources = root.Resources };
                holder.LoadFromXaml(ZonesPage.ReadXaml("PointsPage.xaml"));
                var row = holder.Content;
                // Detaches the row so the list can take it as a child.
                holder.Content = null;
                return row;
            }
        }
    }
}
