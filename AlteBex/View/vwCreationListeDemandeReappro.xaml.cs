/*
 * A Xamarin.Forms page builds or edits a restocking request kept in two local SQLite tables:
 * header rows in SYMETIX_M2M_DMDREAPENT and article lines in SYMETIX_M2M_DMDREAPLIG. The
 * constructor loads up to 200 catalogue articles for the picker and the lines already saved for
 * this request or its draft. The search bar filters articles by reference, and the add button then
 * updates that article's line quantity or inserts a new line. The send button checks quantities,
 * marks lines 'A envoyer' and writes the header, while the back button saves comments and
 * quantities. The handlers share idDemandeSelectionnee, strCommande and the idDemandeArticle
 * counter set up in the constructor.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using AlteBex.Model;
using AlteBex.Service;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using XLabs.Forms.Controls;
using SylaTor;
using SYMETIX_ClassLib;

namespace AlteBex.View
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class vwCreationListeDemandeReappro : ContentPage
    {
        private App app;
        private ILibNative iln;
        private SQLiteServices cn;
        private SQLite.SQLiteConnection cnx;
        /// <summary>
        /// Latest article query result; its rows are copied into listeArticles, the collection
        /// actually bound to DemandeFiltre.
        /// </summary>
        private List<Articles> articlesCatalogue;
        private Boolean erreur;

        public ObservableCollection<DemandeReapproArticle> LignesDeLaDemande;
        public ObservableCollection<Articles> listeArticles;
        /// <summary>
        /// Next id to give a new line: table maximum plus one at page load, raised by one after
        /// each insert.
        /// </summary>
        private int idDemandeArticle;
        /// <summary>
        /// Id the lines and header carry once sent: the selected request's id when editing,
        /// otherwise a 14-digit number built from the clock, year down to seconds.
        /// </summary>
        private long idDemande; 
        /// <summary>
        /// Above 0 means an existing request; 0 and -1 are both treated as a new request by the
        /// add, send and save handlers.
        /// </summary>
        private long idDemandeSelectionnee;
        private Boolean estCommande;
        /// <summary>
        /// Text copy of estCommande compared with COALESCE(estCommande,'0'), so rows whose column
        /// is null count as "0".
        /// </summary>
        private string strCommande = "0";

        public vwCreationListeDemandeReappro(long pIdDemandeSelectionnee, Boolean pEstCommande)
        {
            InitializeComponent();
            
            // Handlers are attached before the fields below are set; they read those fields only
            // when a button is clicked.
            initEvents();
            if (pEstCommande)
            {
                demandeLabel.Text = "Demande de réapprovisionnement spécifique";
            }

            idDemandeSelectionnee = pIdDemandeSelectionnee;

            app = (App)Application.Current;
            iln = app.LibNative;
            cn = app.connexionServices;
            cnx = app.connexion();
            String statutASelect = "A valider";
            // getSelect returns text, so it is parsed; on an empty table COALESCE yields 0 and the
            // first new line gets id 1.
            idDemandeArticle = int.Parse(cn.getSelect("SELECT COALESCE(MAX(idDemandeArticle),0) FROM SYMETIX_M2M_DMDREAPLIG")) + 1;
            listeArticles = new ObservableCollection<Articles>();
            // Rows with Designation '*' are left out; sorting by length first puts "A2" before
            // "A10".
            articlesCatalogue = cnx.Query<Articles>("SELECT * FROM Articles WHERE Designation <> '*' ORDER BY LENGTH(Reference), Reference LIMIT 200;");
            DemandeFiltre.ItemsSource = listeArticles;
            LignesDeLaDemande = new ObservableCollection<DemandeReapproArticle>();
            // The header comment is read even for 0 or -1, so a header left under id 0 shows its
            // comment.
            eCommentaires.Text = cn.getSelect("SELECT Commentaires FROM SYMETIX_M2M_DMDREAPENT WHERE idDemande = " + idDemandeSelectionnee.ToString() + ";");
            estCommande = pEstCommande;
            if(estCommande)
            {
                strCommande = "1";
            }
            else
            {
                strCommande = "0";
            }

            foreach (Articles art in articlesCatalogue)
            {
                listeArticles.Add(art);
            }

            // Replaces the collection created above, which was never bound.
            LignesDeLaDemande = new ObservableCollection<DemandeReapproArticle>();
            List<DemandeReapproArticle> lignesEnregistrees;



            if (idDemandeSelectionnee > 0)
            {
                idDemande = idDemandeSelectionnee;
                lignesEnregistrees = cnx.Query<DemandeReapproArticle>("SELECT * FROM [SYMETIX_M2M_DMDREAPLIG] WHERE idDemande = " + idDemandeSelectionnee.ToString()+";");
            }
            else
            {
                // New request: lines still sit under id 0 or -1 until sent, when bEnvoyer_Click
                // moves them to this id.
                idDemande = long.Parse(DateTime.Now.ToString("yyyyMMddHHmmss"));
                // Draft lines are picked by status and request type only, whatever their
                // idDemande, so unsent lines from earlier sessions of the same type reappear.
                lignesEnregistrees = cnx.Query<DemandeReapproArticle>("SELECT * FROM [SYMETIX_M2M_DMDREAPLIG] WHERE StatutSynchro LIKE '%" + statutASelect + "%' AND COALESCE(estCommande,'0') = '" + strCommande +"';");
            }
            foreach (DemandeReapproArticle art in lignesEnregistrees)
            {
                LignesDeLaDemande.Add(art);
            }

            MyListReappro.ItemsSource = LignesDeLaDemande;
        }

        /// <summary>
        /// Empty text restores the first 200 articles and shrinks the result block to 50; any text
        /// grows it to 400 and keeps references containing that text. Each time a new collection is
        /// bound instead of editing the old one.
        /// </summary>
        public void OnSBValueChanged(Object sender, EventArgs e) // QUAND LA VALEUR CHANGE
        {
            if (SBdemande.Text.Length == 0)
            {
                articlesCatalogue = cnx.Query<Articles>("SELECT * FROM Articles WHERE Designation <> '*' ORDER BY LENGTH(Reference), Reference LIMIT 200;");
                listeArticles = new ObservableCollection<Articles>();

                foreach (Articles art in articlesCatalogue)
                {
                    listeArticles.Add(art);
                }
                DemandeFiltre.ItemsSource = listeArticles;

                // Clearing the search also clears the designation shown for the last chosen
                // article.
                SBDesignation.Text = "";
                BlocRechercheDemande.HeightRequest =50;
                BlocRechercheDemande.MinimumHeightRequest = 50;
            }
            else
            {
                BlocRechercheDemande.HeightRequest = 400;
                BlocRechercheDemande.MinimumHeightRequest = 400;

                articlesCatalogue = cnx.Query<Articles>("SELECT * FROM Articles WHERE Designation <> '*' AND Reference LIKE '%" + Objets.StrClean(SBdemande.Text) + "%' ORDER BY LENGTH(Reference), Reference LIMIT 200;");
                listeArticles = new ObservableCollection<Articles>();

                foreach (Articles art in articlesCatalogue)
                {
                    listeArticles.Add(art);
                }

                DemandeFiltre.ItemsSource = listeArticles;
            }
        }

        private void initEvents()
        {
            bEnvoyer.Clicked += bEnvoyer_Click;
            bAjouter.Clicked += bAjouter_Click;
            bSupprimer.Clicked += bSupprimer_Click;
        }

        private void bSupprimer_Click(Object sender, EventArgs args)
        {
            confirmationSuppr();
        }

        /// <summary>
        /// Nothing happens without a selected line. After confirmation the line is removed from the
        /// list and deleted from the table at once, not at send time.
        /// </summary>
        private async void confirmationSuppr()
        {
            if(MyListReappro.SelectedItem!=null)
            {
                if (await app.MainPage.DisplayAlert("Confirmation de suppression", "Etes-vous sûr de vouloir supprimer cet article ?", "Oui", "Non"))
                {
                    DemandeReapproArticle daSuppr = (DemandeReapproArticle)MyListReappro.SelectedItem; ;
                    LignesDeLaDemande.Remove(daSuppr);
                    cnx.Execute("DELETE FROM SYMETIX_M2M_DMDREAPLIG WHERE idDemandeArticle = " + daSuppr.idDemandeArticle.ToString() +";");
                }
            }
        }

        /// <summary>
        /// Focusing the search bar opens the result block to 400 so matches are visible.
        /// </summary>
        public void onSBFocused(System.Object sender, FocusEventArgs e) 
        {
            BlocRechercheDemande.HeightRequest = 400;
            BlocRechercheDemande.MinimumHeightRequest = 400;
        }

        /// <summary>
        /// Copies the chosen article into the search and designation fields. If a line for that
        /// reference already exists, its quantity is preset so the user edits it instead of
        /// starting from scratch.
        /// </summary>
        public void OnDemandeFiltreItemSelected(Object sender, SelectedItemChangedEventArgs e) 
        {
            SBdemande.Text = ((Articles)DemandeFiltre.SelectedItem).Reference;
            SBDesignation.Text = ((Articles)DemandeFiltre.SelectedItem).Designation;
            DemandeReapproArticle art = LignesDeLaDemande.FirstOrDefault(ligne => ligne.ReferenceArticle == SBdemande.Text);

            if(art!=null)
            {
                SBQuantiteDemande.Text = art.Quantite.ToString();
            }
            BlocRechercheDemande.HeightRequest = 50;
            BlocRechercheDemande.MinimumHeightRequest = 50;
        }

        /// <summary>
        /// A line is added only when an article is chosen, the quantity parses as an integer and
        /// the reference is found in Articles (getSelect returning "1").
        /// </summary>
        private void bAjouter_Click(Object sender, EventArgs args)
        {
            if (DemandeFiltre.SelectedItem != null)
            {
                DemandeReapproArticle articleAAjouter = new DemandeReapproArticle();
                articleAAjouter.Designation = ((Articles)DemandeFiltre.SelectedItem).Designation;
                articleAAjouter.ReferenceArticle = ((Articles)DemandeFiltre.SelectedItem).Reference;
                // An empty or non-numeric quantity field is refused like an unknown reference.
                Boolean verifQuantite = int.TryParse(SBQuantiteDemande.Text, out int quantite);
                articleAAjouter.Quantite = quantite;

                Boolean verifExistenceArticle = verifQuantite && cn.getSelect("SELECT 1 FROM Articles WHERE Reference = '" + Objets.StrClean(articleAAjouter.ReferenceArticle) + "'") == "1";

                if (verifExistenceArticle)
                {
                    // Lines of a new request (0 or -1) get 'A valider', which is what the
                    // constructor's draft query finds; lines added to an existing request get 'En
                    // erreur'.
                    if(idDemandeSelectionnee == 0)
                    {
                        articleAAjouter.StatutSynchro = "A valider";
                    }else if(idDemandeSelectionnee == -1)
                    {
                        articleAAjouter.StatutSynchro = "A valider";
                    }else
                    {
                        articleAAjouter.StatutSynchro = "En erreur";
                    }
                    // The UPDATE is tried first: if this request and type already hold the
                    // reference, its quantity is replaced, not summed. Example: a line at 3 plus
                    // an add of 5 leaves 5.
                    String updateString = "UPDATE [SYMETIX_M2M_DMDREAPLIG] SET Quantite=" + articleAAjouter.Quantite.ToString() + " WHERE ReferenceArticle='" + Objets.StrClean(articleAAjouter.ReferenceArticle) + "' AND idDemande=" + idDemandeSelectionnee.ToString() + " AND COALESCE(estCommande,'0')='"+strCommande+"'";

                    
                    // Zero changed rows means the reference is new for this request, so a line is
                    // inserted.
                    if (cn.Execute(updateString) < 1)
                    {
                        articleAAjouter.idDemandeArticle = idDemandeArticle;
                        // New lines are keyed by idDemandeSelectionnee, so a new request's lines
                        // stay under 0 or -1 until sent.
                        articleAAjouter.idDemande = idDemandeSelectionnee;

                        LignesDeLaDemande.Add(articleAAjouter);
                        // qteRestante starts at '0'; the send step later sets it to the quantity.
                        cnx.Execute("INSERT INTO SYMETIX_M2M_DMDREAPLIG (ReferenceArticle, Designation, StatutSynchro, Quantite, idDemandeArticle, idDemande, estCommande, qteRestante ) VALUES ('" + Objets.StrClean(articleAAjouter.ReferenceArticle) + "','" + Objets.StrClean(articleAAjouter.Designation) + "', '" + Objets.StrClean(articleAAjouter.StatutSynchro) + "'," + articleAAjouter.Quantite.ToString() + "," + idDemandeArticle.ToString() + "," + idDemandeSelectionnee.ToString() + ",'" + strCommande + "','0')");
                        idDemandeArticle += 1;
                    }else 
                    {
                        // Mirrors the updated quantity in the matching in-memory line so the list
                        // and the table agree.
                        DemandeReapproArticle ligneExistante = LignesDeLaDemande.First(ligne => ligne.ReferenceArticle == articleAAjouter.ReferenceArticle);
                        ligneExistante.Quantite = articleAAjouter.Quantite;

                        // Unbinding and rebinding the source rebuilds the list cells so the edited
                        // quantity shows.
                        MyListReappro.ItemsSource = null;
                        MyListReappro.ItemsSource = LignesDeLaDemande;
                    }

                    BlocRechercheDemande.HeightRequest = 50;
                    BlocRechercheDemande.MinimumHeightRequest = 50;

                    // Inputs are reset after each successful add, quantity back to "0".
                    SBdemande.Text = "";
                    SBQuantiteDemande.Text = "0";
                }
                else
                {
                    popErreur();
                }
            }
        }

        /// <summary>
        /// Refuses to send when any line has quantity 0; otherwise updates lines and header and
        /// closes the page.
        /// </summary>
        private void bEnvoyer_Click(Object sender, EventArgs args)
        {
            erreur = false;
            int nombreLignes = 0;
            
            // nombreLignes counts lines, not units, so three lines of 5 give 3. The erreur flag
            // makes sure the popup shows once even when several quantities are 0.
            foreach (DemandeReapproArticle r in LignesDeLaDemande)
            {
                nombreLignes += 1;
                if ((r.Quantite == 0)&&(!erreur))
                {
                    erreur = true;
                    popErreur();
                }
            }

            if (!erreur)
            {
                
                // Each line is moved from idDemandeSelectionnee to idDemande, marked 'A envoyer',
                // and its quantity is copied into qteRestante.
                foreach (DemandeReapproArticle articleAUpdate in LignesDeLaDemande)
                {
                    cnx.Execute("UPDATE SYMETIX_M2M_DMDREAPLIG SET Quantite='" + Objets.ValClean(articleAUpdate.Quantite) + "', qteRestante ='" + Objets.ValClean(articleAUpdate.Quantite)+"', StatutSynchro='A envoyer', idDemande = " + idDemande.ToString() + ", Commentaires = '" + Objets.StrClean(articleAUpdate.Commentaires) + "' WHERE idDemande = ' " + Objets.StrClean(idDemandeSelectionnee.ToString()) + "' AND idDemandeArticle = '" + Objets.StrClean(articleAUpdate.idDemandeArticle.ToString()) + "' AND COALESCE(estCommande,'0')='" + strCommande + "' ;");
                }

                // A request with id 0 or -1 is new. It gets its header row under the timestamp id,
                // and then any header left under id 0 of the same type is deleted.
                if((idDemandeSelectionnee == 0)||(idDemandeSelectionnee == -1))
                {
                    // QuantiteArticles stores the line count, the date is written as dd/MM/yyyy
                    // text and statutDemande starts as 'En cours'.
                    cnx.Execute("INSERT INTO SYMETIX_M2M_DMDREAPENT (idDemande, dateDemande, QuantiteArticles, StatutSynchro, Commentaires, estCommande, statutDemande) VALUES (" + idDemande.ToString() + ", '" + DateTime.Now.ToString("dd/MM/yyyy") + "'," + nombreLignes + ",'A envoyer','" + Objets.StrClean(eCommentaires.Text) + "','" + strCommande + "','En cours')");
                    cnx.Execute("DELETE FROM SYMETIX_M2M_DMDREAPENT WHERE idDemande = 0 AND estCommande='"+ strCommande + "';");
                }
                else
                {
                    // Existing request: the header gets the new status and comment, then each
                    // line's quantity, status and comment are written again under the same id.
                    cnx.Execute("UPDATE SYMETIX_M2M_DMDREAPENT SET StatutSynchro='A envoyer', Commentaires='" + Objets.StrClean(eCommentaires.Text) + "' WHERE idDemande = " + idDemandeSelectionnee.ToString() + ";");

                    foreach(DemandeReapproArticle daU in LignesDeLaDemande)
                    {
                        cnx.Execute("UPDATE SYMETIX_M2M_DMDREAPLIG SET Quantite='" + Objets.ValClean(daU.Quantite) + "', StatutSynchro='A envoyer', Commentaires = '" + Objets.StrClean(daU.Commentaires) + "' WHERE idDemande = " + Objets.StrClean(idDemandeSelectionnee.ToString()) + " AND idDemandeArticle = '" + Objets.StrClean(daU.idDemandeArticle.ToString()) + "';");
                    }
                }
                // popOk shows the message and then leaves the page.
                popOk();
            }

        }

        /// <summary>
        /// Shared by the add and send handlers; the text speaks of missing quantities even when an
        /// add fails on the reference.
        /// </summary>
        private async void popErreur()
        {
            await app.MainPage.DisplayAlert("ATTENTION !", "Votre saisie est incorrecte certaines quantités ne sont pas renseignées.", "Ok");
        }

        private async void popOk()
        {
            await app.MainPage.DisplayAlert("Informations", "Votre demande a été prise en compte.", "Ok");
            await Navigation.PopAsync();
        }

        /// <summary>
        /// Returning true stops the default back navigation; SaveCom closes the page itself.
        /// </summary>
        protected override Boolean OnBackButtonPressed()
        {
            SaveCom();

            return true;
        }

        /// <summary>
        /// Saves the header comment, removes the header of an existing request that has no lines
        /// left, writes each line's comment and quantity, then pops the page. It returns true in
        /// every case.
        /// </summary>
        public Boolean SaveCom()
        {
            String requete = "SELECT COUNT(idDemande) FROM SYMETIX_M2M_DMDREAPLIG WHERE idDemande = " + idDemandeSelectionnee.ToString() + ";";
            if ((int.Parse(cn.getSelect(requete))==1))
            {
                cnx.Execute("UPDATE SYMETIX_M2M_DMDREAPENT SET Commentaires='" + Objets.StrClean(eCommentaires.Text) + "' WHERE idDemande = " + idDemandeSelectionnee.ToString()+";");
            }
            else
            {
                cnx.Execute("UPDATE SYMETIX_M2M_DMDREAPENT SET Commentaires='" + Objets.StrClean(eCommentaires.Text) + "' WHERE idDemande = " + idDemandeSelectionnee.ToString() + ";");

            }

            // Only an existing request's header is removed when empty; for 0 or -1 nothing is
            // deleted here.
            if ((idDemandeSelectionnee != 0)&&(idDemandeSelectionnee != -1))
            {
                int nombreArticles = int.Parse(cn.getSelect("SELECT COUNT (idDemandeArticle) FROM SYMETIX_M2M_DMDREAPLIG WHERE idDemande = '" + idDemandeSelectionnee.ToString() + "'"));
                if (nombreArticles == 0){
                    cnx.Execute("DELETE FROM SYMETIX_M2M_DMDREAPENT WHERE idDemande ='" + idDemandeSelectionnee.ToString() + "'");
                }
                
            }
            // Lines are matched on their own idDemande, so draft lines of a new request keep their
            // 0 or -1 key.
            foreach (DemandeReapproArticle a in LignesDeLaDemande)
            {
                cnx.Execute("UPDATE SYMETIX_M2M_DMDREAPLIG SET Commentaires='" + Objets.StrClean(a.Commentaires) + "', Quantite=" + Objets.ValClean(a.Quantite)+ " WHERE idDemandeArticle = '" + a.idDemandeArticle.ToString() + "' AND idDemande = '" + a.idDemande.ToString() + "';");

            }
            Navigation.PopAsync();
            return true;
        }
    }
}
