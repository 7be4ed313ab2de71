// Stand-in for Xamarin.Forms item views: CollectionView, BindableLayout (templates realised per item).
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Linq;
using System.Windows.Input;

namespace Xamarin.Forms
{
	public interface IItemsLayout { }
	public abstract class ItemsLayout : BindableObject, IItemsLayout
	{
		protected ItemsLayout(ItemsLayoutOrientation orientation) { Orientation = orientation; }
		public ItemsLayoutOrientation Orientation { get; private set; }
	}
	public class LinearItemsLayout : ItemsLayout
	{
		public LinearItemsLayout(ItemsLayoutOrientation orientation) : base(orientation) { }
		public static readonly IItemsLayout Vertical = new LinearItemsLayout(ItemsLayoutOrientation.Vertical);
		public static readonly IItemsLayout Horizontal = new LinearItemsLayout(ItemsLayoutOrientation.Horizontal);
		/// <summary>
		/// Both carousel layouts here are plain linear layouts with no snap settings, unlike
		/// Xamarin.Forms, where they snap each item to the centre.
		/// </summary>
		public static readonly IItemsLayout CarouselVertical = new LinearItemsLayout(ItemsLayoutOrientation.Vertical);
		public static readonly IItemsLayout CarouselDefault = new LinearItemsLayout(ItemsLayoutOrientation.Horizontal);
		public double ItemSpacing { get; set; }
	}
	public class GridItemsLayout : ItemsLayout
	{
		public GridItemsLayout() : base(ItemsLayoutOrientation.Vertical) { }
		public GridItemsLayout(ItemsLayoutOrientation orientation) : base(orientation) { }
		public GridItemsLayout(int span, ItemsLayoutOrientation orientation) : base(orientation) { Span = span; }
		/// <summary>
		/// Span has no range check here, so zero or a negative number is kept, unlike
		/// Xamarin.Forms, which rejects a span below one.
		/// </summary>
		public int Span { get; set; } = 1;
		public double VerticalItemSpacing { get; set; }
		public double HorizontalItemSpacing { get; set; }
	}

	public class SelectionChangedEventArgs : EventArgs
	{
		public SelectionChangedEventArgs(object previousSelection, object currentSelection)
			: this(previousSelection == null ? new List<object>() : new List<object> { previousSelection }, currentSelection == null ? new List<object>() : new List<object> { currentSelection }) { }
		public SelectionChangedEventArgs(IList<object> previousSelection, IList<object> currentSelection) { PreviousSelection = previousSelection.ToList(); CurrentSelection = currentSelection.ToList(); }
		public IReadOnlyList<object> PreviousSelection { get; }
		public IReadOnlyList<object> CurrentSelection { get; }
	}
	public class ItemsViewScrolledEventArgs : EventArgs
	{
		public double HorizontalDelta { get; set; }
		public double VerticalDelta { get; set; }
		public double HorizontalOffset { get; set; }
		public double VerticalOffset { get; set; }
		public int FirstVisibleItemIndex { get; set; }
		public int CenterItemIndex { get; set; }
		public int LastVisibleItemIndex { get; set; }
	}
	public class ScrollToRequestEventArgs : EventArgs { public int Index { get; set; } public object Item { get; set; } public ScrollToPosition ScrollToPosition { get; set; } public bool IsAnimated { get; set; } }

	// One realised row: the item and the view its template made for it.
	public sealed class RealizedItem
	{
		public object Item { get; internal set; }
		public object Group { get; internal set; }
		public View View { get; internal set; }
		public bool IsHeader { get; internal set; }
	}

