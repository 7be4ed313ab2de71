/*
 * Builds, in code, the view for one note: a frame holding a vertical stack with a coloured header
 * row, the note text and a right-aligned timestamp. Colours and the icon font come from
 * application resources by key, and the labels bind to the item's IsSigned, Fullname, Note and
 * Timestamp properties. The root frame is returned as an object.
 */
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace PriviRo.Views
{
	public partial class NotesPage : ContentPage
	{
		private sealed class NoteTemplateLoader
		{
			internal object LoadDataTemplate()
			{
				var frame = new Frame
				{
					BackgroundColor = FindResource<Color>("GridBgColor"),
					BorderColor = FindResource<Color>("SecondaryBgColor"),
					Padding = new Thickness(1)
				};

				var stack = new StackLayout
				{
					Margin = new Thickness(0),
					Padding = new Thickness(0)
				};

				var header = new Grid
				{
					BackgroundColor = FindResource<Color>("AppAccentColor")
				};
				header.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(20) });
				header.RowDefinitions.Add(new RowDefinition { Height = new GridLength(20) });

				var signedIcon = new Label
				{
					Text = "ﹰ",
					FontFamily = FindResource<string>("MaterialFontFamily"),
					TextColor = FindResource<Color>("ContrastTxtColor"),
					HorizontalTextAlignment = TextAlignment.Center,
					VerticalTextAlignment = TextAlignment.Center,
					BackgroundColor = FindResource<Color>("SecondaryTxtColor"),
					HeightRequest = 20
				};
				// The icon shows only while the bound item's IsSigned is true.
				signedIcon.SetBinding(VisualElement.IsVisibleProperty, "IsSigned");
				Grid.SetColumn(signedIcon, 0);
				header.Children.Add(signedIcon);

				var nameLabel = new Label
				{
					TextColor = FindResource<Color>("ContrastTxtColor"),
					HorizontalTextAlignment = TextAlignment.Start,
					HorizontalOptions = LayoutOptions.Fill
				};
				nameLabel.SetBinding(Label.TextProperty, "Fullname");
				Grid.SetColumn(nameLabel, 1);
				header.Children.Add(nameLabel);

				stack.Children.Add(header);

				var noteLabel = new Label
				{
					TextColor = FindResource<Color>("ContrastTxtColor"),
					Padding = new Thickness(5, 10),
					Margin = new Thickness(5, 5, 5, 0),
					BackgroundColor = FindResource<Color>("SecondaryBgColor")
				};
				noteLabel.SetBinding(Label.TextProperty, "Note");
				stack.Children.Add(noteLabel);

				var timeLabel = new Label
				{
					Margin = new Thickness(0, 0, 5, 5),
					TextColor = FindResource<Color>("SecondaryTxtColor"),
					HorizontalOptions = LayoutOptions.End
				};
				// Timestamp is shown through DateToShortDateStrConverter, not as its raw value.
				timeLabel.SetBinding(Label.TextProperty, new Binding("Timestamp", converter: new PriviRo.Converters.DateToShortDateStrConverter()));
				stack.Children.Add(timeLabel);

				frame.Content = stack;
				return frame;
			}

			/// <summary>
			/// Looks the key up in the current application's resources and returns default(T) when
			/// there is no application, the key is missing or the value is not a T, for example
			/// null for a string, instead of throwing.
			/// </summary>
			private static T FindResource<T>(string key)
			{
				if (Application.Current != null && Application.Current.Resources.TryGetValue(key, out var value) && value is T typed)
				{
					return typed;
				}
				return default(T);
			}
		}
	}
}
