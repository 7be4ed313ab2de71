// Stand-in for Xamarin.Forms animations (complete at once), Xamarin.Forms.Maps and PlatformConfiguration.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;

namespace Xamarin.Forms
{
	/// <summary>
	/// Animations here finish before the call returns: Commit, the Animate extensions and the
	/// ViewExtensions helpers set the end value at once and run their completion callbacks, whereas
	/// Xamarin.Forms steps values over the given length on a timer. The Map members that a platform
	/// renderer would drive only record calls: MoveToRegion stores the region and SendMapClicked or
	/// SendMarkerClick raise their events. When a Map subclass has a writable Action property named
	/// UpdatePins, the Map constructor sets it to a delegate that rebuilds Markers from each pin's
	/// subclass-declared properties.
	/// </summary>
	public interface IAnimatable { void BatchBegin(); void BatchCommit(); }

	// Animations jump to their end value at once and report completion.
	public class Animation : System.Collections.IEnumerable
	{
		readonly Action<double> step;
		readonly double start, end;
		readonly Action finished;
		readonly List<Animation> children = new List<Animation>();
		public Animation() { }
		public Animation(Action<double> callback, double start = 0, double end = 1, Easing easing = null, Action finished = null) { step = callback; this.start = start; this.end = end; this.finished = finished; }
		/// <summary>
		/// The beginAt and finishAt arguments here and in Insert and WithConcurrent are dropped, so
		/// every child gets the parent's whole progress range, unlike Xamarin.Forms, where a child
		/// animates only inside its own sub-range.
		/// </summary>
		public void Add(double beginAt, double finishAt, Animation animation) => children.Add(animation);
		public Animation Insert(double beginAt, double finishAt, Animation animation) { children.Add(animation); return this; }
		public Animation WithConcurrent(Animation animation, double beginAt = 0, double finishAt = 1) { children.Add(animation); return this; }
		public Animation WithConcurrent(Action<double> callback, double start = 0, double end = 1, Easing easing = null, double beginAt = 0, double finishAt = 1) { children.Add(new Animation(callback, start, end)); return this; }
		public Action<double> GetCallback() => v => { step?.Invoke(start + (end - start) * v); foreach (var c in children) c.GetCallback()(v); };
		internal void RunToEnd() { step?.Invoke(end); foreach (var c in children) c.RunToEnd(); finished?.Invoke(); }
		/// <summary>
		/// rate, length, easing and repeat are ignored here, so a repeat callback is never asked
		/// and nothing restarts, unlike Xamarin.Forms, which asks repeat at the end and runs again
		/// while it returns true.
		/// </summary>
		public void Commit(IAnimatable owner, string name, uint rate = 16, uint length = 250, Easing easing = null, Action<double, bool> finished = null, Func<bool> repeat = null)
		{
			RunToEnd();
			finished?.Invoke(end, false);
		}
		public System.Collections.IEnumerator GetEnumerator() => children.GetEnumerator();
	}

	public static class AnimationExtensions
	{
		public static void Animate(this IAnimatable self, string name, Animation animation, uint rate = 16, uint length = 250, Easing easing = null, Action<double, bool> finished = null, Func<bool> repeat = null) => animation.Commit(self, name, rate, length, easing, finished, repeat);
		public static void Animate(this IAnimatable self, string name, Action<double> callback, double start, double end, uint rate = 16, uint length = 250, Easing easing = null, Action<double, bool> finished = null, Func<bool> repeat = null) => new Animation(callback, start, end).Commit(self, name, rate, length, easing, finished, repeat);
		public static void Animate(this IAnimatable self, string name, Action<double> callback, uint rate = 16, uint length = 250, Easing easing = null, Action<double, bool> finished = null, Func<bool> repeat = null) => new Animation(callback).Commit(self, name, rate, length, easing, finished, repeat);
		public static bool AbortAnimation(this IAnimatable self, string handle) => false;
		public static bool AnimationIsRunning(this IAnimatable self, string handle) => false;
	}

