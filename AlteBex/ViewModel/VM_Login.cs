/*
 * Runs the login screen and its settings page. The bound commands call the ILibNative instance
 * taken from App for authentication, settings, synchronisation and uploads to support. Long calls
 * run under Task.Run while the views show a waiter, and status text goes out through Infos. A
 * successful login checks for a mandatory update, upgrades the local SQLite schema in place
 * (CheckInstall, then Upgrade_1_0_to_1_1_2_0), and downloads data first when the Appels table is
 * empty. It then pops the login page and either opens the calls screen or runs a manual
 * synchronisation.
 */
using GalaSoft.MvvmLight;
using AlteBex.View;
using SylaTor;
using SQLite;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Windows.Input;
using Xamarin.Forms;
using AlteBex.Model;

namespace AlteBex.ViewModel
{
    public class VM_Login : ViewModelBase
    {
        /// <summary>
        /// View given to the constructor; it supplies the typed login and password, the
        /// DisplayAlert prompts and the waiter overlay used by ShowWaiterLogin/HideWaiterLogin.
        /// </summary>
        Login LoginView;
        /// <summary>
        /// Public and never assigned in this class; it must be set from outside before
        /// ShowWaiterLoginParametrage or HideWaiterLoginParametrage runs, since both dereference
        /// it.
        /// </summary>
        public LoginParametrage LoginParametrageView;
        ILibNative iln;
        App app;
        AlteBex.Service.SQLiteServices cn;
        /// <summary>
        /// Connection returned by App.connexion(); here it serves only the typed Pointage query in
        /// VerificationKilometrage.
        /// </summary>
        private SQLiteConnection cnx;

        /// <summary>
        /// All seven commands are built in initCommandes, which the constructor calls before the
        /// view can bind them.
        /// </summary>
        public ICommand c_connexion { get; protected set; }
        public ICommand c_reinit { get; protected set; }
        public ICommand c_test { get; protected set; }
        public ICommand c_synchro { get; protected set; }
        public ICommand c_senddb { get; protected set; }
        public ICommand c_sendlogs { get; protected set; }
        public ICommand c_fermer { get; protected set; }

        private string _Infos;
        public string Infos
        {
            get { return _Infos; }
            set {
                // Skipping equal values avoids a PropertyChanged event when the same status text
                // is set twice in a row.
                if (value != _Infos)
                {
                    _Infos = value;
                    RaisePropertyChanged("Infos");
                }
            }
        }

        public string _LogLevel;

        /// <summary>
        /// Not loaded in this class; SaveSettings stores it through bool.ToString(), so the saved
        /// setting reads "True" or "False".
        /// </summary>
        public bool AutoSync { get; set; }
        /// <summary>
        /// Bound to the settings page as text; SaveSettings and LoadLogLevel pass it to int.Parse,
        /// so it must hold digits only.
        /// </summary>
        public string LogLevel
        {
            get { return _LogLevel; }
            set {
                if (value != _LogLevel)
                {
                    _LogLevel = value;
                    RaisePropertyChanged("LogLevel");
                }
            }
        }

        /// <summary>
        /// Read straight from the stored setting each time, with "Principal" when none is saved;
        /// the setter both saves the value and applies it through SetServer, so the two never drift
        /// apart.
        /// </summary>
        public string Server
        {
            get { return iln.GetSetting("Server", "Principal"); }
            set { iln.SaveSetting("Server", value); iln.SetServer(value); }
        }

        /// <summary>
        /// Written inside the Task.Run lambda of CheckLoginAsync and read after the await; the
        /// field lets the lambda hand back its result.
        /// </summary>
        private bool ResultLogin;
        /// <summary>
        /// App, its ILibNative and the connections are captured before initCommandes and
        /// LoadLogLevel, because both use iln; Infos then starts with the app version text.
        /// </summary>
        public VM_Login(Login l)
        {
            LoginView = l;
            this.app = (App)Application.Current;
            this.iln = app.LibNative;
            this.cn = app.connexionServices;
            this.cnx = app.connexion();
            initCommandes();
            LoadLogLevel();
            this.Infos = iln.GetAppVersion();
        }

        /// <summary>
        /// A missing LogLevel setting gives "4"; the parsed number is pushed to the native log
        /// level at once, so logging follows the saved level from startup.
        /// </summary>
        private void LoadLogLevel()
        {
            this.LogLevel = iln.GetSetting("LogLevel", "4");
            iln.SetLogLevel_nonstatic(int.Parse(LogLevel));
        }

