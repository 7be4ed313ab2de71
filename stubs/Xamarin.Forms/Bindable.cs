// Stand-in for Xamarin.Forms: BindableObject, BindableProperty and bindings (Binding, BindingBase, converters).
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;

namespace Xamarin.Forms
{
	public enum BindingMode { Default, TwoWay, OneWay, OneWayToSource, OneTime }

	public delegate void BindingPropertyChangedDelegate(BindableObject bindable, object oldValue, object newValue);
	public delegate void BindingPropertyChangingDelegate(BindableObject bindable, object oldValue, object newValue);
	public delegate bool ValidateValueDelegate(BindableObject bindable, object value);
	public delegate object CoerceValueDelegate(BindableObject bindable, object value);
	public delegate object CreateDefaultValueDelegate(BindableObject bindable);

	public sealed class BindablePropertyKey
	{
		internal BindablePropertyKey(BindableProperty p) { BindableProperty = p; }
		public BindableProperty BindableProperty { get; }
	}

	public sealed class BindableProperty
	{
		public static readonly object UnsetValue = new object();
		public string PropertyName { get; private set; }
		public Type ReturnType { get; private set; }
		public Type DeclaringType { get; private set; }
		public object DefaultValue { get; private set; }
		public BindingMode DefaultBindingMode { get; private set; }
		public bool IsReadOnly { get; private set; }
		internal bool IsAttached;
		internal BindingPropertyChangedDelegate Changed;
		internal BindingPropertyChangingDelegate Changing;
		internal ValidateValueDelegate Validate;
		internal CoerceValueDelegate Coerce;
		internal CreateDefaultValueDelegate DefaultCreator;

		/// <summary>
		/// A null propertyName or declaringType is stored here without a check, whereas
		/// Xamarin.Forms throws ArgumentNullException for either.
		/// </summary>
		public static BindableProperty Create(string propertyName, Type returnType, Type declaringType, object defaultValue = null, BindingMode defaultBindingMode = BindingMode.OneWay, ValidateValueDelegate validateValue = null, BindingPropertyChangedDelegate propertyChanged = null, BindingPropertyChangingDelegate propertyChanging = null, CoerceValueDelegate coerceValue = null, CreateDefaultValueDelegate defaultValueCreator = null)
		{
			if (defaultValue == null && returnType.IsValueType && Nullable.GetUnderlyingType(returnType) == null) defaultValue = Activator.CreateInstance(returnType);
			else if (defaultValue != null && !returnType.IsInstanceOfType(defaultValue)) defaultValue = TypeConversion.ConvertTo(defaultValue, returnType);
			return new BindableProperty { PropertyName = propertyName, ReturnType = returnType, DeclaringType = declaringType, DefaultValue = defaultValue, DefaultBindingMode = defaultBindingMode == BindingMode.Default ? BindingMode.OneWay : defaultBindingMode, Validate = validateValue, Changed = propertyChanged, Changing = propertyChanging, Coerce = coerceValue, DefaultCreator = defaultValueCreator };
		}
		public static BindableProperty CreateAttached(string propertyName, Type returnType, Type declaringType, object defaultValue, BindingMode defaultBindingMode = BindingMode.OneWay, ValidateValueDelegate validateValue = null, BindingPropertyChangedDelegate propertyChanged = null, BindingPropertyChangingDelegate propertyChanging = null, CoerceValueDelegate coerceValue = null, CreateDefaultValueDelegate defaultValueCreator = null)
		{
			var p = Create(propertyName, returnType, declaringType, defaultValue, defaultBindingMode, validateValue, propertyChanged, propertyChanging, coerceValue, defaultValueCreator);
			p.IsAttached = true;
			return p;
		}
		public static BindablePropertyKey CreateReadOnly(string propertyName, Type returnType, Type declaringType, object defaultValue, BindingMode defaultBindingMode = BindingMode.OneWayToSource, ValidateValueDelegate validateValue = null, BindingPropertyChangedDelegate propertyChanged = null, BindingPropertyChangingDelegate propertyChanging = null, CoerceValueDelegate coerceValue = null, CreateDefaultValueDelegate defaultValueCreator = null)
		{
			var p = Create(propertyName, returnType, declaringType, defaultValue, defaultBindingMode, validateValue, propertyChanged, propertyChanging, coerceValue, defaultValueCreator);
			p.IsReadOnly = true;
			return new BindablePropertyKey(p);
		}
		public static BindablePropertyKey CreateAttachedReadOnly(string propertyName, Type returnType, Type declaringType, object defaultValue, BindingMode defaultBindingMode = BindingMode.OneWayToSource, ValidateValueDelegate validateValue = null, BindingPropertyChangedDelegate propertyChanged = null, BindingPropertyChangingDelegate propertyChanging = null, CoerceValueDelegate coerceValue = null, CreateDefaultValueDelegate defaultValueCreator = null)
		{
			var k = CreateReadOnly(propertyName, returnType, declaringType, defaultValue, defaultBindingMode, validateValue, propertyChanged, propertyChanging, coerceValue, defaultValueCreator);
			k.BindableProperty.IsAttached = true;
			return k;
		}
		public override string ToString() => DeclaringType?.Name + "." + PropertyName;
	}

