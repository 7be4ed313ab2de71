// Stand-in for Xamarin.Forms controls: property holders with their events (Label, Button, Entry, Switch, Picker, ...).
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Input;

namespace Xamarin.Forms
{
	static class Bp
	{
		public static BindableProperty Of<TOwner, T>(string name, object def = null, BindingMode mode = BindingMode.OneWay, BindingPropertyChangedDelegate changed = null)
			=> BindableProperty.Create(name, typeof(T), typeof(TOwner), def, mode, propertyChanged: changed);
	}

	public interface IFontElement { }
	public interface ITextElement { }

	[ContentProperty("Text")]
	public class Label : View, IFontElement, ITextElement
	{
		public static readonly BindableProperty TextProperty = Bp.Of<Label, string>(nameof(Text), null, BindingMode.OneWay, (b, o, n) => { var l = (Label)b; if (n != null && l.FormattedText != null) l.SetValue(FormattedTextProperty, null); });
		/// <summary>
		/// Setting FormattedText leaves Text as it was in this stub, and ShownText then prefers the
		/// spans. Xamarin.Forms clears Text when a non-null FormattedText is set.
		/// </summary>
		public static readonly BindableProperty FormattedTextProperty = Bp.Of<Label, FormattedString>(nameof(FormattedText), null, BindingMode.OneWay, (b, o, n) => { var l = (Label)b; l.RemoveLogical(o as Element); l.AddLogical(n as Element); });
		public static readonly BindableProperty TextColorProperty = Bp.Of<Label, Color>(nameof(TextColor), Color.Default);
		/// <summary>
		/// Font sizes in these controls default to a fixed 14 in this stub. Xamarin.Forms derives
		/// the default from the platform's NamedSize.Default for the control.
		/// </summary>
		public static readonly BindableProperty FontSizeProperty = Bp.Of<Label, double>(nameof(FontSize), 14d);
		public static readonly BindableProperty FontFamilyProperty = Bp.Of<Label, string>(nameof(FontFamily));
		public static readonly BindableProperty FontAttributesProperty = Bp.Of<Label, FontAttributes>(nameof(FontAttributes));
		public static readonly BindableProperty HorizontalTextAlignmentProperty = Bp.Of<Label, TextAlignment>(nameof(HorizontalTextAlignment));
		public static readonly BindableProperty VerticalTextAlignmentProperty = Bp.Of<Label, TextAlignment>(nameof(VerticalTextAlignment));
		public static readonly BindableProperty LineBreakModeProperty = Bp.Of<Label, LineBreakMode>(nameof(LineBreakMode), LineBreakMode.WordWrap);
		public static readonly BindableProperty MaxLinesProperty = Bp.Of<Label, int>(nameof(MaxLines), -1);
		public static readonly BindableProperty TextDecorationsProperty = Bp.Of<Label, TextDecorations>(nameof(TextDecorations));
		public static readonly BindableProperty TextTypeProperty = Bp.Of<Label, TextType>(nameof(TextType));
		public static readonly BindableProperty TextTransformProperty = Bp.Of<Label, TextTransform>(nameof(TextTransform));
		public static readonly BindableProperty LineHeightProperty = Bp.Of<Label, double>(nameof(LineHeight), -1d);
		public static readonly BindableProperty CharacterSpacingProperty = Bp.Of<Label, double>(nameof(CharacterSpacing));
		public static readonly BindableProperty PaddingProperty = Bp.Of<Label, Thickness>(nameof(Padding));
		public string Text { get => (string)GetValue(TextProperty); set => SetValue(TextProperty, value); }
		public FormattedString FormattedText { get => (FormattedString)GetValue(FormattedTextProperty); set => SetValue(FormattedTextProperty, value); }
		public Color TextColor { get => (Color)GetValue(TextColorProperty); set => SetValue(TextColorProperty, value); }
		[TypeConverter(typeof(FontSizeConverter))]
		public double FontSize { get => (double)GetValue(FontSizeProperty); set => SetValue(FontSizeProperty, value); }
		public string FontFamily { get => (string)GetValue(FontFamilyProperty); set => SetValue(FontFamilyProperty, value); }
		public FontAttributes FontAttributes { get => (FontAttributes)GetValue(FontAttributesProperty); set => SetValue(FontAttributesProperty, value); }
		public TextAlignment HorizontalTextAlignment { get => (TextAlignment)GetValue(HorizontalTextAlignmentProperty); set => SetValue(HorizontalTextAlignmentProperty, value); }
		public TextAlignment VerticalTextAlignment { get => (TextAlignment)GetValue(VerticalTextAlignmentProperty); set => SetValue(VerticalTextAlignmentProperty, value); }
		public LineBreakMode LineBreakMode { get => (LineBreakMode)GetValue(LineBreakModeProperty); set => SetValue(LineBreakModeProperty, value); }
		public int MaxLines { get => (int)GetValue(MaxLinesProperty); set => SetValue(MaxLinesProperty, value); }
		public TextDecorations TextDecorations { get => (TextDecorations)GetValue(TextDecorationsProperty); set => SetValue(TextDecorationsProperty, value); }
		public TextType TextType { get => (TextType)GetValue(TextTypeProperty); set => SetValue(TextTypeProperty, value); }
		public TextTransform TextTransform { get => (TextTransform)GetValue(TextTransformProperty); set => SetValue(TextTransformProperty, value); }
		public double LineHeight { get => (double)GetValue(LineHeightProperty); set => SetValue(LineHeightProperty, value); }
		public double CharacterSpacing { get => (double)GetValue(CharacterSpacingProperty); set => SetValue(CharacterSpacingProperty, value); }
		public Thickness Padding { get => (Thickness)GetValue(PaddingProperty); set => SetValue(PaddingProperty, value); }
		internal string ShownText => FormattedText != null ? string.Concat(FormattedText.Spans.Select(s => s.Text)) : Text;
	}

	[ContentProperty("Text")]
	public class Span : GestureElement
	{
		public static readonly BindableProperty TextProperty = Bp.Of<Span, string>(nameof(Text), "");
		public static readonly BindableProperty TextColorProperty = Bp.Of<Span, Color>(nameof(TextColor), Color.Default);
		public static readonly BindableProperty BackgroundColorProperty = Bp.Of<Span, Color>(nameof(BackgroundColor), Color.Default);
		public static readonly BindableProperty FontSizeProperty = Bp.Of<Span, double>(nameof(FontSize), 14d);
		public static readonly BindableProperty FontFamilyProperty = Bp.Of<Span, string>(nameof(FontFamily));
		public static readonly BindableProperty FontAttributesProperty = Bp.Of<Span, FontAttributes>(nameof(FontAttributes));
		public static readonly BindableProperty TextDecorationsProperty = Bp.Of<Span, TextDecorations>(nameof(TextDecorations));
		public static readonly BindableProperty StyleProperty = Bp.Of<Span, Style>(nameof(Style), null, BindingMode.OneWay, (b, o, n) => { if (n is Style s) foreach (var st in s.Setters) if (st.Property != null && st.Property.DeclaringType.IsAssignableFrom(typeof(Span))) b.SetValue(st.Property, st.Value); });
		public static readonly BindableProperty LineHeightProperty = Bp.Of<Span, double>(nameof(LineHeight), -1d);
		public string Text { get => (string)GetValue(TextProperty); set => SetValue(TextProperty, value); }
		public Color TextColor { get => (Color)GetValue(TextColorProperty); set => SetValue(TextColorProperty, value); }
		public Color ForegroundColor { get => TextColor; set => TextColor = value; }
		public Color BackgroundColor { get => (Color)GetValue(BackgroundColorProperty); set => SetValue(BackgroundColorProperty, value); }
		[TypeConverter(typeof(FontSizeConverter))]
		public double FontSize { get => (double)GetValue(FontSizeProperty); set => SetValue(FontSizeProperty, value); }
		public string FontFamily { get => (string)GetValue(FontFamilyProperty); set => SetValue(FontFamilyProperty, value); }
		public FontAttributes FontAttributes { get => (FontAttributes)GetValue(FontAttributesProperty); set => SetValue(FontAttributesProperty, value); }
		public TextDecorations TextDecorations { get => (TextDecorations)GetValue(TextDecorationsProperty); set => SetValue(TextDecorationsProperty, value); }
		public Style Style { get => (Style)GetValue(StyleProperty); set => SetValue(StyleProperty, value); }
		public double LineHeight { get => (double)GetValue(LineHeightProperty); set => SetValue(LineHeightProperty, value); }
	}

