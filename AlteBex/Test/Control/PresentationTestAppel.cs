/*
 * Holds a list of ObjetTest items for a view to present, filling it with ten new ObjetTest
 * instances unless a non-null list is supplied.
 */
using System.Collections.ObjectModel;

namespace AlteBex.Test.Control
{
    public class PresentationTestAppel
    {
        private ObservableCollection<ObjetTest> _myListe;

        public ObservableCollection<ObjetTest> MyListe
        {
            get { return _myListe; }
            set { _myListe = value; }
        }

	    public PresentationTestAppel()
	    {
            MyListe = new ObservableCollection<ObjetTest>();

            for (int i = 0; i < 10;i++)
            {
                MyListe.Add(new ObjetTest());
            }
	    }

        /// <summary>
        /// A supplied list is kept as the same instance, even when it is empty; only null falls
        /// back to ten new items.
        /// </summary>
        public PresentationTestAppel(ObservableCollection<ObjetTest> liste)
        {
            if (liste != null)
            {
                MyListe = liste;
            }
            else
            {
                MyListe = new ObservableCollection<ObjetTest>();

                for (int i = 0; i < 10; i++)
                {
                    MyListe.Add(new ObjetTest());
                }
            }
        }
    }
}
