// Stands in for PanCardView's CarouselView: swipeable cards over ItemsSource, one selected (a swipe
// selects the next); the selected item's card is built from ItemTemplate and kept as Content so it
// can be read like any other view.
using System;
using System.Collections;
using System.Collections.Specialized;
using PanCardView.EventArgs;
using Xamarin.Forms;

namespace PanCardView
{
    /// <summary>
    /// Only the selected item's card exists, as Content. PanCardView's CarouselView lays out the
    /// neighbouring cards too and moves them under the finger, which here only SendSwiped and
    /// SendItemTapped stand in for.
    /// </summary>
    public class CarouselView : ContentView
    {
        public static readonly BindableProperty ItemsSourceProperty = BindableProperty.Create(nameof(ItemsSource), typeof(IList), typeof(CarouselView),
            propertyChanged: (b, o, n) => ((CarouselView)b).OnItemsSourceChanged(o as IList, n as IList));

        public static readonly BindableProperty SelectedIndexProperty = BindableProperty.Create(nameof(SelectedIndex), typeof(int), typeof(CarouselView), -1, BindingMode.TwoWay,
            propertyChanged: (b, o, n) => ((CarouselView)b).Refresh());

        public static readonly BindableProperty SelectedItemProperty = BindableProperty.Create(nameof(SelectedItem), typeof(object), typeof(CarouselView), null, BindingMode.TwoWay,
            propertyChanged: (b, o, n) => ((CarouselView)b).OnSelectedItemChanged(n));

        public static readonly BindableProperty ItemTemplateProperty = BindableProperty.Create(nameof(ItemTemplate), typeof(DataTemplate), typeof(CarouselView),
            propertyChanged: (b, o, n) => ((CarouselView)b).Rebuild());

        public IList ItemsSource
        {
            get => (IList)GetValue(ItemsSourceProperty);
            set => SetValue(ItemsSourceProperty, value);
        }

        public int SelectedIndex
        {
            get => (int)GetValue(SelectedIndexProperty);
            set => SetValue(SelectedIndexProperty, value);
        }

        public object SelectedItem
        {
            get => GetValue(SelectedItemProperty);
            set => SetValue(SelectedItemProperty, value);
        }

        public DataTemplate ItemTemplate
        {
            get => (DataTemplate)GetValue(ItemTemplateProperty);
            set => SetValue(ItemTemplateProperty, value);
        }

        public event EventHandler<CardTappedEventArgs> ItemTapped;

        /// <summary>A tap on the selected card (what a finger does on the device).</summary>
        public void SendItemTapped() => ItemTapped?.Invoke(this, new CardTappedEventArgs(SelectedIndex, SelectedItem));

        /// <summary>A swipe to the left: the next card is selected, after the last the first.</summary>
        public void SendSwiped()
        {
            var count = ItemsSource?.Count ?? 0;
            if (count > 0) SelectedIndex = (SelectedIndex + 1) % count;
        }

        void OnItemsSourceChanged(IList oldItems, IList newItems)
        {
            if (oldItems is INotifyCollectionChanged o) o.CollectionChanged -= OnCollectionChanged;
            if (newItems is INotifyCollectionChanged n) n.CollectionChanged += OnCollectionChanged;
            Refresh();
        }

        void OnCollectionChanged(object sender, NotifyCollectionChangedEventArgs e) => Refresh();

        void OnSelectedItemChanged(object item)
        {
            var index = ItemsSource?.IndexOf(item) ?? -1;
            if (index >= 0) SelectedIndex = index;
        }

        /// <summary>Keeps the selection inside the items and shows the selected item's card.</summary>
        void Refresh()
        {
            var count = ItemsSource?.Count ?? 0;
            var index = Math.Min(Math.Max(SelectedIndex, count > 0 ? 0 : -1), count - 1);
            if (index != SelectedIndex)
            {
                SelectedIndex = index;
                return;
            }
            var item = index >= 0 ? ItemsSource[index] : null;
            if (!ReferenceEquals(SelectedItem, item)) SelectedItem = item;
            Rebuild();
        }

        void Rebuild()
        {
            var item = SelectedItem;
            if (item == null || ItemTemplate == null)
            {
                Content = null;
                return;
            }
            var template = ItemTemplate is DataTemplateSelector selector ? selector.SelectTemplate(item, this) : ItemTemplate;
            var view = template.CreateContent() as View;
            if (view != null) view.BindingContext = item;
            Content = view;
        }
    }
}

namespace PanCardView.EventArgs
{
    public class CardTappedEventArgs : System.EventArgs
    {
        public CardTappedEventArgs(int index, object item)
        {
            Index = index;
            Item = item;
        }

        public int Index { get; }

        public object Item { get; }
    }
}
