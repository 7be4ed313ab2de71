// Stand-in for Xamarin.Forms.Xaml markup-extension types and Xamarin.Forms OnPlatform/OnIdiom.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace Xamarin.Forms
{
	[ContentProperty("Value")]
	public class On
	{
		public IList<string> Platform { get; set; } = new List<string>();
		public object Value { get; set; }
	}

	[ContentProperty("Platforms")]
	public class OnPlatform<T>
	{
		bool hasDefault; T def;
		public T Default { get => def; set { hasDefault = true; def = value; } }
		public T Android { get; set; }
		public T iOS { get; set; }
		public T WinPhone { get; set; }
		internal bool androidSet, iosSet;
		public IList<On> Platforms { get; } = new List<On>();
		public static implicit operator T(OnPlatform<T> onPlatform)
		{
			foreach (var on in onPlatform.Platforms)
				if (on.Platform != null && on.Platform.Contains(Device.RuntimePlatform)) return (T)TypeConversion.ConvertTo(on.Value, typeof(T));
			if (Device.RuntimePlatform == Device.Android && !EqualityComparer<T>.Default.Equals(onPlatform.Android, default(T))) return onPlatform.Android;
			if (Device.RuntimePlatform == Device.iOS && !EqualityComparer<T>.Default.Equals(onPlatform.iOS, default(T))) return onPlatform.iOS;
			return onPlatform.hasDefault ? onPlatform.def : default(T);
		}
	}

	public class OnIdiom<T>
	{
		public T Phone { get; set; }
		public T Tablet { get; set; }
		public T Desktop { get; set; }
		public T TV { get; set; }
		public T Watch { get; set; }
		public static implicit operator T(OnIdiom<T> onIdiom)
		{
			switch (Device.Idiom)
			{
				case TargetIdiom.Tablet: return onIdiom.Tablet;
				case TargetIdiom.Desktop: return onIdiom.Desktop;
				case TargetIdiom.TV: return onIdiom.TV;
				case TargetIdiom.Watch: return onIdiom.Watch;
				default: return onIdiom.Phone;
			}
		}
	}
}

namespace Xamarin.Forms.Xaml
{
	public interface IMarkupExtension { object ProvideValue(IServiceProvider serviceProvider); }
	public interface IMarkupExtension<out T> : IMarkupExtension { new T ProvideValue(IServiceProvider serviceProvider); }
	public interface IProvideValueTarget { object TargetObject { get; } object TargetProperty { get; } }
	public interface IRootObjectProvider { object RootObject { get; } }
	public interface IReferenceProvider { object FindByName(string name); }
	public interface IXamlTypeResolver { Type Resolve(string qualifiedTypeName, IServiceProvider serviceProvider = null); bool TryResolve(string qualifiedTypeName, out Type type); }
	public interface IXmlLineInfoProvider { System.Xml.IXmlLineInfo XmlLineInfo { get; } }

	[Flags] public enum XamlCompilationOptions { Skip = 1 << 0, Compile = 1 << 1 }
	[AttributeUsage(AttributeTargets.Assembly | AttributeTargets.Module | AttributeTargets.Class, Inherited = false)]
	public sealed class XamlCompilationAttribute : Attribute
	{
		public XamlCompilationAttribute(XamlCompilationOptions xamlCompilationOptions) { XamlCompilationOptions = xamlCompilationOptions; }
		public XamlCompilationOptions XamlCompilationOptions { get; set; }
	}
	[AttributeUsage(AttributeTargets.Class, Inherited = false)]
	public sealed class XamlFilePathAttribute : Attribute { public XamlFilePathAttribute(string filePath = "") { FilePath = filePath; } public string FilePath { get; } }

	public class XamlParseException : Exception
	{
		public XamlParseException(string message) : base(message) { }
		public XamlParseException(string message, System.Xml.IXmlLineInfo info, Exception inner = null)
			: base(info != null && info.HasLineInfo() ? $"Position {info.LineNumber}:{info.LinePosition}. {message}" : message, inner) { }
	}

