/*
 * Builds the view for each shell flyout entry: a 60-unit-high grid with an icon column and a title
 * column, whose labels bind to the item's FlyoutIcon, FontFamily and Title and are colored from
 * the ContrastTxtColor resource.
 */
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace PriviRo
{
	public partial class ShellInstaller : Shell
	{
		private View CreateFlyoutItemView()
		{
			var grid = new Grid();
			grid.ColumnDefinitions.Add(new ColumnDefinition { Width = 60 });
			grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
			grid.RowDefinitions.Add(new RowDefinition { Height = 60 });

			var iconLabel = new Label
			{
				TextColor = GetResourceColor("ContrastTxtColor"),
				FontSize = 24,
				VerticalTextAlignment = TextAlignment.Center,
				HorizontalTextAlignment = TextAlignment.Center
			};
			Grid.SetColumn(iconLabel, 0);
			// The icon is drawn as text, so its font comes from the bound item's FontFamily.
			iconLabel.SetBinding(Label.FontFamilyProperty, "FontFamily");
			iconLabel.SetBinding(Label.TextProperty, "FlyoutIcon");
			grid.Children.Add(iconLabel);

			var titleLabel = new Label
			{
				TextColor = GetResourceColor("ContrastTxtColor"),
				FontSize = 18,
				HorizontalTextAlignment = TextAlignment.Center,
				VerticalTextAlignment = TextAlignment.Center
			};
			Grid.SetColumn(titleLabel, 1);
			titleLabel.SetBinding(Label.TextProperty, "Title");
			grid.Children.Add(titleLabel);

			return grid;
		}

		private Color GetResourceColor(string key)
		{
			// The shell's own resources take precedence, and the application dictionary is the
			// fallback; a key missing from both makes the indexer throw.
			if (Resources != null && Resources.TryGetValue(key, out var value))
				return (Color)value;
			return (Color)Application.Current.Resources[key];
		}
	}
}
