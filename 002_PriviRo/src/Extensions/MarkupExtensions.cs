// The project's XAML markup extensions (PriviRo.Extensions).
using System;
using System.Reflection;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace PriviRo.Extensions
{
    [ContentProperty("Text")]
    public class TranslateExtension : IMarkupExtension
    {
        public string Text { get; set; }
        public bool IsPlural { get; set; }
        public bool ToUpper { get; set; }

        public object ProvideValue(IServiceProvider serviceProvider)
        {
            // When ToUpper is set, the text is uppercased with the app culture; a null lookup
            // result passes through unchanged.
            string text = LocalizationWorker.Lookup(Text, IsPlural);
            return ToUpper && text != null ? text.ToUpper(LocalizationWorker.CurrentCultureInfo) : text;
        }
    }

    public class ChangeHSL : IMarkupExtension<Color>
    {
        public Color Source { get; set; }
        public double AmountH { get; set; }
        public double AmountS { get; set; } = 1;
        public double AmountL { get; set; } = 1;

        public Color ProvideValue(IServiceProvider serviceProvider)
        {
            // AmountH is in degrees and becomes a fraction of a turn, wrapped into 0 to 1. For hue
            // 0.9 with +72 degrees, 1.1 % 1 gives 0.1; for hue 0.1 with -72 degrees, the result
            // -0.1 is lifted to 0.9.
            double hue = (Source.Hue + AmountH / 360d) % 1d;
            if (hue < 0)
                hue += 1d;
            // Saturation and luminosity are scaled and capped at 1, and alpha is kept. The default
            // amounts of 1 leave the colour unchanged.
            return Color.FromHsla(hue, Math.Min(1d, Source.Saturation * AmountS), Math.Min(1d, Source.Luminosity * AmountL), Source.A);
        }

        object IMarkupExtension.ProvideValue(IServiceProvider serviceProvider) => ProvideValue(serviceProvider);
    }

    [ContentProperty("Source")]
    public class ImageResourceExtension : IMarkupExtension
    {
        public string Source { get; set; }

        public object ProvideValue(IServiceProvider serviceProvider)
        {
            if (Source == null)
                return null;
            // Source is a manifest resource name looked up in this assembly.
            return ImageSource.FromResource(Source, typeof(ImageResourceExtension).GetTypeInfo().Assembly);
        }
    }
}