	public class GestureElement : Element
	{
		public GestureElement() { GestureRecognizers = new ElementCollection<IGestureRecognizer>(this); }
		public IList<IGestureRecognizer> GestureRecognizers { get; }
	}

	[ContentProperty("Spans")]
	public class FormattedString : Element
	{
		public FormattedString() { Spans = new ElementCollection<Span>(this); ((ElementCollection<Span>)Spans).CollectionChanged += (s, e) => { if (e.NewItems != null) foreach (Span sp in e.NewItems) sp.PropertyChanged += (a, b) => OnPropertyChanged(nameof(Spans)); OnPropertyChanged(nameof(Spans)); }; }
		public IList<Span> Spans { get; }
		public static implicit operator FormattedString(string text) => new FormattedString { Spans = { new Span { Text = text } } };
		public static explicit operator string(FormattedString formatted) => formatted.ToString();
		public override string ToString() => string.Concat(Spans.Select(s => s.Text));
	}

	public class Button : View, IFontElement, ITextElement
	{
		public static readonly BindableProperty TextProperty = Bp.Of<Button, string>(nameof(Text));
		public static readonly BindableProperty TextColorProperty = Bp.Of<Button, Color>(nameof(TextColor), Color.Default);
		public static readonly BindableProperty FontSizeProperty = Bp.Of<Button, double>(nameof(FontSize), 14d);
		public static readonly BindableProperty FontFamilyProperty = Bp.Of<Button, string>(nameof(FontFamily));
		public static readonly BindableProperty FontAttributesProperty = Bp.Of<Button, FontAttributes>(nameof(FontAttributes));
		public static readonly BindableProperty CommandProperty = Bp.Of<Button, ICommand>(nameof(Command), null, BindingMode.OneWay, (b, o, n) => ((Button)b).WatchCommand((ICommand)o, (ICommand)n));
		/// <summary>
		/// CommandParameter has no change callback, so CanRun is not re-checked when only the
		/// parameter changes. Xamarin.Forms queries CanExecute again when the parameter changes.
		/// </summary>
		public static readonly BindableProperty CommandParameterProperty = Bp.Of<Button, object>(nameof(CommandParameter));
		public static readonly BindableProperty BorderColorProperty = Bp.Of<Button, Color>(nameof(BorderColor), Color.Default);
		public static readonly BindableProperty BorderWidthProperty = Bp.Of<Button, double>(nameof(BorderWidth), -1d);
		public static readonly BindableProperty CornerRadiusProperty = Bp.Of<Button, int>(nameof(CornerRadius), -1);
		public static readonly BindableProperty ImageSourceProperty = Bp.Of<Button, ImageSource>(nameof(ImageSource));
		public static readonly BindableProperty PaddingProperty = Bp.Of<Button, Thickness>(nameof(Padding));
		public static readonly BindableProperty TextTransformProperty = Bp.Of<Button, TextTransform>(nameof(TextTransform), TextTransform.Default);
		public static readonly BindableProperty CharacterSpacingProperty = Bp.Of<Button, double>(nameof(CharacterSpacing));
		public static readonly BindableProperty ContentLayoutProperty = Bp.Of<Button, ButtonContentLayout>(nameof(ContentLayout));
		public string Text { get => (string)GetValue(TextProperty); set => SetValue(TextProperty, value); }
		public Color TextColor { get => (Color)GetValue(TextColorProperty); set => SetValue(TextColorProperty, value); }
		[TypeConverter(typeof(FontSizeConverter))]
		public double FontSize { get => (double)GetValue(FontSizeProperty); set => SetValue(FontSizeProperty, value); }
		public string FontFamily { get => (string)GetValue(FontFamilyProperty); set => SetValue(FontFamilyProperty, value); }
		public FontAttributes FontAttributes { get => (FontAttributes)GetValue(FontAttributesProperty); set => SetValue(FontAttributesProperty, value); }
		public ICommand Command { get => (ICommand)GetValue(CommandProperty); set => SetValue(CommandProperty, value); }
		public object CommandParameter { get => GetValue(CommandParameterProperty); set => SetValue(CommandParameterProperty, value); }
		public Color BorderColor { get => (Color)GetValue(BorderColorProperty); set => SetValue(BorderColorProperty, value); }
		public double BorderWidth { get => (double)GetValue(BorderWidthProperty); set => SetValue(BorderWidthProperty, value); }
		public int CornerRadius { get => (int)GetValue(CornerRadiusProperty); set => SetValue(CornerRadiusProperty, value); }
		public ImageSource ImageSource { get => (ImageSource)GetValue(ImageSourceProperty); set => SetValue(ImageSourceProperty, value); }
		public Thickness Padding { get => (Thickness)GetValue(PaddingProperty); set => SetValue(PaddingProperty, value); }
		public TextTransform TextTransform { get => (TextTransform)GetValue(TextTransformProperty); set => SetValue(TextTransformProperty, value); }
		public double CharacterSpacing { get => (double)GetValue(CharacterSpacingProperty); set => SetValue(CharacterSpacingProperty, value); }
		public ButtonContentLayout ContentLayout { get => (ButtonContentLayout)GetValue(ContentLayoutProperty); set => SetValue(ContentLayoutProperty, value); }
		public event EventHandler Clicked;
		public event EventHandler Pressed;
		public event EventHandler Released;
		void WatchCommand(ICommand o, ICommand n)
		{
			if (o != null) o.CanExecuteChanged -= OnCanExecute;
			if (n != null) { n.CanExecuteChanged += OnCanExecute; OnCanExecute(n, EventArgs.Empty); }
		}
		// false while the Command says it can't run (the button shows disabled)
		internal bool CanRun = true;
		/// <summary>
		/// Xamarin.Forms reports IsEnabled as false while the command can't execute. This stub
		/// leaves IsEnabled as set and keeps that state in CanRun, which only SendClicked reads.
		/// </summary>
		void OnCanExecute(object s, EventArgs e) { var c = Command; CanRun = c == null || c.CanExecute(CommandParameter); }
		// What a tap on the button does.
		public void SendClicked()
		{
			if (!IsEnabled || !CanRun) return;
			Pressed?.Invoke(this, EventArgs.Empty);
			if (Command != null && Command.CanExecute(CommandParameter)) Command.Execute(CommandParameter);
			Clicked?.Invoke(this, EventArgs.Empty);
			Released?.Invoke(this, EventArgs.Empty);
		}
		public void SendPressed() => Pressed?.Invoke(this, EventArgs.Empty);
		public void SendReleased() => Released?.Invoke(this, EventArgs.Empty);

