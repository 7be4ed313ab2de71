// Stand-in for Xamarin.Forms element tree: Element, VisualElement, View, layouts, ResourceDictionary, name scopes.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Linq;
using System.Threading.Tasks;
using Xamarin.Forms.Internals;

namespace Xamarin.Forms
{
	public class ElementEventArgs : EventArgs
	{
		public ElementEventArgs(Element element) { Element = element; }
		public Element Element { get; }
	}

	public interface IElementController { }
	public interface IVisualElementController : IElementController { }
	public interface IViewController : IVisualElementController { }
	public interface IElementConfiguration<out TElement> where TElement : Element { }
	public interface IViewContainer<T> where T : VisualElement { IList<T> Children { get; } }

	// Collection whose items become logical children of the owner.
	public class ElementCollection<T> : ObservableCollection<T>
	{
		readonly Element owner;
		public ElementCollection(Element owner) { this.owner = owner; }
		protected override void InsertItem(int index, T item) { base.InsertItem(index, item); if (item is Element e) owner.AddLogical(e); }
		protected override void RemoveItem(int index) { var e = this[index] as Element; base.RemoveItem(index); if (e != null) owner.RemoveLogical(e); }
		protected override void SetItem(int index, T item) { var e = this[index] as Element; base.SetItem(index, item); if (e != null) owner.RemoveLogical(e); if (item is Element n) owner.AddLogical(n); }
		protected override void ClearItems() { var old = this.OfType<Element>().ToList(); base.ClearItems(); foreach (var e in old) owner.RemoveLogical(e); }
	}

	public abstract class Element : BindableObject, IElementController
	{
		public static readonly BindableProperty AutomationIdProperty = BindableProperty.Create(nameof(AutomationId), typeof(string), typeof(Element), null);
		public static readonly BindableProperty ClassIdProperty = BindableProperty.Create(nameof(ClassId), typeof(string), typeof(Element), null);
		internal readonly List<Element> Logical = new List<Element>();
		internal Dictionary<BindableProperty, string> DynamicResources;
		Element parent;
		IList<Effect> effects;

		public Guid Id { get; } = Guid.NewGuid();
		public string AutomationId { get => (string)GetValue(AutomationIdProperty); set => SetValue(AutomationIdProperty, value); }
		public string ClassId { get => (string)GetValue(ClassIdProperty); set => SetValue(ClassIdProperty, value); }
		public string StyleId { get; set; }
		public Element RealParent => parent;
		public event EventHandler<ElementEventArgs> ChildAdded;
		public event EventHandler<ElementEventArgs> ChildRemoved;
		public event EventHandler<ElementEventArgs> DescendantAdded;
		public event EventHandler<ElementEventArgs> DescendantRemoved;
		public event EventHandler ParentChanged;

		public IList<Effect> Effects
		{
			get
			{
				// Added effects are attached, but effects removed from this collection are never
				// detached in this stub, unlike Xamarin.Forms, which detaches an effect when it
				// leaves the element's Effects list.
				if (effects == null) { var c = new ObservableCollection<Effect>(); c.CollectionChanged += (s, e) => { if (e.NewItems != null) foreach (Effect f in e.NewItems) f.Attach(this); }; effects = c; }
				return effects;
			}
		}

		public Element Parent
		{
			get => parent;
			set
			{
				if (parent == value) return;
				OnPropertyChanging(nameof(Parent));
				parent = value;
				if (value != null && (ContextInherited || !IsSet(BindingContextProperty))) SetInheritedBindingContext(this, value.BindingContext);
				OnParentSet();
				OnPropertyChanged(nameof(Parent));
				ParentChanged?.Invoke(this, EventArgs.Empty);
			}
		}

		protected virtual void OnParentSet()
		{
			if (DynamicResources != null) foreach (var kv in DynamicResources.ToList()) ResolveDynamic(kv.Key, kv.Value);
			foreach (var c in Logical.ToList()) c.OnAncestorParentSet();
		}
		void OnAncestorParentSet()
		{
			if (DynamicResources != null) foreach (var kv in DynamicResources.ToList()) ResolveDynamic(kv.Key, kv.Value);
			if (this is NavigableElement ne) ne.ApplyImplicitStyle();
			foreach (var c in Logical.ToList()) c.OnAncestorParentSet();
		}

		public IReadOnlyList<Element> LogicalChildren => Logical;

		internal void AddLogical(Element child)
		{
			if (child == null || Logical.Contains(child)) return;
			Logical.Add(child);
			child.Parent = this;
			OnChildAdded(child);
		}
		internal void RemoveLogical(Element child)
		{
			if (child == null || !Logical.Remove(child)) return;
			if (child.Parent == this) child.Parent = null;
			OnChildRemoved(child);
		}
		// kept for the overload real Xamarin.Forms exposes
		protected virtual void OnChildAdded(Element child) { ChildAdded?.Invoke(this, new ElementEventArgs(child)); DescendantAdded?.Invoke(this, new ElementEventArgs(child)); }
		protected virtual void OnChildRemoved(Element child, int oldLogicalIndex) { OnChildRemoved(child); }
		protected virtual void OnChildRemoved(Element child) { ChildRemoved?.Invoke(this, new ElementEventArgs(child)); DescendantRemoved?.Invoke(this, new ElementEventArgs(child)); }

		protected override void OnBindingContextChanged()
		{
			foreach (var c in Logical.ToList()) SetInheritedBindingContext(c, BindingContext);
			base.OnBindingContextChanged();
		}

		public void SetDynamicResource(BindableProperty property, string key)
		{
			(DynamicResources ?? (DynamicResources = new Dictionary<BindableProperty, string>()))[property] = key;
			ResolveDynamic(property, key);
		}
		public void RemoveDynamicResource(BindableProperty property) => DynamicResources?.Remove(property);
		void ResolveDynamic(BindableProperty p, string key) { if (TryFindResource(key, out var v)) SetValue(p, v); }