        private void initCommandes()
        {
            // Each command only forwards to a private method, and the async void ones return
            // before their work ends.
            c_fermer = new Command(() =>
            {
                confirmationFermeture();
            });

            c_connexion = new Command(() =>
            {
                // Settings are saved before the login attempt, so the login name, AutoSync and log
                // level persist even if authentication fails.
                SaveSettings();
                DoLoginAndGoToPage("appels");
            });

            c_reinit = new Command(() =>
            {
                ReinitDB();
            });

            c_test = new Command(() =>
            {
            });

            c_synchro = new Command(() =>
            {
                SaveSettings();
                // The current page is popped before login starts; DoLoginAndGoToPage pops once
                // more after a successful authentication.
                app.MainPage.Navigation.PopAsync();
                DoLoginAndGoToPage("sync");
            });

            c_senddb = new Command(() =>
            {
                SendDB();
            });

            c_sendlogs = new Command(() =>
            {
                SendLogs();
            });
        }


        /// <summary>
        /// Checks that a mileage reading above 0 exists for the current month (as vwKilometrage
        /// does); an alert is shown when the query returns an empty list.
        /// </summary>
        private async void VerificationKilometrage()
        {
            // Builds "/MM/YYYY" with a leading zero for months 1 to 9: month 3 gives "/03/" plus
            // the year and month 11 gives "/11/" plus the year.
            string motifMoisEnCours;
            DateTime dateJour = DateTime.Now;
            if (dateJour.Month < 10)
            {
                motifMoisEnCours = "/0" + DateTime.Now.Month.ToString() + "/" + DateTime.Now.Year.ToString();
            }
            else
            {
                motifMoisEnCours = "/" + DateTime.Now.Month.ToString() + "/" + DateTime.Now.Year.ToString();
            }

            List<Pointage> kilometrages;

            // The pattern is wrapped in % on both sides, so any stored date text containing
            // "/MM/YYYY" for the current month matches, whatever comes before or after it.
            kilometrages = cnx.Query<Model.Pointage>("SELECT * FROM SYMETIX_M2M_KILOMETRAGE WHERE date LIKE ? AND kilometrage > 0;", "%" + motifMoisEnCours + "%");
            // A null result is treated like a found reading and shows no alert; only a non-null
            // empty list triggers it.
            if (kilometrages != null && kilometrages.Count == 0)
            {
                await LoginView.DisplayAlert("ATTENTION !", "Veuillez saisir le kilométrage de votre véhicule !", "Ok");
            }
        }
        /// <summary>
        /// CheckPointage returns the text to show; an empty string means there is nothing to warn
        /// about and no alert appears.
        /// </summary>
        private async void VerificationPointage()
        {
            String messagePointage = this.app.LibNative.CheckPointage();
            if (messagePointage != "")
            {
                await LoginView.DisplayAlert("ATTENTION !", messagePointage, "Ok");
            }
        }
        /// <summary>
        /// DisplayAlert with two buttons returns true only for the "Oui" button, so "Non" leaves
        /// the app running.
        /// </summary>
        private async void confirmationFermeture()
        {
            if (await LoginView.DisplayAlert("Confirmation de fermeture", "Fermer l'application ?", "Oui", "Non"))
            {
                this.app.ilb.KillMyApp();
            }
        }

        /// <summary>
        /// Passes this view model to the new settings page; a failed push is reported with its
        /// message and stack trace instead of propagating out of the async void method.
        /// </summary>
        public async void openFenetreParametrage()
        {
            try
            {
                await app.MainPage.Navigation.PushAsync(new LoginParametrage(this), true);
            }
            catch (Exception ex)
            {
                await LoginView.DisplayAlert("EXCEPTION", ex.Message + ex.StackTrace, "Ok");
            }
        }

        /// <summary>
        /// Filled from getLastLoginMessage after a rejected login; when it is blank a generic
        /// wrong-credentials alert is shown instead.
        /// </summary>
        private string LastLoginMessage = "";


        /// <summary>
        /// MyIsBusy is set along with the waiter so the view can ignore repeated taps while work
        /// runs.
        /// </summary>
        private void ShowWaiterLogin()
        {
            this.LoginView.MyIsBusy = true;
            this.LoginView.ShowWaiter();
        }
        private void HideWaiterLogin()
        {
            this.LoginView.MyIsBusy = false;
            this.LoginView.HideWaiter();
        }

        private void ShowWaiterLoginParametrage()
        {
            this.LoginParametrageView.MyIsBusy = true;
            this.LoginParametrageView.ShowWaiter();
        }
        private void HideWaiterLoginParametrage()
        {
            this.LoginParametrageView.MyIsBusy = false;
            this.LoginParametrageView.HideWaiter();
        }