		public sealed class ButtonContentLayout
		{
			public ButtonContentLayout(ImagePosition position, double spacing) { Position = position; Spacing = spacing; }
			public ImagePosition Position { get; }
			public double Spacing { get; }
			public enum ImagePosition { Left, Top, Right, Bottom }
		}
	}

	public class ImageButton : View
	{
		public static readonly BindableProperty SourceProperty = Bp.Of<ImageButton, ImageSource>(nameof(Source));
		/// <summary>
		/// The command is not watched here: its CanExecuteChanged does not disable the button,
		/// whereas Xamarin.Forms ties IsEnabled to CanExecute. SendClicked still checks CanExecute
		/// before running the command.
		/// </summary>
		public static readonly BindableProperty CommandProperty = Bp.Of<ImageButton, ICommand>(nameof(Command));
		public static readonly BindableProperty CommandParameterProperty = Bp.Of<ImageButton, object>(nameof(CommandParameter));
		public static readonly BindableProperty AspectProperty = Bp.Of<ImageButton, Aspect>(nameof(Aspect));
		public static readonly BindableProperty BorderColorProperty = Bp.Of<ImageButton, Color>(nameof(BorderColor), Color.Default);
		public static readonly BindableProperty BorderWidthProperty = Bp.Of<ImageButton, double>(nameof(BorderWidth), -1d);
		public static readonly BindableProperty CornerRadiusProperty = Bp.Of<ImageButton, int>(nameof(CornerRadius));
		public static readonly BindableProperty PaddingProperty = Bp.Of<ImageButton, Thickness>(nameof(Padding));
		public ImageSource Source { get => (ImageSource)GetValue(SourceProperty); set => SetValue(SourceProperty, value); }
		public ICommand Command { get => (ICommand)GetValue(CommandProperty); set => SetValue(CommandProperty, value); }
		public object CommandParameter { get => GetValue(CommandParameterProperty); set => SetValue(CommandParameterProperty, value); }
		public Aspect Aspect { get => (Aspect)GetValue(AspectProperty); set => SetValue(AspectProperty, value); }
		public Color BorderColor { get => (Color)GetValue(BorderColorProperty); set => SetValue(BorderColorProperty, value); }
		public double BorderWidth { get => (double)GetValue(BorderWidthProperty); set => SetValue(BorderWidthProperty, value); }
		public int CornerRadius { get => (int)GetValue(CornerRadiusProperty); set => SetValue(CornerRadiusProperty, value); }
		public Thickness Padding { get => (Thickness)GetValue(PaddingProperty); set => SetValue(PaddingProperty, value); }
		public event EventHandler Clicked;
		public event EventHandler Pressed;
		public event EventHandler Released;
		// What a tap on the button does.
		public void SendClicked()
		{
			if (!IsEnabled) return;
			Pressed?.Invoke(this, EventArgs.Empty);
			if (Command != null && Command.CanExecute(CommandParameter)) Command.Execute(CommandParameter);
			Clicked?.Invoke(this, EventArgs.Empty);
			Released?.Invoke(this, EventArgs.Empty);
		}
	}

	public class Image : View
	{
		public static readonly BindableProperty SourceProperty = Bp.Of<Image, ImageSource>(nameof(Source));
		public static readonly BindableProperty AspectProperty = Bp.Of<Image, Aspect>(nameof(Aspect));
		public static readonly BindableProperty IsOpaqueProperty = Bp.Of<Image, bool>(nameof(IsOpaque));
		public static readonly BindableProperty IsAnimationPlayingProperty = Bp.Of<Image, bool>(nameof(IsAnimationPlaying));
		public ImageSource Source { get => (ImageSource)GetValue(SourceProperty); set => SetValue(SourceProperty, value); }
		public Aspect Aspect { get => (Aspect)GetValue(AspectProperty); set => SetValue(AspectProperty, value); }
		public bool IsOpaque { get => (bool)GetValue(IsOpaqueProperty); set => SetValue(IsOpaqueProperty, value); }
		public bool IsAnimationPlaying { get => (bool)GetValue(IsAnimationPlayingProperty); set => SetValue(IsAnimationPlayingProperty, value); }
		/// <summary>
		/// Always false in this stub; Xamarin.Forms reports true while the source is being loaded.
		/// </summary>
		public bool IsLoading => false;
	}

	[TypeConverter(typeof(ImageSourceConverter))]
	public abstract class ImageSource : Element
	{
		public static ImageSource FromFile(string file) => new FileImageSource { File = file };
		public static ImageSource FromStream(Func<Stream> stream) => new StreamImageSource { Stream = token => Task.FromResult(stream()) };
		public static ImageSource FromStream(Func<CancellationToken, Task<Stream>> stream) => new StreamImageSource { Stream = stream };
		public static ImageSource FromResource(string resource, Type resolvingType) => FromResource(resource, resolvingType?.Assembly);
		public static ImageSource FromResource(string resource, System.Reflection.Assembly sourceAssembly = null)
		{
			sourceAssembly = sourceAssembly ?? System.Reflection.Assembly.GetCallingAssembly();
			return new StreamImageSource { Stream = t => Task.FromResult(sourceAssembly.GetManifestResourceStream(resource)), Description = "resource:" + resource };
		}
		public static ImageSource FromUri(Uri uri) => new UriImageSource { Uri = uri };
		public static implicit operator ImageSource(string source) => Uri.TryCreate(source, UriKind.Absolute, out var u) && u.Scheme != "file" ? FromUri(u) : FromFile(source);
		public static implicit operator ImageSource(Uri uri) => FromUri(uri);
		public virtual bool IsEmpty => false;
		public virtual Task<bool> Cancel() => Task.FromResult(false);
	}
	public sealed class FileImageSource : ImageSource
	{
		public static readonly BindableProperty FileProperty = Bp.Of<FileImageSource, string>(nameof(File));
		public string File { get => (string)GetValue(FileProperty); set => SetValue(FileProperty, value); }
		public override bool IsEmpty => string.IsNullOrEmpty(File);
		public static implicit operator FileImageSource(string file) => (FileImageSource)FromFile(file);
		public static implicit operator string(FileImageSource file) => file?.File;
		public override string ToString() => File;
	}
	public class StreamImageSource : ImageSource
	{
		public Func<CancellationToken, Task<Stream>> Stream { get; set; }
		internal string Description = "stream";
		public override bool IsEmpty => Stream == null;
		public override string ToString() => Description;
	}
	public sealed class UriImageSource : ImageSource
	{
		public Uri Uri { get; set; }
		public bool CachingEnabled { get; set; } = true;
		public TimeSpan CacheValidity { get; set; } = TimeSpan.FromDays(1);
		public override string ToString() => Uri?.ToString();
	}
	public class FontImageSource : ImageSource
	{
		public static readonly BindableProperty GlyphProperty = Bp.Of<FontImageSource, string>(nameof(Glyph));
		public static readonly BindableProperty ColorProperty = Bp.Of<FontImageSource, Color>(nameof(Color), Color.Default);
		public static readonly BindableProperty FontFamilyProperty = Bp.Of<FontImageSource, string>(nameof(FontFamily));
		public static readonly BindableProperty SizeProperty = Bp.Of<FontImageSource, double>(nameof(Size), 30d);
		public string Glyph { get => (string)GetValue(GlyphProperty); set => SetValue(GlyphProperty, value); }
		public Color Color { get => (Color)GetValue(ColorProperty); set => SetValue(ColorProperty, value); }
		public string FontFamily { get => (string)GetValue(FontFamilyProperty); set => SetValue(FontFamilyProperty, value); }
		[TypeConverter(typeof(FontSizeConverter))]
		public double Size { get => (double)GetValue(SizeProperty); set => SetValue(SizeProperty, value); }
		public override string ToString() => "glyph " + Glyph;
	}
	public sealed class ImageSourceConverter : TypeConverter
	{
		public override object ConvertFromInvariantString(string value) => value == null ? null : (ImageSource)value;
	}
	public sealed class FontSizeConverter : TypeConverter
	{
		public override object ConvertFromInvariantString(string value)
		{
			if (double.TryParse(value, NumberStyles.Number, CultureInfo.InvariantCulture, out var d)) return d;
			if (Enum.TryParse<NamedSize>(value, true, out var ns)) return Device.GetNamedSize(ns, typeof(Label));
			throw new InvalidOperationException($"Cannot convert \"{value}\" into {typeof(double)}");
		}
	}