		internal bool TryFindResource(string key, out object value)
		{
			for (Element e = this; e != null; e = e.Parent)
			{
				var rd = (e as VisualElement)?.ResourcesIfAny ?? (e as Application)?.ResourcesIfAny;
				if (rd != null && rd.TryGetValue(key, out value)) return true;
			}
			var app = Application.Current;
			if (app?.ResourcesIfAny != null && app.ResourcesIfAny.TryGetValue(key, out value)) return true;
			value = null;
			return false;
		}

		public object FindByName(string name)
		{
			for (Element e = this; e != null; e = e.Parent)
				if (Internals.NameScope.GetNameScope(e) is INameScope ns) return ns.FindByName(name);
			return null;
		}
		internal IEnumerable<Element> Descendants()
		{
			foreach (var c in Logical) { yield return c; foreach (var d in c.Descendants()) yield return d; }
		}
		internal virtual void OnEffectsChanged() { }
	}

	public static class NameScopeExtensions
	{
		public static T FindByName<T>(this Element element, string name) => (T)element.FindByName(name);
	}

	public class FocusEventArgs : EventArgs
	{
		public FocusEventArgs(VisualElement visualElement, bool isFocused) { VisualElement = visualElement; IsFocused = isFocused; }
		public VisualElement VisualElement { get; }
		public bool IsFocused { get; }
	}

	public interface IVisual { }
	public static class VisualMarker
	{
		sealed class V : IVisual { public string Name; public override string ToString() => Name; }
		public static IVisual Default { get; } = new V { Name = "Default" };
		public static IVisual Material { get; } = new V { Name = "Material" };
		public static IVisual MatchParent { get; } = new V { Name = "MatchParent" };
	}

	public abstract class NavigableElement : Element
	{
		INavigation nav;
		public INavigation Navigation { get => nav ?? (nav = new NavigationProxy(this)); internal set => nav = value; }
		public static readonly BindableProperty StyleProperty = BindableProperty.Create(nameof(Style), typeof(Style), typeof(NavigableElement), null, propertyChanged: (b, o, n) => ((NavigableElement)b).ApplyStyle((Style)o, (Style)n));
		public Style Style { get => (Style)GetValue(StyleProperty); set => SetValue(StyleProperty, value); }
		public IList<string> StyleClass { get; set; } = new List<string>();
		readonly HashSet<BindableProperty> styled = new HashSet<BindableProperty>();
		Style implicitStyle;
		void ApplyStyle(Style old, Style style)
		{
			if (old != null) foreach (var p in styled.ToList()) { ClearValue(p); }
			styled.Clear();
			if (style == null) { ApplyImplicitStyle(); return; }
			ApplyStyleSetters(style);
		}
		void ApplyStyleSetters(Style style)
		{
			if (style.BasedOn != null) ApplyStyleSetters(style.BasedOn);
			if (style.BaseResourceKey != null && TryFindResource(style.BaseResourceKey, out var b) && b is Style bs) ApplyStyleSetters(bs);
			foreach (var s in style.Setters)
			{
				if (s.Property == null) continue;
				if (IsSet(s.Property) && !styled.Contains(s.Property)) continue;
				styled.Add(s.Property);
				SetValue(s.Property, s.Value is Internals.DynamicResource dr ? (TryFindResource(dr.Key, out var v) ? v : null) : s.Value);
			}
			if (this is VisualElement ve) foreach (var t in style.Triggers) t.AttachTo(ve);
		}
		internal void ApplyImplicitStyle()
		{
			if (Style != null || implicitStyle != null) return;
			for (var t = GetType(); t != null && t != typeof(Element); t = t.BaseType)
				if (TryFindResource(t.FullName, out var s) && s is Style st && (t == GetType() || st.ApplyToDerivedTypes))
				{ implicitStyle = st; ApplyStyleSetters(st); return; }
		}
		protected override void OnParentSet() { base.OnParentSet(); ApplyImplicitStyle(); }
	}

	public class VisualElement : NavigableElement, IVisualElementController, IAnimatable
	{
		static BindableProperty P<T>(string name, object def = null, BindingMode mode = BindingMode.OneWay, BindingPropertyChangedDelegate changed = null)
			=> BindableProperty.Create(name, typeof(T), typeof(VisualElement), def, mode, propertyChanged: changed);
		public static readonly BindableProperty IsVisibleProperty = P<bool>(nameof(IsVisible), true);
		public static readonly BindableProperty IsEnabledProperty = P<bool>(nameof(IsEnabled), true);
		public static readonly BindableProperty OpacityProperty = P<double>(nameof(Opacity), 1d);
		public static readonly BindableProperty BackgroundColorProperty = P<Color>(nameof(BackgroundColor), Color.Default);
		public static readonly BindableProperty BackgroundProperty = P<Brush>(nameof(Background));
		public static readonly BindableProperty WidthRequestProperty = P<double>(nameof(WidthRequest), -1d);
		public static readonly BindableProperty HeightRequestProperty = P<double>(nameof(HeightRequest), -1d);
		public static readonly BindableProperty MinimumWidthRequestProperty = P<double>(nameof(MinimumWidthRequest), -1d);
		public static readonly BindableProperty MinimumHeightRequestProperty = P<double>(nameof(MinimumHeightRequest), -1d);
		public static readonly BindableProperty ScaleProperty = P<double>(nameof(Scale), 1d);
		public static readonly BindableProperty ScaleXProperty = P<double>(nameof(ScaleX), 1d);
		public static readonly BindableProperty ScaleYProperty = P<double>(nameof(ScaleY), 1d);
		public static readonly BindableProperty RotationProperty = P<double>(nameof(Rotation));
		public static readonly BindableProperty RotationXProperty = P<double>(nameof(RotationX));
		public static readonly BindableProperty RotationYProperty = P<double>(nameof(RotationY));
		public static readonly BindableProperty TranslationXProperty = P<double>(nameof(TranslationX));
		public static readonly BindableProperty TranslationYProperty = P<double>(nameof(TranslationY));
		public static readonly BindableProperty AnchorXProperty = P<double>(nameof(AnchorX), .5d);
		public static readonly BindableProperty AnchorYProperty = P<double>(nameof(AnchorY), .5d);
		public static readonly BindableProperty InputTransparentProperty = P<bool>(nameof(InputTransparent));
		public static readonly BindableProperty VisualProperty = P<IVisual>(nameof(Visual), VisualMarker.MatchParent);
		public static readonly BindableProperty FlowDirectionProperty = P<FlowDirection>(nameof(FlowDirection));
		public static readonly BindableProperty IsFocusedProperty = P<bool>(nameof(IsFocused));
		public static readonly BindableProperty WidthProperty = P<double>(nameof(Width), -1d);
		public static readonly BindableProperty HeightProperty = P<double>(nameof(Height), -1d);
		public static readonly BindableProperty XProperty = P<double>(nameof(X));
		public static readonly BindableProperty YProperty = P<double>(nameof(Y));
		public static readonly BindableProperty TabIndexProperty = P<int>(nameof(TabIndex));
		public static readonly BindableProperty IsTabStopProperty = P<bool>(nameof(IsTabStop), true);

