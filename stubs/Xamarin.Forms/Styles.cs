// Stand-in for Xamarin.Forms resources, styles, triggers, effects, gestures and data templates.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows.Input;

namespace Xamarin.Forms
{
	public class ResourceDictionary : IDictionary<string, object>
	{
		readonly Dictionary<string, object> inner = new Dictionary<string, object>();
		readonly List<ResourceDictionary> merged = new List<ResourceDictionary>();
		public ICollection<ResourceDictionary> MergedDictionaries => merged;
		public ResourceDictionary MergedWith { get; set; }
		public Uri Source { get; set; }
		public event EventHandler ValuesChanged;

		public object this[string key]
		{
			get { if (TryGetValue(key, out var v)) return v; throw new KeyNotFoundException($"The resource '{key}' is not present in the dictionary."); }
			set { inner[key] = value; ValuesChanged?.Invoke(this, EventArgs.Empty); }
		}
		public void Add(string key, object value)
		{
			if (inner.ContainsKey(key)) throw new ArgumentException($"A resource with the key '{key}' is already present in the ResourceDictionary.");
			inner.Add(key, value);
		}
		/// <summary>
		/// Here a style with a Class is stored under the bare class name, and a repeated key
		/// silently replaces the earlier style. Xamarin.Forms gathers class styles in a list under
		/// a prefixed key, and adds implicit styles through Add(key, value), which throws when the
		/// key is already present.
		/// </summary>
		public void Add(Style style) => inner[style.Class ?? style.TargetType.FullName] = style;
		public void Add(ResourceDictionary mergedResourceDictionary) => merged.Add(mergedResourceDictionary);
		public bool TryGetValue(string key, out object value)
		{
			if (inner.TryGetValue(key, out value)) return true;
			for (int i = merged.Count - 1; i >= 0; i--) if (merged[i].TryGetValue(key, out value)) return true;
			if (MergedWith != null) return MergedWith.TryGetValue(key, out value);
			return false;
		}
		public bool ContainsKey(string key) => TryGetValue(key, out _);
		public bool Remove(string key) => inner.Remove(key);
		public void Clear() => inner.Clear();
		public ICollection<string> Keys => inner.Keys;
		public ICollection<object> Values => inner.Values;
		public int Count => inner.Count;
		public bool IsReadOnly => false;
		public void Add(KeyValuePair<string, object> item) => Add(item.Key, item.Value);
		public bool Contains(KeyValuePair<string, object> item) => ((ICollection<KeyValuePair<string, object>>)inner).Contains(item);
		public void CopyTo(KeyValuePair<string, object>[] array, int arrayIndex) => ((ICollection<KeyValuePair<string, object>>)inner).CopyTo(array, arrayIndex);
		public bool Remove(KeyValuePair<string, object> item) => inner.Remove(item.Key);
		public IEnumerator<KeyValuePair<string, object>> GetEnumerator() => inner.GetEnumerator();
		IEnumerator IEnumerable.GetEnumerator() => inner.GetEnumerator();
	}


	[ContentProperty("Value")]
	public sealed class Setter
	{
		public BindableProperty Property { get; set; }
		public object Value { get; set; }
		public string TargetName { get; set; }
	}

	[ContentProperty("Setters")]
	public sealed class Style
	{
		public Style(Type targetType) { TargetType = targetType; }
		public Type TargetType { get; }
		public Style BasedOn { get; set; }
		public string BaseResourceKey { get; set; }
		public bool ApplyToDerivedTypes { get; set; }
		public bool CanCascade { get; set; }
		public string Class { get; set; }
		public IList<Setter> Setters { get; } = new List<Setter>();
		public IList<TriggerBase> Triggers { get; } = new List<TriggerBase>();
	}

	// Triggers: setters applied while the condition holds, restored when it stops.
	public abstract class TriggerBase : BindableObject
	{
		protected TriggerBase(Type targetType) { TargetType = targetType; }
		public Type TargetType { get; }
		public bool IsSealed { get; set; }
		internal virtual IList<Setter> SetterList => null;
		internal virtual void AttachTo(VisualElement target) { }

		// Per element and property: the value under the triggers and the active triggers' values (last applied on top).
		sealed class Layers { public bool BaseSet; public object Base; public readonly List<(State by, object value)> On = new List<(State, object)>(); }
		static readonly System.Runtime.CompilerServices.ConditionalWeakTable<BindableObject, Dictionary<BindableProperty, Layers>> layers = new System.Runtime.CompilerServices.ConditionalWeakTable<BindableObject, Dictionary<BindableProperty, Layers>>();