	public abstract class ItemsView : View
	{
		public static readonly BindableProperty ItemsSourceProperty = BindableProperty.Create(nameof(ItemsSource), typeof(IEnumerable), typeof(ItemsView), null, propertyChanged: (b, o, n) => ((ItemsView)b).SourceChanged((IEnumerable)o, (IEnumerable)n));
		public static readonly BindableProperty ItemTemplateProperty = BindableProperty.Create(nameof(ItemTemplate), typeof(DataTemplate), typeof(ItemsView), null, propertyChanged: (b, o, n) => ((ItemsView)b).Invalidate());
		public static readonly BindableProperty EmptyViewProperty = BindableProperty.Create(nameof(EmptyView), typeof(object), typeof(ItemsView), null, propertyChanged: (b, o, n) => ((ItemsView)b).Swap(o, n));
		public static readonly BindableProperty EmptyViewTemplateProperty = BindableProperty.Create(nameof(EmptyViewTemplate), typeof(DataTemplate), typeof(ItemsView), null);
		public static readonly BindableProperty RemainingItemsThresholdProperty = BindableProperty.Create(nameof(RemainingItemsThreshold), typeof(int), typeof(ItemsView), -1);
		public static readonly BindableProperty RemainingItemsThresholdReachedCommandProperty = BindableProperty.Create(nameof(RemainingItemsThresholdReachedCommand), typeof(ICommand), typeof(ItemsView), null);
		public static readonly BindableProperty RemainingItemsThresholdReachedCommandParameterProperty = BindableProperty.Create(nameof(RemainingItemsThresholdReachedCommandParameter), typeof(object), typeof(ItemsView), null);
		public static readonly BindableProperty HorizontalScrollBarVisibilityProperty = BindableProperty.Create(nameof(HorizontalScrollBarVisibility), typeof(ScrollBarVisibility), typeof(ItemsView), ScrollBarVisibility.Default);
		public static readonly BindableProperty VerticalScrollBarVisibilityProperty = BindableProperty.Create(nameof(VerticalScrollBarVisibility), typeof(ScrollBarVisibility), typeof(ItemsView), ScrollBarVisibility.Default);
		public IEnumerable ItemsSource { get => (IEnumerable)GetValue(ItemsSourceProperty); set => SetValue(ItemsSourceProperty, value); }
		public DataTemplate ItemTemplate { get => (DataTemplate)GetValue(ItemTemplateProperty); set => SetValue(ItemTemplateProperty, value); }
		public object EmptyView { get => GetValue(EmptyViewProperty); set => SetValue(EmptyViewProperty, value); }
		public DataTemplate EmptyViewTemplate { get => (DataTemplate)GetValue(EmptyViewTemplateProperty); set => SetValue(EmptyViewTemplateProperty, value); }
		public int RemainingItemsThreshold { get => (int)GetValue(RemainingItemsThresholdProperty); set => SetValue(RemainingItemsThresholdProperty, value); }
		public ICommand RemainingItemsThresholdReachedCommand { get => (ICommand)GetValue(RemainingItemsThresholdReachedCommandProperty); set => SetValue(RemainingItemsThresholdReachedCommandProperty, value); }
		public object RemainingItemsThresholdReachedCommandParameter { get => GetValue(RemainingItemsThresholdReachedCommandParameterProperty); set => SetValue(RemainingItemsThresholdReachedCommandParameterProperty, value); }
		public ScrollBarVisibility HorizontalScrollBarVisibility { get => (ScrollBarVisibility)GetValue(HorizontalScrollBarVisibilityProperty); set => SetValue(HorizontalScrollBarVisibilityProperty, value); }
		public ScrollBarVisibility VerticalScrollBarVisibility { get => (ScrollBarVisibility)GetValue(VerticalScrollBarVisibilityProperty); set => SetValue(VerticalScrollBarVisibilityProperty, value); }
		public ItemsUpdatingScrollMode ItemsUpdatingScrollMode { get; set; }
		public event EventHandler<ItemsViewScrolledEventArgs> Scrolled;
		public event EventHandler<ScrollToRequestEventArgs> ScrollToRequested;
		public event EventHandler RemainingItemsThresholdReached;
		/// <summary>
		/// The group index is dropped, so the request carries only the item index, unlike
		/// Xamarin.Forms, which passes the group index on in the request.
		/// </summary>
		public void ScrollTo(int index, int groupIndex = -1, ScrollToPosition position = ScrollToPosition.MakeVisible, bool animate = true) => ScrollToRequested?.Invoke(this, new ScrollToRequestEventArgs { Index = index, ScrollToPosition = position, IsAnimated = animate });
		/// <summary>
		/// The group argument is dropped here as well, unlike Xamarin.Forms, which passes it on
		/// with the item.
		/// </summary>
		public void ScrollTo(object item, object group = null, ScrollToPosition position = ScrollToPosition.MakeVisible, bool animate = true) => ScrollToRequested?.Invoke(this, new ScrollToRequestEventArgs { Item = item, ScrollToPosition = position, IsAnimated = animate });
		public void SendRemainingItemsThresholdReached() { RemainingItemsThresholdReached?.Invoke(this, EventArgs.Empty); if (RemainingItemsThresholdReachedCommand?.CanExecute(RemainingItemsThresholdReachedCommandParameter) == true) RemainingItemsThresholdReachedCommand.Execute(RemainingItemsThresholdReachedCommandParameter); }
		public void SendScrolled(ItemsViewScrolledEventArgs e) => Scrolled?.Invoke(this, e);