		public bool IsVisible { get => (bool)GetValue(IsVisibleProperty); set => SetValue(IsVisibleProperty, value); }
		public bool IsEnabled { get => (bool)GetValue(IsEnabledProperty); set => SetValue(IsEnabledProperty, value); }
		public double Opacity { get => (double)GetValue(OpacityProperty); set => SetValue(OpacityProperty, value); }
		public Color BackgroundColor { get => (Color)GetValue(BackgroundColorProperty); set => SetValue(BackgroundColorProperty, value); }
		public Brush Background { get => (Brush)GetValue(BackgroundProperty); set => SetValue(BackgroundProperty, value); }
		public double WidthRequest { get => (double)GetValue(WidthRequestProperty); set => SetValue(WidthRequestProperty, value); }
		public double HeightRequest { get => (double)GetValue(HeightRequestProperty); set => SetValue(HeightRequestProperty, value); }
		public double MinimumWidthRequest { get => (double)GetValue(MinimumWidthRequestProperty); set => SetValue(MinimumWidthRequestProperty, value); }
		public double MinimumHeightRequest { get => (double)GetValue(MinimumHeightRequestProperty); set => SetValue(MinimumHeightRequestProperty, value); }
		public double Scale { get => (double)GetValue(ScaleProperty); set => SetValue(ScaleProperty, value); }
		public double ScaleX { get => (double)GetValue(ScaleXProperty); set => SetValue(ScaleXProperty, value); }
		public double ScaleY { get => (double)GetValue(ScaleYProperty); set => SetValue(ScaleYProperty, value); }
		public double Rotation { get => (double)GetValue(RotationProperty); set => SetValue(RotationProperty, value); }
		public double RotationX { get => (double)GetValue(RotationXProperty); set => SetValue(RotationXProperty, value); }
		public double RotationY { get => (double)GetValue(RotationYProperty); set => SetValue(RotationYProperty, value); }
		public double TranslationX { get => (double)GetValue(TranslationXProperty); set => SetValue(TranslationXProperty, value); }
		public double TranslationY { get => (double)GetValue(TranslationYProperty); set => SetValue(TranslationYProperty, value); }
		public double AnchorX { get => (double)GetValue(AnchorXProperty); set => SetValue(AnchorXProperty, value); }
		public double AnchorY { get => (double)GetValue(AnchorYProperty); set => SetValue(AnchorYProperty, value); }
		public bool InputTransparent { get => (bool)GetValue(InputTransparentProperty); set => SetValue(InputTransparentProperty, value); }
		public IVisual Visual { get => (IVisual)GetValue(VisualProperty); set => SetValue(VisualProperty, value); }
		public FlowDirection FlowDirection { get => (FlowDirection)GetValue(FlowDirectionProperty); set => SetValue(FlowDirectionProperty, value); }
		public bool IsFocused => (bool)GetValue(IsFocusedProperty);
		public double Width => (double)GetValue(WidthProperty);
		public double Height => (double)GetValue(HeightProperty);
		public double X => (double)GetValue(XProperty);
		public double Y => (double)GetValue(YProperty);
		public int TabIndex { get => (int)GetValue(TabIndexProperty); set => SetValue(TabIndexProperty, value); }
		public bool IsTabStop { get => (bool)GetValue(IsTabStopProperty); set => SetValue(IsTabStopProperty, value); }
		public Rectangle Bounds => new Rectangle(X, Y, Width, Height);

		ResourceDictionary resources;
		internal ResourceDictionary ResourcesIfAny => resources;
		public ResourceDictionary Resources { get => resources ?? (resources = new ResourceDictionary()); set { resources = value; OnResourcesChanged(); } }
		internal virtual void OnResourcesChanged() { }

		IList<TriggerBase> triggers;
		public IList<TriggerBase> Triggers
		{
			get
			{
				if (triggers == null) { var c = new ObservableCollection<TriggerBase>(); c.CollectionChanged += (s, e) => { if (e.NewItems != null) foreach (TriggerBase t in e.NewItems) t.AttachTo(this); }; triggers = c; }
				return triggers;
			}
		}
		public event EventHandler<FocusEventArgs> Focused;
		public event EventHandler<FocusEventArgs> Unfocused;
		public event EventHandler SizeChanged;
		public event EventHandler MeasureInvalidated;
		public event EventHandler ChildrenReordered;