	public static class ViewExtensions
	{
		static Task<bool> Done() => Task.FromResult(false);
		public static Task<bool> FadeTo(this VisualElement view, double opacity, uint length = 250, Easing easing = null) { view.Opacity = opacity; return Done(); }
		public static Task<bool> ScaleTo(this VisualElement view, double scale, uint length = 250, Easing easing = null) { view.Scale = scale; return Done(); }
		public static Task<bool> ScaleXTo(this VisualElement view, double scale, uint length = 250, Easing easing = null) { view.ScaleX = scale; return Done(); }
		public static Task<bool> ScaleYTo(this VisualElement view, double scale, uint length = 250, Easing easing = null) { view.ScaleY = scale; return Done(); }
		public static Task<bool> RelScaleTo(this VisualElement view, double dscale, uint length = 250, Easing easing = null) { view.Scale += dscale; return Done(); }
		public static Task<bool> TranslateTo(this VisualElement view, double x, double y, uint length = 250, Easing easing = null) { view.TranslationX = x; view.TranslationY = y; return Done(); }
		public static Task<bool> RotateTo(this VisualElement view, double rotation, uint length = 250, Easing easing = null) { view.Rotation = rotation; return Done(); }
		public static Task<bool> RelRotateTo(this VisualElement view, double drotation, uint length = 250, Easing easing = null) { view.Rotation += drotation; return Done(); }
		public static Task<bool> RotateXTo(this VisualElement view, double rotation, uint length = 250, Easing easing = null) { view.RotationX = rotation; return Done(); }
		public static Task<bool> RotateYTo(this VisualElement view, double rotation, uint length = 250, Easing easing = null) { view.RotationY = rotation; return Done(); }
		public static Task<bool> LayoutTo(this VisualElement view, Rectangle bounds, uint length = 250, Easing easing = null) { view.Layout(bounds); return Done(); }
		public static void CancelAnimations(this VisualElement view) { }
	}

}