        /// <summary>
        /// pNextPage selects where to go after login: "appels" opens the calls screen and "sync"
        /// runs a manual synchronisation; any other value just pops the login page. Every exception
        /// is caught, the waiter is hidden and the error is shown through App.ShowException.
        /// </summary>
        private async void DoLoginAndGoToPage(string pNextPage) {

            try
            {
                // A first connection cannot be checked offline, so it is refused before the waiter
                // is shown or credentials are sent.
                if (iln.isFirstConnection(LoginView.getLogin()) && !iln.IsOnline())
                {
                    await LoginView.DisplayAlert("Connexion impossible", "Vous devez être connecté à Internet pour votre première connexion à l'application", "Ok");
                    return;
                }
                //éviter la double saisi sur le bouton
                ShowWaiterLogin();

                this.Infos = "Authentification en cours...";
                app.AddLog("Connexion avec le login " + LoginView.getLogin(), Mod.LogLevel.INFORMATION);
                // Infos is set before and after each long step so the status line shows what is in
                // progress; " " clears the text while keeping the line non-empty.
                bool retOk = await CheckLoginAsync(LoginView.getLogin(), LoginView.getPassword());
                this.Infos = " ";
                
                    if (retOk)
                    {

                        this.Infos = "Vérification de la version de l'application...";

                        // Created up front so the lambda has a variable to assign;
                        // GetSoftwareUpdateInfos itself runs off the UI thread.
                        SylaTor.SoftwareUpdateInfos MySoftwareUpdateInfos = new SoftwareUpdateInfos();
                        await System.Threading.Tasks.Task.Run(() => {
                            MySoftwareUpdateInfos = this.iln.GetSoftwareUpdateInfos();
                        });
                        this.Infos = " ";
                        // On a required update the APK is downloaded and installed, the user is
                        // told to restart, and KillMyApp is called; the steps after this block
                        // only run if the process is still alive.
                        if (MySoftwareUpdateInfos.UpdateRequired)
                        {
                            app.AddLog("Mise à jour obligatoire détectée (Version actuelle : " + MySoftwareUpdateInfos.InstalledVersion + ",  Nouvelle version : " + MySoftwareUpdateInfos.LastVersion + ")", Mod.LogLevel.INFORMATION);
                            await LoginView.DisplayAlert("Mise à jour obligatoire", "Une mise à jour obligatoire a été détectée et doit être installée. \n\n (Version actuelle : " + MySoftwareUpdateInfos.InstalledVersion + ",  Nouvelle version : " + MySoftwareUpdateInfos.LastVersion + ")" + "\n\n Appuyez sur Ok puis patientez pendant le téléchargement.", "Ok");
                            this.Infos = "Téléchargement de la nouvelle version...";
                            await AsyncInstallMajFromFTP();//téléchargement de l'apk de la màj si présent et installation
                            this.Infos = " ";
                            await LoginView.DisplayAlert("Mise à jour en cours ", "Veuillez relancer l'application une fois la mise à jour terminée.", "Ok");
                            app.AddLog("Fermeture de l'application pour mise à jour", 4);
                            iln.KillMyApp();
                        }


                        // The schema check and upgrade run on every successful login, before the
                        // empty-Appels test and any synchronisation below.
                        CheckInstall();

                        // A count of 0 in Appels means no data has been loaded locally, so a full
                        // download and send runs before the next page opens.
                        if (GetNbAppels() < 1)
                        {
                            this.Infos = "Téléchargement des données en cours...";
                            await AsyncSynchro();
                            this.Infos = " ";
                        }

                        // Background sync preferences are loaded only after any first download,
                        // and the waiter is hidden before navigation.
                        iln.LoadEnableBackgroundSyncFromPrefs();
                        HideWaiterLogin();

                        // The login page is popped first, so the calls screen pushed next replaces
                        // it on the navigation stack.
                        await app.MainPage.Navigation.PopAsync();

                        if (pNextPage == "appels")
                        {
                            await app.MainPage.Navigation.PushAsync(new EcranSelectionEtatsAppels(), true);
                            // Both checks are async void and are not awaited; their alerts can
                            // appear after the calls screen is already showing.
                            VerificationKilometrage();
                            VerificationPointage();
                        }
                        else if (pNextPage == "sync")
                        {

                            // Waiters are shown on both views because the settings page may also
                            // be open; both are hidden again once AsyncSynchro finishes.
                            if (iln.IsOnline())
                            {
                                this.Infos = "Synchronisation manuelle en cours...";
                                ShowWaiterLoginParametrage();
                                ShowWaiterLogin();
                                await AsyncSynchro();
                                HideWaiterLoginParametrage();
                                HideWaiterLogin();
                                this.Infos = "";
                                // AsyncSynchro resets the last error before it starts, so a
                                // non-empty message here comes from this run only.
                                string lastError = iln.getLastErrorMessage();
                                if (lastError == "")
                                {
                                    await LoginView.DisplayAlert("Synchronisation manuelle", "Synchronisation terminée.", "Ok");
                                }
                                else
                                {
                                    await LoginView.DisplayAlert("Synchronisation manuelle", "Synchronisation terminée avec erreur : \n " + lastError, "Ok");
                                }
                            }
                            else
                            {
                                await LoginView.DisplayAlert("Synchronisation manuelle impossible", "Vous devez d'abord vous connecter à Internet", "Ok");
                            }
                        }
                    }
                    else
                    {
                        HideWaiterLogin();
                        LastLoginMessage = iln.getLastLoginMessage();
                        // Trim makes a whitespace-only message count as empty.
                        if (LastLoginMessage.Trim() == "")
                        {
                            await LoginView.DisplayAlert("Identification incorrecte", "Nom d'utilisateur ou mot de passe incorrect.", "Ok");
                        }
                        else
                        {
                            await LoginView.DisplayAlert("Echec d'authentification", "L'authentification a échouée : " + LastLoginMessage, "Ok");
                        }


                    }
            }
            catch(Exception e)
            {
                HideWaiterLogin();
                App.ShowException(LoginView, e);
            }
            
        }
        /// <summary>
        /// Brings an older local database up to the current schema. Each step checks TableExists,
        /// FieldExists or a SELECT before it creates a table, adds a column or inserts a row, so
        /// running it on every login changes nothing once the schema is current. Check-list
        /// settings are then downloaded when needed, and the versioned upgrade runs last.
        /// </summary>
        private void CheckInstall()
        {

            AlteBex.Service.SQLiteServices cn = app.connexionServices;

            // A new Infos table starts at version '1.0', so a fresh install also goes through
            // Upgrade_1_0_to_1_1_2_0 at the end of this method.
            if (!cn.TableExists("Infos")){
                cn.Execute("CREATE TABLE Infos (version TEXT)");
                cn.Execute("INSERT INTO Infos (version) VALUES ('1.0')");
            }

            if (!cn.FieldExists("BonsSAV", "Superviser"))
            {
                cn.Execute("ALTER TABLE \"BonsSAV\" ADD COLUMN Superviser INTEGER");
            }
            if (!cn.FieldExists("Articles", "StockVeh"))
            {
                cn.Execute("ALTER TABLE \"Articles\" ADD COLUMN StockVeh INTEGER");
            }

            if (!cn.FieldExists("Appels", "statutIntervention"))
            {
                cn.Execute("ALTER TABLE \"Appels\" ADD COLUMN statutIntervention TEXT");
            }

            if (!cn.FieldExists("BonsSAV", "IdTypeTravaux"))
            {
                cn.Execute("ALTER TABLE \"BonsSAV\" ADD COLUMN IdTypeTravaux INTEGER");
            }

            if (!cn.FieldExists("BonSAVMachine", "EtatCompteur"))
            {
                cn.Execute("ALTER TABLE \"BonSAVMachine\" ADD COLUMN EtatCompteur TEXT");
            }

            // getSelect gives "1" only when the row exists; any other result, empty included,
            // leads to the insert, so each status row is added at most once.
            if (cn.getSelect("SELECT 1 FROM StatutsIntervention WHERE id=6") != "1") {
                cn.Execute("INSERT INTO StatutsIntervention (id, libelle) VALUES (6,'Prévoir suite de dépannage')");
            }

            if (cn.getSelect("SELECT 1 FROM StatutsIntervention WHERE id=7") != "1")
            {
                cn.Execute("INSERT INTO StatutsIntervention (id, libelle) VALUES (7,'Matériel inaccessible')");
            }

            if (cn.getSelect("SELECT 1 FROM StatutsMachine WHERE id=7") != "1")
            {
                cn.Execute("INSERT INTO StatutsMachine (id, libelle) VALUES (7,'Inconnu')");
            }
		
            // Set when either check-list table is created here; otherwise the row count of the
            // column table decides further down.
            bool download_check_lists = false;
            if (!cn.TableExists("SYMETIX_M2M_LOG_ETAT_APPEL")) {
                cn.Execute("CREATE TABLE SYMETIX_M2M_LOG_ETAT_APPEL (numAppel INTEGER, loginTech TEXT, typeBouton TEXT, heureAppuie TEXT, idLog INTEGER, StatutSynchro TEXT)");
            }
            if (!cn.FieldExists("SYMETIX_M2M_LOG_ETAT_APPEL", "dateLog"))
            {
                cn.Execute("ALTER TABLE \"SYMETIX_M2M_LOG_ETAT_APPEL\" ADD COLUMN dateLog TEXT");
            }


            if (!cn.TableExists("SYMETIX_M2M_DMDREAPLIG"))
            {
                cn.Execute("CREATE TABLE SYMETIX_M2M_DMDREAPLIG (ReferenceArticle TEXT, Designation TEXT, Quantite TEXT, StatutSynchro TEXT, idDemande INTEGER, idDemandeArticle INTEGER)");
            }
            if (!cn.FieldExists("SYMETIX_M2M_DMDREAPLIG", "estCommande"))
            {
                cn.Execute("ALTER TABLE \"SYMETIX_M2M_DMDREAPLIG\" ADD COLUMN estCommande TEXT");
            }
            if (!cn.FieldExists("SYMETIX_M2M_DMDREAPLIG", "qteRestante"))
            {
                cn.Execute("ALTER TABLE \"SYMETIX_M2M_DMDREAPLIG\" ADD COLUMN qteRestante TEXT");
            }
            if (!cn.FieldExists("SYMETIX_M2M_DMDREAPLIG", "Commentaires"))
            {
                cn.Execute("ALTER TABLE \"SYMETIX_M2M_DMDREAPLIG\" ADD COLUMN Commentaires TEXT");
            }
            //AJOUT DMDREAP ENTETE
            if (!cn.TableExists("SYMETIX_M2M_DMDREAPENT"))
            {
                cn.Execute("CREATE TABLE SYMETIX_M2M_DMDREAPENT (idDemande INTEGER, dateDemande TEXT, QuantiteArticles INTEGER, StatutSynchro TEXT, Commentaires TEXT)");
            }

            if (!cn.TableExists("SYMETIX_M2M_CHKLSTCOL"))
            {
                cn.Execute("CREATE TABLE SYMETIX_M2M_CHKLSTCOL (Code NVARCHAR(50), Name NVARCHAR(100))");
                download_check_lists = true;
            }
            if (!cn.TableExists("SYMETIX_M2M_CHKLSTLIG"))
            {
                cn.Execute("CREATE TABLE SYMETIX_M2M_CHKLSTLIG (Code NVARCHAR(50), Name NVARCHAR(100), U_Commentaire NVARCHAR(254))");
                download_check_lists = true;
            }
            if (!cn.TableExists("SYMETIX_M2M_CHKLSTVAL"))
            {
                cn.Execute("CREATE TABLE SYMETIX_M2M_CHKLSTVAL (U_BonSAV NVARCHAR(50), U_Ligne NVARCHAR(50), U_Colonne NVARCHAR(50), U_Valeur CHAR(1) )");
            }

            if (!cn.TableExists("SYMETIX_M2M_KILOMETRAGE"))
            {
                cn.Execute("CREATE TABLE SYMETIX_M2M_KILOMETRAGE (date TEXT, kilometrage TEXT, StatutSynchro TEXT )");
            }
            if (!cn.TableExists("SYMETIX_M2M_POINTAGE"))
            {
                cn.Execute("CREATE TABLE SYMETIX_M2M_POINTAGE(date TEXT, hDebutInter TEXT, hFinInter TEXT, hDebutPause TEXT, hFinPause TEXT, StatutSynchro TEXT)");
            }

            //modif pointage on ajouter "hReels"
            if (!cn.FieldExists("SYMETIX_M2M_POINTAGE", "hReels"))
            {
                cn.Execute("ALTER TABLE \"SYMETIX_M2M_POINTAGE\" ADD COLUMN hReels INTEGER");
            }
            
            // These two columns bring the header table to the seven columns, in the same order,
            // that the upgrade's INSERT ... SELECT * expects.
            if (!cn.FieldExists("SYMETIX_M2M_DMDREAPENT", "estCommande")){
                cn.Execute("ALTER TABLE \"SYMETIX_M2M_DMDREAPENT\" ADD COLUMN estCommande TEXT");
            }

            if (!cn.FieldExists("SYMETIX_M2M_DMDREAPENT", "statutDemande"))
            {
                cn.Execute("ALTER TABLE \"SYMETIX_M2M_DMDREAPENT\" ADD COLUMN statutDemande TEXT");
            }

            if (!cn.TableExists("LogsIntegrations"))
            {
                cn.Execute("CREATE TABLE LogsIntegrations(id NVARCHAR(50), objecttype NVARCHAR(50), objectkey NVARCHAR(50), Operation NVARCHAR(50), DateDonnees NVARCHAR(50), DateIntegration NVARCHAR(50), StatutSynchro NVARCHAR(50))");
            }

            if (!cn.TableExists("SYMETIX_M2M_CONGES"))
            {
                cn.Execute("CREATE TABLE SYMETIX_M2M_CONGES (typeConge TEXT, congeAutres TEXT, nbJoursConge TEXT, dateDebConge TEXT, dateFinConge TEXT, comConge TEXT, dateDemandeConge TEXT, StatutSynchro TEXT)");
            }

            if (!cn.FieldExists("SYMETIX_M2M_CONGES", "congeAutres"))
            {
                cn.Execute("ALTER TABLE \"SYMETIX_M2M_CONGES\" ADD COLUMN congeAutres TEXT");
            }

            if (!cn.FieldExists("SYMETIX_M2M_CONGES", "StatutConge"))
            {
                cn.Execute("ALTER TABLE \"SYMETIX_M2M_CONGES\" ADD COLUMN StatutConge TEXT");
            }
            if (!cn.FieldExists("SYMETIX_M2M_CONGES", "idDemande"))
            {
                cn.Execute("ALTER TABLE \"SYMETIX_M2M_CONGES\" ADD COLUMN idDemande INTEGER");
            }
            if (!cn.FieldExists("BonSAVArticles", "aReappro"))
            {
                cn.Execute("ALTER TABLE \"BonSAVArticles\" ADD COLUMN aReappro TEXT");
            }
            if (!cn.FieldExists("SYMETIX_M2M_POINTAGE", "hDebutInter"))
            {
                cn.Execute("ALTER TABLE \"SYMETIX_M2M_POINTAGE\" ADD COLUMN hDebutInter TEXT");
            }
            if (!cn.FieldExists("SYMETIX_M2M_POINTAGE", "hFinInter"))
            {
                cn.Execute("ALTER TABLE \"SYMETIX_M2M_POINTAGE\" ADD COLUMN hFinInter TEXT");
            }
            if (!cn.FieldExists("SYMETIX_M2M_POINTAGE", "hDebutPause1"))
            {
                cn.Execute("ALTER TABLE \"SYMETIX_M2M_POINTAGE\" ADD COLUMN hDebutPause1 TEXT");
            }
            if (!cn.FieldExists("SYMETIX_M2M_POINTAGE", "hDebutPause2"))
            {
                cn.Execute("ALTER TABLE \"SYMETIX_M2M_POINTAGE\" ADD COLUMN hDebutPause2 TEXT");
            }
            if (!cn.FieldExists("SYMETIX_M2M_POINTAGE", "hDebutPause3"))
            {
                cn.Execute("ALTER TABLE \"SYMETIX_M2M_POINTAGE\" ADD COLUMN hDebutPause3 TEXT");
            }
            if (!cn.FieldExists("SYMETIX_M2M_POINTAGE", "hFinPause1"))
            {
                cn.Execute("ALTER TABLE \"SYMETIX_M2M_POINTAGE\" ADD COLUMN hFinPause1 TEXT");
            }
            if (!cn.FieldExists("SYMETIX_M2M_POINTAGE", "hFinPause2"))
            {
                cn.Execute("ALTER TABLE \"SYMETIX_M2M_POINTAGE\" ADD COLUMN hFinPause2 TEXT");
            }
            if (!cn.FieldExists("SYMETIX_M2M_POINTAGE", "hFinPause3"))
            {
                cn.Execute("ALTER TABLE \"SYMETIX_M2M_POINTAGE\" ADD COLUMN hFinPause3 TEXT");
            }
            if (!cn.FieldExists("SYMETIX_M2M_POINTAGE", "hDebutJournee"))
            {
                cn.Execute("ALTER TABLE \"SYMETIX_M2M_POINTAGE\" ADD COLUMN hDebutJournee TEXT");
            }
            if (!cn.FieldExists("SYMETIX_M2M_POINTAGE", "hFinJournee"))
            {
                cn.Execute("ALTER TABLE \"SYMETIX_M2M_POINTAGE\" ADD COLUMN hFinJournee TEXT");
            }


            if (!cn.TableExists("LogsIntegrations"))
            {
                cn.Execute("CREATE TABLE LogsIntegrations(id NVARCHAR(50), objecttype NVARCHAR(50), objectkey NVARCHAR(50), Operation NVARCHAR(50), DateDonnees NVARCHAR(50), DateIntegration NVARCHAR(50), StatutSynchro NVARCHAR(50))");
            }

            // An existing but empty check-list column table (COUNT(*) trimmed equals "0") also
            // triggers the download.
            if (!download_check_lists)
            {
                download_check_lists = cn.getSelect("SELECT COUNT(*) FROM SYMETIX_M2M_CHKLSTCOL").Trim() == "0";
            }
            if (download_check_lists)
            {
                iln.DirectDownloadCheckListParams();
            }

            // Runs last, because the upgrade needs the Infos table and every column added above.
            Upgrade_1_0_to_1_1_2_0();
        }

