// Stand-in for Xamarin.Forms value types: Color, Thickness, LayoutOptions, GridLength, Rectangle/Point/Size, Keyboard, Easing, enums.
using System;
using System.Globalization;

namespace Xamarin.Forms
{
	public struct Color : IEquatable<Color>
	{
		readonly bool isSet;
		public double R { get; }
		public double G { get; }
		public double B { get; }
		public double A { get; }
		public Color(double r, double g, double b, double a) { R = Clamp(r); G = Clamp(g); B = Clamp(b); A = Clamp(a); isSet = true; }
		public Color(double r, double g, double b) : this(r, g, b, 1) { }
		public Color(double value) : this(value, value, value, 1) { }
		static double Clamp(double v) => v < 0 ? 0 : v > 1 ? 1 : v;
		public bool IsDefault => !isSet;
		/// <summary>
		/// Default here is the all-zero struct, so its R, G, B and A read 0 and only the unset flag
		/// marks it; in Xamarin.Forms the default color reports -1 for each channel.
		/// </summary>
		public static Color Default => default(Color);
		public static Color Accent { get; set; } = FromRgb(0x32, 0x59, 0x95);

		public double Luminosity { get { ToHsl(out _, out _, out var l); return l; } }
		public double Hue { get { ToHsl(out var h, out _, out _); return h; } }
		public double Saturation { get { ToHsl(out _, out var s, out _); return s; } }

		void ToHsl(out double h, out double s, out double l)
		{
			double max = Math.Max(R, Math.Max(G, B)), min = Math.Min(R, Math.Min(G, B));
			l = (max + min) / 2; h = 0; s = 0;
			if (max == min) return;
			double d = max - min;
			s = l > 0.5 ? d / (2 - max - min) : d / (max + min);
			if (max == R) h = (G - B) / d + (G < B ? 6 : 0);
			else if (max == G) h = (B - R) / d + 2;
			else h = (R - G) / d + 4;
			h /= 6;
		}
		public static Color FromHsla(double h, double s, double l, double a = 1)
		{
			h = Clamp(h); s = Clamp(s); l = Clamp(l);
			if (s == 0) return new Color(l, l, l, a);
			double q = l < 0.5 ? l * (1 + s) : l + s - l * s, p = 2 * l - q;
			return new Color(Hue2(p, q, h + 1.0 / 3), Hue2(p, q, h), Hue2(p, q, h - 1.0 / 3), a);
		}
		static double Hue2(double p, double q, double t)
		{
			if (t < 0) t += 1; if (t > 1) t -= 1;
			if (t < 1.0 / 6) return p + (q - p) * 6 * t;
			if (t < 0.5) return q;
			if (t < 2.0 / 3) return p + (q - p) * (2.0 / 3 - t) * 6;
			return p;
		}
		public Color WithHue(double hue) { ToHsl(out _, out var s, out var l); return FromHsla(hue, s, l, A); }
		public Color WithSaturation(double saturation) { ToHsl(out var h, out _, out var l); return FromHsla(h, saturation, l, A); }
		public Color WithLuminosity(double luminosity) { ToHsl(out var h, out var s, out _); return FromHsla(h, s, luminosity, A); }
		public Color AddLuminosity(double delta) { ToHsl(out var h, out var s, out var l); return FromHsla(h, s, l + delta, A); }
		public Color MultiplyAlpha(double alpha) => new Color(R, G, B, A * alpha);