	public class TextChangedEventArgs : EventArgs
	{
		public TextChangedEventArgs(string oldTextValue, string newTextValue) { OldTextValue = oldTextValue; NewTextValue = newTextValue; }
		public string OldTextValue { get; }
		public string NewTextValue { get; }
	}

	public class InputView : View
	{
		public static readonly BindableProperty TextProperty = BindableProperty.Create(nameof(Text), typeof(string), typeof(InputView), null, BindingMode.TwoWay, propertyChanged: (b, o, n) => ((InputView)b).OnTextChanged((string)o, (string)n));
		public static readonly BindableProperty KeyboardProperty = Bp.Of<InputView, Keyboard>(nameof(Keyboard), Keyboard.Default);
		public static readonly BindableProperty IsSpellCheckEnabledProperty = Bp.Of<InputView, bool>(nameof(IsSpellCheckEnabled), true);
		public static readonly BindableProperty MaxLengthProperty = Bp.Of<InputView, int>(nameof(MaxLength), int.MaxValue);
		public static readonly BindableProperty IsReadOnlyProperty = Bp.Of<InputView, bool>(nameof(IsReadOnly));
		public static readonly BindableProperty PlaceholderProperty = Bp.Of<InputView, string>(nameof(Placeholder));
		public static readonly BindableProperty PlaceholderColorProperty = Bp.Of<InputView, Color>(nameof(PlaceholderColor), Color.Default);
		public static readonly BindableProperty TextColorProperty = Bp.Of<InputView, Color>(nameof(TextColor), Color.Default);
		public static readonly BindableProperty TextTransformProperty = Bp.Of<InputView, TextTransform>(nameof(TextTransform), TextTransform.Default);
		public static readonly BindableProperty CharacterSpacingProperty = Bp.Of<InputView, double>(nameof(CharacterSpacing));
		public static readonly BindableProperty FontSizeProperty = Bp.Of<InputView, double>(nameof(FontSize), 14d);
		public static readonly BindableProperty FontFamilyProperty = Bp.Of<InputView, string>(nameof(FontFamily));
		public static readonly BindableProperty FontAttributesProperty = Bp.Of<InputView, FontAttributes>(nameof(FontAttributes));
		public string Text { get => (string)GetValue(TextProperty); set => SetValue(TextProperty, value); }
		public Keyboard Keyboard { get => (Keyboard)GetValue(KeyboardProperty); set => SetValue(KeyboardProperty, value); }
		public bool IsSpellCheckEnabled { get => (bool)GetValue(IsSpellCheckEnabledProperty); set => SetValue(IsSpellCheckEnabledProperty, value); }
		public int MaxLength { get => (int)GetValue(MaxLengthProperty); set => SetValue(MaxLengthProperty, value); }
		public bool IsReadOnly { get => (bool)GetValue(IsReadOnlyProperty); set => SetValue(IsReadOnlyProperty, value); }
		public string Placeholder { get => (string)GetValue(PlaceholderProperty); set => SetValue(PlaceholderProperty, value); }
		public Color PlaceholderColor { get => (Color)GetValue(PlaceholderColorProperty); set => SetValue(PlaceholderColorProperty, value); }
		public Color TextColor { get => (Color)GetValue(TextColorProperty); set => SetValue(TextColorProperty, value); }
		public TextTransform TextTransform { get => (TextTransform)GetValue(TextTransformProperty); set => SetValue(TextTransformProperty, value); }
		public double CharacterSpacing { get => (double)GetValue(CharacterSpacingProperty); set => SetValue(CharacterSpacingProperty, value); }
		[TypeConverter(typeof(FontSizeConverter))]
		public double FontSize { get => (double)GetValue(FontSizeProperty); set => SetValue(FontSizeProperty, value); }
		public string FontFamily { get => (string)GetValue(FontFamilyProperty); set => SetValue(FontFamilyProperty, value); }
		public FontAttributes FontAttributes { get => (FontAttributes)GetValue(FontAttributesProperty); set => SetValue(FontAttributesProperty, value); }
		public event EventHandler<TextChangedEventArgs> TextChanged;
		protected virtual void OnTextChanged(string oldValue, string newValue) => TextChanged?.Invoke(this, new TextChangedEventArgs(oldValue, newValue));
	}

	public class Entry : InputView
	{
		public static readonly BindableProperty IsPasswordProperty = Bp.Of<Entry, bool>(nameof(IsPassword));
		public static readonly BindableProperty HorizontalTextAlignmentProperty = Bp.Of<Entry, TextAlignment>(nameof(HorizontalTextAlignment));
		public static readonly BindableProperty VerticalTextAlignmentProperty = Bp.Of<Entry, TextAlignment>(nameof(VerticalTextAlignment), TextAlignment.Center);
		public static readonly BindableProperty ReturnTypeProperty = Bp.Of<Entry, ReturnType>(nameof(ReturnType));
		public static readonly BindableProperty ReturnCommandProperty = Bp.Of<Entry, ICommand>(nameof(ReturnCommand));
		public static readonly BindableProperty ReturnCommandParameterProperty = Bp.Of<Entry, object>(nameof(ReturnCommandParameter));
		public static readonly BindableProperty IsTextPredictionEnabledProperty = Bp.Of<Entry, bool>(nameof(IsTextPredictionEnabled), true);
		public static readonly BindableProperty ClearButtonVisibilityProperty = Bp.Of<Entry, ClearButtonVisibility>(nameof(ClearButtonVisibility));
		public static readonly BindableProperty CursorPositionProperty = Bp.Of<Entry, int>(nameof(CursorPosition));
		public static readonly BindableProperty SelectionLengthProperty = Bp.Of<Entry, int>(nameof(SelectionLength));
		public bool IsPassword { get => (bool)GetValue(IsPasswordProperty); set => SetValue(IsPasswordProperty, value); }
		public TextAlignment HorizontalTextAlignment { get => (TextAlignment)GetValue(HorizontalTextAlignmentProperty); set => SetValue(HorizontalTextAlignmentProperty, value); }
		public TextAlignment VerticalTextAlignment { get => (TextAlignment)GetValue(VerticalTextAlignmentProperty); set => SetValue(VerticalTextAlignmentProperty, value); }
		public ReturnType ReturnType { get => (ReturnType)GetValue(ReturnTypeProperty); set => SetValue(ReturnTypeProperty, value); }
		public ICommand ReturnCommand { get => (ICommand)GetValue(ReturnCommandProperty); set => SetValue(ReturnCommandProperty, value); }
		public object ReturnCommandParameter { get => GetValue(ReturnCommandParameterProperty); set => SetValue(ReturnCommandParameterProperty, value); }
		public bool IsTextPredictionEnabled { get => (bool)GetValue(IsTextPredictionEnabledProperty); set => SetValue(IsTextPredictionEnabledProperty, value); }
		public ClearButtonVisibility ClearButtonVisibility { get => (ClearButtonVisibility)GetValue(ClearButtonVisibilityProperty); set => SetValue(ClearButtonVisibilityProperty, value); }
		public int CursorPosition { get => (int)GetValue(CursorPositionProperty); set => SetValue(CursorPositionProperty, value); }
		public int SelectionLength { get => (int)GetValue(SelectionLengthProperty); set => SetValue(SelectionLengthProperty, value); }
		public event EventHandler Completed;
		// The keyboard's return key.
		public void SendCompleted() { Completed?.Invoke(this, EventArgs.Empty); if (ReturnCommand?.CanExecute(ReturnCommandParameter) == true) ReturnCommand.Execute(ReturnCommandParameter); }
	}