        private void Upgrade_1_0_to_1_1_2_0()
        {
            AlteBex.Service.SQLiteServices cn = app.connexionServices;
            if (cn.getSelect("SELECT version FROM Infos").CompareTo("1.0") == 0)
            {

                // Pour les anciennes versions on va reconstruire les bases du dmdreap nouvelle version entete
                cn.Execute("ALTER TABLE SYMETIX_M2M_DMDREAPENT RENAME TO SYMETIX_M2M_DMDREAPENT_OLD;");
                cn.Execute("CREATE TABLE SYMETIX_M2M_DMDREAPENT (idDemande INTEGER PRIMARY KEY, dateDemande TEXT, QuantiteArticles INTEGER, StatutSynchro TEXT, Commentaires TEXT, estCommande TEXT, statutDemande TEXT)");
                // SELECT * copies by position, so the old header table must have the seven columns
                // in the same order as the new definition; CheckInstall ensures that. A duplicate
                // idDemande would break the new primary key.
                cn.Execute("INSERT INTO SYMETIX_M2M_DMDREAPENT SELECT * FROM SYMETIX_M2M_DMDREAPENT_OLD");
                cn.Execute("DROP TABLE SYMETIX_M2M_DMDREAPENT_OLD");

                //ligne
                cn.Execute("ALTER TABLE SYMETIX_M2M_DMDREAPLIG RENAME TO SYMETIX_M2M_DMDREAPLIG_OLD;");
                cn.Execute("CREATE TABLE SYMETIX_M2M_DMDREAPLIG (ReferenceArticle TEXT, Designation TEXT, Quantite TEXT, StatutSynchro TEXT, idDemande INTEGER, idDemandeArticle INTEGER, estCommande TEXT, qteRestante TEXT, Commentaires TEXT, " +
                    "PRIMARY KEY (idDemande, idDemandeArticle))");
                // Columns are listed by name here, so the copy does not depend on the column order
                // of the old line table; pairs of idDemande and idDemandeArticle must be unique
                // for the new key.
                cn.Execute("INSERT INTO SYMETIX_M2M_DMDREAPLIG SELECT ReferenceArticle, Designation, Quantite, StatutSynchro, idDemande, idDemandeArticle, estCommande, qteRestante, Commentaires FROM SYMETIX_M2M_DMDREAPLIG_OLD");
                cn.Execute("DROP TABLE SYMETIX_M2M_DMDREAPLIG_OLD");

                cn.Execute("UPDATE Infos SET version = '1.1.2.0'");
            }
        }
        /// <summary>
        /// Returns false at once for a null password, without calling the server; otherwise
        /// CheckLogin runs on a worker thread and its result is passed back through ResultLogin.
        /// </summary>
        private async Task<bool> CheckLoginAsync(string pLogin, string pPassword )
        {
            // Both a missing setting (null) and an empty one end up as "4", so LogLevel is always
            // numeric text when the login goes on.
            LogLevel = iln.GetSetting("LogLevel") ?? "4";
            if (LogLevel.Equals(""))
            {
                LogLevel = "4";
            }

            if (pPassword == null)
            {
                return false;
            }

            await Task.Run(() => {
                ResultLogin = iln.CheckLogin(pLogin, pPassword);
            });
            return ResultLogin;
        }