		/// <summary>
		/// Focus only sets IsFocused, raises Focused and always returns true in this stub.
		/// Xamarin.Forms instead sends a focus request to the platform renderer and returns false
		/// when nothing handles that request.
		/// </summary>
		public bool Focus() { SetValue(IsFocusedProperty, true); Focused?.Invoke(this, new FocusEventArgs(this, true)); return true; }
		public void Unfocus() { SetValue(IsFocusedProperty, false); Unfocused?.Invoke(this, new FocusEventArgs(this, false)); }
		public void Layout(Rectangle bounds)
		{
			SetValue(XProperty, bounds.X); SetValue(YProperty, bounds.Y);
			bool changed = bounds.Width != Width || bounds.Height != Height;
			SetValue(WidthProperty, bounds.Width); SetValue(HeightProperty, bounds.Height);
			if (changed) { OnSizeAllocated(bounds.Width, bounds.Height); SizeChanged?.Invoke(this, EventArgs.Empty); }
		}
		/// <summary>
		/// The flags argument is ignored in this stub, so MeasureFlags.IncludeMargins adds nothing.
		/// In Xamarin.Forms that flag adds the view's Margin to the measured size.
		/// </summary>
		public virtual SizeRequest Measure(double widthConstraint, double heightConstraint, MeasureFlags flags = MeasureFlags.None) => OnMeasure(widthConstraint, heightConstraint);
		/// <summary>
		/// No platform measurement happens here. The request is WidthRequest by HeightRequest, with
		/// the unset value of -1 raised to 0, so a view with no requests measures as 0 by 0.
		/// Xamarin.Forms asks the native renderer for the size instead.
		/// </summary>
		protected virtual SizeRequest OnMeasure(double widthConstraint, double heightConstraint) => new SizeRequest(new Size(WidthRequest < 0 ? 0 : WidthRequest, HeightRequest < 0 ? 0 : HeightRequest));
		protected virtual void OnSizeAllocated(double width, double height) { }
		protected void InvalidateMeasure() => MeasureInvalidated?.Invoke(this, EventArgs.Empty);
		protected virtual void InvalidateMeasureOverride() => InvalidateMeasure();
		protected virtual void OnChildrenReordered() => ChildrenReordered?.Invoke(this, EventArgs.Empty);
		/// <summary>
		/// BatchBegin and BatchCommit do nothing in this stub. Xamarin.Forms counts nested batches
		/// and raises BatchCommitted when the last commit closes the batch.
		/// </summary>
		public void BatchBegin() { }
		public void BatchCommit() { }

	}

	public enum MeasureFlags { None, IncludeMargins }
	public struct SizeRequest
	{
		public SizeRequest(Size request, Size minimum) { Request = request; Minimum = minimum; }
		public SizeRequest(Size request) : this(request, request) { }
		public Size Request { get; set; }
		public Size Minimum { get; set; }
	}

	public class View : VisualElement, IViewController
	{
		public static readonly BindableProperty HorizontalOptionsProperty = BindableProperty.Create(nameof(HorizontalOptions), typeof(LayoutOptions), typeof(View), LayoutOptions.Fill);
		public static readonly BindableProperty VerticalOptionsProperty = BindableProperty.Create(nameof(VerticalOptions), typeof(LayoutOptions), typeof(View), LayoutOptions.Fill);
		public static readonly BindableProperty MarginProperty = BindableProperty.Create(nameof(Margin), typeof(Thickness), typeof(View), default(Thickness));
		public LayoutOptions HorizontalOptions { get => (LayoutOptions)GetValue(HorizontalOptionsProperty); set => SetValue(HorizontalOptionsProperty, value); }
		public LayoutOptions VerticalOptions { get => (LayoutOptions)GetValue(VerticalOptionsProperty); set => SetValue(VerticalOptionsProperty, value); }
		public Thickness Margin { get => (Thickness)GetValue(MarginProperty); set => SetValue(MarginProperty, value); }
		IList<IGestureRecognizer> gestures;
		public IList<IGestureRecognizer> GestureRecognizers
		{
			get
			{
				if (gestures == null)
				{
					var c = new ObservableCollection<IGestureRecognizer>();
					c.CollectionChanged += (s, e) =>
					{
						if (e.NewItems != null) foreach (var g in e.NewItems.OfType<GestureRecognizer>()) AddLogical(g);
						if (e.OldItems != null) foreach (var g in e.OldItems.OfType<GestureRecognizer>()) RemoveLogical(g);
					};
					gestures = c;
				}
				return gestures;
			}
		}
	}

	public abstract class Layout : View
	{
		public static readonly BindableProperty IsClippedToBoundsProperty = BindableProperty.Create(nameof(IsClippedToBounds), typeof(bool), typeof(Layout), false);
		public static readonly BindableProperty CascadeInputTransparentProperty = BindableProperty.Create(nameof(CascadeInputTransparent), typeof(bool), typeof(Layout), true);
		public static readonly BindableProperty PaddingProperty = BindableProperty.Create(nameof(Padding), typeof(Thickness), typeof(Layout), default(Thickness));
		public bool IsClippedToBounds { get => (bool)GetValue(IsClippedToBoundsProperty); set => SetValue(IsClippedToBoundsProperty, value); }
		public bool CascadeInputTransparent { get => (bool)GetValue(CascadeInputTransparentProperty); set => SetValue(CascadeInputTransparentProperty, value); }
		public Thickness Padding { get => (Thickness)GetValue(PaddingProperty); set => SetValue(PaddingProperty, value); }
		public event EventHandler LayoutChanged;
		/// <summary>
		/// This stub only raises LayoutChanged and never re-arranges the children. In
		/// Xamarin.Forms, ForceLayout makes the layout run its children's layout pass again.
		/// </summary>
		public void ForceLayout() => LayoutChanged?.Invoke(this, EventArgs.Empty);
		/// <summary>
		/// LayoutChildren, UpdateChildrenLayout, RaiseChild and LowerChild are empty here, so no
		/// layout places its children and the child order never changes. In Xamarin.Forms,
		/// RaiseChild and LowerChild move the child to the end or the start of the order and raise
		/// ChildrenReordered.
		/// </summary>
		protected virtual void LayoutChildren(double x, double y, double width, double height) { }
		protected void UpdateChildrenLayout() { }
		public void RaiseChild(View view) { }
		public void LowerChild(View view) { }
		protected virtual void InvalidateLayout() { }
		protected virtual void OnChildMeasureInvalidated() { }
		protected virtual bool ShouldInvalidateOnChildAdded(View child) => true;
		protected virtual bool ShouldInvalidateOnChildRemoved(View child) => true;
		/// <summary>
		/// The child is given the whole region here. Xamarin.Forms first applies the child's Margin
		/// and its HorizontalOptions and VerticalOptions inside that region.
		/// </summary>
		public static void LayoutChildIntoBoundingRegion(VisualElement child, Rectangle region) => child.Layout(region);
	}