		internal void Swap(object o, object n) { RemoveLogical(o as Element); AddLogical(n as Element); }
		readonly ItemRealizer realizer;
		protected ItemsView() { realizer = new ItemRealizer(this, () => ItemTemplate); }
		void SourceChanged(IEnumerable o, IEnumerable n) => realizer.SourceChanged(o, n);
		internal void Invalidate() => realizer.Invalidate();
		internal virtual bool Grouped => false;
		internal virtual DataTemplate GroupHeader => null;
		// The rows as realised now (each item's template made into a view, bound to the item).
		public IReadOnlyList<RealizedItem> RealizedItems() => realizer.Realize(ItemsSource, Grouped, GroupHeader);
	}

	// Realises a template per item, keeps the views of items still present.
	internal sealed class ItemRealizer
	{
		readonly Element owner;
		readonly Func<DataTemplate> template;
		Dictionary<object, View> cache = new Dictionary<object, View>(new RefEq());
		List<RealizedItem> last;
		public ItemRealizer(Element owner, Func<DataTemplate> template) { this.owner = owner; this.template = template; }
		sealed class RefEq : IEqualityComparer<object> { public new bool Equals(object a, object b) => ReferenceEquals(a, b) || (a != null && a.GetType().IsValueType && a.Equals(b)) || (a is string s && s.Equals(b)); public int GetHashCode(object o) => o is string || (o != null && o.GetType().IsValueType) ? o.GetHashCode() : System.Runtime.CompilerServices.RuntimeHelpers.GetHashCode(o); }

		public void SourceChanged(IEnumerable o, IEnumerable n)
		{
			if (o is INotifyCollectionChanged oc) oc.CollectionChanged -= Changed;
			if (n is INotifyCollectionChanged nc) nc.CollectionChanged += Changed;
			Invalidate();
		}
		void Changed(object s, NotifyCollectionChangedEventArgs e) => last = null;
		public void Invalidate()
		{
			foreach (var v in cache.Values) owner.RemoveLogical(v);
			cache = new Dictionary<object, View>(new RefEq());
			last = null;
		}
		public IReadOnlyList<RealizedItem> Realize(IEnumerable source, bool grouped, DataTemplate groupHeader)
		{
			var res = new List<RealizedItem>();
			if (source == null) return res;
			var fresh = new Dictionary<object, View>(new RefEq());
			var items = source.Cast<object>().ToList();
			foreach (var it in items)
			{
				if (grouped && it is IEnumerable g && !(it is string))
				{
					if (groupHeader != null) res.Add(new RealizedItem { Item = it, Group = it, IsHeader = true, View = Make(it, groupHeader, fresh) });
					foreach (var sub in g) res.Add(new RealizedItem { Item = sub, Group = it, View = Make(sub, template(), fresh) });
				}
				else res.Add(new RealizedItem { Item = it, View = Make(it, template(), fresh) });
			}
			foreach (var kv in cache) if (!fresh.ContainsKey(kv.Key)) owner.RemoveLogical(kv.Value);
			cache = fresh;
			last = res;
			return res;
		}
		View Make(object item, DataTemplate t, Dictionary<object, View> fresh)
		{
			if (item == null) return null;
			if (cache.TryGetValue(item, out var v) && !fresh.ContainsKey(item)) { fresh[item] = v; return v; }
			if (t == null) v = new Label { Text = item.ToString() };
			else
			{
				var content = t.SelectDataTemplate(item, owner)?.CreateContent();
				v = content as View;
			}
			if (v == null) return null;
			v.BindingContext = item;
			if (v.Parent == null) owner.AddLogical(v);
			if (!fresh.ContainsKey(item)) fresh[item] = v;
			return v;
		}
	}

