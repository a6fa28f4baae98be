// Stand-in for XLabs.Forms (XLabs.Forms.Controls.CustomRadioButton; the XLabs package is not served on NuGet).
// Own code written from the app's callers: Id, Text, Checked.
using Xamarin.Forms;

namespace XLabs.Forms.Controls
{
    public class CustomRadioButton : ContentView
    {
        public static readonly BindableProperty CheckedProperty = BindableProperty.Create(nameof(Checked), typeof(bool), typeof(CustomRadioButton), false, BindingMode.TwoWay,
            propertyChanged: (b, o, n) => ((CustomRadioButton)b).box.IsChecked = (bool)n);
        public static readonly BindableProperty TextProperty = BindableProperty.Create(nameof(Text), typeof(string), typeof(CustomRadioButton), null,
            propertyChanged: (b, o, n) => ((CustomRadioButton)b).label.Text = (string)n);

        readonly Xamarin.Forms.CheckBox box = new Xamarin.Forms.CheckBox();
        readonly Label label = new Label { VerticalOptions = LayoutOptions.Center };

        public CustomRadioButton()
        {
            // A radio button is checked by a tap; only the group (or the code) unchecks it.
            box.CheckedChanged += (s, e) => { if (e.Value) Checked = true; else if (Checked) box.IsChecked = true; };
            var tap = new TapGestureRecognizer();
            tap.Tapped += (s, e) => { if (IsEnabled) Checked = true; };
            label.GestureRecognizers.Add(tap);
            Content = new StackLayout { Orientation = StackOrientation.Horizontal, Children = { box, label } };
        }

        public new int Id { get; set; }
        public bool Checked { get => (bool)GetValue(CheckedProperty); set => SetValue(CheckedProperty, value); }
        public string Text { get => (string)GetValue(TextProperty); set => SetValue(TextProperty, value); }
    }
}