	public class Editor : InputView
	{
		public static readonly BindableProperty AutoSizeProperty = Bp.Of<Editor, EditorAutoSizeOption>(nameof(AutoSize));
		public static readonly BindableProperty IsTextPredictionEnabledProperty = Bp.Of<Editor, bool>(nameof(IsTextPredictionEnabled), true);
		public EditorAutoSizeOption AutoSize { get => (EditorAutoSizeOption)GetValue(AutoSizeProperty); set => SetValue(AutoSizeProperty, value); }
		public bool IsTextPredictionEnabled { get => (bool)GetValue(IsTextPredictionEnabledProperty); set => SetValue(IsTextPredictionEnabledProperty, value); }
		public event EventHandler Completed;
		public void SendCompleted() => Completed?.Invoke(this, EventArgs.Empty);
	}

	public class SearchBar : InputView
	{
		public static readonly BindableProperty SearchCommandProperty = Bp.Of<SearchBar, ICommand>(nameof(SearchCommand));
		public static readonly BindableProperty SearchCommandParameterProperty = Bp.Of<SearchBar, object>(nameof(SearchCommandParameter));
		public static readonly BindableProperty CancelButtonColorProperty = Bp.Of<SearchBar, Color>(nameof(CancelButtonColor), Color.Default);
		public static readonly BindableProperty HorizontalTextAlignmentProperty = Bp.Of<SearchBar, TextAlignment>(nameof(HorizontalTextAlignment));
		public static readonly BindableProperty VerticalTextAlignmentProperty = Bp.Of<SearchBar, TextAlignment>(nameof(VerticalTextAlignment), TextAlignment.Center);
		public ICommand SearchCommand { get => (ICommand)GetValue(SearchCommandProperty); set => SetValue(SearchCommandProperty, value); }
		public object SearchCommandParameter { get => GetValue(SearchCommandParameterProperty); set => SetValue(SearchCommandParameterProperty, value); }
		public Color CancelButtonColor { get => (Color)GetValue(CancelButtonColorProperty); set => SetValue(CancelButtonColorProperty, value); }
		public TextAlignment HorizontalTextAlignment { get => (TextAlignment)GetValue(HorizontalTextAlignmentProperty); set => SetValue(HorizontalTextAlignmentProperty, value); }
		public TextAlignment VerticalTextAlignment { get => (TextAlignment)GetValue(VerticalTextAlignmentProperty); set => SetValue(VerticalTextAlignmentProperty, value); }
		public event EventHandler SearchButtonPressed;
		/// <summary>
		/// The command gets Text when SearchCommandParameter is null, and SearchButtonPressed is
		/// raised even when the command can't execute. Xamarin.Forms passes SearchCommandParameter
		/// as it is and returns before the event in that case.
		/// </summary>
		public void OnSearchButtonPressed() { if (SearchCommand?.CanExecute(SearchCommandParameter ?? Text) == true) SearchCommand.Execute(SearchCommandParameter ?? Text); SearchButtonPressed?.Invoke(this, EventArgs.Empty); }
	}

	public class ToggledEventArgs : EventArgs { public ToggledEventArgs(bool value) { Value = value; } public bool Value { get; } }
	public class Switch : View
	{
		public static readonly BindableProperty IsToggledProperty = BindableProperty.Create(nameof(IsToggled), typeof(bool), typeof(Switch), false, BindingMode.TwoWay, propertyChanged: (b, o, n) => ((Switch)b).Toggled?.Invoke(b, new ToggledEventArgs((bool)n)));
		public static readonly BindableProperty OnColorProperty = Bp.Of<Switch, Color>(nameof(OnColor), Color.Default);
		public static readonly BindableProperty ThumbColorProperty = Bp.Of<Switch, Color>(nameof(ThumbColor), Color.Default);
		public bool IsToggled { get => (bool)GetValue(IsToggledProperty); set => SetValue(IsToggledProperty, value); }
		public Color OnColor { get => (Color)GetValue(OnColorProperty); set => SetValue(OnColorProperty, value); }
		public Color ThumbColor { get => (Color)GetValue(ThumbColorProperty); set => SetValue(ThumbColorProperty, value); }
		public event EventHandler<ToggledEventArgs> Toggled;
	}

	public class CheckedChangedEventArgs : EventArgs { public CheckedChangedEventArgs(bool value) { Value = value; } public bool Value { get; } }
	public class CheckBox : View
	{
		public static readonly BindableProperty IsCheckedProperty = BindableProperty.Create(nameof(IsChecked), typeof(bool), typeof(CheckBox), false, BindingMode.TwoWay, propertyChanged: (b, o, n) => ((CheckBox)b).CheckedChanged?.Invoke(b, new CheckedChangedEventArgs((bool)n)));
		public static readonly BindableProperty ColorProperty = Bp.Of<CheckBox, Color>(nameof(Color), Color.Default);
		public bool IsChecked { get => (bool)GetValue(IsCheckedProperty); set => SetValue(IsCheckedProperty, value); }
		public Color Color { get => (Color)GetValue(ColorProperty); set => SetValue(ColorProperty, value); }
		public event EventHandler<CheckedChangedEventArgs> CheckedChanged;
	}