        /// <summary>
        /// One background task resets the last error, downloads and runs the data updates, then
        /// sends local data, with a log line at start and end; callers await it before reading
        /// getLastErrorMessage.
        /// </summary>
        private async Task AsyncSynchro()
        {
            
            await Task.Run(() => {

                app.AddLog("Début de synchro manuelle", Mod.LogLevel.INFORMATION);
                iln.resetLastErrorMessage();
                iln.ScanDownloadAndRunDataUpdate_nonstatic();
                iln.SendDatas_nonstatic(null,false);
                app.AddLog("Fin de synchro manuelle", Mod.LogLevel.INFORMATION);
            });
        }
        
        /// <summary>
        /// Runs the native download and installation on a worker thread so the UI can still show
        /// the download status text.
        /// </summary>
        private async Task AsyncInstallMajFromFTP()
        {

            await Task.Run(() => {
                iln.InstallFtpVersion();
            });
        }
        /// <summary>
        /// Set by the worker lambda in ReinitDB and read after its await.
        /// </summary>
        private bool reinitOk;
        /// <summary>
        /// Runs only after an explicit "Oui"; on success the app is closed so it restarts on the
        /// reset data, and on failure the data is kept and the user is asked to check the
        /// connection and retry.
        /// </summary>
        private async void ReinitDB()
        {
            if (await LoginView.DisplayAlert("Confirmation de réinitialisation", "ATTENTION : Vous allez perdre toutes les données qui n'ont pas été synchronisées !\r\n\r\n Voulez-vous vraiment réinitialiser toutes les données ?", "Oui", "Non"))
            {
                ShowWaiterLoginParametrage();
                this.Infos = "Réinitialisation des données en cours...";
                // The login is read on the UI thread before Task.Run, so the worker lambda only
                // uses the captured string.
                string _login = LoginView.getLogin();
                iln.AddLog_nonstatic("Demande de réinitialisation des données pour '" + _login + "'", 4, "M2M");
                await System.Threading.Tasks.Task.Run(() => {
                    reinitOk = iln.ReinitDB(_login);
                });
                this.Infos = "";
                HideWaiterLoginParametrage();
                if (reinitOk)
                {
                    await LoginView.DisplayAlert("Réinitialisation", "La base a été réinitialisée.\r\nVeuillez relancer l'application", "Ok");
                    iln.KillMyApp();
                }
                else
                {
                    await LoginView.DisplayAlert("Erreur", "La base n'a pas pu être réinitialisée.\r\nLe serveur n'est pas joignable.\n\nVeuillez vérifier la connexion internet et renouveler l'opération.", "Ok" );
                }
            }
        }
        /// <summary>
        /// Checks that the device is online and asks for confirmation before uploading; the login
        /// is captured before the worker runs SendDB, and its boolean result picks the success or
        /// failure alert.
        /// </summary>
        private async void SendDB()
        {
            if (iln.IsOnline())
            {
                if (await LoginView.DisplayAlert("Confirmation de l'envoi de la base de données", "Voulez vous vraiment envoyer la base de données au support ? \n Cette opération peut prendre plusieurs minutes.", "Oui", "Non"))
                {
                    string login = LoginView.getLogin();
                    ShowWaiterLoginParametrage();
                    this.Infos = "Envoi de la base de données en cours...";
                    bool retOk = false;
                    await System.Threading.Tasks.Task.Run(() => {
                        retOk = iln.SendDB(login);
                    });
                    HideWaiterLoginParametrage();
                    this.Infos = "";
                    if (retOk)
                    {
                        await LoginView.DisplayAlert("Envoi terminé", "La base de données a bien été envoyée au support.", "Ok");
                    }
                    else
                    {
                        await LoginView.DisplayAlert("Envoi terminé", "L'envoi de la base de données a échoué.", "Ok");
                    }
                }
            }
            else
            {
                await LoginView.DisplayAlert("Envoi impossible", "Vous devez d'abord vous connecter à Internet", "Ok");
            }
        }
        /// <summary>
        /// Same flow as SendDB, but using SendLogs; only the success case shows a closing alert.
        /// </summary>
        private async void SendLogs()
        {
            if (iln.IsOnline())
            {
                if (await LoginView.DisplayAlert("Confirmation de l'envoi des logs", "Voulez vous vraiment envoyer les logs au support ? \n Cette opération peut prendre plusieurs minutes.", "Oui", "Non"))
                {
                    string login = LoginView.getLogin();
                    ShowWaiterLoginParametrage();
                    this.Infos = "Envoi des logs en cours...";
                    bool RetOk = false;
                    await System.Threading.Tasks.Task.Run(() => {
                        RetOk = this.iln.SendLogs(login);
                    });
                    HideWaiterLoginParametrage();
                    this.Infos = "";
                    if (RetOk)
                    {
                        await LoginView.DisplayAlert("Envoi terminé", "Les logs ont bien été envoyés au support.", "Ok");
                    }
                }
            }
            else
            {
                await LoginView.DisplayAlert("Envoi impossible", "Vous devez d'abord vous connecter à Internet", "Ok");
            }
        }

        /// <summary>
        /// Persists the login, AutoSync and log level, then applies the level; int.Parse throws
        /// FormatException when LogLevel is not numeric, so the command's save-and-login sequence
        /// stops there.
        /// </summary>
        private void SaveSettings()
        {
            iln.SaveSetting("login", LoginView.getLogin());
            iln.SaveSetting("AutoSync", AutoSync.ToString());
            iln.SaveSetting("LogLevel", LogLevel);
            iln.SetLogLevel_nonstatic(int.Parse(LogLevel));
        }
        /// <summary>
        /// GetSelect returns the count as text; int.Parse turns it into the number compared with 1
        /// in DoLoginAndGoToPage.
        /// </summary>
        private int GetNbAppels()
        {
            return int.Parse(iln.GetSelect("SELECT COUNT(*) FROM Appels"));
        }
    }
}
