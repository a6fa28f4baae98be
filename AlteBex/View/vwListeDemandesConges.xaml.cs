using System;
using System.Collections.ObjectModel;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using SQLite;
using AlteBex.Service;
using SylaTor;
using AlteBex.Model;

namespace AlteBex.View
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class vwListeDemandesConges : ContentPage
    {
        App app;
        ILibNative iln;
        SQLiteServices cn;
        SQLiteConnection cnx;

        public ObservableCollection<Conges> listeConges;

        public vwListeDemandesConges()
        {
            InitializeComponent();

            app = (App)App.Current;
            iln = app.LibNative;
            cn = app.connexionServices;
            cnx = app.connexion();

            listeConges = new ObservableCollection<Conges>();

            // COALESCE puts rows with a null idDemande above every numbered request, as if their
            // id were 99999999999999, so unsent requests show first; ties fall back to newest
            // start date.
            var myconges = cnx.Query<Conges>("SELECT * FROM [SYMETIX_M2M_CONGES] ORDER BY COALESCE([idDemande], 99999999999999) DESC, [dateDebConge] DESC;");
            foreach (Conges lesconges in myconges)
            {
                // Equals throws if typeConge or StatutSynchro is null, so every row needs both
                // values set.
                if (lesconges.typeConge.Equals("Autres"))
                {
                    lesconges.typeConge = lesconges.congeAutres;
                }

                // Only the display copy changes; these rows are not written back.
                if (lesconges.StatutSynchro.Equals("Ok"))
                {
                    lesconges.StatutSynchro = "Reçu";
                }
                if (lesconges.StatutSynchro.Equals("A envoyer"))
                {
                    lesconges.StatutSynchro = "En cours d'envoi";
                }

                listeConges.Add(lesconges);
            }
            MyListeConges.ItemsSource = listeConges;
        }
    }
}