	public class Picker : View
	{
		public static readonly BindableProperty TitleProperty = Bp.Of<Picker, string>(nameof(Title));
		public static readonly BindableProperty TitleColorProperty = Bp.Of<Picker, Color>(nameof(TitleColor), Color.Default);
		public static readonly BindableProperty TextColorProperty = Bp.Of<Picker, Color>(nameof(TextColor), Color.Default);
		public static readonly BindableProperty FontSizeProperty = Bp.Of<Picker, double>(nameof(FontSize), 14d);
		public static readonly BindableProperty FontFamilyProperty = Bp.Of<Picker, string>(nameof(FontFamily));
		public static readonly BindableProperty FontAttributesProperty = Bp.Of<Picker, FontAttributes>(nameof(FontAttributes));
		public static readonly BindableProperty HorizontalTextAlignmentProperty = Bp.Of<Picker, TextAlignment>(nameof(HorizontalTextAlignment));
		/// <summary>
		/// SelectedIndex has no coercion here. A value past the end, or below -1, is kept as set,
		/// and UpdateItem then sets SelectedItem to null. Xamarin.Forms clamps the index to the
		/// item range. ClampIndex trims it only after the items change.
		/// </summary>
		public static readonly BindableProperty SelectedIndexProperty = BindableProperty.Create(nameof(SelectedIndex), typeof(int), typeof(Picker), -1, BindingMode.TwoWay, propertyChanged: (b, o, n) => ((Picker)b).OnIndexChanged());
		public static readonly BindableProperty SelectedItemProperty = BindableProperty.Create(nameof(SelectedItem), typeof(object), typeof(Picker), null, BindingMode.TwoWay, propertyChanged: (b, o, n) => ((Picker)b).OnItemChanged(n));
		public static readonly BindableProperty ItemsSourceProperty = Bp.Of<Picker, IList>(nameof(ItemsSource), null, BindingMode.OneWay, (b, o, n) => ((Picker)b).OnSourceChanged((IList)o, (IList)n));
		readonly ObservableCollection<string> items = new ObservableCollection<string>();
		BindingBase display;
		// an index set before its items keeps its value when they come (SelectedIndex="1" before <Picker.Items>)
		public Picker() { items.CollectionChanged += (s, e) => { if (ItemsSource != null) return; if (e.Action == System.Collections.Specialized.NotifyCollectionChangedAction.Add) UpdateItem(); else ClampIndex(); }; }
		public string Title { get => (string)GetValue(TitleProperty); set => SetValue(TitleProperty, value); }
		public Color TitleColor { get => (Color)GetValue(TitleColorProperty); set => SetValue(TitleColorProperty, value); }
		public Color TextColor { get => (Color)GetValue(TextColorProperty); set => SetValue(TextColorProperty, value); }
		[TypeConverter(typeof(FontSizeConverter))]
		public double FontSize { get => (double)GetValue(FontSizeProperty); set => SetValue(FontSizeProperty, value); }
		public string FontFamily { get => (string)GetValue(FontFamilyProperty); set => SetValue(FontFamilyProperty, value); }
		public FontAttributes FontAttributes { get => (FontAttributes)GetValue(FontAttributesProperty); set => SetValue(FontAttributesProperty, value); }
		public TextAlignment HorizontalTextAlignment { get => (TextAlignment)GetValue(HorizontalTextAlignmentProperty); set => SetValue(HorizontalTextAlignmentProperty, value); }
		public int SelectedIndex { get => (int)GetValue(SelectedIndexProperty); set => SetValue(SelectedIndexProperty, value); }
		public object SelectedItem { get => GetValue(SelectedItemProperty); set => SetValue(SelectedItemProperty, value); }
		public IList ItemsSource { get => (IList)GetValue(ItemsSourceProperty); set => SetValue(ItemsSourceProperty, value); }
		/// <summary>
		/// Items stays writable while ItemsSource is set; Refill overwrites it, and the items
		/// handler ignores changes then. Xamarin.Forms locks Items while ItemsSource is set and
		/// throws on changes.
		/// </summary>
		public IList<string> Items => items;
		public BindingBase ItemDisplayBinding { get => display; set { display = value; Refill(); } }
		public event EventHandler SelectedIndexChanged;

		/// <summary>
		/// Only the binding's Path and Converter are used, read by plain reflection along
		/// dot-separated names. StringFormat, FallbackValue and TargetNullValue of
		/// ItemDisplayBinding are ignored, unlike Xamarin.Forms, which applies it as a full binding
		/// to each item.
		/// </summary>
		internal string Display(object item)
		{
			if (item == null) return "";
			if (display is Binding b && !string.IsNullOrEmpty(b.Path) && b.Path != ".")
			{
				object cur = item;
				foreach (var part in b.Path.Split('.')) { cur = cur?.GetType().GetProperty(part)?.GetValue(cur); }
				if (b.Converter != null) cur = b.Converter.Convert(cur, typeof(string), b.ConverterParameter, CultureInfo.CurrentUICulture);
				return cur?.ToString() ?? "";
			}
			return item.ToString();
		}
		void OnSourceChanged(IList o, IList n)
		{
			if (o is System.Collections.Specialized.INotifyCollectionChanged oc) oc.CollectionChanged -= SourceCollectionChanged;
			if (n is System.Collections.Specialized.INotifyCollectionChanged nc) nc.CollectionChanged += SourceCollectionChanged;
			Refill();
		}
		void SourceCollectionChanged(object s, System.Collections.Specialized.NotifyCollectionChangedEventArgs e) => Refill();
		void Refill()
		{
			if (ItemsSource == null) return;
			items.Clear();
			foreach (var i in ItemsSource) items.Add(Display(i));
			if (SelectedItem != null && ItemsSource.IndexOf(SelectedItem) is int ix && ix >= 0 && ix != SelectedIndex) SelectedIndex = ix;
			else ClampIndex();
		}
		// after the items changed: keep the index in range; the event only when the index changes
		void ClampIndex()
		{
			int count = ItemsSource?.Count ?? items.Count;
			int want = Math.Min(SelectedIndex, count - 1);
			if (want != SelectedIndex) SelectedIndex = want;
			else UpdateItem();
		}
		bool updating;
		void UpdateItem()
		{
			int i = SelectedIndex;
			updating = true;
			try { SelectedItem = ItemsSource != null ? (i >= 0 && i < ItemsSource.Count ? ItemsSource[i] : null) : (i >= 0 && i < items.Count ? items[i] : null); }
			finally { updating = false; }
		}
		void OnIndexChanged()
		{
			if (updating) return;
			UpdateItem();
			SelectedIndexChanged?.Invoke(this, EventArgs.Empty);
		}
		void OnItemChanged(object item)
		{
			if (updating) return;
			int old = SelectedIndex;
			updating = true;
			try { SelectedIndex = item == null ? -1 : ItemsSource != null ? ItemsSource.IndexOf(item) : items.IndexOf(item.ToString()); }
			finally { updating = false; }
			if (SelectedIndex != old) SelectedIndexChanged?.Invoke(this, EventArgs.Empty);
		}
	}