		internal sealed class State
		{
			readonly TriggerBase trigger; readonly VisualElement target;
			readonly List<(BindableObject el, BindableProperty p)> applied = new List<(BindableObject, BindableProperty)>();
			bool active;
			public State(TriggerBase t, VisualElement e) { trigger = t; target = e; }
			public void Update(bool on)
			{
				if (on == active) return;
				active = on;
				if (on)
				{
					foreach (var s in trigger.SetterList ?? new List<Setter>())
					{
						var el = s.TargetName != null ? target.FindByName(s.TargetName) as BindableObject : target;
						if (el == null || s.Property == null) continue;
						var map = layers.GetOrCreateValue(el);
						if (!map.TryGetValue(s.Property, out var l)) map[s.Property] = l = new Layers { BaseSet = el.IsSet(s.Property), Base = el.GetValue(s.Property) };
						l.On.Add((this, s.Value));
						applied.Add((el, s.Property));
						el.SetValue(s.Property, s.Value);
					}
				}
				else
				{
					foreach (var (el, p) in applied)
					{
						var map = layers.GetOrCreateValue(el);
						if (!map.TryGetValue(p, out var l)) continue;
						l.On.RemoveAll(x => x.by == this);
						if (l.On.Count > 0) el.SetValue(p, l.On[l.On.Count - 1].value);
						else { map.Remove(p); if (l.BaseSet) el.SetValue(p, l.Base); else el.ClearValue(p); }
					}
					applied.Clear();
				}
			}
		}
		internal static bool Matches(object value, object expected)
		{
			if (Equals(value, expected)) return true;
			if (value == null || expected == null) return false;
			try { return Equals(value, TypeConversion.ConvertTo(expected, value.GetType())); } catch { return string.Equals(value.ToString(), expected.ToString(), StringComparison.OrdinalIgnoreCase); }
		}
		static int probeCount;
		internal static BindableProperty Probe(Action<BindableObject, object> changed)
			=> BindableProperty.CreateAttached("TriggerProbe" + (++probeCount), typeof(object), typeof(TriggerBase), null, propertyChanged: (b, o, n) => changed(b, n));
	}

	[ContentProperty("Setters")]
	public sealed class Trigger : TriggerBase
	{
		public Trigger(Type targetType) : base(targetType) { }
		public BindableProperty Property { get; set; }
		public object Value { get; set; }
		public IList<Setter> Setters { get; } = new List<Setter>();
		internal override IList<Setter> SetterList => Setters;
		internal override void AttachTo(VisualElement target)
		{
			var st = new State(this, target);
			target.PropertyChanged += (s, e) => { if (Property != null && e.PropertyName == Property.PropertyName) st.Update(Matches(target.GetValue(Property), Value)); };
			if (Property != null) st.Update(Matches(target.GetValue(Property), Value));
		}
	}

	[ContentProperty("Setters")]
	public sealed class DataTrigger : TriggerBase
	{
		public DataTrigger(Type targetType) : base(targetType) { }
		BindingBase binding;
		readonly List<VisualElement> waiting = new List<VisualElement>();
		// a binding set after the trigger was attached (x:Reference to a later element) attaches then
		public BindingBase Binding { get => binding; set { binding = value; foreach (var t in waiting.ToList()) AttachTo(t); waiting.Clear(); } }
		public object Value { get; set; }
		public IList<Setter> Setters { get; } = new List<Setter>();
		internal override IList<Setter> SetterList => Setters;
		internal override void AttachTo(VisualElement target)
		{
			if (Binding == null) { waiting.Add(target); return; }
			var st = new State(this, target);
			var probe = Probe((b, v) => st.Update(Matches(v, Value)));
			target.SetBinding(probe, Binding);
			st.Update(Matches(target.GetValue(probe), Value));
		}
	}

	public abstract class Condition { internal abstract void Watch(VisualElement target, Action changed); internal abstract bool Holds(VisualElement target); }
	public sealed class BindingCondition : Condition
	{
		BindingBase binding;
		public BindingBase Binding { get => binding; set { binding = value; foreach (var kv in probes) kv.Key.SetBinding(kv.Value, value); } }
		public object Value { get; set; }
		readonly Dictionary<VisualElement, BindableProperty> probes = new Dictionary<VisualElement, BindableProperty>();
		internal override void Watch(VisualElement target, Action changed) { var p = TriggerBase.Probe((b, v) => changed()); probes[target] = p; if (Binding != null) target.SetBinding(p, Binding); }
		internal override bool Holds(VisualElement target) => probes.TryGetValue(target, out var p) && TriggerBase.Matches(target.GetValue(p), Value);
	}
	[ContentProperty("Setters")]
	public sealed class MultiTrigger : TriggerBase
	{
		public MultiTrigger(Type targetType) : base(targetType) { }
		public IList<Condition> Conditions { get; } = new List<Condition>();
		public IList<Setter> Setters { get; } = new List<Setter>();
		internal override IList<Setter> SetterList => Setters;
		internal override void AttachTo(VisualElement target)
		{
			var st = new State(this, target);
			Action check = () => st.Update(Conditions.All(c => c.Holds(target)));
			foreach (var c in Conditions) c.Watch(target, check);
			check();
		}
	}

