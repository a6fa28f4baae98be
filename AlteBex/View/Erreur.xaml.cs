/*
 * Error page whose button puts back, as the app's main page, the page handed to its constructor.
 */
using System;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace AlteBex.View
{
    public partial class Erreur : ContentPage
    {
		public Page view = null;
        public Erreur()
        {
            InitializeComponent();
		}
		public Erreur(Page v)
		{
			view = v;
			InitializeComponent();
		}

		void OnButtonClicked(object sender, EventArgs e)
		{
			App.Current.MainPage =view;
		}

	}

}
