// The project's Dashboard control (PriviRo.Controls): a wrapping grid of tiles, one per DashboardElement.
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Windows.Input;
using Xamarin.Forms;

namespace PriviRo.Controls
{
    /// <summary>
    /// Turns the Elements collection into a wrapping grid of tiles. Refresh hands the collection
    /// and a template to the FlexLayout through BindableLayout, each tile is bound to one
    /// DashboardElement, and a tap runs Command with that element.
    /// </summary>
    public class Dashboard : ContentView
    {
        /// <summary>
        /// Each setter raises PropertyChanged with its own name, taken from CallerMemberName, so a
        /// tile already on screen follows later changes. It raises the event even when the value
        /// set is the same.
        /// </summary>
        public class DashboardElement : INotifyPropertyChanged
        {
            string _title, _tag, _image, _fontFamily;
            Color _bgColor = Color.Default;

            public string Title { get => _title; set { _title = value; OnPropertyChanged(); } }
            public string Tag { get => _tag; set { _tag = value; OnPropertyChanged(); } }
            public string Image { get => _image; set { _image = value; OnPropertyChanged(); } }
            public string FontFamily { get => _fontFamily; set { _fontFamily = value; OnPropertyChanged(); } }
            public Color BgColor { get => _bgColor; set { _bgColor = value; OnPropertyChanged(); } }

            public event PropertyChangedEventHandler PropertyChanged;
            protected void OnPropertyChanged([CallerMemberName] string propertyName = "") => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        /// <summary>
        /// Only replacing the whole collection calls Refresh. Adding to or removing from the same
        /// ObservableCollection reaches the tiles through BindableLayout's own tracking of
        /// collection changes.
        /// </summary>
        public static readonly BindableProperty ElementsProperty = BindableProperty.Create(nameof(Elements), typeof(ObservableCollection<DashboardElement>), typeof(Dashboard), null, propertyChanged: (b, o, n) => ((Dashboard)b).Refresh());
        /// <summary>
        /// No callback is needed here because tiles read Command when tapped, so a command set
        /// after the tiles exist is still used.
        /// </summary>
        public static readonly BindableProperty CommandProperty = BindableProperty.Create(nameof(Command), typeof(ICommand), typeof(Dashboard), null);
        public static readonly BindableProperty CustomTemplateProperty = BindableProperty.Create(nameof(CustomTemplate), typeof(DataTemplate), typeof(Dashboard), null, propertyChanged: (b, o, n) => ((Dashboard)b).Refresh());

        public ObservableCollection<DashboardElement> Elements { get => (ObservableCollection<DashboardElement>)GetValue(ElementsProperty); set => SetValue(ElementsProperty, value); }
        public ICommand Command { get => (ICommand)GetValue(CommandProperty); set => SetValue(CommandProperty, value); }
        public DataTemplate CustomTemplate { get => (DataTemplate)GetValue(CustomTemplateProperty); set => SetValue(CustomTemplateProperty, value); }

        /// <summary>
        /// Each default tile gets a relative basis of 0.48, so two fit a row (0.96 of the width)
        /// and a third wraps to the next row, with SpaceEvenly spreading the leftover space.
        /// </summary>
        readonly FlexLayout tiles = new FlexLayout { Wrap = FlexWrap.Wrap, JustifyContent = FlexJustify.SpaceEvenly };

        public Dashboard()
        {
            Content = tiles;
            // Runs once here so the default template is in place before any property is set. While
            // Elements is null the layout stays empty.
            Refresh();
        }

        void Refresh()
        {
            // A null CustomTemplate falls back to CreateTile. Tiles made from a custom template
            // get neither the tap handler nor the basis that CreateTile sets.
            BindableLayout.SetItemTemplate(tiles, CustomTemplate ?? new DataTemplate(CreateTile));
            BindableLayout.SetItemsSource(tiles, Elements);
        }

        View CreateTile()
        {
            var glyph = new Label { FontSize = 40, HorizontalTextAlignment = TextAlignment.Center };
            glyph.SetBinding(Label.TextProperty, nameof(DashboardElement.Image));
            glyph.SetBinding(Label.FontFamilyProperty, nameof(DashboardElement.FontFamily));
            var title = new Label { FontSize = 12, HorizontalTextAlignment = TextAlignment.Center };
            title.SetBinding(Label.TextProperty, nameof(DashboardElement.Title));
            var tile = new StackLayout { Margin = new Thickness(0, 5), Children = { glyph, title } };
            tile.SetBinding(VisualElement.BackgroundColorProperty, nameof(DashboardElement.BgColor));
            FlexLayout.SetBasis(tile, new FlexBasis(0.48f, true));
            var tap = new TapGestureRecognizer();
            // Command and BindingContext are read at tap time, so the parameter is the tile's
            // DashboardElement. With no command, or when CanExecute is false, the tap does
            // nothing.
            tap.Tapped += (s, e) => { if (Command?.CanExecute(tile.BindingContext) ?? false) Command.Execute(tile.BindingContext); };
            tile.GestureRecognizers.Add(tap);
            return tile;
        }
    }
}