	[ContentProperty("Key")]
	public sealed class StaticResourceExtension : IMarkupExtension
	{
		public string Key { get; set; }
		public object ProvideValue(IServiceProvider serviceProvider)
		{
			if (Key == null) throw new XamlParseException("you must specify a key in {StaticResource}");
			if (serviceProvider?.GetService(typeof(ResourceLookup)) is ResourceLookup rl && rl.TryFind(Key, out var v)) return v;
			var app = Application.Current;
			if (app != null && app.ResourcesIfAny != null && app.ResourcesIfAny.TryGetValue(Key, out v)) return v;
			throw new XamlParseException($"StaticResource not found for key {Key}", (serviceProvider?.GetService(typeof(IXmlLineInfoProvider)) as IXmlLineInfoProvider)?.XmlLineInfo);
		}
	}
	// Resource lookup along the XAML ancestors (service given to StaticResource).
	internal abstract class ResourceLookup { public abstract bool TryFind(string key, out object value); }

	[ContentProperty("Key")]
	public sealed class DynamicResourceExtension : IMarkupExtension<Internals.DynamicResource>
	{
		public string Key { get; set; }
		/// <summary>
		/// A null Key is passed through to the DynamicResource in this stub, whereas Xamarin.Forms
		/// throws when the key is missing.
		/// </summary>
		public Internals.DynamicResource ProvideValue(IServiceProvider serviceProvider) => new Internals.DynamicResource(Key);
		object IMarkupExtension.ProvideValue(IServiceProvider serviceProvider) => ProvideValue(serviceProvider);
	}

	[ContentProperty("Name")]
	public class ReferenceExtension : IMarkupExtension
	{
		public string Name { get; set; }
		public object ProvideValue(IServiceProvider serviceProvider)
		{
			var rp = serviceProvider?.GetService(typeof(IReferenceProvider)) as IReferenceProvider;
			var v = rp?.FindByName(Name);
			if (v == null) throw new XamlParseException($"Can not find the object referenced by `{Name}`");
			return v;
		}
	}

	[ContentProperty("Member")]
	public class StaticExtension : IMarkupExtension
	{
		public string Member { get; set; }
		public object ProvideValue(IServiceProvider serviceProvider)
		{
			var resolver = serviceProvider?.GetService(typeof(IXamlTypeResolver)) as IXamlTypeResolver;
			int dot = Member.LastIndexOf('.');
			if (dot < 0 || resolver == null) throw new XamlParseException($"Syntax for x:Static is [Member=][prefix:]typeName.staticMemberName");
			var type = resolver.Resolve(Member.Substring(0, dot));
			var name = Member.Substring(dot + 1);
			const BindingFlags f = BindingFlags.Public | BindingFlags.Static | BindingFlags.FlattenHierarchy;
			var fi = type.GetField(name, f);
			if (fi != null) return fi.GetValue(null);
			var pi = type.GetProperty(name, f);
			if (pi != null) return pi.GetValue(null);
			throw new XamlParseException($"No static member found for {Member}");
		}
	}

	[ContentProperty("TypeName")]
	public class TypeExtension : IMarkupExtension<Type>
	{
		public string TypeName { get; set; }
		public Type ProvideValue(IServiceProvider serviceProvider) => ((IXamlTypeResolver)serviceProvider.GetService(typeof(IXamlTypeResolver))).Resolve(TypeName);
		object IMarkupExtension.ProvideValue(IServiceProvider serviceProvider) => ProvideValue(serviceProvider);
	}

	public class NullExtension : IMarkupExtension { public object ProvideValue(IServiceProvider serviceProvider) => null; }

	[ContentProperty("Items")]
	public class ArrayExtension : IMarkupExtension<Array>
	{
		public IList Items { get; } = new List<object>();
		public Type Type { get; set; }
		public Array ProvideValue(IServiceProvider serviceProvider)
		{
			// When Type is unset, this stub builds an object array, whereas Xamarin.Forms throws
			// because x:Array needs a Type.
			var a = Array.CreateInstance(Type ?? typeof(object), Items.Count);
			for (int i = 0; i < Items.Count; i++) a.SetValue(TypeConversion.ConvertTo(Items[i], Type ?? typeof(object)), i);
			return a;
		}
		object IMarkupExtension.ProvideValue(IServiceProvider serviceProvider) => ProvideValue(serviceProvider);
	}

