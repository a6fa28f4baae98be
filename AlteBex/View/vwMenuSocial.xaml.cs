/*
 * Social menu page: each of its three buttons pushes a newly created destination page onto the
 * navigation stack, with handlers attached in code after the XAML loads.
 */
using System;

using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace AlteBex.View
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class vwMenuSocial : ContentPage
	{
        
        public vwMenuSocial()
		{
			InitializeComponent();
            // Must run after InitializeComponent, which assigns the button fields; before that,
            // subscribing would throw a null reference.
            initEvents();
		}

        private void initEvents()
        {
            bTempsTravail.Clicked += bTempsTravail_Click;
            bConges.Clicked += bConges_Click;
            bVehicules.Clicked += bVehicules_Click;
        }

        private async void bTempsTravail_Click(object sender, EventArgs args)
        {
            // Each tap creates a new instance, so repeated taps stack separate pages.
            await Navigation.PushAsync(new vwPointage());
        }

        private async void bConges_Click(object sender, EventArgs args)
        {
            await Navigation.PushAsync(new vwDemandeConges());
        }

        private async void bVehicules_Click(object sender, EventArgs args)
        {
            await Navigation.PushAsync(new vwKilometrage());
        }
    }
}
