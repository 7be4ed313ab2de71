/*
 * Builds, in code, the view for one row of the event register, along with the small helpers it is
 * put together from. CreateEventItemView lays out a two-column grid. A check column spans all four
 * rows, and a content column stacks the header, the expandable details, the path and the
 * timestamp. Plain bindings resolve against the row's item, while every tap resolves its command
 * on the page itself and passes the row item as the parameter. Colours, fonts and converters come
 * through LookupResource, which prefers the page's own resources over the application's and
 * unwraps platform-specific strings.
 */
using SellaNex;
using PriviRo.Controls;
using PriviRo.ViewModels;
using System;
using Xamarin.Essentials;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace PriviRo.Views
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class EventRegisterPage : ContentPage
    {
        /// <summary>
        /// Returns a fresh tree on each call, so every row gets its own controls. Single-path
        /// bindings here name properties of whatever item becomes the row's BindingContext.
        /// </summary>
        private View CreateEventItemView()
        {
            // Outer grid: rows 0–3 of column 1 hold header, details, path and timestamp. Column 0
            // (Auto) holds only the check stack, so it takes no width while that stack is hidden.
            var itemGrid = new Grid
            {
                Padding = new Thickness(5, 5, 5, 5),
                BackgroundColor = (Color)LookupResource("GridBgColor"),
                RowSpacing = 0,
                ColumnSpacing = 0
            };
            // The two triggers swap the background with the item's ToBeNoted flag. True paints
            // AppAccentColor, and False restores GridBgColor, the same colour set above as the
            // initial background.
            itemGrid.Triggers.Add(CreateDataTrigger(typeof(Grid), "ToBeNoted", "False", VisualElement.BackgroundColorProperty, LookupResource("GridBgColor")));
            itemGrid.Triggers.Add(CreateDataTrigger(typeof(Grid), "ToBeNoted", "True", VisualElement.BackgroundColorProperty, LookupResource("AppAccentColor")));
            // All four rows are Auto, so a row whose content is hidden takes no height; this is
            // what lets the detail row vanish when the item is not expanded.
            itemGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            itemGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            itemGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            itemGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            itemGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            itemGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Star });

            // InputTransparent on both the stack and the box lets touches fall through, so the box
            // cannot be toggled by tapping it; its tick only mirrors ToBeNoted.
            var checkStack = new StackLayout
            {
                InputTransparent = true,
                Padding = new Thickness(0),
                Margin = new Thickness(0),
                VerticalOptions = LayoutOptions.Center
            };
            Grid.SetRowSpan(checkStack, 4);
            Grid.SetColumn(checkStack, 0);
            checkStack.SetBinding(VisualElement.IsVisibleProperty, "IsRegister");
            var selectBox = new CheckBox
            {
                InputTransparent = true,
                Color = (Color)LookupResource("ContrastBgColor")
            };
            selectBox.SetBinding(CheckBox.IsCheckedProperty, "ToBeNoted");
            // The box shows only when the item is IsRegister (through its stack) and the page's
            // view model has IsMultiSelect. This binding takes the page as source because the
            // row's own context is the item.
            selectBox.SetBinding(VisualElement.IsVisibleProperty, new Binding("BindingContext.IsMultiSelect", source: this));
            checkStack.Children.Add(selectBox);
            itemGrid.Children.Add(checkStack);

            // Header layout: column 0 (Star) stacks description over end path, and column 1 (Auto)
            // holds whichever state stack is visible. Column 2 is fixed at 35 units for the
            // object-type glyph spanning both rows.
            var headerGrid = new Grid
            {
                Margin = new Thickness(0, 0, 0, 0),
                Padding = new Thickness(0, 0, 0, 0),
                RowSpacing = 0,
                ColumnSpacing = 5
            };
            Grid.SetRow(headerGrid, 0);
            Grid.SetColumn(headerGrid, 1);
            headerGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Star });
            headerGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            headerGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(35) });
            headerGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            headerGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });

            var descriptionLabel = new Label
            {
                LineBreakMode = LineBreakMode.TailTruncation,
                FontSize = Device.GetNamedSize(NamedSize.Medium, typeof(Label)),
                TextColor = (Color)LookupResource("ContrastTxtColor")
            };
            Grid.SetRow(descriptionLabel, 0);
            Grid.SetColumn(descriptionLabel, 0);
            descriptionLabel.SetBinding(Label.TextProperty, "Description");
            headerGrid.Children.Add(descriptionLabel);

            var endPathLabel = new Label
            {
                LineBreakMode = LineBreakMode.TailTruncation,
                TextColor = (Color)LookupResource("AlternativeTxtColor")
            };
            Grid.SetRow(endPathLabel, 1);
            Grid.SetColumn(endPathLabel, 0);
            endPathLabel.SetBinding(Label.TextProperty, "EndPathLabel");
            headerGrid.Children.Add(endPathLabel);

            // signStack and placeholderStack are both placed by CreateStateStack in the same cell.
            // signStack binds IsRegister directly, while the placeholder binds it through the
            // InvertBool converter.
            var signStack = CreateStateStack();
            signStack.SetBinding(VisualElement.IsVisibleProperty, "IsRegister");

            var signedLabel = new Label
            {
                FontFamily = (string)LookupResource("MaterialFontFamily"),
                Text = "ﹰ",
                TextColor = (Color)LookupResource("ContrastTxtColor"),
                FontSize = 15,
                HorizontalTextAlignment = TextAlignment.Center,
                VerticalTextAlignment = TextAlignment.End
            };
            signedLabel.SetBinding(VisualElement.IsVisibleProperty, "Signed");
            // Both the signed mark and the notes glyph bind the page's SignCommand, so tapping
            // either one passes this row's item to it.
            signedLabel.GestureRecognizers.Add(CreatePageCommandTap("SignCommand"));
            signStack.Children.Add(signedLabel);

            var notesLabel = new Label
            {
                FontFamily = (string)LookupResource("MaterialFontFamily"),
                TextColor = (Color)LookupResource("ContrastTxtColor"),
                FontSize = 35,
                HorizontalTextAlignment = TextAlignment.Center,
                VerticalTextAlignment = TextAlignment.Center
            };
            // The label has no Text of its own, so it stays empty until HasNotes is True or False
            // and one of these triggers sets the glyph.
            notesLabel.Triggers.Add(CreateDataTrigger(typeof(Label), "HasNotes", "True", Label.TextProperty, "\uF219"));
            notesLabel.Triggers.Add(CreateDataTrigger(typeof(Label), "HasNotes", "False", Label.TextProperty, "\uF224"));
            notesLabel.GestureRecognizers.Add(CreatePageCommandTap("SignCommand"));
            signStack.Children.Add(notesLabel);
            headerGrid.Children.Add(signStack);

            var placeholderStack = CreateStateStack();
            placeholderStack.SetBinding(VisualElement.IsVisibleProperty, new Binding("IsRegister", converter: (IValueConverter)LookupResource("InvertBool")));
            // A blank at font size 35, the same as the notes glyph, so the shared cell keeps a
            // similar height when the sign stack is hidden.
            var placeholderLabel = new Label
            {
                FontSize = 35,
                Text = " ",
                HorizontalTextAlignment = TextAlignment.Center,
                VerticalTextAlignment = TextAlignment.Center
            };
            placeholderStack.Children.Add(placeholderLabel);
            headerGrid.Children.Add(placeholderStack);

            // Text starts as a blank, and that blank stays when ObjectType matches none of the
            // triggers below.
            var objectTypeLabel = new Label
            {
                VerticalTextAlignment = TextAlignment.Center,
                HorizontalTextAlignment = TextAlignment.Center,
                FontSize = 35,
                Text = " ",
                FontFamily = (string)LookupResource("TalmenexFontFamily"),
                TextColor = (Color)LookupResource("SecondaryTxtColor")
            };
            Grid.SetRowSpan(objectTypeLabel, 2);
            Grid.SetColumn(objectTypeLabel, 2);
            // One trigger per FireItem type. LOOP and POINT set the same glyph, as do GROUP and
            // IFM4IO, so those pairs look alike on screen; a type without a trigger shows the
            // blank.
            objectTypeLabel.Triggers.Add(CreateDataTrigger(typeof(Label), "ObjectType", FireItem.TIMER, Label.TextProperty, "\uE823"));
            objectTypeLabel.Triggers.Add(CreateDataTrigger(typeof(Label), "ObjectType", FireItem.ZONE, Label.TextProperty, "\uE928"));
            objectTypeLabel.Triggers.Add(CreateDataTrigger(typeof(Label), "ObjectType", FireItem.GROUP, Label.TextProperty, "\uE912"));
            objectTypeLabel.Triggers.Add(CreateDataTrigger(typeof(Label), "ObjectType", FireItem.LOOP, Label.TextProperty, "\uE91A"));
            objectTypeLabel.Triggers.Add(CreateDataTrigger(typeof(Label), "ObjectType", FireItem.POINT, Label.TextProperty, "\uE91A"));
            objectTypeLabel.Triggers.Add(CreateDataTrigger(typeof(Label), "ObjectType", FireItem.IFM4IO, Label.TextProperty, "\uE912"));
            objectTypeLabel.Triggers.Add(CreateDataTrigger(typeof(Label), "ObjectType", FireItem.IFM4R, Label.TextProperty, "\uE915"));
            objectTypeLabel.Triggers.Add(CreateDataTrigger(typeof(Label), "ObjectType", FireItem.PSU, Label.TextProperty, "\uE920"));
            objectTypeLabel.Triggers.Add(CreateDataTrigger(typeof(Label), "ObjectType", FireItem.IFM16IO, Label.TextProperty, "\uE916"));
            objectTypeLabel.Triggers.Add(CreateDataTrigger(typeof(Label), "ObjectType", FireItem.DIALER, Label.TextProperty, "\uE90B"));
            objectTypeLabel.Triggers.Add(CreateDataTrigger(typeof(Label), "ObjectType", FireItem.EXTINCTION, Label.TextProperty, "\uE910"));
            headerGrid.Children.Add(objectTypeLabel);
            itemGrid.Children.Add(headerGrid);

            // The detail row (row 1) is driven by the item: IsExpanded hides and disables it,
            // while RowOpacity and RowHeight set its opacity and requested height.
            var detailGrid = new Grid
            {
                Margin = new Thickness(0),
                Padding = new Thickness(0),
                RowSpacing = 0,
                ColumnSpacing = 5
            };
            Grid.SetRow(detailGrid, 1);
            Grid.SetColumn(detailGrid, 1);
            detailGrid.SetBinding(VisualElement.OpacityProperty, "RowOpacity");
            detailGrid.SetBinding(VisualElement.HeightRequestProperty, "RowHeight");
            detailGrid.SetBinding(VisualElement.IsEnabledProperty, "IsExpanded");
            detailGrid.SetBinding(VisualElement.IsVisibleProperty, "IsExpanded");
            // Column 0 (Star) holds the detail breadcrumb, and columns 1–4 are 40 units each. The
            // three action labels go into columns 2, 3 and 4, which leaves column 1 as a gap.
            detailGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Star });
            detailGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(40) });
            detailGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(40) });
            detailGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(40) });
            detailGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(40) });
            detailGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });

            var detailPath = new Breadcrumb
            {
                HorizontalOptions = LayoutOptions.Start,
                TextColor = (Color)LookupResource("SecondaryTxtColor"),
                SeparatorFontFamily = (string)LookupResource("MaterialFontFamily")
            };
            Grid.SetColumn(detailPath, 0);
            detailPath.SetBinding(Breadcrumb.SegmentsProperty, "DetailPathSegments");
            // The separator is set once with SetValue, not bound, so every row shows the same
            // glyph; pathCrumb below uses the same constant.
            detailPath.SetValue(Breadcrumb.SeparatorProperty, "\uF337");
            detailGrid.Children.Add(detailPath);

            // Each call yields one action tile. The second, for example, goes into column 3, shows
            // while CanSnapshot is true, and on tap runs the page's RequestSnapshotCommand with
            // this row's item.
            detailGrid.Children.Add(CreateActionLabel("CanJumpToMap", "\uF34E", 2, "OpenMapCommand"));
            detailGrid.Children.Add(CreateActionLabel("CanSnapshot", "\uF567", 3, "RequestSnapshotCommand"));
            detailGrid.Children.Add(CreateActionLabel("CanJumpTo", "\uF2FD", 4, "OpenDetailCommand"));
            itemGrid.Children.Add(detailGrid);

            // Row 2 shows the item's PathSegments aligned to the end of the content column,
            // whether or not the row is expanded.
            var pathCrumb = new Breadcrumb
            {
                HorizontalOptions = LayoutOptions.End,
                TextColor = (Color)LookupResource("SecondaryTxtColor"),
                SeparatorFontFamily = (string)LookupResource("MaterialFontFamily")
            };
            Grid.SetRow(pathCrumb, 2);
            Grid.SetColumn(pathCrumb, 1);
            pathCrumb.SetBinding(Breadcrumb.SegmentsProperty, "PathSegments");
            pathCrumb.SetValue(Breadcrumb.SeparatorProperty, "\uF337");
            itemGrid.Children.Add(pathCrumb);

            var timestampLabel = new Label
            {
                HorizontalOptions = LayoutOptions.End,
                TextColor = (Color)LookupResource("AlternativeTxtColor")
            };
            Grid.SetRow(timestampLabel, 3);
            Grid.SetColumn(timestampLabel, 1);
            // Timestamp is bound with no converter or format string, so the item's value decides
            // the text shown.
            timestampLabel.SetBinding(Label.TextProperty, "Timestamp");
            itemGrid.Children.Add(timestampLabel);

            return itemGrid;
        }

        /// <summary>
        /// Static because it reads no page state. It places a horizontal, end-aligned stack at
        /// column 1, rows 0–1, of the header grid; callers add the children and the visibility
        /// binding.
        /// </summary>
        private static StackLayout CreateStateStack()
        {
            var stack = new StackLayout
            {
                Spacing = 0,
                Margin = new Thickness(2),
                Padding = new Thickness(2),
                Orientation = StackOrientation.Horizontal,
                HorizontalOptions = LayoutOptions.End
            };
            Grid.SetRow(stack, 0);
            Grid.SetRowSpan(stack, 2);
            Grid.SetColumn(stack, 1);
            return stack;
        }

        /// <summary>
        /// With a 40-unit column and HeightRequest 40, each action is a 40×40 tile on
        /// SecondaryBgColor. visiblePath is bound against the row item, while commandPath is
        /// resolved on the page by CreatePageCommandTap.
        /// </summary>
        private Label CreateActionLabel(string visiblePath, string glyph, int column, string commandPath)
        {
            var label = new Label
            {
                FontFamily = (string)LookupResource("MaterialFontFamily"),
                Text = glyph,
                TextColor = (Color)LookupResource("ContrastTxtColor"),
                BackgroundColor = (Color)LookupResource("SecondaryBgColor"),
                HeightRequest = 40,
                HorizontalTextAlignment = TextAlignment.Center,
                VerticalTextAlignment = TextAlignment.Center,
                FontSize = 18,
                Margin = new Thickness(0)
            };
            Grid.SetColumn(label, column);
            label.SetBinding(VisualElement.IsVisibleProperty, visiblePath);
            label.GestureRecognizers.Add(CreatePageCommandTap(commandPath));
            return label;
        }

        private TapGestureRecognizer CreatePageCommandTap(string commandPath)
        {
            var tap = new TapGestureRecognizer();
            // Using the page as source means commandPath must name a page property, not an item
            // property.
            tap.SetBinding(TapGestureRecognizer.CommandProperty, new Binding(commandPath, source: this));
            // "." with no source takes the recognizer's inherited BindingContext, which is the
            // tapped row's item.
            tap.SetBinding(TapGestureRecognizer.CommandParameterProperty, new Binding("."));
            return tap;
        }

        /// <summary>
        /// While the value at path on the target's BindingContext equals value, property takes
        /// setterValue, and it reverts once the condition stops holding. Several triggers on one
        /// property therefore work as a lookup table.
        /// </summary>
        private static DataTrigger CreateDataTrigger(Type targetType, string path, object value, BindableProperty property, object setterValue)
        {
            var trigger = new DataTrigger(targetType)
            {
                Binding = new Binding(path),
                Value = value
            };
            trigger.Setters.Add(new Setter { Property = property, Value = setterValue });
            return trigger;
        }

        private object LookupResource(string key)
        {
            // The page's own Resources are checked first, null-guarded. The fallback indexer on
            // Application.Current.Resources throws KeyNotFoundException if the key is absent there
            // too.
            if (Resources != null && Resources.TryGetValue(key, out object value))
                return value;
            var appValue = Application.Current.Resources[key];
            // An OnPlatform<string> is converted to the current platform's string so that callers'
            // (string) casts succeed; any other value is returned unchanged.
            return appValue is OnPlatform<string> onPlatform ? (string)onPlatform : appValue;
        }
    }
}