	public class DateChangedEventArgs : EventArgs { public DateChangedEventArgs(DateTime oldDate, DateTime newDate) { OldDate = oldDate; NewDate = newDate; } public DateTime OldDate { get; } public DateTime NewDate { get; } }
	public class DatePicker : View
	{
		/// <summary>
		/// The default is today's date, captured once when this static field is initialized. Date
		/// is not kept between MinimumDate and MaximumDate. Xamarin.Forms takes DateTime.Today for
		/// each picker and coerces Date into that range.
		/// </summary>
		public static readonly BindableProperty DateProperty = BindableProperty.Create(nameof(Date), typeof(DateTime), typeof(DatePicker), DateTime.Today, BindingMode.TwoWay, propertyChanged: (b, o, n) => ((DatePicker)b).DateSelected?.Invoke(b, new DateChangedEventArgs((DateTime)o, (DateTime)n)));
		public static readonly BindableProperty FormatProperty = Bp.Of<DatePicker, string>(nameof(Format), "d");
		public static readonly BindableProperty MinimumDateProperty = Bp.Of<DatePicker, DateTime>(nameof(MinimumDate), new DateTime(1900, 1, 1));
		public static readonly BindableProperty MaximumDateProperty = Bp.Of<DatePicker, DateTime>(nameof(MaximumDate), new DateTime(2100, 12, 31));
		public static readonly BindableProperty TextColorProperty = Bp.Of<DatePicker, Color>(nameof(TextColor), Color.Default);
		public static readonly BindableProperty FontSizeProperty = Bp.Of<DatePicker, double>(nameof(FontSize), 14d);
		public static readonly BindableProperty FontFamilyProperty = Bp.Of<DatePicker, string>(nameof(FontFamily));
		public DateTime Date { get => (DateTime)GetValue(DateProperty); set => SetValue(DateProperty, value); }
		public string Format { get => (string)GetValue(FormatProperty); set => SetValue(FormatProperty, value); }
		public DateTime MinimumDate { get => (DateTime)GetValue(MinimumDateProperty); set => SetValue(MinimumDateProperty, value); }
		public DateTime MaximumDate { get => (DateTime)GetValue(MaximumDateProperty); set => SetValue(MaximumDateProperty, value); }
		public Color TextColor { get => (Color)GetValue(TextColorProperty); set => SetValue(TextColorProperty, value); }
		[TypeConverter(typeof(FontSizeConverter))]
		public double FontSize { get => (double)GetValue(FontSizeProperty); set => SetValue(FontSizeProperty, value); }
		public string FontFamily { get => (string)GetValue(FontFamilyProperty); set => SetValue(FontFamilyProperty, value); }
		public event EventHandler<DateChangedEventArgs> DateSelected;
	}

	public class TimePicker : View
	{
		/// <summary>
		/// Any TimeSpan is accepted in this stub. Xamarin.Forms rejects a Time that is negative or
		/// 24 hours or more with an ArgumentException.
		/// </summary>
		public static readonly BindableProperty TimeProperty = BindableProperty.Create(nameof(Time), typeof(TimeSpan), typeof(TimePicker), TimeSpan.Zero, BindingMode.TwoWay);
		public static readonly BindableProperty FormatProperty = Bp.Of<TimePicker, string>(nameof(Format), "t");
		public static readonly BindableProperty TextColorProperty = Bp.Of<TimePicker, Color>(nameof(TextColor), Color.Default);
		public static readonly BindableProperty FontSizeProperty = Bp.Of<TimePicker, double>(nameof(FontSize), 14d);
		public TimeSpan Time { get => (TimeSpan)GetValue(TimeProperty); set => SetValue(TimeProperty, value); }
		public string Format { get => (string)GetValue(FormatProperty); set => SetValue(FormatProperty, value); }
		public Color TextColor { get => (Color)GetValue(TextColorProperty); set => SetValue(TextColorProperty, value); }
		[TypeConverter(typeof(FontSizeConverter))]
		public double FontSize { get => (double)GetValue(FontSizeProperty); set => SetValue(FontSizeProperty, value); }
	}

	public class ActivityIndicator : View
	{
		public static readonly BindableProperty IsRunningProperty = Bp.Of<ActivityIndicator, bool>(nameof(IsRunning));
		public static readonly BindableProperty ColorProperty = Bp.Of<ActivityIndicator, Color>(nameof(Color), Color.Default);
		public bool IsRunning { get => (bool)GetValue(IsRunningProperty); set => SetValue(IsRunningProperty, value); }
		public Color Color { get => (Color)GetValue(ColorProperty); set => SetValue(ColorProperty, value); }
	}

	public class ProgressBar : View
	{
		public static readonly BindableProperty ProgressProperty = Bp.Of<ProgressBar, double>(nameof(Progress), 0d);
		public static readonly BindableProperty ProgressColorProperty = Bp.Of<ProgressBar, Color>(nameof(ProgressColor), Color.Default);
		/// <summary>
		/// The clamp to 0..1 lives only in this setter, so SetValue(ProgressProperty, ...) or a
		/// binding can store any value. Xamarin.Forms clamps in the property's own coercion.
		/// </summary>
		public double Progress { get => (double)GetValue(ProgressProperty); set => SetValue(ProgressProperty, Math.Max(0, Math.Min(1, value))); }
		public Color ProgressColor { get => (Color)GetValue(ProgressColorProperty); set => SetValue(ProgressColorProperty, value); }
		/// <summary>
		/// Sets Progress at once through the clamping setter and ignores length and easing instead
		/// of animating.
		/// </summary>
		public Task<bool> ProgressTo(double value, uint length, Easing easing) { Progress = value; return Task.FromResult(true); }
	}

	public class BoxView : View
	{
		public static readonly BindableProperty ColorProperty = Bp.Of<BoxView, Color>(nameof(Color), Color.Default);
		public static readonly BindableProperty CornerRadiusProperty = Bp.Of<BoxView, CornerRadius>(nameof(CornerRadius));
		public Color Color { get => (Color)GetValue(ColorProperty); set => SetValue(ColorProperty, value); }
		public CornerRadius CornerRadius { get => (CornerRadius)GetValue(CornerRadiusProperty); set => SetValue(CornerRadiusProperty, value); }
	}

	public abstract class Brush : Element
	{
		public static Brush Default => new SolidColorBrush(Color.Default);
		public virtual bool IsEmpty => false;
		public static implicit operator Brush(Color color) => new SolidColorBrush(color);
	}
	public class SolidColorBrush : Brush
	{
		public static readonly BindableProperty ColorProperty = Bp.Of<SolidColorBrush, Color>(nameof(Color), Color.Default);
		public SolidColorBrush() { }
		public SolidColorBrush(Color color) { Color = color; }
		public Color Color { get => (Color)GetValue(ColorProperty); set => SetValue(ColorProperty, value); }
		public override bool IsEmpty => Color.IsDefault;
	}

	public abstract class WebViewSource : BindableObject
	{
		public static implicit operator WebViewSource(Uri url) => new UrlWebViewSource { Url = url?.AbsoluteUri };
		public static implicit operator WebViewSource(string url) => new UrlWebViewSource { Url = url };
	}
	public class UrlWebViewSource : WebViewSource { public string Url { get; set; } public override string ToString() => Url; }
	public class HtmlWebViewSource : WebViewSource { public string Html { get; set; } public string BaseUrl { get; set; } public override string ToString() => "html"; }
	public class WebView : View
	{
		public static readonly BindableProperty SourceProperty = Bp.Of<WebView, WebViewSource>(nameof(Source));
		public WebViewSource Source { get => (WebViewSource)GetValue(SourceProperty); set => SetValue(SourceProperty, value); }
		/// <summary>
		/// Navigation does nothing in this stub: CanGoBack and CanGoForward are always false, and
		/// GoBack, GoForward, Reload and Eval do nothing. EvaluateJavaScriptAsync yields null
		/// instead of the script's result.
		/// </summary>
		public bool CanGoBack => false;
		public bool CanGoForward => false;
		public void GoBack() { }
		public void GoForward() { }
		public void Reload() { }
		public Task<string> EvaluateJavaScriptAsync(string script) => Task.FromResult<string>(null);
		public void Eval(string script) { }
	}

