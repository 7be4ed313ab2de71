using PriviRo.Controls;
using PriviRo.Converters;
using PriviRo.Extensions;
using Rg.Plugins.Popup.Animations;
using Rg.Plugins.Popup.Enums;
using Rg.Plugins.Popup.Pages;
using SellaNex;
using Xamarin.Forms;
using Xamarin.Forms.Internals;
using Xamarin.Forms.Xaml;

namespace PriviRo.Views
{
    public partial class EventsPeekPopup : PopupPage
    {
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

            this.Resources = new ResourceDictionary();
            var greaterThanZero = new GreaterThanZeroConverter();
            this.Resources.Add("GreaterThanZero", greaterThanZero);
            this.BackgroundColor = Color.Black;
            this.Padding = new Thickness(10.0);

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
            eventsCollection.SetBinding(SelectableItemsView.SelectionChangedCommandParameterProperty, new Binding("SelectedItem", source: eventsCollection));
            eventsCollection.SetBinding(ItemsView.ItemsSourceProperty, new Binding("Events"));
            eventsCollection.ItemsLayout = new GridItemsLayout(ItemsLayoutOrientation.Vertical)
            {
                VerticalItemSpacing = 5.0
            };

            var itemTemplate = new DataTemplate();
            var templateLoader = new dm();
            templateLoader.parentValues = new object[] { itemTemplate, eventsCollection, listLayout, contentGrid, rootLayout, this };
            templateLoader.root = this;
            ((IDataTemplate)itemTemplate).LoadTemplate = templateLoader.LoadDataTemplate;
            eventsCollection.ItemTemplate = itemTemplate;

            emptyLabel.Text = GetTranslation("EventEmptyList");
            emptyLabel.TextColor = (Color)GetStaticResource("ContrastTxtColor");
            emptyLabel.HorizontalTextAlignment = TextAlignment.Center;
            emptyLayout.Children.Add(emptyLabel);
            eventsCollection.EmptyView = emptyLayout;
            listLayout.Children.Add(eventsCollection);

            moreEventsLabel.SetBinding(VisualElement.IsVisibleProperty, new Binding("MoreEventsCount", converter: greaterThanZero, source: this));
            moreEventsLabel.HorizontalTextAlignment = TextAlignment.Center;
            moreEventsLabel.TextColor = (Color)GetStaticResource("ContrastTxtColor");
            moreEventsLabel.VerticalOptions = LayoutOptions.EndAndExpand;

            var moreEventsText = new FormattedString();
            var moreEventsCountSpan = new Span();
            moreEventsCountSpan.SetBinding(Span.TextProperty, new Binding("MoreEventsCount", source: this));
            moreEventsText.Spans.Add(moreEventsCountSpan);
            moreEventsText.Spans.Add(new Span { Text = " " });
            moreEventsText.Spans.Add(new Span { Text = GetTranslation("MoreEvents") });
            moreEventsLabel.FormattedText = moreEventsText;
            listLayout.Children.Add(moreEventsLabel);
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

            loadingView.IsVisible = false;
            loadingView.IsEnabled = false;
            loadingView.BackgroundColor = (Color)GetStaticResource("LoadingBgColor");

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

        private sealed class dm
        {
            internal object[] parentValues;
            internal EventsPeekPopup root;

            internal object LoadDataTemplate()
            {
                var itemGrid = new Grid();
                itemGrid.BackgroundColor = (Color)GetStaticResource("GridBgColor");
                itemGrid.RowSpacing = 0.0;
                itemGrid.Padding = new Thickness(5.0, 5.0, 5.0, 5.0);
                itemGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
                itemGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });

