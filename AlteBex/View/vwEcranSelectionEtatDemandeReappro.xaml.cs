/*
 * Shows a Xamarin.Forms menu of replenishment requests, with one button per synchronisation status
 * that shows how many requests have that status and opens the matching list page. The constructor
 * argument chooses between specific requests ("1") and regular ones, and every count query and
 * every opened page is filtered by that mode. The counts are read from the local SQLite tables
 * through the app's connexionServices and are rebuilt whenever the page appears. They are also
 * rebuilt when Refresh or onApparition is called. The page registers itself on App, so code
 * holding that reference can ask it to refresh.
 */
using System;
using AlteBex.Service;
using SQLite;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using SylaTor;
using Xamarin.Forms.Internals;

namespace AlteBex.View
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class vwEcranSelectionEtatDemandeReappro : ContentPage
    {
        private App app;
        private ILibNative iln;
        private SQLiteServices cn;
        private SQLiteConnection cnx;
        private bool estCommande = false;
        /// <summary>
        /// Text form of estCommande, put into the SQL filters; it must stay in step with
        /// estCommande, which the constructor keeps by setting both together.
        /// </summary>
        private string strCommande = "0";

        /// <summary>
        /// Reused for each count in turn, so after a reload it holds the last one, the "Tout"
        /// total.
        /// </summary>
        public int nombreDemandes;

        public vwEcranSelectionEtatDemandeReappro(string pEstCommande)
        {
            InitializeComponent();
            app = (App)App.Current;
            iln = app.LibNative;
            cn = app.connexionServices;
            cnx = app.connexion();
            // Published before the mode is set, so a caller using this reference right away would
            // still see regular mode.
            app.CurrentvwEcranSelectionEtatDemandeReappro = this;
            initEvents();
            // Only the exact string "1" selects specific requests; "0", null or any other value
            // keeps the defaults.
            if (pEstCommande == "1")
            {
                estCommande = true;
                strCommande = "1";
            }
        }

        protected override  void OnAppearing()
        {
            base.OnAppearing();
            initPage();
        }

        public void initPage()
        {
            reloadListeDemandes();
        }

        public void Refresh()
        {
            // Marshals the reload onto the UI thread, because it writes button labels and Refresh
            // may be called from another thread.
            Device.BeginInvokeOnMainThread(() =>
            {
                reloadListeDemandes();
            });

        }

        private void reloadListeDemandes()
        {
            // The first count is of request lines (SYMETIX_M2M_DMDREAPLIG), shown as "articles";
            // the other counts are of request headers that have at least one line. A NULL
            // estCommande counts as "0", so rows without the flag fall under regular requests.
            nombreDemandes = int.Parse(cn.getSelect("SELECT COUNT(*) FROM SYMETIX_M2M_DMDREAPLIG WHERE StatutSynchro = 'A valider' AND COALESCE(estCommande,'0') = '" + strCommande + "'"));
            // Both branches write the same button label; only the title depends on the mode.
            if (estCommande)
            {
                lTitre.Text = "Demandes de réapprovisionement spécifiques";
                bAValider.Text = "SAISIE EN COURS (" + nombreDemandes.ToString() + " articles)";
            }
            else
            {
                lTitre.Text = "Demandes de réapprovisionement";
                bAValider.Text = "SAISIE EN COURS (" + nombreDemandes.ToString() + " articles)";
            }

            // Each count assumes getSelect returns the COUNT as integer text for int.Parse; the IN
            // subquery leaves out headers with no lines.
            nombreDemandes = int.Parse(cn.getSelect("SELECT COUNT(*) FROM SYMETIX_M2M_DMDREAPENT WHERE idDemande IN (SELECT idDemande FROM SYMETIX_M2M_DMDREAPLIG) AND StatutSynchro = 'A envoyer' AND COALESCE(estCommande,'0') = '" + strCommande + "'"));
            bBoiteDEnvoi.Text = "Boite d'envoi (" + nombreDemandes.ToString() + ")";
            nombreDemandes = int.Parse(cn.getSelect("SELECT COUNT(*) FROM SYMETIX_M2M_DMDREAPENT WHERE idDemande IN (SELECT idDemande FROM SYMETIX_M2M_DMDREAPLIG) AND StatutSynchro = 'Envoyé' AND COALESCE(estCommande,'0') = '" + strCommande + "'"));
            bElementEnvoye.Text = "Eléments envoyés (" + nombreDemandes.ToString() + ")";
            // The prefix match groups every status that starts with "Erreur" under one button.
            nombreDemandes = int.Parse(cn.getSelect("SELECT COUNT(*) FROM SYMETIX_M2M_DMDREAPENT WHERE idDemande IN (SELECT idDemande FROM SYMETIX_M2M_DMDREAPLIG) AND StatutSynchro LIKE 'Erreur%' AND COALESCE(estCommande,'0') = '" + strCommande + "'"));
            bEnErreur.Text = "En erreur (" + nombreDemandes.ToString() + ")";
            nombreDemandes = int.Parse(cn.getSelect("SELECT COUNT(*) FROM SYMETIX_M2M_DMDREAPENT WHERE idDemande IN (SELECT idDemande FROM SYMETIX_M2M_DMDREAPLIG) AND StatutSynchro = 'Ok' AND COALESCE(estCommande,'0') = '" + strCommande + "'"));
            bArchives.Text = "Archives (" + nombreDemandes.ToString() + ")";
            // LIKE '%' matches any non-NULL status, so headers whose StatutSynchro is NULL are
            // left out of the total.
            nombreDemandes = int.Parse(cn.getSelect("SELECT COUNT(*) FROM SYMETIX_M2M_DMDREAPENT WHERE idDemande IN (SELECT idDemande FROM SYMETIX_M2M_DMDREAPLIG) AND StatutSynchro LIKE '%' AND COALESCE(estCommande,'0') = '" + strCommande + "'"));
            bTout.Text = "Tout (" + nombreDemandes.ToString() + ")";
        }

        private void initEvents()
        {
            this.bAValider.Clicked += new EventHandler(bAValider_Click);
            this.bBoiteDEnvoi.Clicked += new EventHandler(bBoiteDEnvoi_Click);
            this.bElementEnvoye.Clicked += new EventHandler(bElementEnvoye_Click);
            this.bEnErreur.Clicked += new EventHandler(bEnErreur_Click);
            this.bArchives.Clicked += new EventHandler(bArchives_Click);
            this.bTout.Clicked += new EventHandler(bTout_Click);
        }

        /// <summary>
        /// Unlike the other buttons, this opens the creation page rather than a list page, passing
        /// 0 and the mode.
        /// </summary>
        private async void bAValider_Click(object sender, EventArgs args)
        {
            await Navigation.PushAsync(new vwCreationListeDemandeReappro(0, estCommande));
        }

        private async void bBoiteDEnvoi_Click(object sender, EventArgs args)
        {
            // Each list button passes its own code (2 to 6) together with the mode;
            // vwListeDemandeReappro decides what each code shows.
            await Navigation.PushAsync(new vwListeDemandeReappro(2, estCommande));
        }

        private async void bElementEnvoye_Click(object sender, EventArgs args)
        {
            await Navigation.PushAsync(new vwListeDemandeReappro(3, estCommande));
        }

        private async void bEnErreur_Click(object sender, EventArgs args)
        {
            await Navigation.PushAsync(new vwListeDemandeReappro(4, estCommande));
        }

        private async void bArchives_Click(object sender, EventArgs args)
        {
            await Navigation.PushAsync(new vwListeDemandeReappro(5, estCommande));
        }

        private async void bTout_Click(object sender, EventArgs args)
        {
            await Navigation.PushAsync(new vwListeDemandeReappro(6, estCommande));
        }
        /// <summary>
        /// Has an event-handler signature so it can be attached to an event; it runs the same
        /// reload as OnAppearing.
        /// </summary>
        public void onApparition(object sender, EventArgs e)
        {
            reloadListeDemandes();
        }
    }
}