	// Effects are kept on the element; nothing renders them.
	public class Effect
	{
		internal Effect() { }
		public Element Element { get; internal set; }
		public bool IsAttached { get; private set; }
		public string ResolveId { get; internal set; }
		protected virtual void OnAttached() { }
		protected virtual void OnDetached() { }
		internal void Attach(Element e) { Element = e; IsAttached = true; OnAttached(); }
		/// <summary>
		/// Here every name, registered or not, gives a new RoutingEffect that only carries the
		/// name. Xamarin.Forms instead looks the name up among effects exported with ExportEffect
		/// and gives a NullEffect when none matches.
		/// </summary>
		public static Effect Resolve(string name) => new RoutingEffect(name, true);
	}
	public class RoutingEffect : Effect
	{
		protected RoutingEffect(string effectId) { ResolveId = effectId; }
		internal RoutingEffect(string effectId, bool _) { ResolveId = effectId; }
	}
	public abstract class PlatformEffect<TContainer, TControl> : Effect where TContainer : class where TControl : class
	{
		public TContainer Container { get; protected set; }
		public TControl Control { get; protected set; }
		protected virtual void OnElementPropertyChanged(System.ComponentModel.PropertyChangedEventArgs args) { }
	}
	[AttributeUsage(AttributeTargets.Assembly)]
	public class ResolutionGroupNameAttribute : Attribute { public ResolutionGroupNameAttribute(string name) { ShortName = name; } internal string ShortName { get; } }
	/// <summary>
	/// This stub drops the effect type and unique name passed to this attribute, so nothing gets
	/// registered for Effect.Resolve to find. In Xamarin.Forms the attribute carries both, and the
	/// effect is then resolved by its group and unique name.
	/// </summary>
	[AttributeUsage(AttributeTargets.Assembly, AllowMultiple = true)]
	public class ExportEffectAttribute : Attribute { public ExportEffectAttribute(Type effectType, string uniqueName) { } }

	public interface IGestureRecognizer : System.ComponentModel.INotifyPropertyChanged { }
	public class GestureRecognizer : Element, IGestureRecognizer { }

	public sealed class TapGestureRecognizer : GestureRecognizer
	{
		public static readonly BindableProperty CommandProperty = BindableProperty.Create(nameof(Command), typeof(ICommand), typeof(TapGestureRecognizer), null);
		public static readonly BindableProperty CommandParameterProperty = BindableProperty.Create(nameof(CommandParameter), typeof(object), typeof(TapGestureRecognizer), null);
		public static readonly BindableProperty NumberOfTapsRequiredProperty = BindableProperty.Create(nameof(NumberOfTapsRequired), typeof(int), typeof(TapGestureRecognizer), 1);
		public ICommand Command { get => (ICommand)GetValue(CommandProperty); set => SetValue(CommandProperty, value); }
		public object CommandParameter { get => GetValue(CommandParameterProperty); set => SetValue(CommandParameterProperty, value); }
		public int NumberOfTapsRequired { get => (int)GetValue(NumberOfTapsRequiredProperty); set => SetValue(NumberOfTapsRequiredProperty, value); }
		public event EventHandler Tapped;
		// What a tap on the view does.
		public void SendTapped(View sender)
		{
			if (Command != null && Command.CanExecute(CommandParameter)) Command.Execute(CommandParameter);
			Tapped?.Invoke(sender, new TappedEventArgs(CommandParameter));
		}
	}
	public class TappedEventArgs : EventArgs { public TappedEventArgs(object parameter) { Parameter = parameter; } public object Parameter { get; } }

