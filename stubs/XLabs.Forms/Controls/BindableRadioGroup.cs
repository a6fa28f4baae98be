// Stand-in for XLabs.Forms (XLabs.Forms.Controls.BindableRadioGroup; the XLabs package is not served on NuGet).
// Own code written from the app's callers: ItemsSource, Items, SelectedIndex, CheckedChanged (index of the checked item).
using System;
using System.Collections;
using System.Collections.Generic;
using Xamarin.Forms;

namespace XLabs.Forms.Controls
{
    public class BindableRadioGroup : StackLayout
    {
        public static readonly BindableProperty ItemsSourceProperty = BindableProperty.Create(nameof(ItemsSource), typeof(IEnumerable), typeof(BindableRadioGroup), null,
            propertyChanged: (b, o, n) => ((BindableRadioGroup)b).OnItemsSourceChanged((IEnumerable)n));
        public static readonly BindableProperty SelectedIndexProperty = BindableProperty.Create(nameof(SelectedIndex), typeof(int), typeof(BindableRadioGroup), -1, BindingMode.TwoWay,
            propertyChanged: (b, o, n) => ((BindableRadioGroup)b).OnSelectedIndexChanged((int)n));

        public List<CustomRadioButton> Items { get; } = new List<CustomRadioButton>();
        public event EventHandler<int> CheckedChanged;

        public IEnumerable ItemsSource { get => (IEnumerable)GetValue(ItemsSourceProperty); set => SetValue(ItemsSourceProperty, value); }
        public int SelectedIndex { get => (int)GetValue(SelectedIndexProperty); set => SetValue(SelectedIndexProperty, value); }

        void OnItemsSourceChanged(IEnumerable source)
        {
            Items.Clear();
            Children.Clear();
            SelectedIndex = -1;
            if (source == null) return;
            int index = 0;
            foreach (object item in source)
            {
                var button = new CustomRadioButton { Id = index++, Text = item.ToString() };
                button.PropertyChanged += (s, e) => { if (e.PropertyName == nameof(CustomRadioButton.Checked) && button.Checked) OnButtonChecked(button); };
                Items.Add(button);
                Children.Add(button);
            }
        }

        void OnButtonChecked(CustomRadioButton button)
        {
            foreach (CustomRadioButton other in Items)
                if (other != button) other.Checked = false;
            int index = Items.IndexOf(button);
            SelectedIndex = index;
            CheckedChanged?.Invoke(this, index);
        }

        void OnSelectedIndexChanged(int index)
        {
            if (index >= 0 && index < Items.Count) Items[index].Checked = true;
        }
    }
}