		public static Color FromRgb(double r, double g, double b) => new Color(r, g, b, 1);
		public static Color FromRgb(int r, int g, int b) => new Color(r / 255.0, g / 255.0, b / 255.0, 1);
		public static Color FromRgba(double r, double g, double b, double a) => new Color(r, g, b, a);
		public static Color FromRgba(int r, int g, int b, int a) => new Color(r / 255.0, g / 255.0, b / 255.0, a / 255.0);
		public static Color FromUint(uint argb) => FromRgba((int)((argb >> 16) & 0xff), (int)((argb >> 8) & 0xff), (int)(argb & 0xff), (int)(argb >> 24));
		public static Color FromHex(string hex)
		{
			if (string.IsNullOrEmpty(hex)) return Default;
			hex = hex.Trim().TrimStart('#');
			if (hex.Length == 3 || hex.Length == 4) { var t = ""; foreach (var c in hex) t += new string(c, 2); hex = t; }
			if (hex.Length == 6) hex = "FF" + hex;
			if (hex.Length != 8 || !uint.TryParse(hex, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out var v)) return Default;
			return FromUint(v);
		}
		public string ToHex() => IsDefault ? "Default" : $"#{(int)(A * 255):X2}{(int)(R * 255):X2}{(int)(G * 255):X2}{(int)(B * 255):X2}";
		/// <summary>
		/// ToString gives the same hex text as ToHex, whereas Xamarin.Forms formats a Color as a
		/// bracketed list of A, R, G, B, Hue, Saturation and Luminosity.
		/// </summary>
		public override string ToString() => ToHex();
		public bool Equals(Color o) => isSet == o.isSet && R == o.R && G == o.G && B == o.B && A == o.A;
		public override bool Equals(object obj) => obj is Color c && Equals(c);
		public override int GetHashCode() => HashCode.Combine(R, G, B, A, isSet);
		public static bool operator ==(Color a, Color b) => a.Equals(b);
		public static bool operator !=(Color a, Color b) => !a.Equals(b);
		public static implicit operator System.Drawing.Color(Color c) => c.IsDefault ? System.Drawing.Color.Empty : System.Drawing.Color.FromArgb((int)(c.A * 255), (int)(c.R * 255), (int)(c.G * 255), (int)(c.B * 255));
		public static implicit operator Color(System.Drawing.Color c) => c.IsEmpty ? Default : FromRgba(c.R, c.G, c.B, c.A);

		internal static bool TryNamed(string name, out Color c)
		{
			c = default;
			var f = typeof(Color).GetField(name, System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.IgnoreCase);
			if (f != null) { c = (Color)f.GetValue(null); return true; }
			var p = typeof(Color).GetProperty(name, System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.IgnoreCase);
			if (p != null && p.PropertyType == typeof(Color)) { c = (Color)p.GetValue(null); return true; }
			var d = System.Drawing.Color.FromName(name);
			if (d.IsKnownColor) { c = d; return true; }
			return false;
		}

		public static readonly Color Transparent = FromRgba(255, 255, 255, 0);
		public static readonly Color Black = FromRgb(0, 0, 0);
		public static readonly Color White = FromRgb(255, 255, 255);
		public static readonly Color Red = FromRgb(255, 0, 0);
		public static readonly Color Green = FromRgb(0, 128, 0);
		public static readonly Color Blue = FromRgb(0, 0, 255);
		public static readonly Color Yellow = FromRgb(255, 255, 0);
		public static readonly Color YellowGreen = FromRgb(154, 205, 50);
		public static readonly Color Orange = FromRgb(255, 165, 0);
		public static readonly Color OrangeRed = FromRgb(255, 69, 0);
		public static readonly Color Gray = FromRgb(128, 128, 128);
		public static readonly Color DarkGray = FromRgb(169, 169, 169);
		public static readonly Color LightGray = FromRgb(211, 211, 211);
		public static readonly Color DarkRed = FromRgb(139, 0, 0);
		public static readonly Color Purple = FromRgb(128, 0, 128);
	}

