/*
 * AdvancedComboBox keeps a full item list in UnfilteredItemsSource and publishes either that list
 * or a filtered copy of it as ItemsSource, recomputed whenever the source, the filter, or the
 * filter's own criteria change. A filter reports criteria changes through its RefilteringRequested
 * event, which the box subscribes to while that filter is assigned. Setting TextFilter wraps the
 * text in a private filter object. Clicks on a ComboBoxItemButton placed inside an item are routed
 * up to the owning box and re-raised as ItemButtonClicked with that item's data. SimpleTextFilter
 * is a standalone case-insensitive substring filter whose Reset clears its text.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Markup;
using MeldeTia.Tools;
using Dravidor.GUI.Portable.Controls;
using Dravidor.GUI.Portable.Controls.ComboBoxes;
using Dravidor.GUI.Portable.Controls.RuleBased;

namespace Dravidor.GUI.Portable.Controls.ComboBoxes
{
    public class ComboBoxItemButton : Button
    {
        protected override void OnClick()
        {
            // Looks up a ComboBoxItem for this button through the tree helper; when none is found
            // no item event is raised, but normal click handling still runs.
            var parent = WpfTreeHelper.FirstOfType<ComboBoxItem>(this);
            if (parent != null)
            {
                // ItemsControlFromItemContainer returns the control that generated the container;
                // inside a plain ComboBox the cast yields null and nothing is raised.
                var cb = ItemsControl.ItemsControlFromItemContainer(parent) as AdvancedComboBox;
                cb?.OnItemButtonClicked(parent, this);
            }
            // Runs after ItemButtonClicked, so Click handlers and commands on the button see any
            // changes made by ItemButtonClicked listeners.
            base.OnClick();
        }
    }

    /// <summary>
    /// Lets child elements written inside the box in XAML be added to DataTemplates.
    /// </summary>
    [ContentProperty(nameof(DataTemplates))]
    public class AdvancedComboBox : ComboBox
    {
        public class ItemButtonClickedEventArgs : EventArgs
        {
            public readonly object Item;
            public ItemButtonClickedEventArgs(object item)
            {
                Item = item;
            }
        }
        /// <summary>
        /// Starts non-null so XAML content can be added to it without assigning a collection first.
        /// </summary>
        public ConditionalDataTemplateCollection DataTemplates { get; set; } = new ConditionalDataTemplateCollection();

        public AdvancedComboBox()
        {
            // Each opening of the drop-down resets the current filter; for a SimpleTextFilter this
            // clears its text and brings back the full list.
            this.DropDownOpened += AdvancedComboBox_DropDownOpened;
            // Every item is shown through a ComboBoxItemPresenter unless the caller assigns
            // another ItemTemplate after construction.
            ItemTemplate = new DataTemplate()
            {
                VisualTree = new FrameworkElementFactory(typeof(ComboBoxItemPresenter))
            };
        }

        public Thickness ItemMargin
        {
            get => ItemMarginProperty.GetValue(this);
            set => ItemMarginProperty.SetValue(this, value);
        }

        public string TextFilter
        {
            get => TextFilterProperty.GetValue(this);
            set => TextFilterProperty.SetValue(this, value);
        }

        private void AdvancedComboBox_DropDownOpened(object sender, EventArgs e)
        {
            Filter?.Reset();
        }

        public IEnumerable UnfilteredItemsSource
        {
            get => UnfilteredItemsSourceProperty.GetValue(this);
            set => UnfilteredItemsSourceProperty.SetValue(this, value);
        }

        public FrameworkElement PopupHeader { get; set; }
        public FrameworkElement PopupFooter { get; set; }
        public FrameworkElement PopupOverlay { get; set; }
        public bool LimitPopupWidth { get; set; }
        public IItemFilter Filter
        {
            get => FilterProperty.GetValue(this);
            set => FilterProperty.SetValue(this, value);
        }

        bool _FilterApplied;

        /// <summary>
        /// Filter that backs the TextFilter property; it only matches text and has nothing to
        /// reset.
        /// </summary>
        class TextFilterImpl : IItemFilter
        {
            string _Text;
            public string Text
            {
                get => _Text;
                set
                {
                    // Skips the event when the text is unchanged, so writing the same text twice
                    // does not rebuild ItemsSource.
                    if (_Text == value)
                        return;
                    _Text = value;
                    RefilteringRequested?.Invoke(this, EventArgs.Empty);
                }
            }
            /// <summary>
            /// Null or empty text counts as match-all, which makes ApplyFilter hand the unfiltered
            /// source through as it is.
            /// </summary>
            public bool MatchesAll => string.IsNullOrEmpty(Text);

            public event EventHandler RefilteringRequested;

            public bool MatchesItem(object obj)
            {
                if (MatchesAll)
                    return true;
                // A null item gives a null string, and the lifted comparison null >= 0 is false,
                // so null items never match; "an" matches "Banana" at index 1.
                var s = obj?.ToString();
                if (s?.IndexOf(Text, StringComparison.OrdinalIgnoreCase) >= 0)
                    return true;
                return false;
            }

            public void Reset()
            {
            }
        }
        public DataTemplate SelectionBoxTemplate { get; set; }
        public DataTemplate ItemSuffixTemplate { get; set; }

        /// <summary>
        /// Any one of the three properties can trigger a refilter, each through its own branch.
        /// </summary>
        protected override void OnPropertyChanged(DependencyPropertyChangedEventArgs e)
        {
            base.OnPropertyChanged(e);
            if (UnfilteredItemsSourceProperty.IsProperty(e.Property))
                ApplyFilter();
            else if (FilterProperty.IsProperty(e.Property))
            {
                // Unsubscribing the old filter stops a replaced filter from still rebuilding the
                // list.
                if (e.OldValue is IItemFilter old)
                    old.RefilteringRequested -= Filter_RefilteringRequested;
                if (e.NewValue is IItemFilter filter)
                    filter.RefilteringRequested += Filter_RefilteringRequested;
                ApplyFilter();
            }
            else if (TextFilterProperty.IsProperty(e.Property))
            {
                // An existing text filter is reused: setting its Text raises RefilteringRequested,
                // which calls ApplyFilter. Otherwise, assigning a new filter re-enters this method
                // through the Filter branch, which subscribes and applies it. Any other filter
                // assigned to Filter is replaced by the text filter.
                if (Filter is TextFilterImpl ff)
                    ff.Text = e.NewValue as string;
                else
                    Filter = new TextFilterImpl() { Text = e.NewValue as string };
            }
        }

        private void Filter_RefilteringRequested(object sender, EventArgs e)
        {
            ApplyFilter();
        }

        /// <summary>
        /// Does nothing until UnfilteredItemsSource is set. The filtered result is a fixed array,
        /// so later edits to the source collection only show up after the next refilter. When there
        /// is no filter or it matches everything, the source object itself is assigned.
        /// </summary>
        private void ApplyFilter()
        {
            var src = UnfilteredItemsSource;
            if (src == null)
                return;
            _FilterApplied = true;
            // The current selection is read before ItemsSource is replaced so it can be kept in
            // the filtered list.
            var selection = SelectedItem;
            var f = Filter;
            // The selected item is kept even if it fails the filter. Example: source Apple,
            // Banana, Cherry with Cherry selected and text "an" gives Banana, Cherry.
            if (f != null && f.MatchesAll == false)
                ItemsSource = src.OfType<object>().Where(x => f.MatchesItem(x) || x == selection).ToArray();
            else
                ItemsSource = src;
        }

        public event EventHandler<ItemButtonClickedEventArgs> ItemButtonClicked;

        /// <summary>
        /// Public so ComboBoxItemButton can call it; the container's DataContext is the data item
        /// it was generated for.
        /// </summary>
        public void OnItemButtonClicked(ComboBoxItem visual, ComboBoxItemButton button)
        {
            ItemButtonClicked?.Invoke(this, new ItemButtonClickedEventArgs(visual.DataContext));
        }

        /// <summary>
        /// Dependency properties for the wrappers above, registered through the helper factory;
        /// ItemMargin defaults to a zero Thickness.
        /// </summary>
        public static readonly TypedProperty<Thickness> ItemMarginProperty = DependencyPropertyFactory<Thickness>.RegisterFrameworkProperty<AdvancedComboBox>("ItemMargin", default(Thickness), PropertyOptions.None);
        public static readonly TypedProperty<string> TextFilterProperty = DependencyPropertyFactory<string>.RegisterFrameworkProperty<AdvancedComboBox>(nameof(TextFilter), null, PropertyOptions.None);
        public static readonly TypedProperty<IEnumerable> UnfilteredItemsSourceProperty = DependencyPropertyFactory<IEnumerable>.RegisterFrameworkProperty<AdvancedComboBox>(nameof(UnfilteredItemsSource), null, PropertyOptions.None);
        public static readonly TypedProperty<IItemFilter> FilterProperty = DependencyPropertyFactory<IItemFilter>.RegisterFrameworkProperty<AdvancedComboBox>("Filter", null, PropertyOptions.None);
    }
}

/// <summary>
/// Text filter that can be bound to: its setter raises a property change and a refilter request on
/// every assignment, even when the value is unchanged.
/// </summary>
public class SimpleTextFilter : NotifyPropertyChangedImpl, IItemFilter
{
    string _Text;
    public string Text
    {
        get => _Text;
        set
        {
            _Text = value;
            OnPropertyChanged(nameof(Text));
            RefilteringRequested?.Invoke(this, EventArgs.Empty);
        }
    }

    /// <summary>
    /// Empty text matches everything, including null items; otherwise null items are rejected and
    /// the text may occur anywhere in ToString, ignoring case.
    /// </summary>
    public bool MatchesItem(object obj)
    {
        string prefix = Text;
        if (string.IsNullOrEmpty(prefix))
            return true;
        if (obj == null)
            return false;
        if (obj.ToString()?.IndexOf(prefix, StringComparison.OrdinalIgnoreCase) >= 0)
            return true;
        return false;
    }

    /// <summary>
    /// Setting Text to null raises RefilteringRequested, so an owning AdvancedComboBox goes back to
    /// the full list.
    /// </summary>
    public void Reset()
    {
        Text = null;
    }

    public bool MatchesAll => string.IsNullOrEmpty(Text);

    public event EventHandler RefilteringRequested;
}
