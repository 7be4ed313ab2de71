/*
 * Builds, in code, the header view shown at the top of the shell's flyout: a coloured grid with
 * the user's info, an avatar or a placeholder icon, the app logo, the version text and a status
 * dot. Colours, sizes and fonts are looked up by key, first in the resources of the parent
 * elements and then in the application's resources. Text, images, visibility and commands are
 * bound by property name, so they resolve against whatever binding context the header inherits.
 */
using PriviRo.Extensions;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace PriviRo
{
  public partial class ShellInstaller : Shell
  {
    private sealed class FlyoutHeaderTemplateLoader
    {
      /// <summary>
      /// Parent elements searched in order for resource keys; this must be set before
      /// LoadDataTemplate runs, since Resource iterates it without a null check.
      /// </summary>
      internal object[] parentValues;

      /// <summary>
      /// Grid of three columns (star, 40, 10) and four rows (20, 40, 20, 20): row 1 holds the user
      /// text, logo and avatar; row 3 holds the version and status dot.
      /// </summary>
      internal object LoadDataTemplate()
      {
        var header = new Grid
        {
          BackgroundColor = (Color)Resource("AppColor")
        };
        header.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Star });
        header.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(40) });
        header.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(10) });
        header.RowDefinitions.Add(new RowDefinition { Height = new GridLength(20) });
        header.RowDefinitions.Add(new RowDefinition { Height = new GridLength(40) });
        header.RowDefinitions.Add(new RowDefinition { Height = new GridLength(20) });
        header.RowDefinitions.Add(new RowDefinition { Height = new GridLength(20) });

        var userLabel = new Label
        {
          HorizontalTextAlignment = TextAlignment.End,
          VerticalTextAlignment = TextAlignment.Center,
          FontSize = 14d,
          TextColor = (Color)Resource("ContrastTxtColor")
        };
        Grid.SetColumn(userLabel, 0);
        Grid.SetRow(userLabel, 1);
        userLabel.SetBinding(Label.TextProperty, new Binding("UserInfo"));
        header.Children.Add(userLabel);

        // The colour this extension provides becomes the placeholder button's background.
        var hueShift = new ChangeHSL
        {
          Source = (Color)Resource("AppColor"),
          AmountH = (double)Resource("AppSecondaryHueShift")
        };
        // The placeholder button and the avatar button share cell (1,1) and bind to the same
        // command; NullAvatar, passed straight or through the InvertBool converter, picks which
        // one is visible.
        var placeholderButton = new ImageButton();
        placeholderButton.SetBinding(ImageButton.CommandProperty, new Binding("HiddenPageCommand"));
        placeholderButton.SetBinding(VisualElement.IsVisibleProperty, new Binding("NullAvatar"));
        Grid.SetRow(placeholderButton, 1);
        Grid.SetColumn(placeholderButton, 1);
        placeholderButton.BackgroundColor = ((IMarkupExtension<Color>)hueShift).ProvideValue(null);
        placeholderButton.CornerRadius = 20;
        placeholderButton.WidthRequest = 20d;
        placeholderButton.HeightRequest = 20d;
        header.Children.Add(placeholderButton);

        // Drawn over the placeholder button because it is added later; InputTransparent lets taps
        // pass through to the button beneath.
        var placeholderIcon = new Image
        {
          InputTransparent = true
        };
        placeholderIcon.SetBinding(VisualElement.IsVisibleProperty, new Binding("NullAvatar"));
        Grid.SetRow(placeholderIcon, 1);
        Grid.SetColumn(placeholderIcon, 1);
        placeholderIcon.HeightRequest = 40d;
        placeholderIcon.HorizontalOptions = LayoutOptions.Center;
        placeholderIcon.VerticalOptions = LayoutOptions.Center;
        // The Resource result is cast to OnPlatform<string> and converted implicitly to the
        // platform's string value.
        placeholderIcon.Source = new FontImageSource
        {
          Size = 30d,
          FontFamily = (OnPlatform<string>)Resource("MaterialFontFamily"),
          Glyph = "\uF004",
          Color = (Color)Resource("ContrastTxtColor")
        };
        header.Children.Add(placeholderIcon);

        var avatarButton = new ImageButton();
        avatarButton.SetBinding(ImageButton.CommandProperty, new Binding("HiddenPageCommand"));
        avatarButton.SetBinding(VisualElement.IsVisibleProperty, new Binding("NullAvatar", converter: (IValueConverter)Resource("InvertBool")));
        Grid.SetRow(avatarButton, 1);
        Grid.SetColumn(avatarButton, 1);
        avatarButton.SetBinding(ImageButton.SourceProperty, new Binding("Avatar"));
        avatarButton.CornerRadius = 20;
        avatarButton.WidthRequest = 20d;
        avatarButton.HeightRequest = 20d;
        header.Children.Add(avatarButton);

        // Spans rows 1 and 2 in column 0, sharing space with the user label; start alignment for
        // the logo and end alignment for the label keep them on opposite sides.
        var logo = new Image();
        Grid.SetColumn(logo, 0);
        Grid.SetRow(logo, 1);
        Grid.SetRowSpan(logo, 2);
        var logoSource = new ImageResourceExtension
        {
          Source = "PriviRo.Resx.Images.SmallContrastLogo.png"
        };
        logo.Source = (ImageSource)((IMarkupExtension)logoSource).ProvideValue(null);
        logo.HorizontalOptions = LayoutOptions.Start;
        logo.VerticalOptions = LayoutOptions.End;
        logo.Margin = new Thickness(10d, 0d, 0d, 0d);
        logo.HeightRequest = 35d;
        header.Children.Add(logo);

        var versionLabel = new Label();
        Grid.SetColumn(versionLabel, 0);
        Grid.SetRow(versionLabel, 3);
        versionLabel.SetBinding(Label.TextProperty, new Binding("Version"));
        versionLabel.HorizontalTextAlignment = TextAlignment.Start;
        versionLabel.Margin = new Thickness(10d, 0d, 0d, 0d);
        versionLabel.TextColor = (Color)Resource("ContrastTxtColor");
        versionLabel.FontSize = Device.GetNamedSize(NamedSize.Micro, versionLabel);
        header.Children.Add(versionLabel);

        // Covers columns 1 and 2 (40 + 10 = 50 wide) in row 3 (20 high); the 12×12 dot at x 32, y
        // 3 ends at y 15, inside the row, and a corner radius of 6, half its size, makes it round.
        var statusLayout = new RelativeLayout();
        Grid.SetColumn(statusLayout, 1);
        Grid.SetColumnSpan(statusLayout, 2);
        Grid.SetRow(statusLayout, 3);
        var statusDot = new ImageButton();
        statusDot.SetBinding(VisualElement.BackgroundColorProperty, new Binding("APIStatusColor"));
        statusDot.BorderColor = (Color)Resource("NavbarBgColor");
        statusDot.BorderWidth = 1d;
        statusDot.CornerRadius = 6;
        statusLayout.Children.Add(statusDot, Constraint.Constant(32d), Constraint.Constant(3d), Constraint.Constant(12d), Constraint.Constant(12d));
        header.Children.Add(statusLayout);

        return header;
      }

      /// <summary>
      /// Returns the value of the first VisualElement in parentValues whose resources hold the key.
      /// Entries that are not VisualElements are skipped. If no parent holds it, the key is read
      /// from the application's dictionary.
      /// </summary>
      private object Resource(string key)
      {
        foreach (var parent in parentValues)
        {
          if (parent is VisualElement element && element.Resources != null && element.Resources.TryGetValue(key, out var value))
            return value;
        }
        return Application.Current.Resources[key];
      }
    }
  }
}