	public abstract class StructuredItemsView : ItemsView
	{
		public static readonly BindableProperty HeaderProperty = BindableProperty.Create(nameof(Header), typeof(object), typeof(StructuredItemsView), null, propertyChanged: (b, o, n) => ((ItemsView)b).Swap(o, n));
		public static readonly BindableProperty FooterProperty = BindableProperty.Create(nameof(Footer), typeof(object), typeof(StructuredItemsView), null, propertyChanged: (b, o, n) => ((ItemsView)b).Swap(o, n));
		public static readonly BindableProperty HeaderTemplateProperty = BindableProperty.Create(nameof(HeaderTemplate), typeof(DataTemplate), typeof(StructuredItemsView), null);
		public static readonly BindableProperty FooterTemplateProperty = BindableProperty.Create(nameof(FooterTemplate), typeof(DataTemplate), typeof(StructuredItemsView), null);
		public static readonly BindableProperty ItemsLayoutProperty = BindableProperty.Create(nameof(ItemsLayout), typeof(IItemsLayout), typeof(StructuredItemsView), LinearItemsLayout.Vertical);
		public object Header { get => GetValue(HeaderProperty); set => SetValue(HeaderProperty, value); }
		public object Footer { get => GetValue(FooterProperty); set => SetValue(FooterProperty, value); }
		public DataTemplate HeaderTemplate { get => (DataTemplate)GetValue(HeaderTemplateProperty); set => SetValue(HeaderTemplateProperty, value); }
		public DataTemplate FooterTemplate { get => (DataTemplate)GetValue(FooterTemplateProperty); set => SetValue(FooterTemplateProperty, value); }
		public IItemsLayout ItemsLayout { get => (IItemsLayout)GetValue(ItemsLayoutProperty); set => SetValue(ItemsLayoutProperty, value); }
		public ItemSizingStrategy ItemSizingStrategy { get; set; }
	}