	[ContentProperty("Path")]
	public sealed class BindingExtension : IMarkupExtension<BindingBase>
	{
		public string Path { get; set; } = Binding.SelfPath;
		public BindingMode Mode { get; set; }
		public IValueConverter Converter { get; set; }
		public object ConverterParameter { get; set; }
		public string StringFormat { get; set; }
		public object Source { get; set; }
		public string UpdateSourceEventName { get; set; }
		public object TargetNullValue { get; set; }
		public object FallbackValue { get; set; }
		public BindingBase ProvideValue(IServiceProvider serviceProvider)
			=> new Binding(Path, Mode, Converter, ConverterParameter, StringFormat, Source) { TargetNullValue = TargetNullValue, FallbackValue = FallbackValue, UpdateSourceEventName = UpdateSourceEventName };
		object IMarkupExtension.ProvideValue(IServiceProvider serviceProvider) => ProvideValue(serviceProvider);
	}

	[ContentProperty("Default")]
	public class OnPlatformExtension : IMarkupExtension
	{
		public object Default { get; set; }
		public object Android { get; set; }
		public object iOS { get; set; }
		public object UWP { get; set; }
		public IValueConverter Converter { get; set; }
		public object ConverterParameter { get; set; }
		public object ProvideValue(IServiceProvider serviceProvider)
		{
			// UWP is never read, so on UWP this stub returns Default; Xamarin.Forms returns the
			// UWP value there. When no platform value and no Default is set, this stub returns
			// null, whereas Xamarin.Forms throws.
			var v = Device.RuntimePlatform == Device.Android && Android != null ? Android : Device.RuntimePlatform == Device.iOS && iOS != null ? iOS : Default;
			return Converter != null ? Converter.Convert(v, typeof(object), ConverterParameter, System.Globalization.CultureInfo.CurrentUICulture) : v;
		}
	}

	[ContentProperty("Default")]
	public class OnIdiomExtension : IMarkupExtension
	{
		public object Default { get; set; }
		public object Phone { get; set; }
		public object Tablet { get; set; }
		public object Desktop { get; set; }
		public object TV { get; set; }
		public object Watch { get; set; }
		public IValueConverter Converter { get; set; }
		public object ConverterParameter { get; set; }
		public object ProvideValue(IServiceProvider serviceProvider)
		{
			object v;
			switch (Device.Idiom)
			{
				case TargetIdiom.Tablet: v = Tablet; break;
				case TargetIdiom.Desktop: v = Desktop; break;
				case TargetIdiom.TV: v = TV; break;
				case TargetIdiom.Watch: v = Watch; break;
				default: v = Phone; break;
			}
			// When neither the current idiom's value nor Default is set, this stub returns null,
			// whereas Xamarin.Forms throws.
			v = v ?? Default;
			return Converter != null ? Converter.Convert(v, typeof(object), ConverterParameter, System.Globalization.CultureInfo.CurrentUICulture) : v;
		}
	}

	[ContentProperty("TypeName")]
	public sealed class DataTemplateExtension : IMarkupExtension<DataTemplate>
	{
		public string TypeName { get; set; }
		public DataTemplate ProvideValue(IServiceProvider serviceProvider)
		{
			var t = ((IXamlTypeResolver)serviceProvider.GetService(typeof(IXamlTypeResolver))).Resolve(TypeName);
			return new DataTemplate(t);
		}
		object IMarkupExtension.ProvideValue(IServiceProvider serviceProvider) => ProvideValue(serviceProvider);
	}

	public class FontImageExtension : IMarkupExtension<ImageSource>
	{
		public string FontFamily { get; set; }
		public string Glyph { get; set; }
		public Color Color { get; set; }
		[TypeConverter(typeof(FontSizeConverter))]
		public double Size { get; set; } = 30d;
		public ImageSource ProvideValue(IServiceProvider serviceProvider) => new FontImageSource { FontFamily = FontFamily, Glyph = Glyph, Color = Color, Size = Size };
		object IMarkupExtension.ProvideValue(IServiceProvider serviceProvider) => ProvideValue(serviceProvider);
	}
}

namespace Xamarin.Forms.Internals
{
	public sealed class DynamicResource
	{
		public DynamicResource(string key) { Key = key; }
		public string Key { get; }
	}
}
