/*
 * Turns raw touch input into tap, double-tap, tap-and-hold, pan and pinch events, and uses those
 * events to pan and zoom a SkiaSharp canvas drawn by subscribers. Touch points go through
 * OnTouchEffectAction, which keeps a per-finger dictionary and timestamps, and raises the public
 * events. The constructor subscribes the control to its own Panning, Pinching, PinchStarted and
 * SingleTapStarted events, so the same gestures also drive MovePicture and ZoomPicture. Those
 * update the shared offset and scale fields and invalidate the surface. The paint handler then
 * rebuilds the transform from those fields and hands the transformed canvas to Drawing
 * subscribers.
 */
using SkiaSharp;
using SkiaSharp.Views.Forms;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Xamarin.Essentials;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using PriviRo.Effects;

namespace PriviRo.Controls
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class MapElement : ContentView
    {
        public MapElement()
        {
            // Must run before the handler below attaches, because canvasView is only created by
            // the XAML load.
            InitializeComponent();

            // Set events
            canvasView.PaintSurface += CanvasViewOnPaintSurface;
            // The control listens to its own gesture events, so external subscribers and the
            // internal pan/zoom logic react to the same raised event.
            Pinching += MapElement_Pinching;
            Panning += MapElement_Panning;
            PinchStarted += MapElement_PinchStarted;
            SingleTapStarted += MapElement_SingleTapStarted;
        }

        #region PROPERTIES

        public Color ActivityIndicatorColor
        {
            get => (Color)GetValue(ActivityIndicatorColorProperty);
            set => SetValue(ActivityIndicatorColorProperty, value);
        }

        public static readonly BindableProperty ActivityIndicatorColorProperty =
            BindableProperty.Create("ActivityIndicatorColor", typeof(Color), typeof(Color), null, BindingMode.TwoWay, propertyChanged: HandleActivityIndicatorColorChange);

        /// <summary>
        /// Writing newValue back to the same property does not loop, because BindableObject raises
        /// no change when the stored value is equal.
        /// </summary>
        public static void HandleActivityIndicatorColorChange(BindableObject bindable, object oldValue, object newValue)
        {
            ((MapElement)bindable).ActivityIndicatorColor = (Color)newValue;
        }

        public Color ActivityIndicatorBackground
        {
            get => (Color)GetValue(ActivityIndicatorBackgroundProperty);
            set => SetValue(ActivityIndicatorBackgroundProperty, value);
        }

        public static readonly BindableProperty ActivityIndicatorBackgroundProperty =
            BindableProperty.Create("ActivityIndicatorBackground", typeof(Color), typeof(Color), null, BindingMode.TwoWay, propertyChanged: HandleActivityIndicatorBackgroundChange);

        public static void HandleActivityIndicatorBackgroundChange(BindableObject bindable, object oldValue, object newValue)
        {
            ((MapElement)bindable).ActivityIndicatorBackground = (Color)newValue;
        }

        public Color CanvasBackground
        {
            get => (Color)GetValue(CanvasBackgroundProperty);
            set => SetValue(CanvasBackgroundProperty, value);
        }

        public static readonly BindableProperty CanvasBackgroundProperty =
            BindableProperty.Create("CanvasBackground", typeof(Color), typeof(Color), null, BindingMode.TwoWay, propertyChanged: HandleCanvasBackgroundChange);

        public static void HandleCanvasBackgroundChange(BindableObject bindable, object oldValue, object newValue)
        {
            ((MapElement)bindable).CanvasBackground = (Color)newValue;
        }

        #endregion

        #region PUBLIC INTERFACE

        /// <summary>
        /// Zoom factor applied after the view-to-pixel scale; 0.85 holds only until Initialize or a
        /// pinch replaces it, and pinches keep it within 0.5 to MAX_ZOOM_LEVEL.
        /// </summary>
        private float currentScale = 0.85f;
        /// <summary>
        /// Canvas pixels per view unit, refreshed on every paint, e.g. a 1080 px canvas in a
        /// 360-unit-wide view gives 3.
        /// </summary>
        private SKPoint ratioScale = new SKPoint(1.0f, 1.0f);
        private SKPoint sceneSize = new SKPoint(0.0f, 0.0f);
        /// <summary>
        /// Shifts the scene origin in view units; CenterCanvasAt derives it from a target point.
        /// </summary>
        private SKPoint customXYOffset = new SKPoint(0.0f, 0.0f);
        /// <summary>
        /// View-unit translation placing the scene centre at the view centre, recorded by the paint
        /// handler for the coordinate converters.
        /// </summary>
        private float startX, startY;
        /// <summary>
        /// Pixel position of the canvas centre relative to the translated origin, recorded during
        /// paint; zooming keeps the scene point under it fixed.
        /// </summary>
        private SKPoint centeredWindowPos;
        /// <summary>
        /// currentX and currentY are pan offsets in pixel units; the Scaled copies are the same
        /// offsets divided by ratioScale, as applied in view units.
        /// </summary>
        private float currentX, currentScaledX;
        private float currentY, currentScaledY;
        /// <summary>
        /// Pan offsets captured when a single-finger press starts; pan deltas are added to these
        /// rather than to the live offsets.
        /// </summary>
        private float xGestureStart, yGestureStart;
        /// <summary>
        /// Set when one of two fingers lifts, so the remaining finger does not pan from the stale
        /// start position of the first press.
        /// </summary>
        private bool wasTwoFingerGesture = false;
        public SKPoint ScreenPointToCanvasPoint(SKPoint p)
        {
            // Inverts the paint transform in view units: a screen point p satisfies p = start +
            // scale * (canvasPoint + scaledOffset), solved here for canvasPoint using values from
            // the last paint.
            return new SKPoint((p.X - startX) / currentScale - currentScaledX, (p.Y - startY) / currentScale - currentScaledY);
        }
        public SKPoint ScreenPointToWindowPoint(SKPoint p)
        {
            // Converts view units to canvas pixels, e.g. X 100 in a 360-unit view with a 1080 px
            // canvas becomes 300.
            return new SKPoint(canvasView.CanvasSize.Width * p.X / (float)canvasView.Width, canvasView.CanvasSize.Height * p.Y / (float)canvasView.Height);
        }

        public delegate void TouchEvent(SKPoint windowPoint, SKPoint canvasPoint);
        public delegate void PinchEvent(double scale);
        public delegate void PanEvent(SKPoint startingPoint, SKPoint currentPoint);
        public delegate void DrawEvent(SKCanvas canvas);
        /// <summary>
        /// Each event starts with an empty handler, so raising it never needs a null check.
        /// </summary>
        public event TouchEvent DoubleTapped = (a,b) => { };
        public event TouchEvent SingleTapStarted = (a,b) => { };
        public event TouchEvent SingleTapped = (a,b) => { };
        public event TouchEvent TapNHeld = (a, b) => { };
        public event PinchEvent PinchStarted = (a) => { };
        public event PinchEvent Pinching = (a) => { };
        public event PanEvent Panning = (a,b) => { };
        public event DrawEvent Drawing = (a) => { };

        #endregion
        #region CONFIGURATION

            #region Dictionary Initializations
            /// <summary> This maintains a set of touch inputs known as finger ids and their associated coordinates </summary>
            private readonly Dictionary<long, SKPoint> touchDictionary = new Dictionary<long, SKPoint>();
            /// <summary>
            /// Time of the last single-finger press; set to MinValue after a double tap so a third
            /// quick press cannot chain another double tap.
            /// </summary>
            private DateTime elapsedTime = DateTime.Now;
            /// <summary>
            /// Time of the last reported tap or double tap; any tap within 0.5 s after it is
            /// ignored.
            /// </summary>
            private DateTime lastInteractionTime = DateTime.Now;
            private SKPoint startPanningPosition = new SKPoint();
            private readonly TimeSpan DOUBLE_TAP_INTERVAL_SENSITIVITY = TimeSpan.FromSeconds(0.20);
            private readonly TimeSpan TOUCH_N_HOLD_INTERVAL_SENSITIVITY = TimeSpan.FromSeconds(0.25);
            private readonly TimeSpan LAST_INTERACTION_INTERVAL_SENSITIVITY = TimeSpan.FromSeconds(0.5);
            /// <summary>
            /// Prevents a second RegisterTap from starting while one is still waiting out its
            /// delay.
            /// </summary>
            private bool isRegisteringTap = false;
            #endregion
            #region Image Property Configs
            private const float IMAGE_PANNING_BOUNDS_OFFSET = 0.0f;
            private const float MAX_ZOOM_LEVEL = 2.0f;
            private SKColor clearColor = new SKColor(48, 48, 48);
            #endregion
            #region Touch Configs
            /// <summary>
            /// Tap movement limit in canvas pixels, divided by currentScale at release, e.g. 25
            /// becomes 50 at scale 0.5.
            /// </summary>
            private const float TAP_SENSITIVITY = 25.0f;
            private const float DOUBLE_TAP_SENSITIVITY = 0.2f;
            private bool hasDoubleTapped = false;
            #endregion
            #region Pinch Configs
            private double startPinchScale = 0;
            #endregion
            #endregion

        #region INITIALIZERS
        
        /// <summary>
        /// Sets the scene size, origin offset and zoom used by the paint transform; existing pan
        /// offsets are left unchanged.
        /// </summary>
        public void Initialize(SKPoint sceneSize, SKPoint xyOffset = new SKPoint(), float scale = 1)
        {
            this.customXYOffset = xyOffset;
            this.sceneSize = sceneSize;
            this.currentScale = scale;

            RedrawCanvas();
        }
        #endregion
        #region EVENT HANDLERS

        /// <summary>
        /// Pinch ratios come in as increments, so each one multiplies the current zoom about the
        /// window centre.
        /// </summary>
        private void MapElement_Pinching(double scale)
        {
            ZoomPicture(null, new PinchGestureUpdatedEventArgs(GestureStatus.Running, scale, new Point(0.5,0.5)));
        }

        private void MapElement_Panning(SKPoint startingPoint, SKPoint currentPoint)
        {
            // Delta is in canvas pixels from the press point, so repeated moves replace rather
            // than accumulate the pan.
            SKPoint diff = new SKPoint(currentPoint.X - startingPoint.X, currentPoint.Y - startingPoint.Y);
            MovePicture(null, new PanUpdatedEventArgs(GestureStatus.Running, 0, diff.X, diff.Y));
        }

        private void MapElement_PinchStarted(double scale)
        {
            // The Started status is ignored by ZoomPicture; zooming only begins with the first
            // Running update.
            ZoomPicture(null, new PinchGestureUpdatedEventArgs(GestureStatus.Started, 1, new Point(0.5, 0.5)));
        }


        private void MapElement_SingleTapStarted(SKPoint windowPoint, SKPoint canvasPoint)
        {
            // Only the Started status matters here: it records the current offsets as the base for
            // later pan deltas, and the coordinates passed are not used.
            MovePicture(null, new PanUpdatedEventArgs(GestureStatus.Started, 0, windowPoint.X, windowPoint.Y));
        }



        private void OnTouchEffectAction(object sender, TouchActionEventArgs args)
        {
            // Stored touch points are in canvas pixels, while canvasPoint is in scene coordinates
            // for event subscribers.
            SKPoint point = ScreenPointToWindowPoint(args.Location.ToSKPoint());
            SKPoint canvasPoint = ScreenPointToCanvasPoint(args.Location.ToSKPoint());

            switch (args.Type)
            {
                case TouchActionType.Pressed:

                    // Ensure that we haven't captured this touch action yet
                    if (!touchDictionary.ContainsKey(args.Id))
                    {
                        // We haven't... so let's store it
                        touchDictionary.Add(args.Id, point);

                        // Check to make sure this is the first touch input before continuing
                        if (touchDictionary.Count == 1)
                        {
                            // A double tap needs a press within 0.2 s of the previous press and at
                            // least 0.5 s since the last reported interaction.
                            if ((DateTime.Now - elapsedTime) <= DOUBLE_TAP_INTERVAL_SENSITIVITY && (DateTime.Now - lastInteractionTime) > LAST_INTERACTION_INTERVAL_SENSITIVITY)
                            {
                                // Blocks panning and tap registration for this touch until the
                                // next single-finger press resets it.
                                hasDoubleTapped = true;
                                DoubleTapped(point, canvasPoint);
                                elapsedTime = DateTime.MinValue;
                                lastInteractionTime = DateTime.Now;
                            }
                            else
                            {
                                hasDoubleTapped = false;
                                // Start of the pan and also the reference for the tap-distance
                                // check at release.
                                startPanningPosition = touchDictionary[args.Id];
                                SingleTapStarted(point, canvasPoint);
                                elapsedTime = DateTime.Now;
                            }
                        }
                        else if (touchDictionary.Count == 2)
                        {
                            // This is the second touch input, so pinching our way now!
                            var firstTouch = touchDictionary.ToList()[0];
                            // Dictionary enumeration order is not fixed, but the distance does not
                            // depend on which finger comes first.
                            var secondTouch = touchDictionary.ToList()[1];
                            // The initial finger distance becomes the denominator for the first
                            // pinch ratio.
                            var distance = Math.Abs(firstTouch.Value.ToFormsPoint().Distance(secondTouch.Value.ToFormsPoint()));

                            startPinchScale = distance;
                            PinchStarted(startPinchScale);
                        }
                    }
                    break;

                case TouchActionType.Moved:
                    // Ensure that we haven't seen this touch input already... and that we're panning
                    if (!hasDoubleTapped && touchDictionary.ContainsKey(args.Id))
                    {
                        // With three or more fingers neither branch runs; only the stored point is
                        // updated.
                        if (!wasTwoFingerGesture && touchDictionary.Count == 1)
                        {
                            // Drag our image around on the canvas
                            Panning(startPanningPosition, point);
                        }
                        else if (touchDictionary.Count == 2)
                        {
                            var touchList = touchDictionary.ToList();
                            // This is the second touch input, so pinching our way now!
                            var firstTouch = touchList[0];
                            var secondTouch = touchList[1];
                            var distance = Math.Abs(firstTouch.Value.ToFormsPoint().Distance(secondTouch.Value.ToFormsPoint()));
                            // Ratio of the current distance to the previous one, e.g. 120 / 100
                            // gives 1.2, which ZoomPicture multiplies into the zoom.
                            var scale = distance / startPinchScale;
                            Pinching(scale);
                            // The dictionary has not changed since the line above, so this stores
                            // the same distance, making the next ratio relative to this event. The
                            // moving finger's own new point is stored only afterwards.
                            startPinchScale = Math.Abs(touchList[0].Value.ToFormsPoint().Distance(touchList[1].Value.ToFormsPoint()));
                        }

                        touchDictionary[args.Id] = point;
                    }
                    break;

                case TouchActionType.Released:
                case TouchActionType.Cancelled:

                    // Ensure that we've seen this touch input already
                    if (touchDictionary.ContainsKey(args.Id))
                    {
                        // Count is checked before removal, so 2 means one finger of a pinch is
                        // lifting.
                        if (touchDictionary.Count == 2)
                        {
                            // One of the two fingers went up... so set a flag that we've conducted a "two finger gesture"
                            wasTwoFingerGesture = true;
                        }
                        else if (touchDictionary.Count == 1)
                        {
                            // The gesture is done!
                            if (!isRegisteringTap && !hasDoubleTapped && Math.Sqrt(Math.Pow(point.X - startPanningPosition.X, 2) + Math.Pow(point.Y - startPanningPosition.Y, 2)) < (TAP_SENSITIVITY / currentScale))
                                RegisterTap(point, canvasPoint);
                            // Reset when the last finger lifts, so the next gesture can pan again.
                            wasTwoFingerGesture = false;
                        }
                        // Removing the id keeps Count accurate for the next press's first-finger
                        // check.
                        touchDictionary.Remove(args.Id);
                    }
                    break;

                case TouchActionType.Exited:
                    break;
            }

        }

        /// <summary>
        /// Run without awaiting. The 200 ms wait matches the double-tap window, so a quick second
        /// press can set hasDoubleTapped and cancel the single tap.
        /// </summary>
        private async Task RegisterTap(SKPoint windowPoint, SKPoint canvasPoint)
        {
            isRegisteringTap = true;
            await Task.Delay(200);

            if (!hasDoubleTapped && (DateTime.Now - lastInteractionTime) > LAST_INTERACTION_INTERVAL_SENSITIVITY)
            {
                // The check runs about 200 ms after release, so this subtraction leaves roughly
                // the press-to-release time. Under 0.25 s counts as a tap: a press at 0 released
                // at 0.1 gives 0.1, a single tap. Released at 0.3, it gives 0.3, so TapNHeld.
                if ((DateTime.Now - elapsedTime - DOUBLE_TAP_INTERVAL_SENSITIVITY) < TOUCH_N_HOLD_INTERVAL_SENSITIVITY)
                {
                    SingleTapped(windowPoint, canvasPoint);
                }
                else
                {
                    TapNHeld(windowPoint, canvasPoint);
                }
                // Starts the 0.5 s quiet period during which further taps and double taps are
                // ignored.
                lastInteractionTime = DateTime.Now;
            }
            isRegisteringTap = false;
        }

        
        #endregion

        #region CANVAS CONFIGURATION
        #region REDRAWERS
        /// <summary>
        /// InvalidateSurface must run on the UI thread, so calls from other threads are posted
        /// there.
        /// </summary>
        public void RedrawCanvas()
        {
            if (MainThread.IsMainThread)
            {
                canvasView.InvalidateSurface();
            }
            else
            {
                Device.BeginInvokeOnMainThread(() =>
                {
                    canvasView.InvalidateSurface();
                });
            }

        }
        #endregion
        #region UPDATERS

        void MovePicture(object sender, PanUpdatedEventArgs e)
        {
            switch (e.StatusType)
            {
                case GestureStatus.Started:

                    // Store the content position and scale at the start of panning.
                    xGestureStart = currentX;
                    // Starting offsets let Running updates add the total pan delta without drift.
                    yGestureStart = currentY;

                    break;

                case GestureStatus.Running:

                    // Pixel deltas are divided by the zoom, so a finger drag moves the scene the
                    // same on-screen distance at any zoom level.
                    UpdateImageProperties(((float)e.TotalX / currentScale) + xGestureStart, ((float)e.TotalY / currentScale) + yGestureStart);

                    break;
            }
        }

        void ZoomPicture(object sender, PinchGestureUpdatedEventArgs e)
        {
            // Get the new scale, but don't update currentScale yet.
            if (e.Status == GestureStatus.Running)
            {
                // Clamped to 0.5 to MAX_ZOOM_LEVEL, e.g. 1.5 * 1.6 = 2.4 becomes 2.
                float newScale = currentScale * (float)e.Scale;
                if (newScale < 0.5) newScale = 0.5f;
                if (newScale > MAX_ZOOM_LEVEL) newScale = MAX_ZOOM_LEVEL;

                // Keeps the scene point under the window centre fixed. With centre X 200, scale 1
                // to 2 and currentX 0, the new X is 0 - 200 + 100 = -100. The clamp inside still
                // uses the old scale, because currentScale changes after clamping.
                UpdateImageProperties((currentX - (centeredWindowPos.X / currentScale)) + (centeredWindowPos.X / newScale),
                    (currentY - (centeredWindowPos.Y / currentScale)) + (centeredWindowPos.Y / newScale),
                    newScale);
            }
        }

        void ZoomToFit(object sender, EventArgs e)
        {
            // Resets pan to the origin and zoom to 1; the pan values are still clamped.
            UpdateImageProperties(0, 0, 1);
        }

        /// <summary> Update Canvas objects center </summary>
        public void CenterCanvasAt(SKPoint point)
        {
            currentY = currentX = 0;
            // Paint computes startX = width/2 - point.X from this, so at zoom 1 with pan zero the
            // given scene point lands at the view centre.
            customXYOffset = new SKPoint(point.X - (sceneSize.X / 2f), point.Y - (sceneSize.Y / 2f));

            RedrawCanvas();
        }

        public void UpdateImageProperties(float x, float y, float? newScale = null, bool resetCustomOffset = false)
        {
            if (resetCustomOffset)
                customXYOffset = new SKPoint(0, 0);
            // Pan bounds shift by the window-centre alignment at the current zoom.
            float xOffsetAlignment = centeredWindowPos.X / currentScale;
            float yOffsetAlignment = centeredWindowPos.Y / currentScale;
            // X is kept between -(scene width in pixels) + alignment and alignment. Math.Clamp
            // throws if that minimum exceeds the maximum, so sceneSize and ratioScale must not be
            // negative.
            currentX = Math.Clamp(x, -((sceneSize.X * ratioScale.X) - IMAGE_PANNING_BOUNDS_OFFSET) + xOffsetAlignment, IMAGE_PANNING_BOUNDS_OFFSET + xOffsetAlignment);
            currentY = Math.Clamp(y, -((sceneSize.Y * ratioScale.Y) - IMAGE_PANNING_BOUNDS_OFFSET) + yOffsetAlignment, IMAGE_PANNING_BOUNDS_OFFSET + yOffsetAlignment);

            currentScale = newScale ?? currentScale;

            // Unlike RedrawCanvas, this invalidates directly without marshalling to the UI thread.
            canvasView.InvalidateSurface();
        }
        #endregion
        #region DRAWING TOOLS
        void CanvasViewOnPaintSurface(object sender, SKPaintSurfaceEventArgs args)
        {
            var info = args.Info;
            var canvas = args.Surface.Canvas;
            canvas.Clear();
            // Src blend overwrites every pixel with the background colour instead of blending with
            // the previous frame.
            canvas.DrawColor(clearColor, SKBlendMode.Src);

            ratioScale.X = canvasView.CanvasSize.Width / (float)canvasView.Width;
            ratioScale.Y = canvasView.CanvasSize.Height / (float)canvasView.Height;
            // Scaling first lets all later translations and subscriber drawing use view units
            // rather than pixels.
            canvas.Scale(ratioScale.X, ratioScale.Y);
            
            startX = -(sceneSize.X / 2) + ((float)canvasView.Width / 2) - customXYOffset.X;
            startY = -(sceneSize.Y / 2) + ((float)canvasView.Height / 2) - customXYOffset.Y;
            canvas.Translate(startX, startY);
            // Read after the view-unit translation but before the zoom, so the centre is measured
            // relative to the unzoomed scene origin.
            centeredWindowPos = new SKPoint(canvasView.CanvasSize.Width / 2 - canvas.TotalMatrix.TransX, canvasView.CanvasSize.Height / 2 - canvas.TotalMatrix.TransY);
            canvas.Scale(currentScale);
            // Pan offsets are kept in pixels, so they are divided by ratioScale before being
            // applied in this view-unit space.
            currentScaledX = currentX / ratioScale.X;
            currentScaledY = currentY / ratioScale.Y;
            canvas.Translate(currentScaledX, currentScaledY);

            // Subscribers draw in scene coordinates, because the full transform is already applied
            // to the canvas.
            Drawing(args.Surface.Canvas);
        }
        /// <summary> Toggles the Activity Indicator </summary>
        /// <param name="toggle"> Chooses wether to toggle or to set explicitley </param>
        public void ToggleActivityIndicator(bool? toggle = null)
        {
            // Without an argument the visibility follows the flipped running state, so both always
            // change together.
            if (toggle == null)
                actIndicator.IsVisible = actIndicator.IsRunning = !actIndicator.IsRunning;
            else
                actIndicator.IsVisible = actIndicator.IsRunning = (bool)toggle;
        }
        #endregion
        #endregion
    }
}
