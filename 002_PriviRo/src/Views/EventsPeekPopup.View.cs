/*
 * Builds the events peek popup in code: a close button, a single-selection list of events with an
 * empty-state label and a more-events count, an open-calendar button, and a busy overlay, all
 * inside one root layout. Most bindings read commands and values from the popup itself, while the
 * event list and one pair of busy triggers follow the BindingContext. Each list row comes from
 * EventTemplateLoader, which loads EventsPeekPopup.xaml into a throwaway page sharing this popup's
 * resources and instantiates that list's item template. Styles, colors and fonts come from
 * application resources through GetStaticResource, and texts through GetTranslation, both read
 * once while the tree is built.
 */
using PriviRo.Converters;
using PriviRo.Extensions;
using Rg.Plugins.Popup.Animations;
using Rg.Plugins.Popup.Enums;
using Rg.Plugins.Popup.Pages;
using Xamarin.Forms;
using Xamarin.Forms.Internals;
using Xamarin.Forms.Xaml;

namespace PriviRo.Views
{
    public partial class EventsPeekPopup : PopupPage
    {
        /// <summary>
        /// Points at the popup itself; set together with cvItems while InitializeComponent runs, so
        /// both stay null until it has been called.
        /// </summary>
        private EventsPeekPopup ThisEventsPeekPopup;
        private CollectionView cvItems;

