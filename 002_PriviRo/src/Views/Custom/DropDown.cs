/*
 * A Picker that fills its entries from a bound ObservableCollection<object>. Each entry shows one
 * property of an item, and another property of that item becomes SelectedValue. RefreshItems
 * rebuilds Items together with a parallel list of values whenever the collection, DisplayMember,
 * ValueMember or DefaultText changes. Selecting an entry copies the value at the same index into
 * SelectedValue, which in turn invokes OnItemSelect.
 */
using System;
using System.Collections.ObjectModel;
using Xamarin.Essentials;
using Xamarin.Forms;

namespace PriviRo.Views
{
    public partial class DropDown : Picker
    {
        public DropDown()
        {
            SelectedIndexChanged += DropDown_SelectedIndexChanged;
        }

        private void DropDown_SelectedIndexChanged(object sender, EventArgs e)
        {
            // SelectedIndex is -1 when nothing is selected. Otherwise it indexes ItemsLookup
            // directly, so picking the DefaultText entry at index 0 yields an empty value.
            if (SelectedIndex < 0) return;
            SelectedValue = ItemsLookup[SelectedIndex];
        }

        /// <summary>
        /// Entry i holds the ValueMember text of the item shown at Items[i]; RefreshItems fills
        /// both lists together so their indexes match.
        /// </summary>
        private readonly System.Collections.Generic.List<string> ItemsLookup = new System.Collections.Generic.List<string>();

        private void ItemsSource_CollectionChanged(object sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e) => RefreshItems();

        // Rebuilds Items (and the value of each item at the same index) from the bound collection
        private void RefreshItems()
        {
            Items.Clear();
            ItemsLookup.Clear();
            // The optional placeholder entry takes index 0 and shifts every item down by one in
            // both lists.
            if (!string.IsNullOrEmpty(DefaultText))
            {
                Items.Add(DefaultText);
                ItemsLookup.Add("");
            }
            // Only a source that is an ObservableCollection<object> is read; a collection with
            // another element type leaves just the placeholder entry, if any.
            if (ItemsSource is ObservableCollection<object> collection)
                foreach (var item in collection)
                {
                    string text = MemberText(item, DisplayMember);
                    Items.Add(text);
                    ItemsLookup.Add(MemberText(item, ValueMember));
                }
        }

        /// <summary>
        /// An empty member name uses the item itself; otherwise the named property is read by
        /// reflection. A null item, a missing property or a null value all give "". For example,
        /// member "Name" on an item without that property yields "".
        /// </summary>
        private static string MemberText(object item, string member) =>
            (string.IsNullOrEmpty(member) ? item : item?.GetType().GetProperty(member)?.GetValue(item))?.ToString() ?? "";

        #region BindableProperties
        public static readonly BindableProperty SpecialFontFamilyProperty =
            BindableProperty.Create(nameof(SpecialFontFamily), typeof(string), typeof(DropDown),
                string.Empty, BindingMode.OneWay, null, (b, o, n) =>
                {
                    (b as DropDown).SpecialFontFamily = (string)n ?? "";
                }, null, null, (b) =>
                {
                    return (b as DropDown).SpecialFontFamily ?? "";
                });

        /// <summary>
        /// Defaults to OneWayToSource, so the value flows out to the bound source. Each change
        /// replaces null with "" and then calls OnItemSelect if one is set.
        /// </summary>
        public static readonly BindableProperty SelectedValueProperty =
            BindableProperty.Create(nameof(SelectedValue), typeof(string), typeof(DropDown),
                string.Empty, BindingMode.OneWayToSource, null, (b, o, n) =>
                {
                    DropDown ddl = b as DropDown;
                    ddl.SelectedValue = (string)n ?? "";

                    if (ddl.OnItemSelect != null)
                        ddl.OnItemSelect();
                });

