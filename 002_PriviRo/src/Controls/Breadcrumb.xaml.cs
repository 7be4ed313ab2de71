/*
 * Horizontal breadcrumb control that renders the strings in Segments as centered labels with
 * separator labels between them. The view tree is built in code, not taken from XAML. BuildPath
 * rebuilds it whenever the Segments collection is replaced or its contents change. The labels and
 * sepLabels lists track the created labels, so TextColor, Separator and SeparatorFontFamily
 * changes are applied in place without a rebuild. Both lists must be cleared together with
 * layoutRoot.Children to stay in sync.
 */
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace PriviRo.Controls
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class Breadcrumb : ContentView
    {
        #region Properties

        /// <summary>
        /// defaultValueCreator gives each Breadcrumb its own empty collection, so instances never
        /// share a default list.
        /// </summary>
        public static readonly BindableProperty SegmentsProperty = BindableProperty.Create(nameof(Segments), typeof(System.Collections.ObjectModel.ObservableCollection<string>), typeof(Breadcrumb), null, propertyChanged: SegmentsChanged, defaultValueCreator: b => new System.Collections.ObjectModel.ObservableCollection<string>());
        public System.Collections.ObjectModel.ObservableCollection<string> Segments { get => (System.Collections.ObjectModel.ObservableCollection<string>)GetValue(SegmentsProperty); set => SetValue(SegmentsProperty, value); }

        public static readonly BindableProperty TextColorProperty = BindableProperty.Create(nameof(TextColor), typeof(Color), typeof(Breadcrumb));
        public Color TextColor { get => (Color)GetValue(TextColorProperty); set => SetValue(TextColorProperty, value); }

        /// <summary>
        /// Defaults to "&gt;" and is used as the text of every separator label.
        /// </summary>
        public static readonly BindableProperty SeparatorProperty = BindableProperty.Create(nameof(Separator), typeof(string), typeof(Breadcrumb), ">");
        public string Separator { get => (string)GetValue(SeparatorProperty); set => SetValue(SeparatorProperty, value); }

        public static readonly BindableProperty SeparatorFontFamilyProperty = BindableProperty.Create(nameof(SeparatorFontFamily), typeof(string), typeof(Breadcrumb));
        public string SeparatorFontFamily { get => (string)GetValue(SeparatorFontFamilyProperty); set => SetValue(SeparatorFontFamilyProperty, value); }

        /// <summary>
        /// Moves the CollectionChanged handler from the old collection to the new one, so edits to
        /// a discarded collection no longer rebuild this control. It then redraws the path for the
        /// new contents.
        /// </summary>
        private static void SegmentsChanged(BindableObject bindable, object oldvalue, object newvalue)
        {
            if (bindable is Breadcrumb bc)
            {
                if (oldvalue is System.Collections.ObjectModel.ObservableCollection<string> ov)
                {
                    bc.UnsubscribeCollectionChanged(ov);
                }

                if (newvalue is System.Collections.ObjectModel.ObservableCollection<string> nv)
                {
                    bc.SubscribeCollectionChanged(nv);
                }

                bc.BuildPath();
            }
        }
        #endregion


        #region Privates
        StackLayout layoutRoot;
        /// <summary>
        /// Segment labels, in display order, kept so a TextColor change can recolor them in place.
        /// </summary>
        List<Label> labels;
        /// <summary>
        /// Separator labels, one fewer than the segments when there are any, kept for in-place
        /// text, font and color updates.
        /// </summary>
        List<Label> sepLabels;
        #endregion
        #region Constructors and Destructors

        public Breadcrumb()
        {
            InitializeComponent();
            // Replaces any XAML content with a code-built horizontal stack, centered, with 1 unit
            // between items.
            layoutRoot = new StackLayout();
            layoutRoot.Orientation = StackOrientation.Horizontal;
            layoutRoot.HorizontalOptions = LayoutOptions.Center;
            layoutRoot.Spacing = 1;
            Content = layoutRoot;
            labels = new List<Label>();
            sepLabels = new List<Label>();
            // Hooks the per-instance default collection, so adding or removing segments rebuilds
            // the path even if Segments is never reassigned.
            Segments.CollectionChanged += Segments_CollectionChanged;
            BuildPath();
        }

        #endregion


        public void SubscribeCollectionChanged(System.Collections.ObjectModel.ObservableCollection<string> segments)
        {
            segments.CollectionChanged += Segments_CollectionChanged;
        }

        public void UnsubscribeCollectionChanged(System.Collections.ObjectModel.ObservableCollection<string> segments)
        {
            segments.CollectionChanged -= Segments_CollectionChanged;
        }

        private void Segments_CollectionChanged(object sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
        {
            BuildPath();
        }

        /// <summary>
        /// Calls the base first, then handles property-specific updates. Only separator labels get
        /// Separator and SeparatorFontFamily, while both label lists get TextColor.
        /// </summary>
        protected override void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            base.OnPropertyChanged(propertyName);
            if (propertyName == TextColorProperty.PropertyName)
            {
                foreach (Label label in labels)
                {
                    label.TextColor = TextColor;
                }

                foreach (Label label in sepLabels)
                {
                    label.TextColor = TextColor;
                }
            }
            else if (propertyName == SeparatorProperty.PropertyName || propertyName == SeparatorFontFamilyProperty.PropertyName)
            {
                // changed sep value
                foreach (Label label in sepLabels)
                {
                    label.Text = Separator;
                    label.FontFamily = SeparatorFontFamily;
                }
            }
            else if (propertyName == SegmentsProperty.PropertyName)
            {
                // Rebuild path
                BuildPath();
            }
        }

        /// <summary>
        /// Discards all existing labels and recreates them from Segments. For
        /// ["Home","Docs","Page"] it adds Home, &gt;, Docs, &gt;, Page, which is five children. An
        /// empty collection leaves the stack empty.
        /// </summary>
        private void BuildPath()
        {
            labels.Clear();
            sepLabels.Clear();
            layoutRoot.Children.Clear();
            for (int n = 0; n < Segments.Count; n++)
            {
                labels.Add(new Label() { Text = Segments[n], TextColor = TextColor, VerticalTextAlignment = TextAlignment.Center, HorizontalTextAlignment = TextAlignment.Center, VerticalOptions = LayoutOptions.Center, FontSize = 12 });
                layoutRoot.Children.Add(labels.Last());
                // The last segment gets no trailing separator.
                if (n < Segments.Count - 1)
                {
                    sepLabels.Add(new Label() { Text = Separator, TextColor = TextColor, VerticalTextAlignment = TextAlignment.Center, HorizontalTextAlignment = TextAlignment.Center, FontFamily = SeparatorFontFamily, FontSize = 12});
                    layoutRoot.Children.Add(sepLabels.Last());
                }
            }
        }
    }
}
