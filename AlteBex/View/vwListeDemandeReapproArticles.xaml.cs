/*
 * Loads the line rows of one request from the local SQLite database, binds them to the page's
 * list, and shows that request's comment text from the header table. All of this runs once in the
 * constructor. The flag string is settled first because both queries use it, so the lines and the
 * comment come from the same kind of request.
 */
using System.Collections.ObjectModel;
using AlteBex.Model;
using AlteBex.Service;
using SylaTor;
using SQLite;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace AlteBex.View
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class vwListeDemandeReapproArticles : ContentPage
    {
        private App app;
        private ILibNative iln;
        private SQLiteServices cn;
        private SQLiteConnection cnx;
        public ObservableCollection<DemandeReapproArticle> lignesDeLaDemande;
        /// <summary>
        /// Stays "0" for a false pEstCommande; it becomes "1" only before any query runs.
        /// </summary>
        private string strCommande = "0";

        /// <summary>
        /// Shows the lines of one request (pIdDemande) from the local database. pEstCommande selects
        /// orders ("1") or plain requests ("0"); rows with a null estCommande count as "0".
        /// </summary>
        public vwListeDemandeReapproArticles(long pIdDemande, bool pEstCommande)
        {
            if (pEstCommande)
            {
                strCommande = "1";
            }
            InitializeComponent();
            app = (App)Application.Current;
            iln = app.LibNative;
            cn = app.connexionServices;
            cnx = app.connexion();
            // The rows go into an ObservableCollection, so the bound list reflects later additions
            // or removals.
            lignesDeLaDemande = new ObservableCollection<DemandeReapproArticle>();
            foreach (DemandeReapproArticle l in cnx.Query<DemandeReapproArticle>("SELECT * FROM [SYMETIX_M2M_DMDREAPLIG] WHERE idDemande = ? AND COALESCE(estCommande,'0') = ?; ", pIdDemande, strCommande))
            {
                lignesDeLaDemande.Add(l);
            }
            MyListReappro.ItemsSource = lignesDeLaDemande;
            // For id 42 with pEstCommande true, the query text ends "idDemande = 42 AND
            // COALESCE(estCommande,'0') = '1';".
            lCommentaires.Text = cn.getSelect("SELECT Commentaires FROM SYMETIX_M2M_DMDREAPENT WHERE idDemande = " + pIdDemande.ToString() + " AND COALESCE(estCommande,'0') = '" + strCommande + "';");
        }
    }
}