	[ContentProperty("Children")]
	public abstract class Layout<T> : Layout, IViewContainer<T> where T : View
	{
		readonly ElementCollection<T> children;
		protected Layout() { children = new ElementCollection<T>(this); children.CollectionChanged += (s, e) => { if (e.NewItems != null) foreach (T v in e.NewItems) OnAdded(v); if (e.OldItems != null) foreach (T v in e.OldItems) OnRemoved(v); }; }
		public new IList<T> Children => children;
		protected virtual void OnAdded(T view) { }
		protected virtual void OnRemoved(T view) { }
	}

	[ContentProperty("Content")]
	public class ContentView : Layout
	{
		public static readonly BindableProperty ContentProperty = BindableProperty.Create(nameof(Content), typeof(View), typeof(ContentView), null, propertyChanged: (b, o, n) => { var e = (Element)b; e.RemoveLogical(o as Element); e.AddLogical(n as Element); });
		public View Content { get => (View)GetValue(ContentProperty); set => SetValue(ContentProperty, value); }
	}

	public class StackLayout : Layout<View>
	{
		public static readonly BindableProperty OrientationProperty = BindableProperty.Create(nameof(Orientation), typeof(StackOrientation), typeof(StackLayout), StackOrientation.Vertical);
		public static readonly BindableProperty SpacingProperty = BindableProperty.Create(nameof(Spacing), typeof(double), typeof(StackLayout), 6d);
		public StackOrientation Orientation { get => (StackOrientation)GetValue(OrientationProperty); set => SetValue(OrientationProperty, value); }
		public double Spacing { get => (double)GetValue(SpacingProperty); set => SetValue(SpacingProperty, value); }
	}

	public interface IDefinition { event EventHandler SizeChanged; }
	public sealed class RowDefinition : BindableObject, IDefinition
	{
		public static readonly BindableProperty HeightProperty = BindableProperty.Create(nameof(Height), typeof(GridLength), typeof(RowDefinition), GridLength.Star);
		public RowDefinition() { }
		public RowDefinition(GridLength height) { Height = height; }
		public GridLength Height { get => (GridLength)GetValue(HeightProperty); set => SetValue(HeightProperty, value); }
		public event EventHandler SizeChanged;
	}
	public sealed class ColumnDefinition : BindableObject, IDefinition
	{
		public static readonly BindableProperty WidthProperty = BindableProperty.Create(nameof(Width), typeof(GridLength), typeof(ColumnDefinition), GridLength.Star);
		public ColumnDefinition() { }
		public ColumnDefinition(GridLength width) { Width = width; }
		public GridLength Width { get => (GridLength)GetValue(WidthProperty); set => SetValue(WidthProperty, value); }
		public event EventHandler SizeChanged;
	}
	public class DefinitionCollection<T> : ObservableCollection<T> where T : IDefinition { }
	public sealed class RowDefinitionCollection : DefinitionCollection<RowDefinition> { }
	public sealed class ColumnDefinitionCollection : DefinitionCollection<ColumnDefinition> { }

	public class Grid : Layout<View>
	{
		public static readonly BindableProperty RowProperty = BindableProperty.CreateAttached("Row", typeof(int), typeof(Grid), 0);
		public static readonly BindableProperty ColumnProperty = BindableProperty.CreateAttached("Column", typeof(int), typeof(Grid), 0);
		public static readonly BindableProperty RowSpanProperty = BindableProperty.CreateAttached("RowSpan", typeof(int), typeof(Grid), 1);
		public static readonly BindableProperty ColumnSpanProperty = BindableProperty.CreateAttached("ColumnSpan", typeof(int), typeof(Grid), 1);
		public static readonly BindableProperty RowSpacingProperty = BindableProperty.Create(nameof(RowSpacing), typeof(double), typeof(Grid), 6d);
		public static readonly BindableProperty ColumnSpacingProperty = BindableProperty.Create(nameof(ColumnSpacing), typeof(double), typeof(Grid), 6d);
		public static readonly BindableProperty RowDefinitionsProperty = BindableProperty.Create(nameof(RowDefinitions), typeof(RowDefinitionCollection), typeof(Grid), null, defaultValueCreator: b => new RowDefinitionCollection());
		public static readonly BindableProperty ColumnDefinitionsProperty = BindableProperty.Create(nameof(ColumnDefinitions), typeof(ColumnDefinitionCollection), typeof(Grid), null, defaultValueCreator: b => new ColumnDefinitionCollection());
		public double RowSpacing { get => (double)GetValue(RowSpacingProperty); set => SetValue(RowSpacingProperty, value); }
		public double ColumnSpacing { get => (double)GetValue(ColumnSpacingProperty); set => SetValue(ColumnSpacingProperty, value); }
		public RowDefinitionCollection RowDefinitions { get => (RowDefinitionCollection)GetValue(RowDefinitionsProperty); set => SetValue(RowDefinitionsProperty, value); }
		public ColumnDefinitionCollection ColumnDefinitions { get => (ColumnDefinitionCollection)GetValue(ColumnDefinitionsProperty); set => SetValue(ColumnDefinitionsProperty, value); }
		public static int GetRow(BindableObject bindable) => (int)bindable.GetValue(RowProperty);
		public static int GetColumn(BindableObject bindable) => (int)bindable.GetValue(ColumnProperty);
		public static int GetRowSpan(BindableObject bindable) => (int)bindable.GetValue(RowSpanProperty);
		public static int GetColumnSpan(BindableObject bindable) => (int)bindable.GetValue(ColumnSpanProperty);
		public static void SetRow(BindableObject bindable, int value) => bindable.SetValue(RowProperty, value);
		public static void SetColumn(BindableObject bindable, int value) => bindable.SetValue(ColumnProperty, value);
		public static void SetRowSpan(BindableObject bindable, int value) => bindable.SetValue(RowSpanProperty, value);
		public static void SetColumnSpan(BindableObject bindable, int value) => bindable.SetValue(ColumnSpanProperty, value);
		GridChildren kids;
		public new IGridList<View> Children => kids ?? (kids = new GridChildren(base.Children));

