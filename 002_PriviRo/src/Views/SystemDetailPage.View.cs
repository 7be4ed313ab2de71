/*
 * Builds the system detail page's visual tree in code: toolbar items, a breadcrumb, four counter
 * badges, an online status label, a commands button, a dashboard and a loading overlay stacked
 * above the content. Bindings without a source resolve against the BindingContext, while those
 * with source: this bind to page members. Resource lookups try the page first, then the
 * application.
 */
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using PriviRo.Controls;
using PriviRo.Converters;
using PriviRo.Extensions;

namespace PriviRo.Views
{
	public partial class SystemDetailPage : ContentPage
	{
		private SystemDetailPage ThisSystemDetailPage;

		private void InitializeComponent()
		{
			var greaterThanZero = new GreaterThanZeroConverter();
			var invertBool = new InvertBoolConverter();

			ThisSystemDetailPage = this;
			Resources = new ResourceDictionary();
			Resources.Add("GreaterThanZero", greaterThanZero);
			Resources.Add("InvertBool", invertBool);

			Title = TranslateText("__System");
			BackgroundColor = FindStaticResource<Color>("PrimaryBgColor");

			var addFavoriteItem = new HideableToolbarItem();
			addFavoriteItem.SetBinding(MenuItem.CommandProperty, "ToggleFavoriteCommand");
			addFavoriteItem.SetValue(HideableToolbarItem.StartIndexProperty, 1);
			addFavoriteItem.SetBinding(HideableToolbarItem.IsVisibleProperty, new Binding("IsFavorite", converter: invertBool));
			addFavoriteItem.IconImageSource = CreateMaterialIcon("\uF4D2");
			ToolbarItems.Add(addFavoriteItem);

			var removeFavoriteItem = new HideableToolbarItem();
			removeFavoriteItem.SetBinding(MenuItem.CommandProperty, "ToggleFavoriteCommand");
			removeFavoriteItem.SetValue(HideableToolbarItem.StartIndexProperty, 1);
			removeFavoriteItem.SetBinding(HideableToolbarItem.IsVisibleProperty, "IsFavorite");
			removeFavoriteItem.IconImageSource = CreateMaterialIcon("\uF4CE");
			ToolbarItems.Add(removeFavoriteItem);

			var advancedItem = new HideableToolbarItem();
			advancedItem.SetBinding(MenuItem.CommandProperty, new Binding("OpenAdvancedCommand", source: this));
			advancedItem.SetBinding(HideableToolbarItem.IsVisibleProperty, new Binding("IsInstaller", source: this));
			advancedItem.SetValue(HideableToolbarItem.StartIndexProperty, 0);
			advancedItem.IconImageSource = CreateMaterialIcon("\uF1D9");
			ToolbarItems.Add(advancedItem);

			var mainLayout = new StackLayout { Padding = new Thickness(20, 10, 20, 0) };

			var breadcrumb = new Breadcrumb { Margin = new Thickness(0, 0, 0, 5) };
			breadcrumb.SetBinding(Breadcrumb.SegmentsProperty, new Binding("PathSegments", source: this));
			breadcrumb.TextColor = FindStaticResource<Color>("SecondaryTxtColor");
			breadcrumb.SetValue(Breadcrumb.SeparatorProperty, "\uF337");
			breadcrumb.SeparatorFontFamily = FindStaticResource<string>("MaterialFontFamily");
			mainLayout.Children.Add(breadcrumb);

			var countersGrid = new Grid
			{
				Margin = new Thickness(0, 2, 0, 10),
				ColumnSpacing = 0,
				Scale = 0.92
			};
			countersGrid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(40) });
			countersGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Star });
			countersGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Star });
			countersGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Star });
			var maintenanceColumn = new ColumnDefinition();
			maintenanceColumn.SetBinding(ColumnDefinition.WidthProperty, new Binding("MaintenanceWidth", source: this));
			countersGrid.ColumnDefinitions.Add(maintenanceColumn);

			countersGrid.Children.Add(CreateCounterBadge(0, "\uE800", "AlarmCounter", "AlarmColor", "OpenAlarmEventsCommand", greaterThanZero));
			countersGrid.Children.Add(CreateCounterBadge(1, "\uE812", "FaultCounter", "FaultColor", "OpenFaultEventsCommand", greaterThanZero));
			countersGrid.Children.Add(CreateCounterBadge(2, "\uE908", "TestCounter", "TestColor", "OpenTestEventsCommand", greaterThanZero));
			var maintenanceBadge = CreateCounterBadge(3, "\uE810", "MaintenanceCounter", "MaintenanceColor", "OpenCalendarCommand", greaterThanZero);
			maintenanceBadge.SetBinding(VisualElement.IsVisibleProperty, new Binding("IsInstaller", source: this));
			countersGrid.Children.Add(maintenanceBadge);
			mainLayout.Children.Add(countersGrid);

			var statusLabel = new Label
			{
				FontSize = 12,
				HorizontalTextAlignment = TextAlignment.Center
			};
			var onlineTrigger = new DataTrigger(typeof(Label))
			{
				Binding = new Binding("IsOnline"),
				Value = "True"
			};
			onlineTrigger.Setters.Add(new Setter { Property = Label.TextProperty, Value = TranslateText("Online") });
			onlineTrigger.Setters.Add(new Setter { Property = Label.TextColorProperty, Value = Color.Green });
			statusLabel.Triggers.Add(onlineTrigger);
			var offlineTrigger = new DataTrigger(typeof(Label))
			{
				Binding = new Binding("IsOnline"),
				Value = "False"
			};
			offlineTrigger.Setters.Add(new Setter { Property = Label.TextProperty, Value = TranslateText("Offline") });
			offlineTrigger.Setters.Add(new Setter { Property = Label.TextColorProperty, Value = Color.Red });
			statusLabel.Triggers.Add(offlineTrigger);
			mainLayout.Children.Add(statusLabel);

			var scrollLayout = new StackLayout
			{
				Margin = new Thickness(0),
				Padding = new Thickness(0)
			};

			var commandsGrid = new Grid
			{
				Margin = new Thickness(0, 10, 0, 0),
				ColumnSpacing = 5
			};
			commandsGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
			commandsGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(30) });
			commandsGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Star });
			commandsGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(30) });

			var systemCommandsButton = new Button
			{
				Style = FindStaticResource<Style>("DefaultButtonStyle"),
				Text = TranslateText("SystemCommands")
			};
			Grid.SetColumn(systemCommandsButton, 1);
			systemCommandsButton.SetBinding(Button.CommandProperty, new Binding("OpenSystemCommands", source: this));
			commandsGrid.Children.Add(systemCommandsButton);

			var commandsIcon = new Image
			{
				Margin = new Thickness(0),
				HorizontalOptions = LayoutOptions.Center,
				VerticalOptions = LayoutOptions.Center,
				Source = new FontImageSource
				{
					Size = 30,
					FontFamily = FindStaticResource<string>("MaterialFontFamily"),
					Glyph = "\uF30C",
					Color = FindStaticResource<Color>("AlternativeTxtColor")
				}
			};
			Grid.SetColumn(commandsIcon, 0);
			commandsGrid.Children.Add(commandsIcon);
			scrollLayout.Children.Add(commandsGrid);

			var dashboard = new Dashboard();
			dashboard.SetBinding(Dashboard.ElementsProperty, new Binding("Elements", source: this));
			dashboard.SetBinding(Dashboard.CommandProperty, new Binding("SelectedCommand", source: this));
			scrollLayout.Children.Add(dashboard);

			var scrollView = new ScrollView { Content = scrollLayout };
			mainLayout.Children.Add(scrollView);

			var rootGrid = new Grid();
			rootGrid.Children.Add(mainLayout);

			var loadingView = new ContentView();
			loadingView.SetBinding(VisualElement.IsVisibleProperty, "IsRefreshing");
			loadingView.SetBinding(VisualElement.IsEnabledProperty, "IsRefreshing");
			loadingView.BackgroundColor = FindStaticResource<Color>("LoadingBgColor");
			var activityIndicator = new ActivityIndicator
			{
				Style = FindStaticResource<Style>("DefaultActivityIndicatoryStyle"),
				VerticalOptions = LayoutOptions.CenterAndExpand,
				HorizontalOptions = LayoutOptions.CenterAndExpand
			};
			activityIndicator.SetBinding(ActivityIndicator.IsRunningProperty, "IsRefreshing");
			loadingView.Content = activityIndicator;
			rootGrid.Children.Add(loadingView);

			Content = rootGrid;
		}

		private BadgeCounter CreateCounterBadge(int column, string icon, string counterPath, string colorKey, string commandPath, IValueConverter activeConverter)
		{
			var badge = new BadgeCounter();
			Grid.SetColumn(badge, column);
			badge.SetValue(BadgeCounter.BadgeIconProperty, icon);
			badge.SetValue(BadgeCounter.BadgeRadiusRequestProperty, 40d);
			// The same path feeds both the badge's active flag, through the converter, and its
			// displayed number.
			badge.SetBinding(BadgeCounter.IsActiveProperty, new Binding(counterPath, converter: activeConverter));
			badge.SetBinding(BadgeCounter.LabelCounterProperty, counterPath);
			badge.BadgeColor = FindStaticResource<Color>(colorKey);
			badge.BadgeBorderColor = FindStaticResource<Color>("GridBgColor");
			badge.BadgeLineColor = FindStaticResource<Color>("ContrastTxtColor");
			badge.BadgeFontFamily = FindStaticResource<string>("TalmenexFontFamily");
			badge.BadgeInactiveColor = FindStaticResource<Color>("ContrastTxtColor");
			badge.SetBinding(BadgeCounter.CommandProperty, new Binding(commandPath, source: this));
			return badge;
		}

		private FontImageSource CreateMaterialIcon(string glyph)
		{
			return new FontImageSource
			{
				FontFamily = FindStaticResource<string>("MaterialFontFamily"),
				Glyph = glyph
			};
		}

		private T FindStaticResource<T>(string key)
		{
			// Keys missing from the page's own dictionary fall back to the application-wide
			// resources.
			if (Resources == null || !Resources.TryGetValue(key, out object value))
				value = Application.Current.Resources[key];
			// An OnPlatform<T> entry is cast to the value for the current platform; other entries
			// are cast directly.
			return value is OnPlatform<T> onPlatform ? (T)onPlatform : (T)value;
		}

		private static string TranslateText(string key)
		{
			// ProvideValue is called with a null service provider.
			return (string)((IMarkupExtension)new TranslateExtension { Text = key }).ProvideValue(null);
		}
	}
}
