/*
 * MVVM Light view model exposing a list of ObjetTest items, the selected item, and placeholder and
 * text values for a search bar and a first entry field. The list comes from the cell's PTA
 * presenter when that holds items, or else from five new ObjetTest instances. Both constructors
 * set Current to the first item, and since both paths leave at least one item, First() does not
 * throw there.
 */
using System;
using System.Linq;

using GalaSoft.MvvmLight;
using System.Collections.ObjectModel;
using Xamarin.Forms;

namespace AlteBex.Test.Control
{
    public class VM_TestAppel : ViewModelBase
    {
        /// <summary>
        /// Set only by the cell constructor; it stays null when the parameterless constructor is
        /// used.
        /// </summary>
        public Cell_TestAppel View;

        private ObservableCollection<ObjetTest> _myListe;
        private ObjetTest _current;

        private string _placeholderSearchBar;
        private string _textSearchBar;

        private string _placeholderFirstEntry;
        private string _textFirstEntry;

        public VM_TestAppel()
        {
            MyListe = new ObservableCollection<ObjetTest>();

            for (int i = 0; i < 5; i++)
            {
                MyListe.Add(new ObjetTest());
            }
            Current = MyListe.First();
        }

        public VM_TestAppel(Cell_TestAppel cell)
        {
            View = cell;

            // The presenter's list is shared rather than copied, so items added through MyListe
            // also appear in View.PTA.MyListe; a null presenter or an empty list leads to five new
            // items instead.
            if (View.PTA != null && View.PTA.MyListe.Count() > 0)
            {
                MyListe = View.PTA.MyListe;
            }
            else
            {
                MyListe = new ObservableCollection<ObjetTest>();

                for (int i = 0; i < 5; i++)
                {
                    MyListe.Add(new ObjetTest());
                }
            }
            Current = MyListe.First();
        }

        /// <summary>
        /// Replacing MyListe raises no PropertyChanged; only additions and removals inside the
        /// collection notify bindings.
        /// </summary>
        public ObservableCollection<ObjetTest> MyListe
        {
            get { return _myListe; }
            set { _myListe = value; }
        }
        public ObjetTest Current
        {
            get { return _current; }
            set
            {
                // Set raises PropertyChanged only when the value differs; the following call
                // raises it again every time, including when the value is unchanged.
                Set(() => Current, ref _current, value);
                RaisePropertyChanged("Current");
            }
        }

        #region SearchBar
            public string PlaceholderSearchBar
            {
                get { return _placeholderSearchBar; }
                set
                {
                    Set(() => PlaceholderSearchBar, ref _placeholderSearchBar, value);
                    RaisePropertyChanged("PlaceholderSearchBar");
                }
            }

            public string TextSearchBar
            {
                get { return _textSearchBar; }
                set
                {
                    Set(() => TextSearchBar, ref _textSearchBar, value);
                    RaisePropertyChanged("TextSearchBar");
                }
            }
        #endregion SearchBar

        #region FirstEntry
            public string PlaceholderFirstEntry
            {
                get { return _placeholderFirstEntry; }
                set
                {
                    Set(() => PlaceholderFirstEntry, ref _placeholderFirstEntry, value);
                    RaisePropertyChanged("PlaceholderFirstEntry");
                }
            }

            public string TextFirstEntry
            {
                get { return _textFirstEntry; }
                set
                {
                    Set(() => TextFirstEntry, ref _textFirstEntry, value);
                    RaisePropertyChanged("TextFirstEntry");
                }
            }
        #endregion FirstEntry
    }
}