namespace Xamarin.Forms.Maps
{
	public struct Position
	{
		public Position(double latitude, double longitude) { Latitude = Math.Min(Math.Max(latitude, -90.0), 90.0); Longitude = Math.Min(Math.Max(longitude, -180.0), 180.0); }
		public double Latitude { get; }
		public double Longitude { get; }
		public override string ToString() => $"{Latitude:0.#####},{Longitude:0.#####}";
	}
	public struct Distance
	{
		public Distance(double meters) { Meters = meters; }
		public double Meters { get; }
		public double Kilometers => Meters / 1000;
		public static Distance FromMeters(double meters) => new Distance(meters);
		public static Distance FromKilometers(double kilometers) => new Distance(kilometers * 1000);
		public static Distance FromMiles(double miles) => new Distance(miles * 1609.344);
	}
	public sealed class MapSpan
	{
		public MapSpan(Position center, double latitudeDegrees, double longitudeDegrees) { Center = center; LatitudeDegrees = latitudeDegrees; LongitudeDegrees = longitudeDegrees; }
		public Position Center { get; }
		public double LatitudeDegrees { get; }
		public double LongitudeDegrees { get; }
		public Distance Radius => new Distance(LatitudeDegrees * 111320 / 2);
		public static MapSpan FromCenterAndRadius(Position center, Distance radius) { var d = radius.Meters * 2 / 111320; return new MapSpan(center, d, d); }
	}
	public enum MapType { Street, Satellite, Hybrid }
	public enum PinType { Generic, Place, SavedPin, SearchResult }
	public class PinClickedEventArgs : EventArgs { public bool HideInfoWindow { get; set; } }
	public class MapClickedEventArgs : EventArgs { public MapClickedEventArgs(Position position) { Position = position; } public Position Position { get; } }
	public class Pin : Element
	{
		public static readonly BindableProperty LabelProperty = BindableProperty.Create(nameof(Label), typeof(string), typeof(Pin), null);
		public static readonly BindableProperty AddressProperty = BindableProperty.Create(nameof(Address), typeof(string), typeof(Pin), null);
		public static readonly BindableProperty PositionProperty = BindableProperty.Create(nameof(Position), typeof(Position), typeof(Pin), default(Position));
		public static readonly BindableProperty TypeProperty = BindableProperty.Create(nameof(Type), typeof(PinType), typeof(Pin), PinType.Generic);
		public string Label { get => (string)GetValue(LabelProperty); set => SetValue(LabelProperty, value); }
		public string Address { get => (string)GetValue(AddressProperty); set => SetValue(AddressProperty, value); }
		public Position Position { get => (Position)GetValue(PositionProperty); set => SetValue(PositionProperty, value); }
		public PinType Type { get => (PinType)GetValue(TypeProperty); set => SetValue(TypeProperty, value); }
		public object MarkerId { get; set; }
		public event EventHandler<PinClickedEventArgs> MarkerClicked;
		public event EventHandler<PinClickedEventArgs> InfoWindowClicked;
		public bool SendMarkerClick() { var a = new PinClickedEventArgs(); MarkerClicked?.Invoke(this, a); return a.HideInfoWindow; }
		public bool SendInfoWindowClick() { var a = new PinClickedEventArgs(); InfoWindowClicked?.Invoke(this, a); return a.HideInfoWindow; }
	}
	public class MapElement : Element { }
	public class Map : View
	{
		public static readonly BindableProperty MapTypeProperty = BindableProperty.Create(nameof(MapType), typeof(MapType), typeof(Map), MapType.Street);
		public static readonly BindableProperty IsShowingUserProperty = BindableProperty.Create(nameof(IsShowingUser), typeof(bool), typeof(Map), false);
		public static readonly BindableProperty HasScrollEnabledProperty = BindableProperty.Create(nameof(HasScrollEnabled), typeof(bool), typeof(Map), true);
		public static readonly BindableProperty HasZoomEnabledProperty = BindableProperty.Create(nameof(HasZoomEnabled), typeof(bool), typeof(Map), true);
		public static readonly BindableProperty ItemsSourceProperty = BindableProperty.Create(nameof(ItemsSource), typeof(System.Collections.IEnumerable), typeof(Map), null);
		public static readonly BindableProperty ItemTemplateProperty = BindableProperty.Create(nameof(ItemTemplate), typeof(DataTemplate), typeof(Map), null);
		public Map() { var pins = new ObservableCollection<Pin>(); pins.CollectionChanged += (s, e) => { if (e.NewItems != null) foreach (Pin p in e.NewItems) AddLogical(p); if (e.OldItems != null) foreach (Pin p in e.OldItems) RemoveLogical(p); }; Pins = pins; JoinCustomRenderer(); }
		// The custom renderer's part: a map type with an `Action UpdatePins` gets it joined to a redraw of the markers,
		// each showing its pin type's own fields (as the custom info window does).
		internal readonly Dictionary<Pin, string> Markers = new Dictionary<Pin, string>();
		void JoinCustomRenderer()
		{
			var update = GetType().GetProperty("UpdatePins");
			if (update?.PropertyType != typeof(Action) || !update.CanWrite) return;
			update.SetValue(this, (Action)(() =>
			{
				Markers.Clear();
				// Each Markers value lists only the properties declared by Pin subclasses, as
				// name=value pairs joined by spaces, so a plain Pin gets an empty string.
				foreach (var p in Pins)
					Markers[p] = string.Join(" ", p.GetType().GetProperties().Where(f => f.DeclaringType != typeof(Pin) && typeof(Pin).IsAssignableFrom(f.DeclaringType)).Select(f => f.Name + "=" + f.GetValue(p)));
			}));
		}
		public Map(MapSpan region) : this() { LastMoveToRegion = region; }
		public IList<Pin> Pins { get; }
		public IList<MapElement> MapElements { get; } = new ObservableCollection<MapElement>();
		public MapType MapType { get => (MapType)GetValue(MapTypeProperty); set => SetValue(MapTypeProperty, value); }
		public bool IsShowingUser { get => (bool)GetValue(IsShowingUserProperty); set => SetValue(IsShowingUserProperty, value); }
		public bool HasScrollEnabled { get => (bool)GetValue(HasScrollEnabledProperty); set => SetValue(HasScrollEnabledProperty, value); }
		public bool HasZoomEnabled { get => (bool)GetValue(HasZoomEnabledProperty); set => SetValue(HasZoomEnabledProperty, value); }
		/// <summary>
		/// Setting ItemsSource or ItemTemplate creates no pins in this stub, unlike
		/// Xamarin.Forms.Maps, which fills Pins from the items through the template.
		/// </summary>
		public System.Collections.IEnumerable ItemsSource { get => (System.Collections.IEnumerable)GetValue(ItemsSourceProperty); set => SetValue(ItemsSourceProperty, value); }
		public DataTemplate ItemTemplate { get => (DataTemplate)GetValue(ItemTemplateProperty); set => SetValue(ItemTemplateProperty, value); }
		public MapSpan LastMoveToRegion { get; private set; }
		/// <summary>
		/// VisibleRegion here only echoes the region last given to MoveToRegion or the constructor,
		/// unlike Xamarin.Forms.Maps, where the platform renderer sets it after the map moves.
		/// </summary>
		public MapSpan VisibleRegion => LastMoveToRegion;
		public event EventHandler<MapClickedEventArgs> MapClicked;
		public void MoveToRegion(MapSpan mapSpan) { LastMoveToRegion = mapSpan ?? throw new ArgumentNullException(nameof(mapSpan)); }
		public void SendMapClicked(Position position) => MapClicked?.Invoke(this, new MapClickedEventArgs(position));
	}
}

