/*
 * Reads every leave request from the local SQLite table when the page is built, rewrites some
 * fields into display labels on the loaded objects, and binds the result to MyListeConges.
 */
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

            // COALESCE makes rows with no idDemande sort first in the descending order, then the
            // rest by id and start date, newest first.
            foreach (Conges conge in cnx.Query<Conges>("SELECT * FROM [SYMETIX_M2M_CONGES] ORDER BY COALESCE([idDemande], 99999999999999) DESC, [dateDebConge] DESC;"))
            {
                // A leave of type "Autres" shows its free-text label from congeAutres instead.
                if (conge.typeConge.Equals("Autres"))
                {
                    conge.typeConge = conge.congeAutres;
                }

                // Only the loaded objects change; these calls write nothing back to the table.
                if (conge.StatutSynchro.Equals("Ok"))
                {
                    conge.StatutSynchro = "Reçu";
                }
                if (conge.StatutSynchro.Equals("A envoyer"))
                {
                    conge.StatutSynchro = "En cours d'envoi";
                }

                listeConges.Add(conge);
            }
            MyListeConges.ItemsSource = listeConges;
        }
    }
}