	public abstract class BindableObject : INotifyPropertyChanged
	{
		public static readonly BindableProperty BindingContextProperty = BindableProperty.Create(nameof(BindingContext), typeof(object), typeof(BindableObject), null, propertyChanged: (b, o, n) => b.BindingContextChangedInternal());

		readonly Dictionary<BindableProperty, object> values = new Dictionary<BindableProperty, object>();
		readonly Dictionary<BindableProperty, BindingExpression> bindings = new Dictionary<BindableProperty, BindingExpression>();
		internal bool ContextInherited;
		internal bool ApplyingBinding;

		public event PropertyChangedEventHandler PropertyChanged;
		public event PropertyChangingEventHandler PropertyChanging;
		public event EventHandler BindingContextChanged;

		public object BindingContext
		{
			get => GetValue(BindingContextProperty);
			set { ContextInherited = false; SetValue(BindingContextProperty, value); }
		}

		public object GetValue(BindableProperty property)
		{
			if (values.TryGetValue(property, out var v)) return v;
			if (property.DefaultCreator != null) { v = property.DefaultCreator(this); values[property] = v; return v; }
			return property.DefaultValue;
		}

		/// <summary>
		/// There is no read-only check in this stub, so a property made by CreateReadOnly can be
		/// set without its key. Xamarin.Forms throws InvalidOperationException in that case.
		/// </summary>
		public void SetValue(BindableProperty property, object value) => SetValueCore(property, value, false);
		public void SetValue(BindablePropertyKey propertyKey, object value) => SetValueCore(propertyKey.BindableProperty, value, false);
		protected void SetValueCore(BindableProperty property, object value, bool fromBinding) => SetValueInternal(property, value, fromBinding);

		internal void SetValueInternal(BindableProperty property, object value, bool fromBinding)
		{
			if (value == BindableProperty.UnsetValue) { ClearValue(property); return; }
			value = TypeConversion.ConvertTo(value, property.ReturnType);
			if (property.Validate != null && !property.Validate(this, value)) throw new ArgumentException("Value is an invalid value for " + property.PropertyName, nameof(value));
			if (property.Coerce != null) value = property.Coerce(this, value);
			var old = GetValue(property);
			bool had = values.ContainsKey(property);
			if (had && Equals(old, value) && property != BindingContextProperty) { values[property] = value; return; }
			if (!had && Equals(old, value) && property != BindingContextProperty) { values[property] = value; return; }
			if (property == BindingContextProperty && ReferenceEquals(old, value) && (had || value == null)) { values[property] = value; return; }
			property.Changing?.Invoke(this, old, value);
			OnPropertyChanging(property.PropertyName);
			values[property] = value;
			OnPropertyChanged(property.PropertyName);
			property.Changed?.Invoke(this, old, value);
			if (!fromBinding && bindings.TryGetValue(property, out var be)) be.TargetChanged(value);
		}