	public class SelectableItemsView : StructuredItemsView
	{
		public static readonly BindableProperty SelectionModeProperty = BindableProperty.Create(nameof(SelectionMode), typeof(SelectionMode), typeof(SelectableItemsView), SelectionMode.None);
		public static readonly BindableProperty SelectedItemProperty = BindableProperty.Create(nameof(SelectedItem), typeof(object), typeof(SelectableItemsView), null, BindingMode.TwoWay, propertyChanged: (b, o, n) => ((SelectableItemsView)b).OnSelected(o, n));
		public static readonly BindableProperty SelectedItemsProperty = BindableProperty.Create(nameof(SelectedItems), typeof(IList<object>), typeof(SelectableItemsView), null, BindingMode.OneTime, coerceValue: (b, v) => v ?? new List<object>(), defaultValueCreator: b => new List<object>());
		public static readonly BindableProperty SelectionChangedCommandProperty = BindableProperty.Create(nameof(SelectionChangedCommand), typeof(ICommand), typeof(SelectableItemsView), null);
		public static readonly BindableProperty SelectionChangedCommandParameterProperty = BindableProperty.Create(nameof(SelectionChangedCommandParameter), typeof(object), typeof(SelectableItemsView), null);
		public SelectionMode SelectionMode { get => (SelectionMode)GetValue(SelectionModeProperty); set => SetValue(SelectionModeProperty, value); }
		public object SelectedItem { get => GetValue(SelectedItemProperty); set => SetValue(SelectedItemProperty, value); }
		public IList<object> SelectedItems { get => (IList<object>)GetValue(SelectedItemsProperty); set => SetValue(SelectedItemsProperty, value); }
		public ICommand SelectionChangedCommand { get => (ICommand)GetValue(SelectionChangedCommandProperty); set => SetValue(SelectionChangedCommandProperty, value); }
		public object SelectionChangedCommandParameter { get => GetValue(SelectionChangedCommandParameterProperty); set => SetValue(SelectionChangedCommandParameterProperty, value); }
		public event EventHandler<SelectionChangedEventArgs> SelectionChanged;
		void OnSelected(object o, object n)
		{
			SelectionChanged?.Invoke(this, new SelectionChangedEventArgs(o, n));
			if (SelectionChangedCommand?.CanExecute(SelectionChangedCommandParameter) == true) SelectionChangedCommand.Execute(SelectionChangedCommandParameter);
		}
		// A tap on a row: selects it per SelectionMode.
		public void SelectItem(object item)
		{
			if (SelectionMode == SelectionMode.Multiple)
			{
				var prev = SelectedItems.ToList();
				if (SelectedItems.Contains(item)) SelectedItems.Remove(item); else SelectedItems.Add(item);
				SelectionChanged?.Invoke(this, new SelectionChangedEventArgs(prev, SelectedItems.ToList()));
				if (SelectionChangedCommand?.CanExecute(SelectionChangedCommandParameter) == true) SelectionChangedCommand.Execute(SelectionChangedCommandParameter);
			}
			else if (SelectionMode == SelectionMode.Single) SelectedItem = item;
		}
	}

	public class GroupableItemsView : SelectableItemsView
	{
		public static readonly BindableProperty IsGroupedProperty = BindableProperty.Create(nameof(IsGrouped), typeof(bool), typeof(GroupableItemsView), false, propertyChanged: (b, o, n) => ((ItemsView)b).Invalidate());
		public static readonly BindableProperty GroupHeaderTemplateProperty = BindableProperty.Create(nameof(GroupHeaderTemplate), typeof(DataTemplate), typeof(GroupableItemsView), null);
		public static readonly BindableProperty GroupFooterTemplateProperty = BindableProperty.Create(nameof(GroupFooterTemplate), typeof(DataTemplate), typeof(GroupableItemsView), null);
		public bool IsGrouped { get => (bool)GetValue(IsGroupedProperty); set => SetValue(IsGroupedProperty, value); }
		public DataTemplate GroupHeaderTemplate { get => (DataTemplate)GetValue(GroupHeaderTemplateProperty); set => SetValue(GroupHeaderTemplateProperty, value); }
		/// <summary>
		/// This template is only stored: RealizedItems makes group header rows but no footer rows,
		/// unlike Xamarin.Forms, which shows a footer after each group.
		/// </summary>
		public DataTemplate GroupFooterTemplate { get => (DataTemplate)GetValue(GroupFooterTemplateProperty); set => SetValue(GroupFooterTemplateProperty, value); }
		internal override bool Grouped => IsGrouped;
		internal override DataTemplate GroupHeader => GroupHeaderTemplate;
	}

	public class CollectionView : GroupableItemsView { }

