// The project's effects (PriviRo.Effects): RoutingEffects whose platform parts (long press, touch) the host supplies.
using System;
using System.Windows.Input;
using Xamarin.Forms;

namespace PriviRo.Effects
{
    public enum TooltipPosition
    {
        Top,
        Bottom,
        Left,
        Right
    }

    /// <summary>
    /// Only the attached properties are declared here, with no accessors; if nothing sets them,
    /// ExpiresIn is 0 and Position is Bottom.
    /// </summary>
    public static class TooltipEffect
    {
        public static readonly BindableProperty HasTooltipProperty = BindableProperty.CreateAttached("HasTooltip", typeof(bool), typeof(TooltipEffect), false);
        public static readonly BindableProperty BackgroundColorProperty = BindableProperty.CreateAttached("BackgroundColor", typeof(Color), typeof(TooltipEffect), Color.Default);
        public static readonly BindableProperty TextColorProperty = BindableProperty.CreateAttached("TextColor", typeof(Color), typeof(TooltipEffect), Color.Default);
        public static readonly BindableProperty ExpiresInProperty = BindableProperty.CreateAttached("ExpiresIn", typeof(double), typeof(TooltipEffect), 0d);
        public static readonly BindableProperty PositionProperty = BindableProperty.CreateAttached("Position", typeof(TooltipPosition), typeof(TooltipEffect), TooltipPosition.Bottom);
    }

    public class LongPressedEffect : RoutingEffect
    {
        /// <summary>
        /// RoutingEffect resolves the platform effect by this name, so it has to match the name the
        /// platform registration uses.
        /// </summary>
        public LongPressedEffect() : base("PriviRo.LongPressedEffect") { }

        /// <summary>
        /// These are attached properties, so the command and its parameter are set on and read from
        /// the view carrying the effect, not from the effect object.
        /// </summary>
        public static readonly BindableProperty CommandProperty = BindableProperty.CreateAttached("Command", typeof(ICommand), typeof(LongPressedEffect), null);
        public static ICommand GetCommand(BindableObject view) => (ICommand)view.GetValue(CommandProperty);
        public static void SetCommand(BindableObject view, ICommand value) => view.SetValue(CommandProperty, value);

        public static readonly BindableProperty CommandParameterProperty = BindableProperty.CreateAttached("CommandParameter", typeof(object), typeof(LongPressedEffect), null);
        public static object GetCommandParameter(BindableObject view) => view.GetValue(CommandParameterProperty);
        public static void SetCommandParameter(BindableObject view, object value) => view.SetValue(CommandParameterProperty, value);
    }

    public enum TouchActionType
    {
        Pressed,
        Moved,
        Released,
        Exited,
        Cancelled
    }

    public class TouchActionEventArgs : EventArgs
    {
        public TouchActionEventArgs(long id, TouchActionType type, Point location)
        {
            Id = id;
            Type = type;
            Location = location;
        }

        /// <summary>
        /// The Id comes as given to the constructor; events with the same Id belong to the same
        /// touch as the platform reports it.
        /// </summary>
        public long Id { get; }
        public TouchActionType Type { get; }
        public Point Location { get; }
    }

    public delegate void TouchActionEventHandler(object sender, TouchActionEventArgs args);

    public class TouchEffect : RoutingEffect
    {
        public TouchEffect() : base("PriviRo.TouchEffect") { }

        /// <summary>
        /// Handlers receive the element the effect is attached to as sender, not the effect itself.
        /// </summary>
        public event TouchActionEventHandler TouchAction;

        // The platform effect reports each touch through this.
        public void OnTouchAction(Element element, TouchActionEventArgs args) => TouchAction?.Invoke(element, args);

        /// <summary>
        /// Capture is only stored here; nothing in this class reads it.
        /// </summary>
        public bool Capture { set; get; }
    }
}