                var detailGrid = new Grid();
                detailGrid.Margin = new Thickness(0.0);
                detailGrid.Padding = new Thickness(0.0);
                detailGrid.RowSpacing = 0.0;
                detailGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Star });
                detailGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(35.0) });
                detailGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
                detailGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
                detailGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });

                var descriptionLabel = new Label();
                descriptionLabel.SetBinding(Label.TextProperty, new Binding("Description"));
                descriptionLabel.LineBreakMode = LineBreakMode.TailTruncation;
                descriptionLabel.FontSize = Device.GetNamedSize(NamedSize.Medium, typeof(Label));
                descriptionLabel.TextColor = (Color)GetStaticResource("ContrastTxtColor");
                detailGrid.Children.Add(descriptionLabel, 0, 0);

                var pathCrumb = new Breadcrumb();
                pathCrumb.HorizontalOptions = LayoutOptions.Start;
                pathCrumb.SetBinding(Breadcrumb.SegmentsProperty, new Binding("PathSegments"));
                pathCrumb.TextColor = (Color)GetStaticResource("SecondaryTxtColor");
                pathCrumb.Separator = "\uf337";
                pathCrumb.SeparatorFontFamily = (string)GetStaticResource("MaterialFontFamily");
                detailGrid.Children.Add(pathCrumb, 0, 1);

                var endPathLabel = new Label();
                endPathLabel.SetBinding(Label.TextProperty, new Binding("EndPathLabel"));
                endPathLabel.TextColor = (Color)GetStaticResource("AlternativeTxtColor");
                detailGrid.Children.Add(endPathLabel, 0, 2);

                var objectTypeLabel = new Label();
                objectTypeLabel.Text = " ";
                objectTypeLabel.FontFamily = (string)GetStaticResource("TalmenexFontFamily");
                objectTypeLabel.FontSize = 30.0;
                objectTypeLabel.VerticalTextAlignment = TextAlignment.Center;
                objectTypeLabel.HorizontalTextAlignment = TextAlignment.Center;
                objectTypeLabel.TextColor = (Color)GetStaticResource("SecondaryTxtColor");
                var glyphs = new (FireItem, string)[] { (FireItem.TIMER, "\ue823"), (FireItem.ZONE, "\ue928"), (FireItem.GROUP, "\ue912"), (FireItem.LOOP, "\ue91a"),
                    (FireItem.POINT, "\ue91a"), (FireItem.IFM4IO, "\ue912"), (FireItem.IFM4R, "\ue915"), (FireItem.PSU, "\ue920"),
                    (FireItem.IFM16IO, "\ue916"), (FireItem.DIALER, "\ue90b"), (FireItem.EXTINCTION, "\ue910") };
                foreach (var (objectType, glyph) in glyphs)
                {
                    var objectTypeTrigger = new DataTrigger(typeof(Label)) { Binding = new Binding("ObjectType"), Value = objectType };
                    objectTypeTrigger.Setters.Add(new Setter { Property = Label.TextProperty, Value = glyph });
                    objectTypeLabel.Triggers.Add(objectTypeTrigger);
                }
                Grid.SetRowSpan(objectTypeLabel, 3);
                detailGrid.Children.Add(objectTypeLabel, 1, 0);
                itemGrid.Children.Add(detailGrid, 0, 0);

                var detailPathCrumb = new Breadcrumb();
                detailPathCrumb.HorizontalOptions = LayoutOptions.End;
                detailPathCrumb.SetBinding(Breadcrumb.SegmentsProperty, new Binding("DetailPathSegments"));
                detailPathCrumb.TextColor = (Color)GetStaticResource("SecondaryTxtColor");
                detailPathCrumb.Separator = "\uf337";
                detailPathCrumb.SeparatorFontFamily = (string)GetStaticResource("MaterialFontFamily");
                itemGrid.Children.Add(detailPathCrumb, 0, 1);

                var timestampLabel = new Label();
                timestampLabel.SetBinding(Label.TextProperty, new Binding("Timestamp"));
                timestampLabel.LineBreakMode = LineBreakMode.TailTruncation;
                timestampLabel.HorizontalOptions = LayoutOptions.End;
                timestampLabel.TextColor = (Color)GetStaticResource("AlternativeTxtColor");
                itemGrid.Children.Add(timestampLabel, 0, 2);

                return itemGrid;
            }
        }

        private static object GetStaticResource(string key)
        {
            var value = Application.Current.Resources[key];
            return value is OnPlatform<string> onPlatform ? (string)onPlatform : value;
        }

        private static string GetTranslation(string key)
        {
            return (string)((IMarkupExtension)new TranslateExtension { Text = key }).ProvideValue(null);
        }
    }
}
