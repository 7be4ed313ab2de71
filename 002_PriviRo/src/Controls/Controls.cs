// The project's small controls (PriviRo.Controls).
using System;
using System.Collections.Generic;
using Xamarin.Forms;
using Xamarin.Forms.Maps;

namespace PriviRo.Controls
{
    // A toolbar item that is taken out of its page's toolbar while IsVisible is false and put back at StartIndex.
    public class HideableToolbarItem : ToolbarItem
    {
        /// <summary>
        /// Each change of IsVisible re-runs Apply at once. Before a page parent is known, Apply
        /// does nothing, and OnParentSet applies the state later.
        /// </summary>
        public static readonly BindableProperty IsVisibleProperty = BindableProperty.Create(nameof(IsVisible), typeof(bool), typeof(HideableToolbarItem), true, propertyChanged: (b, o, n) => ((HideableToolbarItem)b).Apply());
        /// <summary>
        /// StartIndex is read only when the item is reinserted, so changing it does not move an
        /// item already in the toolbar.
        /// </summary>
        public static readonly BindableProperty StartIndexProperty = BindableProperty.Create(nameof(StartIndex), typeof(int), typeof(HideableToolbarItem), 0);

        public bool IsVisible { get => (bool)GetValue(IsVisibleProperty); set => SetValue(IsVisibleProperty, value); }
        public int StartIndex { get => (int)GetValue(StartIndexProperty); set => SetValue(StartIndexProperty, value); }

        /// <summary>
        /// The page is kept so that Apply can reach the same toolbar again to put the item back
        /// after removing it.
        /// </summary>
        Page page;

        protected override void OnParentSet()
        {
            base.OnParentSet();
            // Only a Page parent is recorded; any other parent leaves the stored page unchanged.
            if (Parent is Page parentPage)
            {
                page = parentPage;
                Apply();
            }
        }

        void Apply()
        {
            if (page == null)
                return;
            var items = page.ToolbarItems;
            // The Contains checks stop a repeated call from inserting or removing twice. The index
            // is clamped to the toolbar: StartIndex 5 with 2 items inserts at 2 (the end), and -1
            // inserts at 0.
            if (IsVisible && !items.Contains(this))
                items.Insert(Math.Min(Math.Max(StartIndex, 0), items.Count), this);
            else if (!IsVisible && items.Contains(this))
                items.Remove(this);
        }
    }

    // A flyout item whose icon is a glyph of a font.
    public class FlyoutItemEx : FlyoutItem
    {
        public static readonly BindableProperty FontFamilyProperty = BindableProperty.Create(nameof(FontFamily), typeof(string), typeof(FlyoutItemEx), null);

        public string FontFamily { get => (string)GetValue(FontFamilyProperty); set => SetValue(FontFamilyProperty, value); }
    }

    // A container whose content can be zoomed with two fingers and moved with one.
    public class PinchableView : ContentView
    {
        public PinchableView()
        {
            var pinch = new PinchGestureRecognizer();
            pinch.PinchUpdated += (s, e) =>
            {
                // Each update multiplies the current scale by the pinch delta and floors it at 1,
                // so content never shrinks below its normal size: scale 2 with delta 0.4 gives
                // 0.8, which becomes 1.
                if (Content != null && e.Status == GestureStatus.Running)
                    Content.Scale = Math.Max(1, Content.Scale * e.Scale);
            };
            GestureRecognizers.Add(pinch);

            var pan = new PanGestureRecognizer();
            // These are captured by the pan handler and shared across the events of one gesture.
            double startX = 0, startY = 0; // where the content was when the gesture began
            pan.PanUpdated += (s, e) =>
            {
                if (Content != null && e.StatusType == GestureStatus.Started)
                {
                    startX = Content.TranslationX;
                    startY = Content.TranslationY;
                }
                // Content moves only while zoomed in. TotalX is measured from where the gesture
                // began, so it is added to the saved offset: a start of 10 with TotalX 25 places
                // the content at 35.
                if (Content != null && e.StatusType == GestureStatus.Running && Content.Scale > 1)
                {
                    Content.TranslationX = startX + e.TotalX;
                    Content.TranslationY = startY + e.TotalY;
                }
            };
            GestureRecognizers.Add(pan);
        }
    }

    public class SystemsGeoMap : Map
    {
        public List<CustomPin> CustomPins { get; set; }
        public Action UpdatePins { get; set; }
    }

    public class CustomPin : Pin
    {
        public bool IsOnline { get; set; }
        public string Status { get; set; }
        public int AlarmsCount { get; set; }
        public int FaultsCount { get; set; }
        public int TestsCount { get; set; }
        public uint SystemId { get; set; }
    }
}
