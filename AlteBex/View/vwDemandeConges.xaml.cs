/*
 * Lets the user file a leave request that is stored as a row in a local SQLite table. The
 * constructor takes shared services from the running App, wires the picker and button handlers,
 * and hides the "other" entry and label. Picking index 3 in the type picker shows them. Saving
 * checks the type and the day count, asks for confirmation, inserts the row with an id built from
 * the clock, thanks the user and pops back. The other button pushes the request list page.
 */
using System;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using AlteBex.Service;
using AlteBex.View;
using SQLite;
using SylaTor;
using System.Windows.Input;

namespace AlteBex.View
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class vwDemandeConges : ContentPage
    {
        private App app;
        public ICommand c_demandeConges { get; protected set; }
        private ILibNative iln;
        private SQLiteServices cn;
        private SQLiteConnection cnx;

        /// <summary>
        /// Reset on every save to the local time as a 14-digit number; two saves in the same second
        /// get the same id.
        /// </summary>
        private long idDemande;

        public vwDemandeConges()
        {
            InitializeComponent();
            // The cast throws InvalidCastException if the running Application is not App.
            this.app = (App)Application.Current;
            this.iln = this.app.LibNative;
            this.cn = app.connexionServices;
            this.cnx = app.connexion();

            initEvents();

            // Subscribed after InitializeComponent, so the picker already exists.
            pCongesType.SelectedIndexChanged += new System.EventHandler(pCongesType_SelectedIndexChanged);

            // Hidden at start because the picker has no selection yet.
            eAutres.IsVisible = false;
            lAutres.IsVisible = false;
        }

        private void pCongesType_SelectedIndexChanged(object sender, System.EventArgs e)
        {
            // Index 3 is the only type that needs free text; the save path tests the same index to
            // pick the insert with congeAutres, so both checks must change together.
            if (pCongesType.SelectedIndex == 3)
            {
                eAutres.IsVisible = true;
                lAutres.IsVisible = true;
            }
            else
            {
                eAutres.IsVisible = false;
                lAutres.IsVisible = false;
            }
            
        }

        /// <summary>
        /// Called once from the constructor; a second call would attach each handler twice.
        /// </summary>
        void initEvents()
        {
            bSauvegarder.Clicked += new System.EventHandler(bSauvegarder_Click);
            bMesDemandes.Clicked += new System.EventHandler(bMesDemandes_Click);
        }

        private void bMesDemandes_Click(System.Object sender, System.EventArgs args)
        {
            demandeConges();
        }

        /// <summary>
        /// Any navigation failure is swallowed, so the user simply stays on this page.
        /// </summary>
        private async void demandeConges()
        {
            try
            {
                await Navigation.PushAsync(new vwListeDemandesConges());
            }
            catch (Exception)
            {

            }
        }

        private void bSauvegarder_Click(System.Object sender, System.EventArgs args)
        {
            demandeSauvegarde();
        }

        private async void demandeSauvegarde()
        {
            // A SelectedIndex of -1 means no type was chosen, and nothing is saved.
            if (pCongesType.SelectedIndex == -1)
            {
                await DisplayAlert("Informations", "Veuillez sélectionner un type de congés.", "OK");
            }
            else
            {
                var answer = await DisplayAlert("Confirmation", "Voulez-vous envoyer votre demande ?", "Oui", "Non");
                if (answer)
                {
                    try
                    {
                        // Throws on null, empty, non-numeric or out-of-range text; the outer catch
                        // turns each of these into the day-count message, and nothing is inserted.
                        int salarieCongeNb = int.Parse(eNbConges.Text);

                        try
                        {
                            // The 14-digit yyyyMMddHHmmss number fits in a long, which holds up to
                            // 19 digits.
                            idDemande = long.Parse(DateTime.Now.ToString("yyyyMMddHHmmss"));

                            if (pCongesType.SelectedIndex == 3)
                            {
                                // Dates are stored as dd/MM/yyyy text, and each new row starts
                                // with the sync status 'A envoyer' and the request status 'En
                                // attente'.
                                cn.Execute("INSERT INTO SYMETIX_M2M_CONGES (idDemande, typeConge, congeAutres, nbJoursConge, comConge, dateDemandeConge, dateDebConge, dateFinConge, StatutSynchro, StatutConge) VALUES ("
                                    + idDemande.ToString() + ", '"
                                    + SYMETIX_ClassLib.Objets.StrClean(pCongesType.SelectedItem.ToString()) + "','"
                                    + SYMETIX_ClassLib.Objets.StrClean(eAutres.Text) + "','"
                                    + SYMETIX_ClassLib.Objets.StrClean(salarieCongeNb.ToString()) + "','"
                                    + SYMETIX_ClassLib.Objets.StrClean(eCommentaires.Text) + "','"
                                    + DateTime.Now.Date.ToString("dd/MM/yyyy") + "','"
                                    + dpDateDeb.Date.ToString("dd/MM/yyyy") + "','"
                                    + dpDateFin.Date.ToString("dd/MM/yyyy") + "','A envoyer','En attente')");
                            }
                            else
                            {
                                // Same insert without congeAutres, so that column keeps its table
                                // default.
                                cn.Execute("INSERT INTO SYMETIX_M2M_CONGES (idDemande, typeConge, nbJoursConge, comConge, dateDemandeConge, dateDebConge, dateFinConge, StatutSynchro, StatutConge) VALUES ("
                                    + idDemande.ToString() + ", '"
                                    + SYMETIX_ClassLib.Objets.StrClean(pCongesType.SelectedItem.ToString()) + "','"
                                    + SYMETIX_ClassLib.Objets.StrClean(salarieCongeNb.ToString()) + "','"
                                    + SYMETIX_ClassLib.Objets.StrClean(eCommentaires.Text) + "','"
                                    + DateTime.Now.Date.ToString("dd/MM/yyyy") + "','"
                                    + dpDateDeb.Date.ToString("dd/MM/yyyy") + "','"
                                    + dpDateFin.Date.ToString("dd/MM/yyyy") + "','A envoyer','En attente')");
                            }
                                                                                                     
                            //on affiche un message pour dire que tout est OK

                                await app.MainPage.DisplayAlert("Information", "Votre saisie est bien prise en compte nous vous en remercions.", "Ok");
                                                        
                            //on revient à la page précédente
                            await Navigation.PopAsync();                           
                            
                        }
                        catch (Exception ex)
                        {
                            // Insert or navigation errors show the message and stack trace, and
                            // the page stays open so the user can try again.
                            await DisplayAlert("Informations", ex.Message + ex.StackTrace, "OK");
                        }
                    }
                    catch
                    {
                        await DisplayAlert("Informations", "Le nombre de jour n'est pas correct.", "OK");
                    }

                }

            }
        }

    }
}
