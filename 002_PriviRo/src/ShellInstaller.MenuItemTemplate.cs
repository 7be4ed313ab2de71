/*
 * Builds in code the visual for one Shell menu item: a grid one row of 60 units high, with a fixed
 * 60-wide icon column and an auto-width text column whose labels bind to the item's Icon and Text.
 * Colors and the icon font come from static resources, looked up through parentValues and then the
 * application's resources, so parentValues must be set before LoadDataTemplate runs.
 */
using System.Collections.Generic;
using Xamarin.Forms;

namespace PriviRo
{
    public partial class ShellInstaller : Shell
    {
        private sealed class MenuItemTemplateLoader
        {
            /// <summary>
            /// Searched in array order, so an earlier element's resource wins over later ones and
            /// over application resources.
            /// </summary>
            internal object[] parentValues;

            internal object LoadDataTemplate()
            {
                var grid = new Grid();
                grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(60) });
                grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
                grid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(60) });

                var iconLabel = new Label();
                Grid.SetColumn(iconLabel, 0);
                iconLabel.TextColor = (Color)FindResource("ContrastTxtColor");
                // The resource must be an OnPlatform<string>, or this cast throws.
                iconLabel.FontFamily = (OnPlatform<string>)FindResource("MaterialFontFamily");
                iconLabel.SetBinding(Label.TextProperty, "Icon");
                iconLabel.FontSize = 24;
                iconLabel.VerticalTextAlignment = TextAlignment.Center;
                iconLabel.HorizontalTextAlignment = TextAlignment.Center;
                grid.Children.Add(iconLabel);

                var textLabel = new Label();
                Grid.SetColumn(textLabel, 1);
                textLabel.TextColor = (Color)FindResource("ContrastTxtColor");
                textLabel.SetBinding(Label.TextProperty, "Text");
                textLabel.FontSize = 18;
                textLabel.HorizontalTextAlignment = TextAlignment.Center;
                textLabel.VerticalTextAlignment = TextAlignment.Center;
                grid.Children.Add(textLabel);

                return grid;
            }

            /// <summary>
            /// Entries that are not VisualElements are skipped, and a missing key throws instead of
            /// returning null, so a misspelled key fails when the template loads.
            /// </summary>
            private object FindResource(string key)
            {
                foreach (var parent in parentValues)
                {
                    if (parent is VisualElement element
                        && element.Resources != null
                        && element.Resources.TryGetValue(key, out var value))
                    {
                        return value;
                    }
                }

                if (Application.Current != null
                    && Application.Current.Resources != null
                    && Application.Current.Resources.TryGetValue(key, out var appValue))
                {
                    return appValue;
                }

                throw new KeyNotFoundException($"StaticResource not found for key {key}");
            }
        }
    }
}
