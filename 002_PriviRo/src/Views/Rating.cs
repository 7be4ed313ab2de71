using Xamarin.Forms;

namespace PriviRo.Views
{
    // The rating of a task in the agenda (0 to 6 stars), set by the page's star images
    public class Rating : ContentView
    {
        public static readonly BindableProperty ValueProperty = BindableProperty.Create(nameof(Value), typeof(int), typeof(Rating), 0,
            propertyChanged: (b, o, n) => ((Rating)b).stars.Text = new string('★', (int)n) + new string('☆', 6 - (int)n));

        readonly Label stars = new Label { Text = "☆☆☆☆☆☆" };

        public Rating()
        {
            Content = stars;
        }

        public int Value
        {
            get => (int)GetValue(ValueProperty);
            set => SetValue(ValueProperty, value);
        }

        // How a rating looks: its text, colour and the colour's bytes
        public class StateViewModel
        {
            public string Text { get; set; }
            public Color Color { get; set; }
            public byte[] StarByte { get; set; }
        }
    }
}

namespace PriviRo.Extensions
{
    public static class ColorExtensions
    {
        // the colour as RGBA bytes
        public static byte[] ToByteArray(this Color color) =>
            new[] { (byte)(color.R * 255), (byte)(color.G * 255), (byte)(color.B * 255), (byte)(color.A * 255) };
    }
}
