/*
 * Code-behind for a ScrollView that holds a bindable collection of Image views and, through a
 * handler that takes a selection-changed event, opens a popup showing an image from that
 * collection. MyListe is stored through a two-way BindableProperty. Current is a plain field. A
 * nested ImageTest class pairs an integer with a source string.
 */
using System;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;

using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using XLabs.Forms.Controls;

namespace AlteBex.Test.Control
{
    public partial class GalleriePhoto : ScrollView
    {
        /// <summary>
        /// Each GalleriePhoto that never sets MyListe gets a default collection of its own, so
        /// adding to it in one gallery shows in that gallery only.
        /// </summary>
        public static readonly BindableProperty MyListeProperty = BindableProperty.Create<GalleriePhoto, ObservableCollection<Image>>(p => p.MyListe, new ObservableCollection<Image>(), BindingMode.TwoWay, defaultValueCreator: g => new ObservableCollection<Image>());
        private Image _current;

        public ObservableCollection<Image> MyListe
        {
            get
            {
                return (ObservableCollection<Image>)GetValue(MyListeProperty);
            }
            set
            {
                SetValue(MyListeProperty, value);
            }
        }

        /// <summary>
        /// Plain field-backed property: setting it raises no change notification, so bindings to
        /// Current are not refreshed by it.
        /// </summary>
        public Image Current
        {
            get { return _current; }
            set { _current = value; }
        }

        public GalleriePhoto()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Always shows MyListe.First(), centered in a 600 by 600 StackLayout inside a new
        /// PopupLayout; the selection in e is not read, and an empty MyListe makes First() throw
        /// InvalidOperationException.
        /// </summary>
        public void onAfficheFull(object sender,SelectedItemChangedEventArgs e)
        {
            PopupLayout popup = new PopupLayout();

            StackLayout big = new StackLayout()
            {
                VerticalOptions = LayoutOptions.Center,
                HeightRequest = 600,
                WidthRequest = 600,
                Children =
                {
                    (MyListe.First())
    }};

            // The popup shows the StackLayout built above, with the image.
            popup.ShowPopup(big);

         }

        public class ImageTest
        {
            private int _attribut1;
            private String _source;

            public int Attribut1
            {
                get { return _attribut1; }
                set { _attribut1 = value; }
            }
            public String Source
            {
                get { return _source; }
                set { _source = value; }
            }

            /// <summary>
            /// Attribut1 starts at 1 and Source stays null until it is set.
            /// </summary>
            public ImageTest()
            {
                Attribut1 = 1;
            }
        }
    }
}