		public interface IGridList<T> : IList<T> where T : View
		{
			void Add(View view, int left, int top);
			void Add(View view, int left, int right, int top, int bottom);
			void AddHorizontal(View view);
			void AddVertical(View view);
		}
		sealed class GridChildren : IGridList<View>
		{
			readonly IList<View> inner;
			public GridChildren(IList<View> inner) { this.inner = inner; }
			public void Add(View view, int left, int top) { SetColumn(view, left); SetRow(view, top); inner.Add(view); }
			/// <summary>
			/// This stub does no argument checks. A right of 2 with a left of 2 stores a column
			/// span of 0, and negative values are stored as they are. Xamarin.Forms throws
			/// ArgumentOutOfRangeException when left or top is negative, right is not greater than
			/// left, or bottom is not greater than top.
			/// </summary>
			public void Add(View view, int left, int right, int top, int bottom) { SetColumn(view, left); SetRow(view, top); SetColumnSpan(view, right - left); SetRowSpan(view, bottom - top); inner.Add(view); }
			public void AddHorizontal(View view) { SetColumn(view, inner.Count); inner.Add(view); }
			public void AddVertical(View view) { SetRow(view, inner.Count); inner.Add(view); }
			public View this[int index] { get => inner[index]; set => inner[index] = value; }
			public int Count => inner.Count;
			public bool IsReadOnly => false;
			public void Add(View item) => inner.Add(item);
			public void Clear() => inner.Clear();
			public bool Contains(View item) => inner.Contains(item);
			public void CopyTo(View[] array, int arrayIndex) => inner.CopyTo(array, arrayIndex);
			public IEnumerator<View> GetEnumerator() => inner.GetEnumerator();
			public int IndexOf(View item) => inner.IndexOf(item);
			public void Insert(int index, View item) => inner.Insert(index, item);
			public bool Remove(View item) => inner.Remove(item);
			public void RemoveAt(int index) => inner.RemoveAt(index);
			IEnumerator IEnumerable.GetEnumerator() => inner.GetEnumerator();
		}
	}

	public class AbsoluteLayout : Layout<View>
	{
		public static readonly BindableProperty LayoutBoundsProperty = BindableProperty.CreateAttached("LayoutBounds", typeof(Rectangle), typeof(AbsoluteLayout), new Rectangle(0, 0, -1, -1));
		public static readonly BindableProperty LayoutFlagsProperty = BindableProperty.CreateAttached("LayoutFlags", typeof(AbsoluteLayoutFlags), typeof(AbsoluteLayout), AbsoluteLayoutFlags.None);
		public static double AutoSize = -1;
		public static Rectangle GetLayoutBounds(BindableObject bindable) => (Rectangle)bindable.GetValue(LayoutBoundsProperty);
		public static AbsoluteLayoutFlags GetLayoutFlags(BindableObject bindable) => (AbsoluteLayoutFlags)bindable.GetValue(LayoutFlagsProperty);
		public static void SetLayoutBounds(BindableObject bindable, Rectangle bounds) => bindable.SetValue(LayoutBoundsProperty, bounds);
		public static void SetLayoutFlags(BindableObject bindable, AbsoluteLayoutFlags flags) => bindable.SetValue(LayoutFlagsProperty, flags);
	}

	public class RelativeLayout : Layout<View>
	{
		public static readonly BindableProperty XConstraintProperty = BindableProperty.CreateAttached("XConstraint", typeof(Constraint), typeof(RelativeLayout), null);
		public static readonly BindableProperty YConstraintProperty = BindableProperty.CreateAttached("YConstraint", typeof(Constraint), typeof(RelativeLayout), null);
		public static readonly BindableProperty WidthConstraintProperty = BindableProperty.CreateAttached("WidthConstraint", typeof(Constraint), typeof(RelativeLayout), null);
		public static readonly BindableProperty HeightConstraintProperty = BindableProperty.CreateAttached("HeightConstraint", typeof(Constraint), typeof(RelativeLayout), null);
		public static void SetXConstraint(BindableObject b, Constraint value) => b.SetValue(XConstraintProperty, value);
		public static void SetYConstraint(BindableObject b, Constraint value) => b.SetValue(YConstraintProperty, value);
		public static void SetWidthConstraint(BindableObject b, Constraint value) => b.SetValue(WidthConstraintProperty, value);
		public static void SetHeightConstraint(BindableObject b, Constraint value) => b.SetValue(HeightConstraintProperty, value);
		RelativeChildren kids;
		public new IRelativeList<View> Children => kids ?? (kids = new RelativeChildren(base.Children));
		public interface IRelativeList<T> : IList<T> where T : View
		{
			void Add(T view, Constraint xConstraint = null, Constraint yConstraint = null, Constraint widthConstraint = null, Constraint heightConstraint = null);
		}
		sealed class RelativeChildren : Collection<View>, IRelativeList<View>
		{
			readonly IList<View> inner;
			public RelativeChildren(IList<View> inner) : base(inner) { this.inner = inner; }
			public void Add(View view, Constraint xConstraint = null, Constraint yConstraint = null, Constraint widthConstraint = null, Constraint heightConstraint = null)
			{
				SetXConstraint(view, xConstraint); SetYConstraint(view, yConstraint); SetWidthConstraint(view, widthConstraint); SetHeightConstraint(view, heightConstraint);
				inner.Add(view);
			}
		}
	}
	public sealed class Constraint
	{
		internal Func<RelativeLayout, double> Measure;
		public static Constraint Constant(double size) => new Constraint { Measure = p => size };
		public static Constraint RelativeToParent(Func<RelativeLayout, double> measure) => new Constraint { Measure = measure };
		public static Constraint RelativeToView(View view, Func<RelativeLayout, View, double> measure) => new Constraint { Measure = p => measure(p, view) };
	}