		/// <summary>
		/// Clearing raises only PropertyChanged and the changed callback here. Xamarin.Forms also
		/// raises PropertyChanging and the changing callback first when the value differs. This
		/// stub also lets a read-only property be cleared without its key, which Xamarin.Forms
		/// refuses with an InvalidOperationException.
		/// </summary>
		public void ClearValue(BindableProperty property)
		{
			if (!values.ContainsKey(property)) return;
			var old = values[property];
			values.Remove(property);
			var nv = GetValue(property);
			if (!Equals(old, nv)) { OnPropertyChanged(property.PropertyName); property.Changed?.Invoke(this, old, nv); }
		}
		public void ClearValue(BindablePropertyKey propertyKey) => ClearValue(propertyKey.BindableProperty);
		public bool IsSet(BindableProperty targetProperty) => values.ContainsKey(targetProperty);

		public void SetBinding(BindableProperty targetProperty, BindingBase binding)
		{
			RemoveBinding(targetProperty);
			var be = new BindingExpression(this, targetProperty, binding);
			bindings[targetProperty] = be;
			if (targetProperty == BindingContextProperty) ContextInherited = false;
			be.Apply();
		}
		public void RemoveBinding(BindableProperty property)
		{
			if (bindings.TryGetValue(property, out var be)) { be.Detach(); bindings.Remove(property); }
		}
		internal BindingBase GetBinding(BindableProperty p) => bindings.TryGetValue(p, out var be) ? be.Binding : null;

		public static void SetInheritedBindingContext(BindableObject bindable, object value)
		{
			if (bindable == null) return;
			if (bindable.bindings.TryGetValue(BindingContextProperty, out var own)) { own.Apply(); return; }
			if (bindable.values.ContainsKey(BindingContextProperty) && !bindable.ContextInherited) return;
			bindable.SetValueInternal(BindingContextProperty, value, true);
			bindable.ContextInherited = true;
			if (ReferenceEquals(bindable.GetValue(BindingContextProperty), value) && value == null && !bindable.values.ContainsKey(BindingContextProperty)) return;
		}

		void BindingContextChangedInternal()
		{
			foreach (var be in bindings.Values.ToList()) if (be.Binding is Binding b && b.Source == null) be.Apply();
			OnBindingContextChanged();
		}

		protected virtual void OnBindingContextChanged()
		{
			BindingContextChanged?.Invoke(this, EventArgs.Empty);
		}

		protected virtual void OnPropertyChanged([CallerMemberName] string propertyName = null)
			=> PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
		protected virtual void OnPropertyChanging([CallerMemberName] string propertyName = null)
			=> PropertyChanging?.Invoke(this, new PropertyChangingEventArgs(propertyName));

		protected void UnapplyBindings() { foreach (var be in bindings.Values) be.Detach(); }
		protected void ApplyBindings() { foreach (var be in bindings.Values) be.Apply(); }
		internal void ReapplyBindings() { foreach (var be in bindings.Values.ToList()) be.Apply(); }
	}

	public static class BindableObjectExtensions
	{
		public static void SetBinding(this BindableObject self, BindableProperty targetProperty, string path, BindingMode mode = BindingMode.Default, IValueConverter converter = null, string stringFormat = null)
			=> self.SetBinding(targetProperty, new Binding(path, mode, converter, stringFormat: stringFormat));
	}