        /// <summary>
        /// The change handler unhooks the previous collection before hooking the new one, so only
        /// the current source triggers RefreshItems. Setting null unhooks and keeps the current
        /// entries.
        /// </summary>
        public static readonly BindableProperty ItemsSourceProperty =
            BindableProperty.Create(nameof(ItemsSource), typeof(object), typeof(DropDown),
                null, BindingMode.OneWay, null, (b, o, n) =>
                {
                    DropDown ddl = (b as DropDown);
                    ObservableCollection<object> collection = n as ObservableCollection<object>;

                    if (o is ObservableCollection<object> old)
                        old.CollectionChanged -= ddl.ItemsSource_CollectionChanged;
                    if (collection != null)
                    {
                        collection.CollectionChanged += ddl.ItemsSource_CollectionChanged; // the items follow the collection; the binding context stays the page's

                        ddl.RefreshItems();
                    }
                }, null, null, (b) =>
                {
                    // Creates the default from the BindingContext when it is an
                    // ObservableCollection<object>, and null otherwise.
                    return (b as DropDown).BindingContext as ObservableCollection<object>;
                });

        /// <summary>
        /// Changing which property supplies the entry text rebuilds all entries.
        /// </summary>
        public static readonly BindableProperty DisplayMemberProperty =
            BindableProperty.Create(nameof(DisplayMember), typeof(string), typeof(DropDown),
                string.Empty, BindingMode.OneWay, null, (b, o, n) =>
                {
                    DropDown ddl = (b as DropDown);

                    ddl.DisplayMember = (string)n ?? "";

                    ddl.RefreshItems();
                });

        public static readonly BindableProperty DefaultTextProperty =
            BindableProperty.Create(nameof(DefaultText), typeof(string), typeof(DropDown),
                string.Empty, BindingMode.OneWay, null, (b, o, n) =>
                {
                    DropDown ddl = (b as DropDown);

                    ddl.DefaultText = (string)n ?? "";

                    ddl.RefreshItems();
                });

        /// <summary>
        /// Changing which property supplies each value rebuilds all entries and values.
        /// </summary>
        public static readonly BindableProperty ValueMemberProperty =
            BindableProperty.Create(nameof(ValueMember), typeof(string), typeof(DropDown),
                string.Empty, BindingMode.OneWay, null, (b, o, n) =>
                {
                    DropDown ddl = (b as DropDown);

                    ddl.ValueMember = (string)n ?? "";

                    ddl.RefreshItems();
                });

        public string SpecialFontFamily
        {
            get { return (string)GetValue(SpecialFontFamilyProperty); }
            set { if (this.SpecialFontFamily != value) SetValue(SpecialFontFamilyProperty, value); }
        }

        public string SelectedValue
        {
            get { return (string)GetValue(SelectedValueProperty); }
            // SetValue is called only for a different value, so assigning the current value again
            // does not repeat the change handler or OnItemSelect.
            set { if (this.SelectedValue != value) SetValue(SelectedValueProperty, value); }
        }

        /// <summary>
        /// Called from the SelectedValue change handler after the new value is stored, so the
        /// handler can read SelectedValue.
        /// </summary>
        public Action OnItemSelect { get; set; }

        public object ItemsSource
        {
            get { return GetValue(ItemsSourceProperty); }
            set { if (this.ItemsSource != value) SetValue(ItemsSourceProperty, value); }
        }

        public string DisplayMember
        {
            get { return (string)GetValue(DisplayMemberProperty); }
            set { if (this.DisplayMember != value) SetValue(DisplayMemberProperty, value); }
        }

        public string DefaultText
        {
            get { return (string)GetValue(DefaultTextProperty); }
            set { if (this.DefaultText != value) SetValue(DefaultTextProperty, value); }
        }

        public string ValueMember
        {
            get { return (string)GetValue(ValueMemberProperty); }
            set { if (this.ValueMember != value) SetValue(ValueMemberProperty, value); }
        }
        #endregion
    }
}