	public struct FlexBasis
	{
		public FlexBasis(float length, bool isRelative = false) { Length = length; IsRelative = isRelative; IsAuto = false; }
		public float Length { get; }
		public bool IsRelative { get; }
		public bool IsAuto { get; private set; }
		public static FlexBasis Auto => new FlexBasis { IsAuto = true };
		public static implicit operator FlexBasis(float length) => new FlexBasis(length);
	}
	public class FlexLayout : Layout<View>
	{
		public static readonly BindableProperty DirectionProperty = BindableProperty.Create(nameof(Direction), typeof(FlexDirection), typeof(FlexLayout), FlexDirection.Row);
		public static readonly BindableProperty WrapProperty = BindableProperty.Create(nameof(Wrap), typeof(FlexWrap), typeof(FlexLayout), FlexWrap.NoWrap);
		public static readonly BindableProperty JustifyContentProperty = BindableProperty.Create(nameof(JustifyContent), typeof(FlexJustify), typeof(FlexLayout), FlexJustify.Start);
		public static readonly BindableProperty AlignItemsProperty = BindableProperty.Create(nameof(AlignItems), typeof(FlexAlignItems), typeof(FlexLayout), FlexAlignItems.Stretch);
		public static readonly BindableProperty AlignContentProperty = BindableProperty.Create(nameof(AlignContent), typeof(FlexAlignContent), typeof(FlexLayout), FlexAlignContent.Stretch);
		public static readonly BindableProperty BasisProperty = BindableProperty.CreateAttached("Basis", typeof(FlexBasis), typeof(FlexLayout), FlexBasis.Auto);
		public static readonly BindableProperty GrowProperty = BindableProperty.CreateAttached("Grow", typeof(float), typeof(FlexLayout), 0f);
		public FlexDirection Direction { get => (FlexDirection)GetValue(DirectionProperty); set => SetValue(DirectionProperty, value); }
		public FlexWrap Wrap { get => (FlexWrap)GetValue(WrapProperty); set => SetValue(WrapProperty, value); }
		public FlexJustify JustifyContent { get => (FlexJustify)GetValue(JustifyContentProperty); set => SetValue(JustifyContentProperty, value); }
		public FlexAlignItems AlignItems { get => (FlexAlignItems)GetValue(AlignItemsProperty); set => SetValue(AlignItemsProperty, value); }
		public FlexAlignContent AlignContent { get => (FlexAlignContent)GetValue(AlignContentProperty); set => SetValue(AlignContentProperty, value); }
		public static FlexBasis GetBasis(BindableObject bindable) => (FlexBasis)bindable.GetValue(BasisProperty);
		public static void SetBasis(BindableObject bindable, FlexBasis value) => bindable.SetValue(BasisProperty, value);
		public static float GetGrow(BindableObject bindable) => (float)bindable.GetValue(GrowProperty);
		public static void SetGrow(BindableObject bindable, float value) => bindable.SetValue(GrowProperty, value);
	}

	public class ScrolledEventArgs : EventArgs
	{
		public ScrolledEventArgs(double x, double y) { ScrollX = x; ScrollY = y; }
		public double ScrollX { get; }
		public double ScrollY { get; }
	}