        private void InitializeComponent ()
        {
            var rootLayout = new StackLayout();
            var closeButton = new Button();
            var contentGrid = new Grid();
            var listLayout = new StackLayout();
            var eventsCollection = new CollectionView();
            var emptyLayout = new StackLayout();
            var emptyLabel = new Label();
            var moreEventsLabel = new Label();
            var openCalendarButton = new Button();
            var loadingView = new ContentView();
            var loadingIndicator = new ActivityIndicator();

            // Reuses an existing name scope if one is already attached, so registering these names
            // also makes FindByName work on the popup; StyleId is only filled when nothing set it
            // earlier.
            INameScope nameScope = NameScope.GetNameScope(this) ?? new NameScope();
            NameScope.SetNameScope(this, nameScope);
            nameScope.RegisterName("ThisEventsPeekPopup", this);
            if (this.StyleId == null)
                this.StyleId = "ThisEventsPeekPopup";
            nameScope.RegisterName("cvItems", eventsCollection);
            if (eventsCollection.StyleId == null)
                eventsCollection.StyleId = "cvItems";

            this.ThisEventsPeekPopup = this;
            this.cvItems = eventsCollection;

            // Replaces any earlier dictionary with a fresh one. The template loader hands this
            // same dictionary to its holder page, so row templates can resolve GreaterThanZero
            // too.
            this.Resources = new ResourceDictionary();
            var greaterThanZero = new GreaterThanZeroConverter();
            this.Resources.Add("GreaterThanZero", greaterThanZero);
            this.BackgroundColor = Color.Black;
            this.Padding = new Thickness(10.0);

            // Scales in from 1.2 to normal size over 400 ms and out toward 0.8 over 300 ms, both
            // centred, and also animates the page background.
            var scaleAnimation = new ScaleAnimation();
            scaleAnimation.PositionIn = MoveAnimationOptions.Center;
            scaleAnimation.PositionOut = MoveAnimationOptions.Center;
            scaleAnimation.ScaleIn = 1.2;
            scaleAnimation.ScaleOut = 0.8;
            scaleAnimation.DurationIn = 400;
            scaleAnimation.DurationOut = 300;
            scaleAnimation.EasingIn = Easing.SinOut;
            scaleAnimation.EasingOut = Easing.SinIn;
            scaleAnimation.HasBackgroundAnimation = true;
            this.SetValue(PopupPage.AnimationProperty, scaleAnimation);

            rootLayout.Padding = new Thickness(5.0, 5.0, 5.0, 20.0);
            rootLayout.HorizontalOptions = LayoutOptions.FillAndExpand;
            rootLayout.VerticalOptions = LayoutOptions.Center;
            rootLayout.BackgroundColor = (Color)GetStaticResource("PrimaryBgColor");

            closeButton.Margin = new Thickness(0.0, 0.0, 0.0, 5.0);
            closeButton.Style = (Style)GetStaticResource("AccentButtonStyle");
            closeButton.FontFamily = (string)GetStaticResource("MaterialFontFamily");
            closeButton.Text = "\uf156";
            closeButton.FontSize = 18.0;
            // Sources such as this one resolve on the popup's own properties rather than its
            // BindingContext, so CloseCommand must exist on the popup.
            closeButton.SetBinding(Button.CommandProperty, new Binding("CloseCommand", source: this));
            closeButton.HorizontalOptions = LayoutOptions.End;
            closeButton.WidthRequest = 30.0;
            closeButton.HeightRequest = 30.0;
            closeButton.Padding = new Thickness(0.0);
            closeButton.TextColor = (Color)GetStaticResource("ContrastTxtColor");
            rootLayout.Children.Add(closeButton);

            eventsCollection.SelectionMode = SelectionMode.Single;
            eventsCollection.Margin = new Thickness(0.0, 10.0, 0.0, 0.0);
            eventsCollection.SetBinding(SelectableItemsView.SelectionChangedCommandProperty, new Binding("SelectionChCommand", source: this));
            // Passes the list's current SelectedItem as the command parameter, so
            // SelectionChCommand receives the chosen event itself.
            eventsCollection.SetBinding(SelectableItemsView.SelectionChangedCommandParameterProperty, new Binding("SelectedItem", source: eventsCollection));
            // No source here, so Events is read from the BindingContext; when it is null or empty
            // the CollectionView shows EmptyView instead of rows.
            eventsCollection.SetBinding(ItemsView.ItemsSourceProperty, new Binding("Events"));
            eventsCollection.ItemsLayout = new GridItemsLayout(ItemsLayoutOrientation.Vertical)
            {
                VerticalItemSpacing = 5.0
            };

            // Rows are not defined here: each time the list needs a row, LoadDataTemplate runs and
            // returns a new view tree.
            var itemTemplate = new DataTemplate();
            var templateLoader = new EventTemplateLoader();
            templateLoader.parentValues = new object[] { itemTemplate, eventsCollection, listLayout, contentGrid, rootLayout, this };
            templateLoader.root = this;
            ((IDataTemplate)itemTemplate).LoadTemplate = templateLoader.LoadDataTemplate;
            eventsCollection.ItemTemplate = itemTemplate;

            // Translations are resolved once at build time, so this text does not follow later
            // language changes.
            emptyLabel.Text = GetTranslation("EventEmptyList");
            emptyLabel.TextColor = (Color)GetStaticResource("ContrastTxtColor");
            emptyLabel.HorizontalTextAlignment = TextAlignment.Center;
            emptyLayout.Children.Add(emptyLabel);
            eventsCollection.EmptyView = emptyLayout;
            listLayout.Children.Add(eventsCollection);

            // Visibility is whatever GreaterThanZeroConverter returns for MoreEventsCount.
            moreEventsLabel.SetBinding(VisualElement.IsVisibleProperty, new Binding("MoreEventsCount", converter: greaterThanZero, source: this));
            moreEventsLabel.HorizontalTextAlignment = TextAlignment.Center;
            moreEventsLabel.TextColor = (Color)GetStaticResource("ContrastTxtColor");
            moreEventsLabel.VerticalOptions = LayoutOptions.EndAndExpand;

            // With MoreEventsCount at 3, the spans read 3, a space, then the translated MoreEvents
            // text; only the first span is bound.
            var moreEventsText = new FormattedString();
            var moreEventsCountSpan = new Span();
            moreEventsCountSpan.SetBinding(Span.TextProperty, new Binding("MoreEventsCount", source: this));
            moreEventsText.Spans.Add(moreEventsCountSpan);
            moreEventsText.Spans.Add(new Span { Text = " " });
            moreEventsText.Spans.Add(new Span { Text = GetTranslation("MoreEvents") });
            moreEventsLabel.FormattedText = moreEventsText;
            listLayout.Children.Add(moreEventsLabel);
            // The list, the calendar button and the loading view are added with no row or column,
            // so they share one grid cell and overlap; End alignment keeps the button at the
            // bottom.
            contentGrid.Children.Add(listLayout);

            openCalendarButton.Margin = new Thickness(0.0, 0.0, 0.0, 5.0);
            openCalendarButton.Style = (Style)GetStaticResource("AccentButtonStyle");
            openCalendarButton.Text = GetTranslation("OpenCalendar");
            openCalendarButton.SetBinding(Button.CommandProperty, new Binding("OpenCalendarCommand", source: this));
            openCalendarButton.HorizontalOptions = LayoutOptions.Center;
            openCalendarButton.VerticalOptions = LayoutOptions.End;
            openCalendarButton.TextColor = (Color)GetStaticResource("ContrastTxtColor");
            openCalendarButton.SetBinding(VisualElement.IsVisibleProperty, new Binding("IsCalendar", source: this));
            contentGrid.Children.Add(openCalendarButton);

            // Starts hidden and disabled; only the busy triggers below turn it on. Being added to
            // the grid last, it draws over the list and button while shown.
            loadingView.IsVisible = false;
            loadingView.IsEnabled = false;
            loadingView.BackgroundColor = (Color)GetStaticResource("LoadingBgColor");

            // Watches IsBusy on the BindingContext, while the next trigger watches the popup's own
            // IsBusy; either one being true shows and enables the overlay.
            var busyTrigger = new DataTrigger(typeof(ContentView))
            {
                Binding = new Binding("IsBusy"),
                Value = "True"
            };
            busyTrigger.Setters.Add(new Setter { Property = VisualElement.IsVisibleProperty, Value = true });
            busyTrigger.Setters.Add(new Setter { Property = VisualElement.IsEnabledProperty, Value = true });
            loadingView.Triggers.Add(busyTrigger);

            var popupBusyTrigger = new DataTrigger(typeof(ContentView))
            {
                Binding = new Binding("IsBusy", source: this),
                Value = "True"
            };
            popupBusyTrigger.Setters.Add(new Setter { Property = VisualElement.IsVisibleProperty, Value = true });
            popupBusyTrigger.Setters.Add(new Setter { Property = VisualElement.IsEnabledProperty, Value = true });
            loadingView.Triggers.Add(popupBusyTrigger);

            loadingIndicator.Style = (Style)GetStaticResource("DefaultActivityIndicatoryStyle");
            loadingIndicator.IsRunning = false;
            loadingIndicator.VerticalOptions = LayoutOptions.CenterAndExpand;
            loadingIndicator.HorizontalOptions = LayoutOptions.CenterAndExpand;

            // Same pairing as the overlay triggers, so the spinner runs whenever either IsBusy
            // source is true.
            var indicatorBusyTrigger = new DataTrigger(typeof(ActivityIndicator))
            {
                Binding = new Binding("IsBusy"),
                Value = "True"
            };
            indicatorBusyTrigger.Setters.Add(new Setter { Property = ActivityIndicator.IsRunningProperty, Value = true });
            loadingIndicator.Triggers.Add(indicatorBusyTrigger);

            var indicatorPopupBusyTrigger = new DataTrigger(typeof(ActivityIndicator))
            {
                Binding = new Binding("IsBusy", source: this),
                Value = "True"
            };
            indicatorPopupBusyTrigger.Setters.Add(new Setter { Property = ActivityIndicator.IsRunningProperty, Value = true });
            loadingIndicator.Triggers.Add(indicatorPopupBusyTrigger);

            loadingView.Content = loadingIndicator;
            contentGrid.Children.Add(loadingView);
            rootLayout.Children.Add(contentGrid);

            this.Content = rootLayout;
        }

