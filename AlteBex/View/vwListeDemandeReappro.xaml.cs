using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using AlteBex.Model;
using SQLite;
using SylaTor;
using AlteBex.Service;

namespace AlteBex.View
{
	[XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class vwListeDemandeReappro : ContentPage
	{
        App app;
        ILibNative iln;
        SQLiteServices cn;
        SQLiteConnection cnx;

        ObservableCollection<DemandeReappro> listeDemandes;

        /// <summary>
        /// Kept so OnItemSelected can choose the detail page: the value 4 (errors) opens the
        /// creation page instead of the article list.
        /// </summary>
        int argSelect;
        bool estCommande;
        /// <summary>
        /// Text form of estCommande, "1" for orders and "0" otherwise, passed as the second query
        /// parameter so it compares as text with COALESCE(E.estCommande,'0').
        /// </summary>
        String strCommande = "0";

        public vwListeDemandeReappro(int pSelect, bool pEstCommande)
        {
            estCommande = pEstCommande;
            if(estCommande) { strCommande = "1"; }
            InitializeComponent();
            argSelect = pSelect;
            String statut = "";
            // Codes 2 to 5 map to a status label; any other value keeps statut empty.
            if (pSelect == 2) { statut = "A envoyer"; }
            else if (pSelect == 3) { statut = "Envoyé"; }
            else if (pSelect == 4) { statut = "Erreur"; }
            else if(pSelect == 5) { statut = "Ok"; }

            // The query below needs cnx, so these must be set before it runs.
            app = (App)Application.Current;
            iln = app.LibNative;
            cn = app.connexionServices;
            cnx = app.connexion();

            listeDemandes = new ObservableCollection<DemandeReappro>();
            // One row per request with its line count; the INNER JOIN leaves out requests that
            // have no lines, and the highest idDemande comes first.
            string strSQL = @"SELECT E.idDemande, E.dateDemande, COUNT(*) AS QuantiteArticles, E.StatutSynchro, E.Commentaires, E.estCommande, E.statutDemande FROM [SYMETIX_M2M_DMDREAPENT] E
                        INNER JOIN[SYMETIX_M2M_DMDREAPLIG] L ON L.idDemande = E.idDemande
                        WHERE E.StatutSynchro LIKE ? AND COALESCE(E.estCommande,'0') = ? GROUP BY E.idDemande, E.dateDemande, E.StatutSynchro, E.Commentaires, E.estCommande, E.statutDemande
                          ORDER BY E.idDemande DESC;";

            // The status is matched with LIKE '%label%', so a pSelect outside 2–5 leaves statut
            // empty and the pattern "%%" returns every status. The order flag is compared as text,
            // with a null estCommande counted as '0'.
            foreach (AlteBex.Model.DemandeReappro item in cnx.Query<AlteBex.Model.DemandeReappro>(strSQL, "%" + statut + "%", strCommande))
            {
                listeDemandes.Add(item);
            }

            // The collection is filled once when the page is built; the list does not reload when
            // the page reappears.
            MyListReappro.ItemsSource = listeDemandes;

        }


        async void OnItemSelected(object sender, SelectedItemChangedEventArgs e)
        {
            // Clearing SelectedItem at the end raises this event again with no selection, and this
            // check ignores that second call.
            if (MyListReappro.SelectedItem != null)
            {
                long idDemande = (MyListReappro.SelectedItem as DemandeReappro).idDemande;

                // Si Erreur -> Ouverture pour mettre à jour les libellés d'erreur
                if(argSelect == 4)
                { await Navigation.PushAsync(new vwCreationListeDemandeReappro(idDemande, estCommande)); }
                else
                { await Navigation.PushAsync(new vwListeDemandeReapproArticles(idDemande, estCommande)); }
                

                // Clearing the selection lets the same row be tapped again after coming back.
                MyListReappro.SelectedItem = null;
            }

        }


    }
}