	public sealed class PinchGestureUpdatedEventArgs : EventArgs
	{
		public PinchGestureUpdatedEventArgs(GestureStatus status, double scale, Point origin) { Status = status; Scale = scale; ScaleOrigin = origin; }
		public PinchGestureUpdatedEventArgs(GestureStatus status) : this(status, 1, default) { }
		public double Scale { get; }
		public Point ScaleOrigin { get; }
		public GestureStatus Status { get; }
	}
	public sealed class PinchGestureRecognizer : GestureRecognizer { public event EventHandler<PinchGestureUpdatedEventArgs> PinchUpdated; internal void Send(PinchGestureUpdatedEventArgs e) => PinchUpdated?.Invoke(Parent, e); }
	public class PanUpdatedEventArgs : EventArgs
	{
		public PanUpdatedEventArgs(GestureStatus type, int gestureId, double totalx = 0, double totaly = 0) { StatusType = type; GestureId = gestureId; TotalX = totalx; TotalY = totaly; }
		public GestureStatus StatusType { get; }
		public int GestureId { get; }
		public double TotalX { get; }
		public double TotalY { get; }
	}
	public class PanGestureRecognizer : GestureRecognizer { public int TouchPoints { get; set; } = 1; public event EventHandler<PanUpdatedEventArgs> PanUpdated; internal void Send(PanUpdatedEventArgs e) => PanUpdated?.Invoke(Parent, e); }
	public class ElementTemplate : Internals.IDataTemplate
	{
		internal Func<object> LoadTemplate;
		Func<object> Internals.IDataTemplate.LoadTemplate { get => LoadTemplate; set => LoadTemplate = value; }
		internal ElementTemplate() { }
		internal ElementTemplate(Type type) : this(() => Activator.CreateInstance(type)) { }
		internal ElementTemplate(Func<object> loadTemplate) { LoadTemplate = loadTemplate ?? throw new ArgumentNullException(nameof(loadTemplate)); }
		public object CreateContent()
		{
			if (LoadTemplate == null) throw new InvalidOperationException("LoadTemplate should not be null");
			if (this is DataTemplateSelector) throw new InvalidOperationException("Cannot call CreateContent directly on a DataTemplateSelector");
			var o = LoadTemplate();
			if (this is DataTemplate dt && o is BindableObject b)
			{
				foreach (var kv in dt.Values) b.SetValue(kv.Key, kv.Value);
				foreach (var kv in dt.Bindings) b.SetBinding(kv.Key, kv.Value);
			}
			return o;
		}
	}

	public class DataTemplate : ElementTemplate
	{
		public DataTemplate() { }
		public DataTemplate(Type type) : base(type) { }
		public DataTemplate(Func<object> loadTemplate) : base(loadTemplate) { }
		public IDictionary<BindableProperty, BindingBase> Bindings { get; } = new Dictionary<BindableProperty, BindingBase>();
		public IDictionary<BindableProperty, object> Values { get; } = new Dictionary<BindableProperty, object>();
		public void SetBinding(BindableProperty property, BindingBase binding) => Bindings[property] = binding;
		public void SetValue(BindableProperty property, object value) => Values[property] = value;
	}

	public abstract class DataTemplateSelector : DataTemplate
	{
		public DataTemplate SelectTemplate(object item, BindableObject container)
		{
			var t = OnSelectTemplate(item, container);
			if (t is DataTemplateSelector) throw new NotSupportedException("DataTemplateSelector.OnSelectTemplate must not return another DataTemplateSelector");
			return t;
		}
		protected abstract DataTemplate OnSelectTemplate(object item, BindableObject container);
	}

	public static class DataTemplateExtensions
	{
		public static DataTemplate SelectDataTemplate(this DataTemplate self, object item, BindableObject container) => self is DataTemplateSelector s ? s.SelectTemplate(item, container) : self;
		public static object CreateContent(this DataTemplate self, object item, BindableObject container) => self.SelectDataTemplate(item, container).CreateContent();
	}

	[AttributeUsage(AttributeTargets.Class, Inherited = true)]
	public sealed class ContentPropertyAttribute : Attribute
	{
		public ContentPropertyAttribute(string name) { Name = name; }
		public string Name { get; }
	}

	public abstract class TypeConverter
	{
		public virtual bool CanConvertFrom(Type sourceType) => sourceType == typeof(string);
		public virtual object ConvertFromInvariantString(string value) => throw new NotImplementedException();
		public virtual object ConvertFrom(System.Globalization.CultureInfo culture, object o) => ConvertFromInvariantString(o?.ToString());
		public virtual object ConvertFrom(object o) => ConvertFromInvariantString(o?.ToString());
		public virtual string ConvertToInvariantString(object value) => value?.ToString();
	}
	[AttributeUsage(AttributeTargets.All)]
	public sealed class TypeConverterAttribute : Attribute
	{
		public TypeConverterAttribute(Type type) { ConverterTypeName = type.AssemblyQualifiedName; }
		public TypeConverterAttribute(string typeName) { ConverterTypeName = typeName; }
		public string ConverterTypeName { get; }
	}
	[AttributeUsage(AttributeTargets.Assembly, AllowMultiple = true)]
	public class ExportFontAttribute : Attribute { public ExportFontAttribute(string fontFileName) { FontFileName = fontFileName; } public string FontFileName { get; } public string Alias { get; set; } }
	[AttributeUsage(AttributeTargets.Assembly | AttributeTargets.Class, AllowMultiple = true)]
	public class PreserveAttribute : Attribute { public bool AllMembers; public bool Conditional; public PreserveAttribute() { } public PreserveAttribute(bool allMembers, bool conditional) { AllMembers = allMembers; Conditional = conditional; } }
}

namespace Xamarin.Forms.Internals
{
	public interface IDataTemplate { Func<object> LoadTemplate { get; set; } }
}