	public struct Thickness : IEquatable<Thickness>
	{
		public double Left { get; set; }
		public double Top { get; set; }
		public double Right { get; set; }
		public double Bottom { get; set; }
		public Thickness(double uniformSize) : this(uniformSize, uniformSize, uniformSize, uniformSize) { }
		public Thickness(double horizontalSize, double verticalSize) : this(horizontalSize, verticalSize, horizontalSize, verticalSize) { }
		public Thickness(double left, double top, double right, double bottom) { Left = left; Top = top; Right = right; Bottom = bottom; }
		public double HorizontalThickness => Left + Right;
		public double VerticalThickness => Top + Bottom;
		public bool IsDefault => Left == 0 && Top == 0 && Right == 0 && Bottom == 0;
		public static implicit operator Thickness(double uniformSize) => new Thickness(uniformSize);
		public bool Equals(Thickness o) => Left == o.Left && Top == o.Top && Right == o.Right && Bottom == o.Bottom;
		public override bool Equals(object obj) => obj is Thickness t && Equals(t);
		public override int GetHashCode() => HashCode.Combine(Left, Top, Right, Bottom);
		public static bool operator ==(Thickness a, Thickness b) => a.Equals(b);
		public static bool operator !=(Thickness a, Thickness b) => !a.Equals(b);
		public override string ToString() => $"{Left},{Top},{Right},{Bottom}";
	}

	public enum LayoutAlignment { Start, Center, End, Fill }
	public struct LayoutOptions
	{
		public LayoutOptions(LayoutAlignment alignment, bool expands) { Alignment = alignment; Expands = expands; }
		public LayoutAlignment Alignment { get; set; }
		public bool Expands { get; set; }
		public static readonly LayoutOptions Start = new LayoutOptions(LayoutAlignment.Start, false);
		public static readonly LayoutOptions Center = new LayoutOptions(LayoutAlignment.Center, false);
		public static readonly LayoutOptions End = new LayoutOptions(LayoutAlignment.End, false);
		public static readonly LayoutOptions Fill = new LayoutOptions(LayoutAlignment.Fill, false);
		public static readonly LayoutOptions StartAndExpand = new LayoutOptions(LayoutAlignment.Start, true);
		public static readonly LayoutOptions CenterAndExpand = new LayoutOptions(LayoutAlignment.Center, true);
		public static readonly LayoutOptions EndAndExpand = new LayoutOptions(LayoutAlignment.End, true);
		public static readonly LayoutOptions FillAndExpand = new LayoutOptions(LayoutAlignment.Fill, true);
	}

	public enum GridUnitType { Absolute, Star, Auto }
	public struct GridLength
	{
		public GridLength(double value) : this(value, GridUnitType.Absolute) { }
		public GridLength(double value, GridUnitType type) { Value = value; GridUnitType = type; }
		public double Value { get; }
		public GridUnitType GridUnitType { get; }
		public bool IsAbsolute => GridUnitType == GridUnitType.Absolute;
		public bool IsAuto => GridUnitType == GridUnitType.Auto;
		public bool IsStar => GridUnitType == GridUnitType.Star;
		public static GridLength Auto => new GridLength(1, GridUnitType.Auto);
		public static GridLength Star => new GridLength(1, GridUnitType.Star);
		public static implicit operator GridLength(double absoluteValue) => new GridLength(absoluteValue);
		/// <summary>
		/// Auto prints as "Auto" and a star length as its value followed by "*" (2 Star gives
		/// "2*"), whereas Xamarin.Forms prints the value and the unit type joined by a dot.
		/// </summary>
		public override string ToString() => IsAuto ? "Auto" : IsStar ? Value + "*" : Value.ToString(CultureInfo.InvariantCulture);
	}

	public struct Point
	{
		public Point(double x, double y) { X = x; Y = y; }
		public double X { get; set; }
		public double Y { get; set; }
		public static Point Zero => new Point();
		public double Distance(Point other) => Math.Sqrt(Math.Pow(X - other.X, 2) + Math.Pow(Y - other.Y, 2));
		public Point Offset(double dx, double dy) => new Point(X + dx, Y + dy);
		public override string ToString() => $"{X},{Y}";
	}

