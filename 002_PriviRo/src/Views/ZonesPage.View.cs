/*
 * Builds the zones page in code: a breadcrumb bound to this page's PathSegments, a fixed header
 * row, and a pull-to-refresh CollectionView bound to the binding context's Zones, with a busy
 * overlay on top. Row visuals come from a XAML template that is loaded from an embedded resource
 * when the first row is created.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using PriviRo.Controls;
using PriviRo.Converters;
using PriviRo.Extensions;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace PriviRo.Views
{
    public partial class ZonesPage : ContentPage
    {
        /// <summary>
        /// Set to this page; used as the explicit binding source for page-level properties such as
        /// PathSegments and SelectedCommand.
        /// </summary>
        private ZonesPage ThisZonesPage;
        private CollectionView cvItems;

        public ZonesPage()
        {
            InitializeComponent();
        }

        private void InitializeComponent()
        {
            ThisZonesPage = this;

            Resources = new ResourceDictionary();
            Resources.Add("InvertBool", new InvertBoolConverter());
            Resources.Add("StatusToColor", new TalmenexStatusToColorConverter());
            Resources.Add("StatusToLabel", new TalmenexStatusToLabelConverter());

            Title = Translate("Zone", true);
            BackgroundColor = (Color)FindResource("PrimaryBgColor");

            var rootGrid = new Grid();

            var mainLayout = new StackLayout
            {
                Padding = new Thickness(0, 10, 0, 0),
                Spacing = 0
            };

            var breadcrumb = new Breadcrumb
            {
                Margin = new Thickness(0, 0, 0, 10)
            };
            breadcrumb.SetBinding(Breadcrumb.SegmentsProperty, new Binding("PathSegments", source: ThisZonesPage));
            breadcrumb.TextColor = (Color)FindResource("SecondaryTxtColor");
            breadcrumb.SetValue(Breadcrumb.SeparatorProperty, "\uF337");
            breadcrumb.SeparatorFontFamily = (OnPlatform<string>)FindResource("MaterialFontFamily");
            mainLayout.Children.Add(breadcrumb);

            var headerGrid = new Grid
            {
                Margin = new Thickness(30, 0, 10, 0),
                Padding = new Thickness(0),
                ColumnSpacing = 2
            };
            headerGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Star });
            headerGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(55) });
            headerGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(55) });
            headerGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });

            var nameHeader = new Label
            {
                Text = Translate("Zone", true),
                TextColor = (Color)FindResource("ContrastTxtColor")
            };
            Grid.SetColumn(nameHeader, 0);
            headerGrid.Children.Add(nameHeader);

            var firstIconHeader = new Label
            {
                Text = "\uF159",
                HorizontalTextAlignment = TextAlignment.Center,
                FontFamily = (OnPlatform<string>)FindResource("MaterialFontFamily"),
                TextColor = (Color)FindResource("ContrastTxtColor"),
                Margin = new Thickness(0, 0, 5, 0),
                FontSize = 18
            };
            Grid.SetColumn(firstIconHeader, 1);
            headerGrid.Children.Add(firstIconHeader);

            var secondIconHeader = new Label
            {
                Text = "\uF755",
                HorizontalTextAlignment = TextAlignment.Center,
                FontFamily = (OnPlatform<string>)FindResource("MaterialFontFamily"),
                TextColor = (Color)FindResource("ContrastTxtColor"),
                Margin = new Thickness(0),
                FontSize = 18
            };
            Grid.SetColumn(secondIconHeader, 2);
            headerGrid.Children.Add(secondIconHeader);

            mainLayout.Children.Add(headerGrid);

            var refreshView = new RefreshView
            {
                RefreshColor = (OnPlatform<Color>)FindResource("RefreshViewColor")
            };
            refreshView.SetBinding(RefreshView.CommandProperty, new Binding("RequestPollCommand"));
            refreshView.SetBinding(IsEnabledProperty, new Binding("IsBusy", converter: (IValueConverter)FindResource("InvertBool")));

            cvItems = new CollectionView
            {
                SelectionMode = SelectionMode.Single,
                Margin = new Thickness(0, 10, 0, 0)
            };
            cvItems.SetBinding(SelectableItemsView.SelectionChangedCommandProperty, new Binding("SelectedCommand", source: ThisZonesPage));
            cvItems.SetBinding(ItemsView.ItemsSourceProperty, new Binding("Zones"));
            cvItems.ItemsLayout = new GridItemsLayout(ItemsLayoutOrientation.Vertical)
            {
                VerticalItemSpacing = 5
            };
            cvItems.ItemTemplate = new DataTemplate(CreateZoneItemTemplate);

            var emptyLayout = new StackLayout();
            emptyLayout.Children.Add(new Label
            {
                Text = Translate("ZoneEmptyList"),
                TextColor = (Color)FindResource("ContrastTxtColor"),
                HorizontalTextAlignment = TextAlignment.Center
            });
            cvItems.EmptyView = emptyLayout;

            refreshView.Content = cvItems;
            mainLayout.Children.Add(refreshView);
            rootGrid.Children.Add(mainLayout);

            var loadingOverlay = new ContentView();
            loadingOverlay.SetBinding(IsVisibleProperty, new Binding("IsBusy"));
            loadingOverlay.SetBinding(IsEnabledProperty, new Binding("IsBusy"));
            loadingOverlay.BackgroundColor = (Color)FindResource("LoadingBgColor");

            var activityIndicator = new ActivityIndicator
            {
                Style = (Style)FindResource("DefaultActivityIndicatoryStyle")
            };
            activityIndicator.SetBinding(ActivityIndicator.IsRunningProperty, new Binding("IsBusy"));
            activityIndicator.VerticalOptions = LayoutOptions.CenterAndExpand;
            activityIndicator.HorizontalOptions = LayoutOptions.CenterAndExpand;

            loadingOverlay.Content = activityIndicator;
            rootGrid.Children.Add(loadingOverlay);

            Content = rootGrid;
        }

        // The zone row is the DataTemplate "LoadDataTemplate" kept in ZonesPage.xaml; it is loaded into this page
        // (so that its x:Reference ThisZonesPage is this page and its resources are this page's).
        private object CreateZoneItemTemplate()
        {
            // The XAML is parsed only on the first row, and later rows reuse the stored template.
            if (!Resources.ContainsKey("LoadDataTemplate"))
                this.LoadFromXaml(ReadXaml("ZonesPage.xaml"));
            return ((DataTemplate)Resources["LoadDataTemplate"]).CreateContent();
        }

        // the text of an embedded .xaml that has no x:Class (a row template)
        internal static string ReadXaml(string fileName)
        {
            var assembly = typeof(ZonesPage).Assembly;
            // Matches either the bare name or a namespaced name such as "A.Views.ZonesPage.xaml",
            // and throws if neither exists.
            var name = assembly.GetManifestResourceNames().First(n => n == fileName || n.EndsWith("." + fileName));
            using (var reader = new System.IO.StreamReader(assembly.GetManifestResourceStream(name)))
                return reader.ReadToEnd();
        }

        private static string Translate(string text, bool isPlural = false)
        {
            var extension = new TranslateExtension
            {
                IsPlural = isPlural,
                Text = text
            };
            return (string)((IMarkupExtension)extension).ProvideValue(null);
        }

        private object FindResource(string key)
        {
            // Page resources take precedence over application ones, and an unknown key throws
            // instead of returning null.
            if (Resources != null && Resources.TryGetValue(key, out var value))
                return value;
            if (Application.Current != null && Application.Current.Resources.TryGetValue(key, out value))
                return value;
            throw new KeyNotFoundException($"Resource '{key}' not found.");
        }
    }
}