	[ContentProperty("Content")]
	public class ScrollView : Layout
	{
		public static readonly BindableProperty ContentProperty = BindableProperty.Create(nameof(Content), typeof(View), typeof(ScrollView), null, propertyChanged: (b, o, n) => { var e = (Element)b; e.RemoveLogical(o as Element); e.AddLogical(n as Element); });
		public static readonly BindableProperty OrientationProperty = BindableProperty.Create(nameof(Orientation), typeof(ScrollOrientation), typeof(ScrollView), ScrollOrientation.Vertical);
		public static readonly BindableProperty ScrollXProperty = BindableProperty.Create(nameof(ScrollX), typeof(double), typeof(ScrollView), 0d);
		public static readonly BindableProperty ScrollYProperty = BindableProperty.Create(nameof(ScrollY), typeof(double), typeof(ScrollView), 0d);
		public static readonly BindableProperty VerticalScrollBarVisibilityProperty = BindableProperty.Create(nameof(VerticalScrollBarVisibility), typeof(ScrollBarVisibility), typeof(ScrollView), ScrollBarVisibility.Default);
		public static readonly BindableProperty HorizontalScrollBarVisibilityProperty = BindableProperty.Create(nameof(HorizontalScrollBarVisibility), typeof(ScrollBarVisibility), typeof(ScrollView), ScrollBarVisibility.Default);
		public View Content { get => (View)GetValue(ContentProperty); set => SetValue(ContentProperty, value); }
		public ScrollOrientation Orientation { get => (ScrollOrientation)GetValue(OrientationProperty); set => SetValue(OrientationProperty, value); }
		public double ScrollX => (double)GetValue(ScrollXProperty);
		public double ScrollY => (double)GetValue(ScrollYProperty);
		public ScrollBarVisibility VerticalScrollBarVisibility { get => (ScrollBarVisibility)GetValue(VerticalScrollBarVisibilityProperty); set => SetValue(VerticalScrollBarVisibilityProperty, value); }
		public ScrollBarVisibility HorizontalScrollBarVisibility { get => (ScrollBarVisibility)GetValue(HorizontalScrollBarVisibilityProperty); set => SetValue(HorizontalScrollBarVisibilityProperty, value); }
		public event EventHandler<ScrolledEventArgs> Scrolled;
		/// <summary>
		/// The animated argument is ignored in this stub. It stores the offsets, raises Scrolled at
		/// once and returns a finished task. In Xamarin.Forms the task completes only after the
		/// platform has scrolled.
		/// </summary>
		public Task ScrollToAsync(double x, double y, bool animated) { SetValue(ScrollXProperty, x); SetValue(ScrollYProperty, y); Scrolled?.Invoke(this, new ScrolledEventArgs(x, y)); return Task.CompletedTask; }
		/// <summary>
		/// This overload never moves the scroll position in this stub. It raises Scrolled with the
		/// current ScrollX and ScrollY and ignores both the element and the position. Xamarin.Forms
		/// scrolls until the element is shown at the requested position.
		/// </summary>
		public Task ScrollToAsync(Element element, ScrollToPosition position, bool animated) { Scrolled?.Invoke(this, new ScrolledEventArgs(ScrollX, ScrollY)); return Task.CompletedTask; }
	}

	public class Frame : ContentView
	{
		public static readonly BindableProperty BorderColorProperty = BindableProperty.Create(nameof(BorderColor), typeof(Color), typeof(Frame), Color.Default);
		public static readonly BindableProperty HasShadowProperty = BindableProperty.Create(nameof(HasShadow), typeof(bool), typeof(Frame), true);
		public static readonly BindableProperty CornerRadiusProperty = BindableProperty.Create(nameof(CornerRadius), typeof(float), typeof(Frame), -1f);
		public Color BorderColor { get => (Color)GetValue(BorderColorProperty); set => SetValue(BorderColorProperty, value); }
		public bool HasShadow { get => (bool)GetValue(HasShadowProperty); set => SetValue(HasShadowProperty, value); }
		public float CornerRadius { get => (float)GetValue(CornerRadiusProperty); set => SetValue(CornerRadiusProperty, value); }
		public Color OutlineColor { get => BorderColor; set => BorderColor = value; }
	}

	public class RefreshView : ContentView
	{
		public static readonly BindableProperty IsRefreshingProperty = BindableProperty.Create(nameof(IsRefreshing), typeof(bool), typeof(RefreshView), false, BindingMode.TwoWay, propertyChanged: (b, o, n) => ((RefreshView)b).OnIsRefreshing((bool)n));
		public static readonly BindableProperty CommandProperty = BindableProperty.Create(nameof(Command), typeof(System.Windows.Input.ICommand), typeof(RefreshView), null);
		public static readonly BindableProperty CommandParameterProperty = BindableProperty.Create(nameof(CommandParameter), typeof(object), typeof(RefreshView), null);
		public static readonly BindableProperty RefreshColorProperty = BindableProperty.Create(nameof(RefreshColor), typeof(Color), typeof(RefreshView), Color.Default);
		public bool IsRefreshing { get => (bool)GetValue(IsRefreshingProperty); set => SetValue(IsRefreshingProperty, value); }
		public System.Windows.Input.ICommand Command { get => (System.Windows.Input.ICommand)GetValue(CommandProperty); set => SetValue(CommandProperty, value); }
		public object CommandParameter { get => GetValue(CommandParameterProperty); set => SetValue(CommandParameterProperty, value); }
		public Color RefreshColor { get => (Color)GetValue(RefreshColorProperty); set => SetValue(RefreshColorProperty, value); }
		public event EventHandler Refreshing;
		// as Forms does: a refresh view turned off stops refreshing
		protected override void OnPropertyChanged(string propertyName = null)
		{
			base.OnPropertyChanged(propertyName);
			if (propertyName == IsEnabledProperty.PropertyName && !IsEnabled) IsRefreshing = false;
		}
		void OnIsRefreshing(bool on)
		{
			if (!on) return;
			Refreshing?.Invoke(this, EventArgs.Empty);
			if (Command != null && Command.CanExecute(CommandParameter)) Command.Execute(CommandParameter);
		}
	}
}

namespace Xamarin.Forms.Internals
{
	public interface INameScope
	{
		object FindByName(string name);
		void RegisterName(string name, object scopedElement);
		void UnregisterName(string name);
	}

	// The names of one XAML document (or template instance); FindByName looks in the nearest one up the tree.
	public class NameScope : INameScope
	{
		public static readonly BindableProperty NameScopeProperty = BindableProperty.CreateAttached("NameScope", typeof(INameScope), typeof(NameScope), null);
		internal readonly Dictionary<string, object> Names;
		public NameScope() : this(new Dictionary<string, object>()) { }
		internal NameScope(Dictionary<string, object> names) { Names = names; }
		public object FindByName(string name) => Names.TryGetValue(name, out var o) ? o : null;
		public void RegisterName(string name, object scopedElement)
		{
			if (Names.ContainsKey(name)) throw new ArgumentException($"An element with the name \"{name}\" already exists in this NameScope");
			Names[name] = scopedElement;
		}
		public void UnregisterName(string name) => Names.Remove(name);
		public static INameScope GetNameScope(BindableObject bindable) => (INameScope)bindable.GetValue(NameScopeProperty);
		public static void SetNameScope(BindableObject bindable, INameScope value) => bindable.SetValue(NameScopeProperty, value);
	}
}