	public static class BindableLayout
	{
		public static readonly BindableProperty ItemsSourceProperty = BindableProperty.CreateAttached("ItemsSource", typeof(IEnumerable), typeof(Layout<View>), null, propertyChanged: (b, o, n) => Rebuild(b, (IEnumerable)o, (IEnumerable)n));
		public static readonly BindableProperty ItemTemplateProperty = BindableProperty.CreateAttached("ItemTemplate", typeof(DataTemplate), typeof(Layout<View>), null, propertyChanged: (b, o, n) => Fill(b));
		public static readonly BindableProperty ItemTemplateSelectorProperty = BindableProperty.CreateAttached("ItemTemplateSelector", typeof(DataTemplateSelector), typeof(Layout<View>), null, propertyChanged: (b, o, n) => Fill(b));
		public static readonly BindableProperty EmptyViewProperty = BindableProperty.CreateAttached("EmptyView", typeof(object), typeof(Layout<View>), null, propertyChanged: (b, o, n) => Fill(b));
		/// <summary>
		/// Fill never reads this template, so an empty source shows only EmptyView or nothing,
		/// unlike Xamarin.Forms, which builds the empty view from this template when it is set.
		/// </summary>
		public static readonly BindableProperty EmptyViewTemplateProperty = BindableProperty.CreateAttached("EmptyViewTemplate", typeof(DataTemplate), typeof(Layout<View>), null);
		static readonly System.Runtime.CompilerServices.ConditionalWeakTable<BindableObject, NotifyCollectionChangedEventHandler> handlers = new System.Runtime.CompilerServices.ConditionalWeakTable<BindableObject, NotifyCollectionChangedEventHandler>();

		public static IEnumerable GetItemsSource(BindableObject b) => (IEnumerable)b.GetValue(ItemsSourceProperty);
		public static void SetItemsSource(BindableObject b, IEnumerable value) => b.SetValue(ItemsSourceProperty, value);
		public static DataTemplate GetItemTemplate(BindableObject b) => (DataTemplate)b.GetValue(ItemTemplateProperty);
		public static void SetItemTemplate(BindableObject b, DataTemplate value) => b.SetValue(ItemTemplateProperty, value);
		public static DataTemplateSelector GetItemTemplateSelector(BindableObject b) => (DataTemplateSelector)b.GetValue(ItemTemplateSelectorProperty);
		public static void SetItemTemplateSelector(BindableObject b, DataTemplateSelector value) => b.SetValue(ItemTemplateSelectorProperty, value);
		public static object GetEmptyView(BindableObject b) => b.GetValue(EmptyViewProperty);
		public static void SetEmptyView(BindableObject b, object value) => b.SetValue(EmptyViewProperty, value);

		static void Rebuild(BindableObject b, IEnumerable o, IEnumerable n)
		{
			if (o is INotifyCollectionChanged oc && handlers.TryGetValue(b, out var h)) oc.CollectionChanged -= h;
			if (n is INotifyCollectionChanged nc)
			{
				var wr = new WeakReference(b);
				// Any change to the collection clears and rebuilds every child through Fill, so
				// all item views are made anew, unlike Xamarin.Forms, which adds, removes or moves
				// only the children that the change names.
				NotifyCollectionChangedEventHandler nh = (s, e) => { if (wr.Target is BindableObject t) Device.InvokeOnBinding(() => Fill(t)); };
				handlers.Remove(b); handlers.Add(b, nh);
				nc.CollectionChanged += nh;
			}
			Fill(b);
		}
		static void Fill(BindableObject b)
		{
			if (!(b is Layout<View> layout)) return;
			var src = GetItemsSource(b);
			if (src == null && !b.IsSet(ItemsSourceProperty)) return;
			layout.Children.Clear();
			var t = (DataTemplate)GetItemTemplateSelector(b) ?? GetItemTemplate(b);
			bool any = false;
			if (src != null)
				foreach (var item in src)
				{
					any = true;
					View v = t == null ? new Label { Text = item?.ToString() } : t.SelectDataTemplate(item, b)?.CreateContent() as View;
					if (v == null) continue;
					v.BindingContext = item;
					layout.Children.Add(v);
				}
			if (!any && GetEmptyView(b) is object ev) layout.Children.Add(ev as View ?? new Label { Text = ev.ToString() });
		}
	}
}