	public struct Size
	{
		public Size(double width, double height) { Width = width; Height = height; }
		public double Width { get; set; }
		public double Height { get; set; }
		public static readonly Size Zero = new Size();
		public bool IsZero => Width == 0 && Height == 0;
		public override string ToString() => $"{Width}x{Height}";
	}

	public struct Rectangle
	{
		public Rectangle(double x, double y, double width, double height) { X = x; Y = y; Width = width; Height = height; }
		public Rectangle(Point loc, Size sz) : this(loc.X, loc.Y, sz.Width, sz.Height) { }
		public double X { get; set; }
		public double Y { get; set; }
		public double Width { get; set; }
		public double Height { get; set; }
		public double Left => X;
		public double Top => Y;
		public double Right => X + Width;
		public double Bottom => Y + Height;
		public Point Center => new Point(X + Width / 2, Y + Height / 2);
		public Size Size => new Size(Width, Height);
		public Point Location => new Point(X, Y);
		public static Rectangle Zero => new Rectangle();
		public bool Contains(Point p) => p.X >= X && p.X <= Right && p.Y >= Y && p.Y <= Bottom;
		public bool Contains(double x, double y) => Contains(new Point(x, y));
		public override string ToString() => $"{X},{Y},{Width},{Height}";
	}

	public struct CornerRadius
	{
		public CornerRadius(double uniformRadius) : this(uniformRadius, uniformRadius, uniformRadius, uniformRadius) { }
		public CornerRadius(double topLeft, double topRight, double bottomLeft, double bottomRight) { TopLeft = topLeft; TopRight = topRight; BottomLeft = bottomLeft; BottomRight = bottomRight; }
		public double TopLeft { get; }
		public double TopRight { get; }
		public double BottomLeft { get; }
		public double BottomRight { get; }
		public static implicit operator CornerRadius(double uniformRadius) => new CornerRadius(uniformRadius);
	}

	[Flags] public enum FontAttributes { None = 0, Bold = 1, Italic = 2 }
	public enum NamedSize { Default, Micro, Small, Medium, Large, Body, Header, Title, Subtitle, Caption }
	[Flags] public enum TextDecorations { None = 0, Underline = 1, Strikethrough = 2 }
	public enum TextAlignment { Start, Center, End }
	public enum LineBreakMode { NoWrap, WordWrap, CharacterWrap, HeadTruncation, TailTruncation, MiddleTruncation }
	public enum TextTransform { None, Default, Lowercase, Uppercase }
	public enum TextType { Text, Html }
	public enum StackOrientation { Vertical, Horizontal }
	public enum ScrollOrientation { Vertical, Horizontal, Both, Neither }
	public enum ScrollBarVisibility { Default, Always, Never }
	public enum ScrollToPosition { MakeVisible, Start, Center, End }
	public enum ScrollToMode { Element, Position }
	public enum ItemsLayoutOrientation { Vertical, Horizontal }
	public enum SelectionMode { None, Single, Multiple }
	public enum ItemSizingStrategy { MeasureAllItems, MeasureFirstItem }
	public enum ItemsUpdatingScrollMode { KeepItemsInView, KeepScrollOffset, KeepLastItemInView }
	public enum ReturnType { Default, Done, Go, Next, Search, Send }
	public enum EditorAutoSizeOption { Disabled, TextChanges }
	public enum ClearButtonVisibility { Never, WhileEditing }
	public enum Aspect { AspectFit, AspectFill, Fill }
	public enum ToolbarItemOrder { Default, Primary, Secondary }
	public enum SwipeMode { Reveal, Execute }
	public enum SwipeBehaviorOnInvoked { Auto, Close, RemainOpen }
	public enum FlyoutBehavior { Disabled, Flyout, Locked }
	public enum FlyoutDisplayOptions { AsSingleItem, AsMultipleItems }
	public enum FlyoutHeaderBehavior { Default, Fixed, Scroll, CollapseOnScroll }
	public enum AbsoluteLayoutFlags { None = 0, XProportional = 1, YProportional = 2, WidthProportional = 4, HeightProportional = 8, PositionProportional = 3, SizeProportional = 12, All = 15 }
	public enum TargetIdiom { Unsupported, Phone, Tablet, Desktop, TV, Watch }
	public enum GestureStatus { Started, Running, Completed, Canceled }
	public enum ShellNavigationSource { Unknown, Push, Pop, PopToRoot, Insert, Remove, ShellItemChanged, ShellSectionChanged, ShellContentChanged }
	public enum FlowDirection { MatchParent, LeftToRight, RightToLeft }
	public enum KeyboardFlags { None = 0, CapitalizeSentence = 1, Spellcheck = 2, Suggestions = 4, CapitalizeWord = 8, CapitalizeCharacter = 16, CapitalizeNone = 32, All = -1 }
	public enum FlexDirection { Column, ColumnReverse, Row, RowReverse }
	public enum FlexWrap { NoWrap, Wrap, Reverse }
	public enum FlexJustify { Start = 1, Center, End, SpaceBetween, SpaceAround, SpaceEvenly }
	public enum FlexAlignItems { Stretch, Center, Start, End }
	public enum FlexAlignContent { Stretch, Center, Start, End, SpaceBetween, SpaceAround, SpaceEvenly }