        // The event row is the DataTemplate of the list in EventsPeekPopup.xaml; its resources are the popup's.
        private sealed class EventTemplateLoader
        {
            internal object[] parentValues;
            internal EventsPeekPopup root;

            internal object LoadDataTemplate()
            {
                // The holder page gets this popup's resource dictionary so keys used inside the
                // XAML resolve while it loads.
                var holder = new PopupPage { Resources = root.Resources };
                holder.LoadFromXaml(ZonesPage.ReadXaml("EventsPeekPopup.xaml"));
                // Relies on the loaded XAML's Content being a StackLayout whose first child is the
                // CollectionView; any other layout there throws an InvalidCastException.
                // CreateContent builds a fresh row each call.
                return ((CollectionView)((StackLayout)holder.Content).Children[0]).ItemTemplate.CreateContent();
            }
        }

        private static object GetStaticResource(string key)
        {
            // Reads only application-level resources, not the popup's own dictionary.
            var value = Application.Current.Resources[key];
            // An OnPlatform<string> entry is converted to the current platform's string; any other
            // value is returned as-is and cast by the caller, where a type mismatch throws.
            return value is OnPlatform<string> onPlatform ? (string)onPlatform : value;
        }

        private static string GetTranslation(string key)
        {
            // ProvideValue is called with no service provider, so the extension has to work from
            // Text alone; its result is cast to string.
            return (string)((IMarkupExtension)new TranslateExtension { Text = key }).ProvideValue(null);
        }
    }
}
