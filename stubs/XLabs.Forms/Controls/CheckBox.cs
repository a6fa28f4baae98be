// Stand-in for XLabs.Forms (XLabs.Forms.Controls.CheckBox; the XLabs package is not served on NuGet).
// Own code written from the app's callers: Checked, CheckedChanged, DefaultText, FontSize.
using System;
using Xamarin.Forms;

namespace XLabs.Forms.Controls
{
    public class CheckBox : ContentView
    {
        public static readonly BindableProperty CheckedProperty = BindableProperty.Create(nameof(Checked), typeof(bool), typeof(CheckBox), false, BindingMode.TwoWay,
            propertyChanged: (b, o, n) => { var cb = (CheckBox)b; cb.box.IsChecked = (bool)n; cb.CheckedChanged?.Invoke(cb, EventArgs.Empty); });
        public static readonly BindableProperty DefaultTextProperty = BindableProperty.Create(nameof(DefaultText), typeof(string), typeof(CheckBox), null,
            propertyChanged: (b, o, n) => ((CheckBox)b).label.Text = (string)n);
        public static readonly BindableProperty FontSizeProperty = BindableProperty.Create(nameof(FontSize), typeof(double), typeof(CheckBox), -1.0,
            propertyChanged: (b, o, n) => ((CheckBox)b).label.FontSize = (double)n);

        readonly Xamarin.Forms.CheckBox box = new Xamarin.Forms.CheckBox();
        readonly Label label = new Label { VerticalOptions = LayoutOptions.Center };

        /// <summary>
        /// The event carries EventArgs.Empty here, unlike XLabs, whose CheckBox.CheckedChanged
        /// passes the new value in an EventArgs&lt;bool&gt;.
        /// </summary>
        public event EventHandler CheckedChanged;

        public CheckBox()
        {
            box.CheckedChanged += (s, e) => Checked = e.Value;
            var tap = new TapGestureRecognizer();
            tap.Tapped += (s, e) => { if (IsEnabled) Checked = !Checked; };
            GestureRecognizers.Add(tap);
            Content = new StackLayout { Orientation = StackOrientation.Horizontal, Children = { box, label } };
        }

        public bool Checked { get => (bool)GetValue(CheckedProperty); set => SetValue(CheckedProperty, value); }
        public string DefaultText { get => (string)GetValue(DefaultTextProperty); set => SetValue(DefaultTextProperty, value); }
        public double FontSize { get => (double)GetValue(FontSizeProperty); set => SetValue(FontSizeProperty, value); }
    }
}