	public class Keyboard
	{
		readonly string name;
		internal Keyboard(string name) { this.name = name; }
		public static Keyboard Default { get; } = new Keyboard("Default");
		public static Keyboard Email { get; } = new Keyboard("Email");
		public static Keyboard Text { get; } = new Keyboard("Text");
		public static Keyboard Url { get; } = new Keyboard("Url");
		public static Keyboard Numeric { get; } = new Keyboard("Numeric");
		public static Keyboard Telephone { get; } = new Keyboard("Telephone");
		public static Keyboard Chat { get; } = new Keyboard("Chat");
		public static Keyboard Plain { get; } = new Keyboard("Plain");
		/// <summary>
		/// Create returns a plain Keyboard named "Custom" plus the flags text and keeps no flags;
		/// Xamarin.Forms returns a CustomKeyboard that holds the given flags.
		/// </summary>
		public static Keyboard Create(KeyboardFlags flags) => new Keyboard("Custom" + flags);
		public override string ToString() => name;
	}

	public class Easing
	{
		readonly Func<double, double> f;
		public Easing(Func<double, double> easingFunc) { f = easingFunc; }
		public double Ease(double v) => f(v);
		public static readonly Easing Linear = new Easing(x => x);
		public static readonly Easing SinOut = new Easing(x => Math.Sin(x * Math.PI * 0.5));
		public static readonly Easing SinIn = new Easing(x => 1.0 - Math.Cos(x * Math.PI * 0.5));
		public static readonly Easing SinInOut = new Easing(x => -Math.Cos(Math.PI * x) / 2.0 + 0.5);
		public static readonly Easing CubicIn = new Easing(x => x * x * x);
		public static readonly Easing CubicOut = new Easing(x => Math.Pow(x - 1.0, 3.0) + 1.0);
		public static readonly Easing CubicInOut = new Easing(x => x < 0.5f ? Math.Pow(x * 2.0, 3.0) / 2.0 : (Math.Pow((x - 1) * 2.0, 3.0) + 2.0) / 2.0);
		/// <summary>
		/// BounceOut and BounceIn are identity curves here, so they ease exactly like Linear, while
		/// Xamarin.Forms gives them a bounce near the end or the start.
		/// </summary>
		public static readonly Easing BounceOut = new Easing(x => x);
		public static readonly Easing BounceIn = new Easing(x => x);
		public static readonly Easing SpringIn = new Easing(x => x * x * ((1.70158 + 1) * x - 1.70158));
		public static readonly Easing SpringOut = new Easing(x => (x - 1) * (x - 1) * ((1.70158 + 1) * (x - 1) + 1.70158) + 1);
		public static implicit operator Easing(Func<double, double> func) => new Easing(func);
	}
}