	public class MenuItem : BaseMenuItem
	{
		public static readonly BindableProperty TextProperty = Bp.Of<MenuItem, string>(nameof(Text));
		/// <summary>
		/// The command's CanExecute is not tracked, so IsEnabled stays as set. Xamarin.Forms
		/// disables the item while the command can't execute. Activate still checks CanExecute
		/// before running the command.
		/// </summary>
		public static readonly BindableProperty CommandProperty = Bp.Of<MenuItem, ICommand>(nameof(Command));
		public static readonly BindableProperty CommandParameterProperty = Bp.Of<MenuItem, object>(nameof(CommandParameter));
		public static readonly BindableProperty IconImageSourceProperty = Bp.Of<MenuItem, ImageSource>(nameof(IconImageSource));
		public static readonly BindableProperty IsDestructiveProperty = Bp.Of<MenuItem, bool>(nameof(IsDestructive));
		public static readonly BindableProperty IsEnabledProperty = Bp.Of<MenuItem, bool>(nameof(IsEnabled), true);
		public string Text { get => (string)GetValue(TextProperty); set => SetValue(TextProperty, value); }
		public ICommand Command { get => (ICommand)GetValue(CommandProperty); set => SetValue(CommandProperty, value); }
		public object CommandParameter { get => GetValue(CommandParameterProperty); set => SetValue(CommandParameterProperty, value); }
		public ImageSource IconImageSource { get => (ImageSource)GetValue(IconImageSourceProperty); set => SetValue(IconImageSourceProperty, value); }
		public FileImageSource Icon { get => IconImageSource as FileImageSource; set => IconImageSource = value; }
		public bool IsDestructive { get => (bool)GetValue(IsDestructiveProperty); set => SetValue(IsDestructiveProperty, value); }
		public bool IsEnabled { get => (bool)GetValue(IsEnabledProperty); set => SetValue(IsEnabledProperty, value); }
		public event EventHandler Clicked;
		protected virtual void OnClicked() => Clicked?.Invoke(this, EventArgs.Empty);
		// What a tap on the item does.
		public void Activate()
		{
			if (!IsEnabled) return;
			if (Command?.CanExecute(CommandParameter) == true) Command.Execute(CommandParameter);
			OnClicked();
		}
	}
	public abstract class BaseMenuItem : Element { }

	public class ToolbarItem : MenuItem
	{
		public static readonly BindableProperty OrderProperty = Bp.Of<ToolbarItem, ToolbarItemOrder>(nameof(Order));
		public static readonly BindableProperty PriorityProperty = Bp.Of<ToolbarItem, int>(nameof(Priority));
		public ToolbarItem() { }
		/// <summary>
		/// A null activated is accepted here and simply not wired to Clicked. Xamarin.Forms throws
		/// ArgumentNullException for it.
		/// </summary>
		public ToolbarItem(string name, string icon, Action activated, ToolbarItemOrder order = ToolbarItemOrder.Default, int priority = 0)
		{ Text = name; if (icon != null) IconImageSource = icon; if (activated != null) Clicked += (s, e) => activated(); Order = order; Priority = priority; }
		public ToolbarItemOrder Order { get => (ToolbarItemOrder)GetValue(OrderProperty); set => SetValue(OrderProperty, value); }
		public int Priority { get => (int)GetValue(PriorityProperty); set => SetValue(PriorityProperty, value); }
		public string Name { get => Text; set => Text = value; }
	}

	// Swipe items: kept, tappable from the screen.
	public interface ISwipeItem { }
	[ContentProperty("Content")]
	public class SwipeItemView : ContentView, ISwipeItem
	{
		public static readonly BindableProperty CommandProperty = Bp.Of<SwipeItemView, ICommand>(nameof(Command));
		public static readonly BindableProperty CommandParameterProperty = Bp.Of<SwipeItemView, object>(nameof(CommandParameter));
		public ICommand Command { get => (ICommand)GetValue(CommandProperty); set => SetValue(CommandProperty, value); }
		public object CommandParameter { get => GetValue(CommandParameterProperty); set => SetValue(CommandParameterProperty, value); }
		public event EventHandler<EventArgs> Invoked;
		public void OnInvoked() { if (Command?.CanExecute(CommandParameter) == true) Command.Execute(CommandParameter); Invoked?.Invoke(this, EventArgs.Empty); }
	}
	public class SwipeItems : Element, IList<ISwipeItem>
	{
		readonly List<ISwipeItem> items = new List<ISwipeItem>();
		public SwipeMode Mode { get; set; }
		public SwipeBehaviorOnInvoked SwipeBehaviorOnInvoked { get; set; }
		public ISwipeItem this[int index] { get => items[index]; set => items[index] = value; }
		public int Count => items.Count;
		public bool IsReadOnly => false;
		public void Add(ISwipeItem item) { items.Add(item); AddLogical(item as Element); }
		public void Clear() { foreach (var i in items) RemoveLogical(i as Element); items.Clear(); }
		public bool Contains(ISwipeItem item) => items.Contains(item);
		public void CopyTo(ISwipeItem[] array, int arrayIndex) => items.CopyTo(array, arrayIndex);
		public IEnumerator<ISwipeItem> GetEnumerator() => items.GetEnumerator();
		public int IndexOf(ISwipeItem item) => items.IndexOf(item);
		public void Insert(int index, ISwipeItem item) { items.Insert(index, item); AddLogical(item as Element); }
		public bool Remove(ISwipeItem item) { RemoveLogical(item as Element); return items.Remove(item); }
		public void RemoveAt(int index) => Remove(items[index]);
		IEnumerator IEnumerable.GetEnumerator() => items.GetEnumerator();
	}
	[ContentProperty("Content")]
	public class SwipeView : ContentView
	{
		static BindableProperty Items(string n) => BindableProperty.Create(n, typeof(SwipeItems), typeof(SwipeView), null, propertyChanged: (b, o, nv) => { var e = (Element)b; e.RemoveLogical(o as Element); e.AddLogical(nv as Element); }, defaultValueCreator: b => { var s = new SwipeItems(); ((Element)b).AddLogical(s); return s; });
		public static readonly BindableProperty LeftItemsProperty = Items(nameof(LeftItems));
		public static readonly BindableProperty RightItemsProperty = Items(nameof(RightItems));
		public static readonly BindableProperty TopItemsProperty = Items(nameof(TopItems));
		public static readonly BindableProperty BottomItemsProperty = Items(nameof(BottomItems));
		public SwipeItems LeftItems { get => (SwipeItems)GetValue(LeftItemsProperty); set => SetValue(LeftItemsProperty, value); }
		public SwipeItems RightItems { get => (SwipeItems)GetValue(RightItemsProperty); set => SetValue(RightItemsProperty, value); }
		public SwipeItems TopItems { get => (SwipeItems)GetValue(TopItemsProperty); set => SetValue(TopItemsProperty, value); }
		public SwipeItems BottomItems { get => (SwipeItems)GetValue(BottomItemsProperty); set => SetValue(BottomItemsProperty, value); }
		public double Threshold { get; set; }
		/// <summary>
		/// Open and Close do nothing in this stub, so no swipe items are revealed or hidden, unlike
		/// Xamarin.Forms.
		/// </summary>
		public void Open(OpenSwipeItem openSwipeItem) { }
		public void Close() { }
	}
	public enum OpenSwipeItem { LeftItems, TopItems, RightItems, BottomItems }


}
