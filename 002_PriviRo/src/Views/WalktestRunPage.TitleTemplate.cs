/*
 * Builds a data template that shows each bound item's Title in a centered, large label, colored by
 * a resource found on the page first, then on the application, else the default color.
 */
using System.Net.NetworkInformation;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using SellaNex;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace PriviRo.Views
{
    public partial class WalktestRunPage : ContentPage
    {
        private DataTemplate CreateTitleTemplate()
        {
            // The factory runs once per templated item, so each item gets its own Label.
            return new DataTemplate(() =>
            {
                var label = new Label
                {
                    HorizontalTextAlignment = TextAlignment.Center,
                    TextColor = FindColorResource("SecondaryTxtColor"),
                    FontSize = Device.GetNamedSize(NamedSize.Large, typeof(Label))
                };
                label.SetBinding(Label.TextProperty, "Title");
                return label;
            });
        }

        private Color FindColorResource(string key)
        {
            // A key holding a non-Color value is passed over rather than returned.
            if (Resources != null && Resources.TryGetValue(key, out object value) && value is Color pageColor)
                return pageColor;
            if (Application.Current?.Resources != null && Application.Current.Resources.TryGetValue(key, out value) && value is Color appColor)
                return appColor;
            return Color.Default;
        }
    }
}
