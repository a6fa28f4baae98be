/*
 * View model for a screen that lists call states with their counts and opens the matching list or
 * menu page. The constructor registers the instance on the running App, then creates the commands,
 * then builds the labels. initString reads each count from SQLiteServices and raises a change for
 * each counted label; it is public, so calling it again refreshes those counts. c_setPage turns a
 * bound parameter into an index, and setPage picks the page to push. c_fermer asks for
 * confirmation before closing the application.
 */
using System;
using System.Windows.Input;
using GalaSoft.MvvmLight;
using AlteBex.Service;
using AlteBex.View;
using Xamarin.Forms;

namespace AlteBex.ViewModel
{
    /// <summary>
    /// ViewModel de l'écran de sélection des états des appels
    ///
    /// Sert de base à l'écran EcranSelectionEtatsAppels
    /// Gère les commmandes utilisables sur l'écran (les boutons)
    /// </summary>
    public class VM_EcranSelectionEtatsAppels : ViewModelBase
    {
        /// <summary>
        /// Each instance opens its own SQLiteServices; initString uses it for all six count
        /// queries.
        /// </summary>
        private SQLiteServices connexion = new SQLiteServices();

        private App app;
        private View.EcranSelectionEtatsAppels View;

        /// <summary>
        /// Plain auto-properties raise no change notification, so initString calls
        /// RaisePropertyChanged itself after setting each counted label.
        /// </summary>
        public string tATraiter { get; set; }
        public string tBoiteDEnvoi { get; set; }
        public string tElementEnvoye { get; set; }
        public string tenErreur { get; set; }
        public string tArchives { get; set; }
        public string tTout { get; set; }
        public string tDemandeReappro { get; set; }
        public string tCommandes { get; set; }
        public string tPointage { get; set; }

        public ICommand c_setPage { get; protected set; }
        public ICommand c_fermer { get; protected set; }
        public ICommand c_reappro { get; protected set; }

        // ################################################################################################################################
        // ################################################################################################################################

        /// <summary>
        /// Initialise les éléments nécéssaires pour le fonctionnement du ViewModel
        /// </summary>
        /// <param name="pView"></param>
        public VM_EcranSelectionEtatsAppels(View.EcranSelectionEtatsAppels pView)
        {
            // The app's VM_EcranSelectionEtatsAppels property is overwritten with this instance,
            // so the most recently built screen is the one it refers to.
            this.app = (App)App.Current;
            this.app.VM_EcranSelectionEtatsAppels = this;
            this.View = pView;
            // Commands are created before the labels, so they already exist when the bound page
            // reads them.
            this.initCommand();
            this.initString();
        }

        /// <summary>
        /// Each label is text plus the count in brackets, for example "A Traiter  (3)". The last
        /// three labels are fixed text, set without a change notification, so they show only
        /// through the first binding read.
        /// </summary>
        public void initString()
        {
            this.tATraiter = "A Traiter  (" + this.connexion.getNbAppelsATraiter().ToString() + ")";
            this.RaisePropertyChanged("tATraiter");

            this.tBoiteDEnvoi = "Boîte d'envoi  (" + this.connexion.getNbAppelsAEnvoyer().ToString() + ")";
            this.RaisePropertyChanged("tBoiteDEnvoi");

            // ToUpper uses the current culture, which makes the first letter a capital É.
            this.tElementEnvoye = "é".ToUpper() + "léments envoyés  (" + this.connexion.getNbAppelsEnvoyes().ToString() + ")";
            this.RaisePropertyChanged("tElementEnvoye");

            this.tenErreur = "En erreur  (" + this.connexion.getNbAppelsEnErreur().ToString() + ")";
            this.RaisePropertyChanged("tenErreur");

            this.tArchives = "Archives  (" + this.connexion.getNbAppelsArchives().ToString() + ")";
            this.RaisePropertyChanged("tArchives");

            this.tTout = "Tout  (" + this.connexion.getNbAppelsTout().ToString() + ")";
            this.RaisePropertyChanged("tTout");

            this.tDemandeReappro = "Réappros stock";
            this.tCommandes = "Réappros spécifiques";
            this.tPointage = "Remontées sociales";
        }

        // ################################################################################################################################
        // ################################################################################################################################

        /// <summary>
        /// Initialise les Command qui doivent exister avant que l'IHM s'affiche
        /// </summary>
        private void initCommand()
        {
            // The parameter can be a string or a number. "3" becomes 3, and a null parameter
            // becomes 0 through Convert.ToInt32. Text that is not a number throws, so it falls
            // back to 5, the "Tout" list.
            c_setPage = new Command<object>((object selection) =>
            {
                int lSelection;
                try
                {
                    lSelection = Convert.ToInt32(selection);
                }
                catch (Exception)
                {
                    lSelection = 5;
                }

                this.setPage(lSelection);
            });

            c_fermer = new Command(() =>
            {
                this.confirmationFermeture();
            });
        }

        // ################################################################################################################################

        private async void confirmationFermeture()
        {
            // DisplayAlert returns true only for "Oui". Closing goes through the app's ilb object.
            if (await this.app.MainPage.DisplayAlert("Confirmation de fermeture", "Fermer l'application ?", "Oui", "Non"))
            {
                this.app.ilb.KillMyApp();
            }
        }

        /// <summary>
        /// Index mapping: 0 to 5 open ListeAppels with that index, 6 opens the social menu, and 7
        /// and 8 open the restocking screen with "0" or "1". Any other value, such as -1 or 9,
        /// opens ListeAppels(5).
        /// </summary>
        private async void setPage(int pSelection)
        {
            try
            {
                if (pSelection >= 0 && pSelection < 6)
                {
                    modAlteBex.AddLog_static("VM_EncranSelectionEtatsAppels :  PushASync(new ListAppels(" + pSelection.ToString() + "))", Mod.LogLevel.INFORMATION);
                    await this.app.MainPage.Navigation.PushAsync(new ListeAppels(pSelection));
                }
                else if (pSelection == 6)
                {
                    await this.app.MainPage.Navigation.PushAsync(new vwMenuSocial());
                }
                else if (pSelection == 7)
                {
                    await this.app.MainPage.Navigation.PushAsync(new vwEcranSelectionEtatDemandeReappro("0"));
                }
                else if (pSelection == 8)
                {
                    await this.app.MainPage.Navigation.PushAsync(new vwEcranSelectionEtatDemandeReappro("1"));
                }
                else
                {
                    await this.app.MainPage.Navigation.PushAsync(new ListeAppels(5)); //5 pour correspondre à la liste "Tout"
                }
            }
            catch (Exception erreur)
            {
                // The method is async void, so errors from PushAsync are caught here and shown in
                // an alert with the message and stack trace, rather than passed to the caller.
                await this.View.DisplayAlert("EXCEPTION", erreur.Message + erreur.StackTrace, "Ok");
            }
        }
    }
}