namespace Xamarin.Forms.PlatformConfiguration
{
	public interface IConfigPlatform { }
	public sealed class Android : IConfigPlatform { }
	public sealed class iOS : IConfigPlatform { }
}

namespace Xamarin.Forms.PlatformConfiguration.iOSSpecific
{
	public enum UpdateMode { Immediately, WhenFinished }
	public static class Picker
	{
		public static readonly BindableProperty UpdateModeProperty = BindableProperty.CreateAttached("UpdateMode", typeof(UpdateMode), typeof(Picker), UpdateMode.Immediately);
		public static UpdateMode GetUpdateMode(BindableObject element) => (UpdateMode)element.GetValue(UpdateModeProperty);
		public static void SetUpdateMode(BindableObject element, UpdateMode value) => element.SetValue(UpdateModeProperty, value);
	}
}

namespace Xamarin.Forms.PlatformConfiguration.AndroidSpecific
{
	public enum WindowSoftInputModeAdjust { Pan, Resize, Unspecified }
	public static class Application
	{
		public static readonly BindableProperty WindowSoftInputModeAdjustProperty = BindableProperty.CreateAttached("WindowSoftInputModeAdjust", typeof(WindowSoftInputModeAdjust), typeof(Application), WindowSoftInputModeAdjust.Pan);
	}
}

namespace Xamarin.Forms
{
	public class AutomationProperties
	{
		public static readonly BindableProperty HelpTextProperty = BindableProperty.Create("HelpText", typeof(string), typeof(AutomationProperties), null);
		public static readonly BindableProperty IsInAccessibleTreeProperty = BindableProperty.Create("IsInAccessibleTree", typeof(bool?), typeof(AutomationProperties), null);
		public static readonly BindableProperty NameProperty = BindableProperty.Create("Name", typeof(string), typeof(AutomationProperties), null);
		public static readonly BindableProperty LabeledByProperty = BindableProperty.Create("LabeledBy", typeof(VisualElement), typeof(AutomationProperties), null);
		public static bool? GetIsInAccessibleTree(BindableObject bindable) => (bool?)bindable.GetValue(IsInAccessibleTreeProperty);
		public static void SetIsInAccessibleTree(BindableObject bindable, bool? value) => bindable.SetValue(IsInAccessibleTreeProperty, value);
		public static string GetName(BindableObject bindable) => (string)bindable.GetValue(NameProperty);
		public static void SetName(BindableObject bindable, string value) => bindable.SetValue(NameProperty, value);
		public static string GetHelpText(BindableObject bindable) => (string)bindable.GetValue(HelpTextProperty);
		public static void SetHelpText(BindableObject bindable, string value) => bindable.SetValue(HelpTextProperty, value);
	}
}