	public interface IValueConverter
	{
		object Convert(object value, Type targetType, object parameter, CultureInfo culture);
		object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture);
	}

	public abstract class BindingBase
	{
		public static readonly object DoNothing = new object();
		public BindingMode Mode { get; set; }
		public string StringFormat { get; set; }
		public object FallbackValue { get; set; }
		public object TargetNullValue { get; set; }
	}

	public sealed class Binding : BindingBase
	{
		public const string SelfPath = ".";
		public Binding() { }
		public Binding(string path, BindingMode mode = BindingMode.Default, IValueConverter converter = null, object converterParameter = null, string stringFormat = null, object source = null)
		{
			Path = path; Mode = mode; Converter = converter; ConverterParameter = converterParameter; StringFormat = stringFormat; Source = source;
		}
		public string Path { get; set; } = ".";
		public IValueConverter Converter { get; set; }
		public object ConverterParameter { get; set; }
		public object Source { get; set; }
		public string UpdateSourceEventName { get; set; }
	}

	// Live link of one target property to a source path; follows INotifyPropertyChanged along the path.
	sealed class BindingExpression
	{
		readonly BindableObject target;
		readonly BindableProperty property;
		public readonly BindingBase Binding;
		readonly List<(INotifyPropertyChanged obj, PropertyChangedEventHandler h)> subs = new List<(INotifyPropertyChanged, PropertyChangedEventHandler)>();
		object lastHolder; PropertyInfo lastProp; string lastIndex;
		bool sourceResolved, applied;

		public BindingExpression(BindableObject target, BindableProperty property, BindingBase binding) { this.target = target; this.property = property; Binding = binding; }

		BindingMode Mode => Binding.Mode == BindingMode.Default ? property.DefaultBindingMode : Binding.Mode;

		object Source
		{
			get
			{
				var b = Binding as Binding;
				if (b?.Source != null) return b.Source;
				if (property == BindableObject.BindingContextProperty) return (target as Element)?.Parent?.BindingContext;
				return target.BindingContext;
			}
		}

		string Path => (Binding as Binding)?.Path ?? ".";
		IValueConverter Converter => (Binding as Binding)?.Converter;
		object Parameter => (Binding as Binding)?.ConverterParameter;

		public void Detach()
		{
			foreach (var (o, h) in subs) o.PropertyChanged -= h;
			subs.Clear();
		}

		static List<string> Parts(string path)
		{
			var res = new List<string>();
			if (string.IsNullOrWhiteSpace(path) || path.Trim() == ".") return res;
			foreach (var raw in path.Trim().Split('.'))
			{
				var p = raw.Trim();
				if (p.Length == 0) continue;
				int i = p.IndexOf('[');
				if (i > 0) { res.Add(p.Substring(0, i)); p = p.Substring(i); }
				res.Add(p);
			}
			return res;
		}

		public void Apply()
		{
			Detach();
			var mode = Mode;
			// Once a OneTime binding has resolved, it is never re-read here, even when
			// BindingContextChangedInternal calls Apply after the context changes. In
			// Xamarin.Forms a OneTime binding still updates when its BindingContext changes.
			if (mode == BindingMode.OneTime && sourceResolved) return;
			var src = Source;
			object cur = src;
			lastHolder = null; lastProp = null; lastIndex = null;
			var parts = Parts(Path);
			bool ok = true;
			for (int i = 0; i < parts.Count; i++)
			{
				if (cur == null) { ok = false; break; }
				var part = parts[i];
				if (cur is INotifyPropertyChanged npc && mode != BindingMode.OneTime)
				{
					string watch = part.StartsWith("[") ? "Item" : part;
					PropertyChangedEventHandler h = (s, e) => { if (string.IsNullOrEmpty(e.PropertyName) || e.PropertyName == watch || e.PropertyName == "Item[]" || (watch == "Item" && e.PropertyName.StartsWith("Item"))) Device.InvokeOnBinding(Apply); };
					npc.PropertyChanged += h;
					subs.Add((npc, h));
				}
				if (i == parts.Count - 1) { lastHolder = cur; }
				if (part.StartsWith("["))
				{
					var idx = part.Trim('[', ']');
					if (i == parts.Count - 1) lastIndex = idx;
					cur = Index(cur, idx);
				}
				else
				{
					var pi = FindProp(cur.GetType(), part);
					if (pi == null)
					{
						var f = cur.GetType().GetField(part);
						if (f == null) { ok = false; cur = null; break; }
						cur = f.GetValue(cur);
						continue;
					}
					if (i == parts.Count - 1) lastProp = pi;
					try { cur = pi.GetValue(cur); } catch { cur = null; ok = false; break; }
				}
			}
			sourceResolved = true;
			if (mode == BindingMode.OneWayToSource) { TargetChanged(target.GetValue(property)); return; }
			object val;
			if (!ok && Binding.FallbackValue == null && !applied) return;
			applied = true;
			if (!ok) val = Binding.FallbackValue ?? property.DefaultValue;
			else
			{
				val = cur;
				if (Converter != null) val = Converter.Convert(val, property.ReturnType, Parameter, CultureInfo.CurrentUICulture);
				if (val == BindingBase.DoNothing) return;
				if (val == null && Binding.TargetNullValue != null) val = Binding.TargetNullValue;
				if (Binding.StringFormat != null) val = string.Format(CultureInfo.CurrentUICulture, Binding.StringFormat, val);
			}
			if (val == BindableProperty.UnsetValue) val = property.DefaultValue;
			target.SetValueInternal(property, val, true);
		}

		static PropertyInfo FindProp(Type t, string name)
		{
			try { return t.GetProperty(name, BindingFlags.Public | BindingFlags.Instance); }
			catch (AmbiguousMatchException) { return t.GetProperties().First(p => p.Name == name && p.GetIndexParameters().Length == 0); }
		}

		static object Index(object o, string idx)
		{
			if (o is IList l && int.TryParse(idx, out int n)) return n >= 0 && n < l.Count ? l[n] : null;
			if (o is IDictionary d) return d.Contains(idx) ? d[idx] : null;
			var ip = o.GetType().GetProperties().FirstOrDefault(p => p.GetIndexParameters().Length == 1);
			if (ip == null) return null;
			var pt = ip.GetIndexParameters()[0].ParameterType;
			try { return ip.GetValue(o, new[] { TypeConversion.ConvertTo(idx, pt) }); } catch { return null; }
		}

		public void TargetChanged(object value)
		{
			var mode = Mode;
			if (mode != BindingMode.TwoWay && mode != BindingMode.OneWayToSource) return;
			if (lastHolder == null) { if (mode == BindingMode.OneWayToSource) Apply(); if (lastHolder == null) return; }
			if (Converter != null) value = Converter.ConvertBack(value, lastProp?.PropertyType ?? typeof(object), Parameter, CultureInfo.CurrentUICulture);
			if (lastProp != null && lastProp.CanWrite)
			{
				try { lastProp.SetValue(lastHolder, TypeConversion.ConvertTo(value, lastProp.PropertyType)); } catch (Exception) { }
			}
			else if (lastIndex != null && lastHolder is IDictionary d) d[lastIndex] = value;
			else if (lastIndex != null && lastHolder is IList l && int.TryParse(lastIndex, out int n)) l[n] = value;
		}
	}

	static class TypeConversion
	{
		public static object ConvertTo(object value, Type type)
		{
			if (type == null || type == typeof(object)) return value;
			if (value == null) return type.IsValueType && Nullable.GetUnderlyingType(type) == null ? Activator.CreateInstance(type) : null;
			if (type.IsInstanceOfType(value)) return value;
			var u = Nullable.GetUnderlyingType(type) ?? type;
			if (u.IsInstanceOfType(value)) return value;
			if (value is string s) return Xaml.XamlConvert.FromString(s, u);
			if (u == typeof(string)) return value.ToString();
			try
			{
				if (u.IsEnum) return Enum.ToObject(u, value);
				if (value is IConvertible && typeof(IConvertible).IsAssignableFrom(u)) return Convert.ChangeType(value, u, CultureInfo.InvariantCulture);
			}
			catch { }
			var op = u.GetMethods(BindingFlags.Public | BindingFlags.Static).Concat(value.GetType().GetMethods(BindingFlags.Public | BindingFlags.Static))
				.FirstOrDefault(m => m.Name == "op_Implicit" && m.ReturnType == u && m.GetParameters()[0].ParameterType.IsInstanceOfType(value));
			if (op != null) return op.Invoke(null, new[] { value });
			return value;
		}
	}
}
