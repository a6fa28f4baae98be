/*
 * One view model backs both the call list page and the single-call page, and each vwAppel page it
 * opens is bound to the same instance. ReloadAllListeAppel fills one collection per call state
 * from SQLite, using the search-bar filters of the ListeAppels page. Selecting a call sets the
 * read-only flag, pushes a vwAppel page and sets that page's status button text from the database;
 * loadSelectedAppel then fills the date, hours, machine rows and toolbar. The start, pause and end
 * commands add a row to SYMETIX_M2M_LOG_ETAT_APPEL and update Appels.statutIntervention. c_envoyer
 * requires the status "Fini", then checks the hours, date, Déplacement and machines before it
 * saves and queues the call. Shared state is SelectedAppels, the two connections, the confirmation
 * flag and the prochainIdLog counter, and most members require a selected call.
 */
using AlteBex.Model;
using AlteBex.Service;
using AlteBex.View;
using OPT1_Controls;
using SYMETIX_ClassLib;
using GalaSoft.MvvmLight;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Linq;
using System.Globalization;
using System.Windows.Input;
using Xamarin.Forms;
using XLabs.Forms.Controls;

namespace AlteBex.ViewModel
{
    /// <summary>
    /// The constructor registers the instance as app.VMListeAppels. PresentationDeplacement and
    /// PresentationResumeMachine keep a back reference to the instance that creates them, so they
    /// can raise its notifications and call its reload methods.
    /// </summary>
    public class VM_Appel_et_ListeAppels : ViewModelBase
    {
        // ----------------------------------------
        // Parametres
        // ----------------------------------------
        // parametettre généraux
        public Page View;
        /// <summary>
        /// Native bridge used for the login setting, the M2MAppel logs, opening a map URI and
        /// RenseignePointageDepuisInters.
        /// </summary>
        private SylaTor.ILibNative iln;
        /// <summary>
        /// Service layer for raw SQL text. getSelect returns a single value as a string, and
        /// callers parse it with int.Parse where a count or id is expected.
        /// </summary>
        private SQLiteServices connexion;
        /// <summary>
        /// Direct SQLite connection, used for the parameterised status update and for the typed
        /// Query of log rows.
        /// </summary>
        private SQLite.SQLiteConnection cnx;
        /// <summary>
        /// confirmationBtn only sets this to true. Each command that awaits it sets it back to
        /// false after acting on it, so it must be read right after the await.
        /// </summary>
        public bool confirmation;
        private App app;

        // liste des boutons déplacement
        public ObservableCollection<CustomRadioButton> _ListeRadioButtonDeplacement;

        // ----------------------------------------
        // Class de presentation
        // ----------------------------------------

        public class PresentationDeplacement
        {
            private VM_Appel_et_ListeAppels MonVM;
            public bool IsNotReadOnly { get; set; }
            public int IdDeplacement { get; set; }
            private Dictionary<int, string> _listeRadioButtonDeplacement;
            public Dictionary<int, string> ListeRadioButtonDeplacement
            {
                get
                {
                    return _listeRadioButtonDeplacement;
                }
                set
                {
                    _listeRadioButtonDeplacement = value;
                    // The change is raised on the outer view model because this plain class has no
                    // notification mechanism of its own.
                    MonVM.RaisePropertyChanged("ListeRadioButtonDeplacement");
                }
            }

            public PresentationDeplacement(VM_Appel_et_ListeAppels pVMAppel)
            {

                MonVM = pVMAppel;
                // This is a snapshot taken once. Later changes made through setDeplacement go to
                // the call object, not to this property.
                IdDeplacement = MonVM.SelectedAppels.Deplacement;
                // The entries are added after the setter has run, so adding them raises no further
                // notification.
                ListeRadioButtonDeplacement = new Dictionary<int, string>();
                ListeRadioButtonDeplacement.Add(0, "non");
                ListeRadioButtonDeplacement.Add(1, "oui");
                // The flag is copied once, so later changes to the outer IsNotReadOnly do not
                // reach this object.
                IsNotReadOnly = pVMAppel.IsNotReadOnly;
                ((vwAppel)MonVM.View).setDeplacementChanged(IdDeplacement);
            }
        }

        /// <summary>
        /// A flat copy of an Appels row for the list of calls to process, plus a background color
        /// name chosen from the intervention status.
        /// </summary>
        public class PresentationAppel
        {
            public BonsSAV BonSAV;
            public BonSAVMachine BonSAVMachine;
            public VM_Appel_et_ListeAppels VMAppels_appelante;
            public int CallID { get; set; }
            public string NomClient { get; set; }
            public string Sujet { get; set; }
            public DateTime DateCreation { get; set; }
            public string Queue { get; set; }
            public string Color { get; set; }
            public int Deplacement { get; set; }
            public PresentationAppel(Appels monAppel)
            {
                CallID = monAppel.CallID;
                NomClient = monAppel.NomClient;
                Sujet = monAppel.Sujet;
                DateCreation = monAppel.DateCreation;
                Queue = monAppel.Queue;
                Deplacement = monAppel.Deplacement;
                // The status check is exact and case-sensitive. "En cours" gives Aquamarine, "En
                // pause" gives LightGray, and any other value, null included, gives White.
                if (monAppel.statutIntervention == "En cours")
                {
                    Color = "Aquamarine";
                }
                else if (monAppel.statutIntervention == "En pause")
                {
                    Color = "LightGray";
                }
                else
                {
                    Color = "White";
                }
            }
        }

        // Class de présentation des machines
        public class PresentationResumeMachine
        {
            public BonsSAV BonSAV;
            public BonSAVMachine BonSAVMachine;
            public VM_Appel_et_ListeAppels VMAppels_appelante;


            public ICommand c_suppr { get; protected set; }
            public bool IsNotReadOnly { get; set; }
            public long IdBonSAV { get; set; }
            public string NoSerie { get; set; }
            public string Designation { get; set; }
            public string StatutIntervention { get; set; }
            public string StatutMachine { get; set; }
            public string StatutSynchro { get; set; }
            public string CouleurSynchro { get; set; }
            public bool isSupprimable { get; set; }
            public int IdTypeTravaux { get; set; }

            public PresentationResumeMachine(BonsSAV pBonSAV, SQLiteServices pConnexion, VM_Appel_et_ListeAppels pVMAppels_Appelante)
            {
                BonSAV = pBonSAV;
                IdBonSAV = BonSAV.Id;
                VMAppels_appelante = pVMAppels_Appelante;

                StatutIntervention = pConnexion.getStatutsInterventionById(BonSAV.StatutIntervention);
                StatutMachine = pConnexion.getStatutsMachineById(BonSAV.StatutMachine);

                // The result is dereferenced at once, so a missing machine row makes this
                // constructor throw. That aborts the whole list built by initPresentationMachine.
                BonSAVMachine = pConnexion.getBonsSavMachineParBonSAV(BonSAV.Id);
                NoSerie = BonSAVMachine.NoSerie;
                Designation = BonSAVMachine.Designation;

                StatutSynchro = BonSAV.StatutSynchro;
                IdTypeTravaux = BonSAV.IdTypeTravaux;

                // A bon can be deleted only while its sync status is neither "Ok" nor "Envoyé".
                // For example, "Nouveau" gives true and "Envoyé" gives false.
                isSupprimable = BonSAV.StatutSynchro != "Ok" && BonSAV.StatutSynchro != "Envoyé";

                DefinieCouleurSynchro();

                // The command deletes whatever id the view passes as its parameter, which is not
                // necessarily this row's IdBonSAV.
                c_suppr = new Command<long>((long pidBonSAV) => { SupprimeBon(pidBonSAV); });

                IsNotReadOnly = pVMAppels_Appelante.IsNotReadOnly;
            }

            private void DefinieCouleurSynchro()
            {
                CouleurSynchro = modAlteBex.getTextColorForStatutSynchro(StatutSynchro);
            }

            /// <summary>
            /// After the user confirms, the bon is deleted and then the lists are rebuilt.
            /// initListeMachine must run before initPresentationMachine, because the rows are built
            /// from colBonsSAV.
            /// </summary>
            public async void SupprimeBon(long pidBonSAV)
            {
                if (await VMAppels_appelante.View.DisplayAlert("Confirmation de suppression", "Voulez vous vraiment supprimer cette machine ?", "Oui", "Non"))
                {
                    VMAppels_appelante.connexion.suppressionBonSAV(pidBonSAV);
                    // This reload also deletes any other bon of the call whose machine has an
                    // empty serial number.
                    VMAppels_appelante.initListeMachine();
                    VMAppels_appelante.initPresentationMachine();
                }
            }
        }

        /// <summary>
        /// Hour field for the page. It stores the text as typed and returns a normalised HH:MM form
        /// on every read, and placeholder keeps the initial value.
        /// </summary>
        public class PresentationHeure
        {
            public bool IsNotReadOnly { get; set; }
            public string placeholder { get; set; }
            private string _text;
            public string Text
            {
                // The text is formatted on read, so SaveSelectedAppel and compareDeuxHeures
                // receive the padded form, not the raw entry.
                get => FormatteHeure(_text);
                set => _text = value;
            }

            public PresentationHeure(string heure, bool pIsNotReadOnly)
            {
                this.placeholder = heure;
                this.Text = heure;
                this.IsNotReadOnly = pIsNotReadOnly;
            }

            /// <summary>
            /// Pads short entries into HH:MM form: "9" gives "09:00", "14" gives "14:00", "930" is
            /// padded to "0930" and then gives "09:30", "9:30" gives "09:30", "14:5" gives "14:05",
            /// "9:5" gives "09:05", "1430" gives "14:30".
            /// Anything of any other length is returned unchanged. A null value throws inside the
            /// try, is logged and is returned as null.
            /// </summary>
            private string FormatteHeure(string pHeure)
            {
                try
                {
                    if (pHeure.Length == 1)
                    {
                        return '0' + pHeure + ":00";
                    }
                    else if (pHeure.Length == 2)
                    {
                        return pHeure + ":00";
                    }
                    else if (pHeure.Length == 3)
                    {
                        return FormatteHeure('0' + pHeure);
                    }
                    else if (pHeure.Length == 4 && pHeure.Contains(":"))
                    {
                        return pHeure.IndexOf(':') == 1 ? '0' + pHeure : pHeure.Insert(3, "0");
                    }
                    else if (pHeure.Length == 4 && !pHeure.Contains(":"))
                    {
                        // The characters are not checked here, so any four characters without a
                        // colon are split two and two. For example, "abcd" gives "ab:cd".
                        // isValidStringDHeure rejects such values later.
                        return pHeure.Substring(0, 2) + ":" + pHeure.Substring(2, 2);
                    }
                    else
                    {
                        return pHeure;
                    }

                }
                catch (Exception ex)
                {
                    modAlteBex.AddLog_static("FomatteHeure : EXCEPTION : " + ex.Message + ex.StackTrace, 1);
                    return pHeure;
                }
            }
        }


        // ----------------------------------------
        // Class de presentation de présentation
        // ----------------------------------------

        // liste pour le picker déplacement
        public ObservableCollection<CustomRadioButton> ListeRadioButtonDeplacement
        {
            get { return _ListeRadioButtonDeplacement; }
            set { Set(() => ListeRadioButtonDeplacement, ref _ListeRadioButtonDeplacement, value); }
        }

        // liste des societes
        public ObservableCollection<Societe> _societes;
        public ObservableCollection<Societe> Societes
        {
            get { return _societes; }
            set { Set(() => Societes, ref _societes, value); }
        }

        // liste des travaux
        public ObservableCollection<Travaux> _travaux;
        public ObservableCollection<Travaux> Travaux
        {
            get { return _travaux; }
            set { Set(() => Travaux, ref _travaux, value); }
        }

        // liste des appels
        public ObservableCollection<Appels> _appels;
        public ObservableCollection<Appels> AppelsTout
        {
            get { return _appels; }
            set { Set(() => AppelsTout, ref _appels, value); }
        }

        // liste des appels a traiter
        public ObservableCollection<PresentationAppel> _AppelsATraiterColor;
        public ObservableCollection<PresentationAppel> AppelsATraiterColor
        {
            get { return _AppelsATraiterColor; }
            set { Set(() => AppelsATraiterColor, ref _AppelsATraiterColor, value); }
        }
        public ObservableCollection<Appels> _appelsATraiter;
        public ObservableCollection<Appels> AppelsATraiter
        {
            get { return _appelsATraiter; }
            set { Set(() => AppelsATraiter, ref _appelsATraiter, value); }
        }

        // liste des appels envoye
        public ObservableCollection<Appels> _appelsElementsEnvoyes;
        public ObservableCollection<Appels> AppelsElementsEnvoyes
        {
            get { return _appelsElementsEnvoyes; }
            set { Set(() => AppelsElementsEnvoyes, ref _appelsElementsEnvoyes, value); }
        }

        // liste des appels en erreur
        public ObservableCollection<Appels> _appelsSynchroEnErreur;
        public ObservableCollection<Appels> AppelsSynchroEnErreur
        {
            get { return _appelsSynchroEnErreur; }
            set { Set(() => AppelsSynchroEnErreur, ref _appelsSynchroEnErreur, value); }
        }

        // boite d'envoi
        public ObservableCollection<Appels> _appelsSynchroEnCours;
        public ObservableCollection<Appels> BoiteDEnvoi
        {
            get { return _appelsSynchroEnCours; }
            set { Set(() => BoiteDEnvoi, ref _appelsSynchroEnCours, value); }
        }

        // liste des appels archivés
        public ObservableCollection<Appels> _appelsArchive;
        public ObservableCollection<Appels> AppelsArchive
        {
            get { return _appelsArchive; }
            set { Set(() => AppelsArchive, ref _appelsArchive, value); }
        }

        // liste des bons de SAV d'une demande d'intervention
        public ObservableCollection<PresentationResumeMachine> _presResumeMachine;
        public ObservableCollection<PresentationResumeMachine> PresResumeMachine
        {
            get { return _presResumeMachine; }
            // Set raises the notification only when the reference changes, and the extra call
            // raises it again each time. Reassigning the same collection therefore still refreshes
            // the view.
            set { Set(() => PresResumeMachine, ref _presResumeMachine, value); RaisePropertyChanged("PresResumeMachine"); }
        }

        // liste des Bon SAV a envoyer
        public ObservableCollection<BonsSAV> _bonssav;
        public ObservableCollection<BonsSAV> colBonsSAV
        {
            get { return _bonssav; }
            // The comparison is by reference, so assigning the same collection raises nothing.
            set { if (value == _bonssav) { return; } _bonssav = value; RaisePropertyChanged("colBonsSAV"); }
        }

        /// <summary>
        /// This plain auto-property raises no PropertyChanged, so a bound view does not hear when
        /// initToolbar changes it.
        /// </summary>
        public bool IsBoutonEnvoieVisible { get; set; }

        // affichage type bon
        private string _typeBon;
        public string TypeBon
        {
            get
            {
                return _typeBon;
            }

            set
            {
                if (value == _typeBon) { return; }
                _typeBon = value;
                RaisePropertyChanged("TypeBon");
            }
        }



        private bool _typeBonIsVisible;
        public bool TypeBonIsVisible
        {
            get
            {
                return _typeBonIsVisible;
            }

            set
            {
                if (value == _typeBonIsVisible) { return; }
                _typeBonIsVisible = value;
                RaisePropertyChanged("TypeBonIsVisible");
            }
        }

        private string _texteBoutonEnvoyer;
        public string TexteBoutonEnvoyer
        {
            get
            {
                return _texteBoutonEnvoyer;
            }

            set
            {
                if (value == _texteBoutonEnvoyer) { return; }
                _texteBoutonEnvoyer = value;
                RaisePropertyChanged("TexteBoutonEnvoyer");
            }
        }

        /// <summary>
        /// The toolbar is derived from getCurrentTypeBon. "Archives" hides the send button and
        /// blanks its text. Any other type, including "" for a call found in none of the checked
        /// lists, shows "Envoyer". The type label is hidden only for "A Valider".
        /// </summary>
        public void initToolbar()
        {
            TypeBon = getCurrentTypeBon();

            if (TypeBon.CompareTo("Archives") == 0)
            {
                IsBoutonEnvoieVisible = false;
                TexteBoutonEnvoyer = "";
            }
            else
            {
                IsBoutonEnvoieVisible = true;
                TexteBoutonEnvoyer = "Envoyer";
            }
            if (TypeBon.CompareTo("A Valider") == 0)
            {
                TypeBonIsVisible = false;
            }
            else
            {
                TypeBonIsVisible = true;
            }
        }

        // appel et appel présenté selectionné
        private Appels _selectedAppels;

        // appel sélectionné
        public Appels SelectedAppels
        {
            get { return _selectedAppels; }
            set
            {
                if (value == _selectedAppels) { return; }
                _selectedAppels = value;
                if (value != null && SelectedPresAppels == null)
                {
                    OuvreAppel();
                }
                // OuvreAppel is async void and returns at its first await, so this notification
                // fires before the page push has finished.
                RaisePropertyChanged("SelectedAppels");
            }
        }

        // appel présenté sélectionné
        private PresentationAppel _selectedPresAppels;
        public PresentationAppel SelectedPresAppels
        {
            get { return _selectedPresAppels; }
            set
            {
                if (value == _selectedPresAppels) { return; }
                _selectedPresAppels = value;
                // AppelsATraiter and AppelsATraiterColor are built in the same order in
                // ReloadAllListeAppel, so the same index points to the same call. Clearing it
                // clears the selected call too.
                SelectedAppels = value == null ? null : AppelsATraiter.ElementAt(AppelsATraiterColor.IndexOf(value));
                // The page opens only after SelectedAppels is set, because OuvrePresAppel reads
                // CallID from it.
                if (value != null)
                {
                    OuvrePresAppel();
                }
                RaisePropertyChanged("SelectedPresAppels");
            }
        }

        // l'appel est en lecture seule ?
        private bool _isNotReadOnly;
        /// <summary>
        /// The flag is pushed into both hour objects, which are then reassigned. The reference is
        /// the same, so Set raises nothing, but each setter's extra RaisePropertyChanged still
        /// refreshes the view. If PresHeureDebut is still null, the exception is swallowed,
        /// PresHeureFin is skipped, and the flag is stored and notified anyway.
        /// </summary>
        public bool IsNotReadOnly { get => _isNotReadOnly; set { _isNotReadOnly = value; try { PresentationHeure presHeureDebut = PresHeureDebut; presHeureDebut.IsNotReadOnly = value; PresHeureDebut = presHeureDebut; PresentationHeure presHeureFin = PresHeureFin; presHeureFin.IsNotReadOnly = value; PresHeureFin = presHeureFin; } catch (Exception e) { } RaisePropertyChanged("IsNotReadOnly"); } }
        // deplacement présenté sélectionné
        private PresentationDeplacement _presDeplacement;
        public PresentationDeplacement PresDeplacement
        {
            get { return _presDeplacement; }
            set
            {
                if (value == _presDeplacement) { return; }
                _presDeplacement = value;
                RaisePropertyChanged("PresDeplacement");
            }
        }

        // machine sélectionné
        private PresentationResumeMachine _machineSelected;
        /// <summary>
        /// A non-null value pushes the vwBonSAV page for that bon. loadSelectedAppel resets this to
        /// null, so tapping the same row again is seen as a change.
        /// </summary>
        public PresentationResumeMachine MachineSelected
        {
            get { return _machineSelected; }
            set
            {
                if (value == _machineSelected) { return; }
                _machineSelected = value;
                if (value != null)
                {
                    OuvreNouveauBonSAV();
                }
                RaisePropertyChanged("MachineSelected");
            }
        }

        // date d'intervention
        private DateTime _DateIntervention;
        /// <summary>
        /// The date is kept as a DateTime and shown as dd/MM/yyyy in the invariant culture. Before
        /// any assignment it reads "01/01/0001", the value SauvegarderEtEnvoyer rejects.
        /// </summary>
        public string DateIntervention
        {
            get => _DateIntervention.ToString("dd/MM/yyyy", CultureInfo.InvariantCulture);
            set
            {
                try
                {
                    _DateIntervention = DateTime.ParseExact(value, "dd/MM/yyyy", CultureInfo.InvariantCulture);
                }
                catch (Exception ex) { DateIntervention = SYMETIX_ClassLib.Objets.Date2StrFr(DateTime.Now, true); }

                RaisePropertyChanged("DateIntervention");
            }
        }
        /// <summary>
        /// The same stored date, formatted by Objets.Date2SQL for use in SQL text.
        /// </summary>
        public string DateInterventionInSQL
        {
            get => SYMETIX_ClassLib.Objets.Date2SQL(_DateIntervention, false, false);
        }

        // heure debut d'intervention
        public PresentationHeure _presHeureDebut;
        public PresentationHeure PresHeureDebut
        {
            get { return _presHeureDebut; }
            set
            {
                Set(() => PresHeureDebut, ref _presHeureDebut, value);
                RaisePropertyChanged("PresHeureDebut");
            }
        }
        /// <summary>
        /// Holds the last logged start time. The second notification uses the name
        /// "lStatutDebText", while Set already raises "lStatutDeb" when the reference changes.
        /// </summary>
        public PresentationHeure _lStatutDeb;
        public PresentationHeure lStatutDeb
        {
            get { return _lStatutDeb; }
            set
            {
                Set(() => lStatutDeb, ref _lStatutDeb, value);
                RaisePropertyChanged("lStatutDebText");
            }
        }
        public PresentationHeure _lStatutPause;
        /// <summary>
        /// Shows the time of the last pause or resume pressed in this session. After a reload,
        /// LoadPresentationHeure fills it from "En pause" rows only.
        /// </summary>
        public PresentationHeure lStatutPause
        {
            get { return _lStatutPause; }
            set
            {
                Set(() => lStatutPause, ref _lStatutPause, value);
                RaisePropertyChanged("lStatutPause");
            }
        }
        public PresentationHeure _lStatutFin;
        public PresentationHeure lStatutFin
        {
            get { return _lStatutFin; }
            set
            {
                Set(() => lStatutFin, ref _lStatutFin, value);
                RaisePropertyChanged("lStatutFin");
            }
        }

        // heure Fin d'intervention
        public PresentationHeure _presHeureFin;
        public PresentationHeure PresHeureFin
        {
            get { return _presHeureFin; }
            set
            {
                Set(() => PresHeureFin, ref _presHeureFin, value);
                RaisePropertyChanged("PresHeureFin");
            }
        }

        /// <summary>
        /// This flag is separate from SelectedAppels.Deplacement. That int holds -1 for not filled,
        /// 0 for no and another value for yes, and it is what save validation checks.
        /// </summary>
        private bool _deplacement;
        public bool Deplacement
        {

            get { return _deplacement; }

            set
            {
                _deplacement = value;

            }
        }

        /// <summary>
        /// Throws when no call is selected. Every command and SQL statement below reads this
        /// property, so they all require SelectedAppels.
        /// </summary>
        public int CallID
        {
            get { return SelectedAppels.CallID; }

        }

        // Texte principal du bouton de demarage
        private string _textButton;
        public string TextButton
        {
            get
            {
                return _textButton;
            }

            set
            {
                if (value == _textButton) { return; }
                _textButton = value;
                RaisePropertyChanged("TextButton");
            }
        }

        // Texte de recherhce des appels
        private string _searchText;
        public string SearchText
        {
            get { return _searchText; }
            set
            {
                if (value == _searchText) { return; }
                _searchText = value;
                RaisePropertyChanged("SearchText");
            }
        }

        // ----------------------------------------
        // Objets
        // ----------------------------------------

        // Commands

        public ICommand c_nouvelleMachine { get; protected set; }
        public ICommand c_btnStatutDeb { get; protected set; }
        public ICommand c_btnStatutPause { get; protected set; }
        public ICommand c_btnStatutFin { get; protected set; }
        public ICommand c_envoyer { get; protected set; }
        public ICommand c_actuHeure { get; protected set; }
        public ICommand c_actuHeureFin { get; protected set; }
        public ICommand c_googleMapClick { get; protected set; }

        // Différentes méthodes

        // constructeurs 
        public int prochainIdLog = 0;

        /// <summary>
        /// The order matters: the app services are taken first, then the commands are built, then
        /// initData loads the lists. initData is async void, but ReloadAllListeAppel is
        /// synchronous, so it finishes before the next line runs.
        /// </summary>
        public VM_Appel_et_ListeAppels(Page view)
        {
            app = (App)Xamarin.Forms.Application.Current;
            app.VMListeAppels = this;
            connexion = app.connexionServices;
            cnx = app.connexion();
            this.View = view;
            iln = app.LibNative;
            initCommand();
            initData();
            // The next log id is one above the table's maximum. For example, a maximum of 41 gives
            // 42, and an empty table gives 0 through COALESCE, so the counter starts at 1.
            prochainIdLog = int.Parse(connexion.getSelect("SELECT COALESCE(MAX(idLog),0) FROM SYMETIX_M2M_LOG_ETAT_APPEL")) + 1;
        }

        /// <summary>
        /// Adds one button press to the log table with StatutSynchro 'A envoyer' and today's date.
        /// loginTech and typeBouton go through StrClean, while heureAppuie is inserted as passed.
        /// Callers pass HH:mm taken from the current time.
        /// </summary>
        public void enregistreHeure(string pHeure, string pBouton)
        {
            LogEtatAppel logAppel = new LogEtatAppel();
            logAppel.numAppel = this.CallID;
            logAppel.loginTech = iln.GetSetting("login"); ;
            logAppel.typeBouton = pBouton;
            logAppel.heureAppuie = pHeure;
            logAppel.idLog = this.prochainIdLog;
            string dateLog = DateTime.Now.ToString("dd/MM/yyyy", CultureInfo.InvariantCulture);
            connexion.Execute("INSERT INTO SYMETIX_M2M_LOG_ETAT_APPEL (numAppel, loginTech, typeBouton, heureAppuie, idLog, StatutSynchro, dateLog) VALUES(" + logAppel.numAppel.ToString() + ",'" + SYMETIX_ClassLib.Objets.StrClean(logAppel.loginTech) + "','" + SYMETIX_ClassLib.Objets.StrClean(logAppel.typeBouton) + "','" + logAppel.heureAppuie + "'," + logAppel.idLog.ToString() + ",'A envoyer','" + dateLog + "')");
            // The counter advances only after Execute returns, so a failed insert leaves the same
            // id for the next attempt. Keeping idLog unique is what lets LoadPresentationHeure
            // fetch a row by idLog alone.
            this.prochainIdLog++;
        }

        /// <summary>
        /// The database update is parameterised, and the same value is then copied onto the
        /// in-memory call so it stays in step without a reload.
        /// </summary>
        private void UpdateStatutIntervention(string pStatut)
        {
            cnx.Execute("UPDATE Appels SET statutIntervention = ? WHERE CallId = ?;", pStatut, CallID);

            SelectedAppels.statutIntervention = pStatut;
        }

        /// <summary>
        /// The flag is set only when the user answers "Oui". A "Non" leaves it as it was, which the
        /// callers keep at false.
        /// </summary>
        public async System.Threading.Tasks.Task confirmationBtn(string message)
        {
            if (await View.DisplayAlert("Confirmation de statut", message, "Oui", "Non"))
            {
                confirmation = true;
            }
        }



        /// <summary>
        /// Counts the distinct calls in 'En cours' that have no bon at all or have at least one bon
        /// still 'Nouveau'. For example, a running call whose bons are all 'Ok' is not counted,
        /// while a running call with no bon is. Callers compare the result with 0 and 1 to allow a
        /// single open call.
        /// </summary>
        public int GetNbAppelsOuverts()
        {
            string request = "SELECT COUNT(DISTINCT [Appels].CallID) " +
                         "FROM [Appels] " +
                         "LEFT JOIN [BonsSAV] ON [BonsSAV].CallID = [Appels].CallID " +
                         "LEFT JOIN [BonSAVMachine] ON [BonSAVMachine].IdBonSAV = [BonsSAV].Id " +
                         "WHERE ([BonsSAV].CallID IS NULL " +
                         "OR [BonsSAV].StatutSynchro='Nouveau') " +
                         "AND [Appels].statutIntervention = 'En cours'; ";
            return int.Parse(connexion.getSelect(request));
        }

        // commandes

        private void initCommand()
        {

            // On démarre un appel
            c_btnStatutDeb = new Command(async () =>
            {

                int nbAppelsOuverts = GetNbAppelsOuverts();
                int cacherAlerte = int.Parse(connexion.getSelect("SELECT COUNT(CallID) FROM Appels WHERE CallID =" + CallID.ToString() + " AND statutIntervention = 'En cours';"));


                // The button text is "Reprise" only while the call is paused, as set by
                // OuvreAppel, OuvrePresAppel and the pause command.
                if (((vwAppel)View).getTextButton() == "Reprise")
                {
                    affichageErreur("L'appel est actuellement en pause.");
                }
                else if (cacherAlerte == 0 && nbAppelsOuverts == 1)
                {
                    affichageErreur("Un appel est déjà ouvert !");
                }
                else
                {
                    await confirmationBtn("Confirmez-vous le début d’intervention");

                    if (confirmation)
                    {
                        // The "00:00" only serves as the placeholder. The text is overwritten with
                        // the current time, and that same text is logged before the status becomes
                        // "En cours".
                        PresentationHeure hDeb = new PresentationHeure("00:00", IsNotReadOnly);
                        hDeb.Text = DateTime.Now.ToString("HH:mm");
                        lStatutDeb = hDeb;
                        enregistreHeure(hDeb.Text, "Début d'intervention");
                        UpdateStatutIntervention("En cours");
                        confirmation = false;
                    }
                }
            });

            // On met en pause un appel
            c_btnStatutPause = new Command(async () =>
            {
                // The status is read fresh from the database instead of from the in-memory call.
                string statutIntervention = connexion.getSelect("SELECT statutIntervention FROM Appels WHERE CallID =" + CallID.ToString() + ";");

                // The count is taken before the confirmation dialog, so it reflects the state at
                // the moment of the press.
                int nbAppelsOuverts = GetNbAppelsOuverts();

                if (statutIntervention == "En cours")
                {
                    await confirmationBtn("Confirmez- vous la mise en pause de cette intervention");

                    if (confirmation)
                    {
                        PresentationHeure hPause = new PresentationHeure("00:00", IsNotReadOnly);
                        hPause.Text = DateTime.Now.ToString("HH:mm");
                        lStatutPause = hPause;
                        enregistreHeure(hPause.Text, "En pause");
                        ((vwAppel)View).changeTextButton("Reprise");
                        UpdateStatutIntervention("En pause");
                        confirmation = false;
                    }
                }
                else if (statutIntervention == "En pause")
                {
                    // A resume is allowed only when no call is open. The resume is logged with
                    // typeBouton "En cours" and shown in lStatutPause, and the button text goes
                    // back to "Pause".
                    if (nbAppelsOuverts == 0)
                    {
                        await confirmationBtn("Confirmez-vous la reprise de cette intervention");
                        if (confirmation)
                        {
                            PresentationHeure hReprise = new PresentationHeure("00:00", IsNotReadOnly);
                            hReprise.Text = DateTime.Now.ToString("HH:mm");
                            lStatutPause = hReprise;
                            enregistreHeure(hReprise.Text, "En cours");
                            ((vwAppel)View).changeTextButton("Pause");
                            UpdateStatutIntervention("En cours");
                            confirmation = false;
                        }
                    }
                    else
                    {
                        affichageErreur("Un appel est déjà ouvert.");
                    }


                }
                else
                {
                    affichageErreur("L'appel n'est pas démarré ou est déjà terminé.");
                }
            });

            c_btnStatutFin = new Command(async () =>
            {
                string statutIntervention = connexion.getSelect("SELECT statutIntervention FROM Appels WHERE CallID =" + CallID.ToString() + ";");

                // Ending is allowed only from "En cours", so a paused call must be resumed first.
                // The "Fini" status written here is the one c_envoyer requires.
                if (statutIntervention == "En cours")
                {
                    await confirmationBtn("Confirmez-vous la fin d’intervention");
                    if (confirmation)
                    {
                        PresentationHeure hFin = new PresentationHeure("00:00", IsNotReadOnly);
                        hFin.Text = DateTime.Now.ToString("HH:mm");
                        lStatutFin = hFin;
                        enregistreHeure(hFin.Text, "Fin d'intervention");
                        UpdateStatutIntervention("Fini");
                        confirmation = false;
                    }
                }
                else
                {
                    affichageErreur("L'appel n'est pas démarré.");
                }
            }
            );

            c_nouvelleMachine = new Command(() =>
            {
                int nbAppelsOuverts = GetNbAppelsOuverts();
                int appelEngageOuNon = int.Parse(connexion.getSelect("SELECT COUNT(CallID) FROM Appels WHERE CallID =" + CallID.ToString() + " AND statutIntervention = 'En cours';"));
                // A new bon is allowed only when this call is running and is the single open call,
                // giving counts (1, 1). The counts (0, 0) mean nothing is started. Any other pair,
                // such as (0, 1) when another call is open, gives the "already open" message.
                if (appelEngageOuNon == 1 && nbAppelsOuverts == 1)
                {
                    CreerNouveauBonSAV();
                }
                else if (appelEngageOuNon == 0 && nbAppelsOuverts == 0)
                {
                    affichageErreur("Cet appel n'a pas encore été démarré !");
                }
                else
                {
                    affichageErreur("Un appel est déjà ouvert !");
                }
            });
            // The hour object is replaced instead of edited, so Set sees a new reference and
            // notifies. Both refresh buttons also reset the intervention date to today.
            c_actuHeure = new Command(() =>
            {
                PresentationHeure heureDebut = new PresentationHeure(PresHeureDebut.placeholder, IsNotReadOnly);
                heureDebut.Text = modAlteBex.getHeure();
                PresHeureDebut = heureDebut;
                DateIntervention = SYMETIX_ClassLib.Objets.Date2StrFr(DateTime.Now, true);
            });

            c_actuHeureFin = new Command(() =>
            {
                PresentationHeure heureFin = new PresentationHeure(PresHeureFin.placeholder, IsNotReadOnly);
                heureFin.Text = modAlteBex.getHeure();
                PresHeureFin = heureFin;
                DateIntervention = SYMETIX_ClassLib.Objets.Date2StrFr(DateTime.Now, true);
            });
            // The "Fini" check reads CallID from the selected call, while the save uses the id
            // passed by the binding.
            c_envoyer = new Command<int>((int pCallId) =>
            {
                if (int.Parse(connexion.getSelect("SELECT COUNT(CallID) FROM Appels WHERE CallID =" + CallID.ToString() + " AND statutIntervention = '" + SYMETIX_ClassLib.Objets.StrClean("Fini") + "';")) == 1)
                {
                    // SauvegarderEtEnvoyer is async void and is not awaited, so
                    // RenseignePointageDepuisInters runs once it reaches its first await, whether
                    // or not the save is accepted.
                    SauvegarderEtEnvoyer(pCallId);
                    iln.RenseignePointageDepuisInters();
                }
                else
                {
                    affichageErreur("Cet appel n'est pas clôturé.");
                }
            });

            c_googleMapClick = new Command(() =>
            {
                // The command does nothing when no call is selected or the call has no address.
                // The base URL and the address are passed separately to openUri.
                if (_selectedAppels == null) return;
                string adresse = _selectedAppels.Lieu;
                if (adresse == null) return;
                iln.openUri("https://maps.google.com?q=", adresse);
            });
        }

        // erreurs 
        private async void affichageErreur(String pMessage)
        {
            await View.DisplayAlert("Attention !", pMessage, "Ok");
        }

        // initialisation 

        public void initListeRadioButtonDeplacement()
        {
            if (SelectedAppels != null)
            {
                if (PresDeplacement == null)
                {
                    PresDeplacement = new PresentationDeplacement(this);
                }
                else
                {
                    ((vwAppel)View).setDeplacementChanged(SelectedAppels.Deplacement);
                }
            }

        }

        /// <summary>
        /// The method requires a selected call, because the first and last log lines dereference
        /// SelectedAppels. Dates before 2000, including the unset DateTime.MinValue, are replaced
        /// by today.
        /// </summary>
        public void loadSelectedAppel()
        {
            iln.AddLog_nonstatic(" loadSelectedAppel()", 5, "M2MAppel");
            DateIntervention = Objets.Date2StrFr(SelectedAppels.DateIntervention, true);
            if (_DateIntervention < new DateTime(2000, 1, 1))
            {
                DateIntervention = Objets.Date2StrFr(DateTime.Now, true);
            }

            // initListeMachine must run before initPresentationMachine, which builds its rows from
            // colBonsSAV.
            initListeMachine();
            initPresentationMachine();
            // LoadPresentationHeure assigns DateIntervention again from the stored call date, so
            // its value is what remains after this method.
            LoadPresentationHeure();
            LoadPresentationAffichageTypeBon();
            // Clearing the selection lets a tap on a machine row reopen its bon, and it opens no
            // page because the setter ignores null.
            MachineSelected = null;
            initListeRadioButtonDeplacement();
            if (SelectedAppels != null)
            {
                if (SelectedAppels.Deplacement == 0)
                {
                    // Non
                    ((vwAppel)View).setIsNotReadonly(IsNotReadOnly, "Non");
                }
                else
                {
                    // Oui
                    ((vwAppel)View).setIsNotReadonly(IsNotReadOnly, "Oui");
                }
            }
            iln.AddLog_nonstatic(" loadSelectedAppel() end: Selected.callId:" + SelectedAppels.CallID.ToString() + " Selected.Deplacement:" + SelectedAppels.Deplacement.ToString(), 5, "M2MAppel");
        }

        /// <summary>
        /// This only forwards to initToolbar.
        /// </summary>
        private void LoadPresentationAffichageTypeBon()
        {
            initToolbar();
        }

        // sauvegarde en local suite à une sélection
        public void SaveSelectedAppel()
        {
            iln.AddLog_nonstatic(" SaveSelectedAppel() start", 5, "M2MAppel");
            if (SelectedAppels != null)
            {
                SelectedAppels.DateIntervention = _DateIntervention;
                SelectedAppels.HArrivee = PresHeureDebut.Text;
                SelectedAppels.HDepart = PresHeureFin.Text;
                connexion.saveAppel(SelectedAppels);
                iln.AddLog_nonstatic(" after: CallID:" + SelectedAppels.CallID.ToString() + "+:SelectedAppels deplacement:" + SelectedAppels.Deplacement.ToString(), 5, "M2MAppel");
            }
        }


        // ouverture d'un appel
        private async void OuvreAppel()
        {
            iln.AddLog_nonstatic("OuvreAppel() start", 5, "M2MAppel");
            try
            {
                // The call is editable only when it is in the list to process or in the error
                // list. Calls in any other list open read-only.
                if (AppelsATraiter.Contains(SelectedAppels) || AppelsSynchroEnErreur.Contains(SelectedAppels))
                {
                    IsNotReadOnly = true;
                }
                else
                {
                    IsNotReadOnly = false;
                }
                var NewView = new vwAppel(this);
                // The radio and button text are set only after the push has completed, so the new
                // page is already on the navigation stack.
                await app.MainPage.Navigation.PushAsync(NewView);
                iln.AddLog_nonstatic(" clearDeplacement/setDeplacementChanged", 5, "M2MAppel");
                NewView.clearDeplacement();
                NewView.setDeplacementChanged(SelectedAppels.Deplacement);
                string statutIntervention = connexion.getSelect("SELECT statutIntervention FROM Appels WHERE CallID =" + CallID.ToString() + ";");
                // Only "En pause" gives "Reprise"; every other status gives "Pause".
                // c_btnStatutDeb relies on this text to detect a paused call.
                if (statutIntervention == "En cours")
                {
                    ((vwAppel)View).changeTextButton("Pause");
                }
                else if (statutIntervention == "En pause")
                {
                    ((vwAppel)View).changeTextButton("Reprise");
                }
                else
                {
                    ((vwAppel)View).changeTextButton("Pause");
                }
            }
            catch (Exception ex)
            {
                await View.DisplayAlert("Oups", ex.Message + ex.StackTrace, "Ok");
            }
        }

        private async void OuvrePresAppel()
        {
            iln.AddLog_nonstatic("OuvrePresAppel() start", 5, "M2MAppel");
            try
            {
                // Read-only mode is decided from the presentation list instead of the Appels lists
                // used by OuvreAppel. This path also shows the status buttons through
                // afficheBoutonStatut.
                if (AppelsATraiterColor.Contains(SelectedPresAppels))
                {
                    IsNotReadOnly = true;
                }
                else
                {
                    IsNotReadOnly = false;
                }
                var NewView = new vwAppel(this);
                await app.MainPage.Navigation.PushAsync(NewView);
                iln.AddLog_nonstatic(" clearDeplacement/setDeplacementChanged", 5, "M2MAppel");
                NewView.clearDeplacement();
                NewView.setDeplacementChanged(SelectedPresAppels.Deplacement);
                string statutIntervention = connexion.getSelect("SELECT statutIntervention FROM Appels WHERE CallID =" + CallID.ToString() + ";");
                if (statutIntervention == "En cours")
                {
                    ((vwAppel)View).changeTextButton("Pause");
                }
                else if (statutIntervention == "En pause")
                {
                    ((vwAppel)View).changeTextButton("Reprise");
                }
                else
                {
                    ((vwAppel)View).changeTextButton("Pause");
                }
                ((vwAppel)View).afficheBoutonStatut();
            }
            catch (Exception ex)
            {
                await View.DisplayAlert("Oups", ex.Message + ex.StackTrace, "Ok");
            }
        }

        // ouverture d'un BonSAV
        public async void OuvreNouveauBonSAV()
        {
            try
            {
                // A machine row must be selected. Errors are logged with a dump of up to 10 levels
                // and shown through App.ShowException.
                var NewView = new vwBonSAV(MachineSelected.BonSAV, this);
                await app.MainPage.Navigation.PushAsync(NewView);
            }
            catch (Exception ex)
            {
                app.AddLog("OuvreNouveauBonSAV : EXCEPTION : " + Objets.StrDumpException(ex, 10), 0);
                App.ShowException(View, ex);
            }
        }

        // Sauvegarde locale des changements a l'appel (horaires...)
        // Enregistrement sur BDD puis envoi du BON SAV
        public async void SauvegarderEtEnvoyer(int pCallId)
        {
            iln.AddLog_nonstatic("SauvegarderEtEnvoyer() start:" + pCallId.ToString(), 5, "M2MAppel");
            // dateValide stays false if the date cannot be parsed as dd/MM/yyyy, the form DateIntervention
            // always has, whatever the device culture.
            bool dateValide = false;
            try
            {
                DateTime d;
                dateValide = (DateTime.TryParseExact(DateIntervention, "dd/MM/yyyy", CultureInfo.InvariantCulture, DateTimeStyles.None, out d));
            }
            catch { }

            try
            {
                // verification de la coherence des heures:
                int comparaisonHeureDepartEtFin = compareDeuxHeures(PresHeureFin.Text, PresHeureDebut.Text);
                if (comparaisonHeureDepartEtFin > 0)
                {
                    // "01/01/0001" is the unset DateTime.MinValue in dd/MM/yyyy form.
                    if (DateIntervention == "01/01/0001")
                    {
                        app.AddLog("Sauvegarde de l'appel " + pCallId + " refusé ; champ DateIntervention non renseigné", 4);
                        await View.DisplayAlert("Enregistrement impossible", "Veuillez renseigner la date de l'intervention.", "Ok");
                        return;
                    }

                    if (!dateValide)
                    {
                        app.AddLog("Sauvegarde de l'appel " + pCallId + " refusé ; champ DateIntervention mal renseigné : " + DateIntervention, 4);
                        await View.DisplayAlert("Enregistrement impossible", "Le format de la date de l'intervention est incorrect.", "Ok");
                        return;
                    }
                    // -1 marks a Déplacement the user has not chosen yet.
                    if (SelectedAppels.Deplacement == -1)
                    {
                        app.AddLog("Sauvegarde de l'appel " + pCallId + " refusé ; champ déplacement non renseigné (-1)", 4);
                        await View.DisplayAlert("Enregistrement impossible", "Veuillez renseigner le champ \"Déplacement\".", "Ok");
                        return;
                    }
                    if (PresResumeMachine.Count == 0)
                    {
                        app.AddLog("Sauvegarde de l'appel " + pCallId + " refusé ; Aucune machine n'est saisie", 4);
                        await View.DisplayAlert("Enregistrement impossible", "Aucune machine de renseignée.", "Ok");
                        return;
                    }
                    app.AddLog("Sauvegarde de l'appel " + pCallId, 4);
                    // Puis on sauvegarde localement les changements
                    SaveSelectedAppel();
                    app.AddLog("Mise en boite d'envoi de l'appel " + pCallId, 4);
                    connexion.EnvoyerAppel(pCallId);
                    await app.MainPage.Navigation.PopAsync();
                }
                else
                {
                    switch (comparaisonHeureDepartEtFin)
                    {
                        case 0: app.AddLog("Sauvegarde de l'appel " + pCallId + " refusé ; Heure Fin = Heure Depart", 4); await View.DisplayAlert("Enregistrement impossible", "Heure de fin d'intervention égale à l'heure de départ", "Ok"); break;
                        case -1: app.AddLog("Sauvegarde de l'appel " + pCallId + " refusé ; Heure Fin > Heure Depart", 4); await View.DisplayAlert("Enregistrement impossible", "Heure de fin d'intervention supérieur à l'heure de départ", "Ok"); break;
                        case -2: app.AddLog("Sauvegarde de l'appel " + pCallId + " refusé ; Heure Fin Format non valide", 4); await View.DisplayAlert("Enregistrement impossible", "L'heure de fin d'intervention est incorrecte", "Ok"); break;
                        case -3: app.AddLog("Sauvegarde de l'appel " + pCallId + " refusé ; Heure Début Format non valide", 4); await View.DisplayAlert("Enregistrement impossible", "L'heure de début d'intervention est incorrecte", "Ok"); break;
                        case -4: app.AddLog("Sauvegarde de l'appel " + pCallId + " refusé ; Heure Fin et Heure Début Format non valide", 4); await View.DisplayAlert("Enregistrement impossible", "L'heure de fin d'intervention et l'heure de début d'intervention sont incorrectes", "Ok"); break;
                    }
                    // This second log line records the raw code after the alert, for every
                    // rejected case.
                    app.AddLog("Sauvegarde de l'appel " + pCallId + " refusé ; Pb heure:" + comparaisonHeureDepartEtFin.ToString(), 4);
                    return;
                }
            }
            catch (Exception ex)
            {
                app.AddLog("Envoyer : Envoi des bon : ECHEC : " + ex.Message + ex.StackTrace, 0);
                await View.DisplayAlert("Envoi des bons", "Une erreur s'est produite ; veuillez réessayer" + "\n\n\n Information de debuggage : " + ex.Message + ex.StackTrace, "Ok");
            }
        }

        /// <summary>
        /// Both strings are validated first. When both are invalid the result is -4, otherwise an
        /// invalid Heure2 gives -3 and an invalid Heure1 gives -2. Only then are the hours
        /// compared, and the minutes only on equal hours. For example, "9:5" against "09:05" is 9
        /// against 9, then 5 against 5, giving 0.
        /// </summary>
        public int compareDeuxHeures(string Heure1, string Heure2)
        {
            bool isCorrect1 = isValidStringDHeure(Heure1);
            bool isCorrect2 = isValidStringDHeure(Heure2);

            if (!isCorrect1 && !isCorrect2)
            {
                return -4;
            }
            else if (!isCorrect2)
            {
                return -3;
            }
            else if (!isCorrect1)
            {
                return -2;
            }
            else
            {
                int heure1 = getHeureDeLaString(Heure1);
                int heure2 = getHeureDeLaString(Heure2);

                if (heure1 > heure2)
                {
                    return 1;
                }
                else if (heure1 < heure2)
                {
                    return -1;
                }
                else
                {
                    int minute1 = getMinuteDeLaString(Heure1);
                    int minute2 = getMinuteDeLaString(Heure2);
                    if (minute1 > minute2)
                    {
                        return 1;
                    }
                    else if (minute1 < minute2)
                    {
                        return -1;
                    }
                    else // Ce qui veut dire que les deux heures sont les mêmes
                    {
                        return 0;
                    }
                }
            }
        }

        /// <summary>
        /// Expects a string already accepted by isValidStringDHeure. "9:5" and "9:30" give 9, while
        /// "14:5" and "14:30" give 14.
        /// </summary>
        private int getHeureDeLaString(string Heure)
        {
            char[] tabHeure = Heure.ToCharArray();
            if (Heure.Length == 3)
            {
                return Int16.Parse(tabHeure[0].ToString());
            }
            else if (Heure.Length == 4 && tabHeure[1] == ':')
            {
                return Int16.Parse(tabHeure[0].ToString());
            }
            else
            {
                return Int16.Parse(tabHeure[0].ToString() + tabHeure[1].ToString());
            }
        }

        /// <summary>
        /// A lone minute digit counts as units, as in FormatteHeure. "9:5" gives 5 (09:05, not
        /// 09:50), "9:30" gives 30, "14:5" gives 5 and "14:30" gives 30.
        /// </summary>
        private int getMinuteDeLaString(string Heure)
        {
            char[] tabHeure = Heure.ToCharArray();
            if (Heure.Length == 3)
            {
                return Int16.Parse(tabHeure[2].ToString());
            }
            else if (Heure.Length == 4 && tabHeure[1] == ':')
            {
                return Int16.Parse(tabHeure[2].ToString() + tabHeure[3].ToString());
            }
            else if (Heure.Length == 4 && tabHeure[2] == ':')
            {
                return Int16.Parse(tabHeure[3].ToString());
            }
            else
            {
                return Int16.Parse(tabHeure[3].ToString() + tabHeure[4].ToString());
            }
        }

        /// <summary>
        /// Four shapes are accepted: H:M, H:MM with minutes 00 to 59, HH:M with hours 00 to 23, and
        /// HH:MM with both ranges checked. A single digit is always in range, so the
        /// three-character shape needs no range check. Every other length returns false, and a null
        /// string throws.
        /// </summary>
        private bool isValidStringDHeure(string heure)
        {
            char[] tabHeure = heure.ToCharArray();
            if (heure.Length == 3)
            {
                if (Char.IsNumber(tabHeure[0]) && tabHeure[1] == ':' && Char.IsNumber(tabHeure[2]))
                {
                    return true;
                }
                return false;
            }
            else if (heure.Length == 4)
            {
                if (Char.IsNumber(tabHeure[0]) && tabHeure[1] == ':' && Char.IsNumber(tabHeure[2]) && Char.IsNumber(tabHeure[3]) && isCorrectMinute(tabHeure[2], tabHeure[3]))
                {
                    return true;
                }
                else if (Char.IsNumber(tabHeure[0]) && tabHeure[2] == ':' && Char.IsNumber(tabHeure[1]) && Char.IsNumber(tabHeure[3]) && isCorrectHeure(tabHeure[0], tabHeure[1]))
                {
                    return true;
                }
                return false;
            }
            else if (heure.Length == 5)
            {
                if (Char.IsNumber(tabHeure[0]) && Char.IsNumber(tabHeure[1]) && Char.IsNumber(tabHeure[3]) && Char.IsNumber(tabHeure[4]) && tabHeure[2] == ':' && isCorrectMinute(tabHeure[3], tabHeure[4]) && isCorrectHeure(tabHeure[0], tabHeure[1]))
                {
                    return true;
                }
                return false;
            }
            return false;
        }

        /// <summary>
        /// The two characters are parsed as one number, and 0 to 59 is accepted. For example, '6'
        /// and '0' give 60, which is refused. A parse failure also returns false.
        /// </summary>
        private bool isCorrectMinute(char dizaine, char unite)
        {
            string minute = dizaine.ToString() + unite.ToString();
            try
            {
                int minuteInt = Int16.Parse(minute);
                if (minuteInt < 60 && minuteInt > -1)
                    return true;
                return false;
            }
            catch (Exception ex) { return false; }
        }

        /// <summary>
        /// Same as isCorrectMinute with the range 0 to 23. For example, '2' and '4' give 24, which
        /// is refused.
        /// </summary>
        private bool isCorrectHeure(char dizaine, char unite)
        {
            string heure = dizaine.ToString() + unite.ToString();
            try
            {
                int heureInt = Int16.Parse(heure);
                if (heureInt < 24 && heureInt > -1)
                    return true;
                return false;
            }
            catch (Exception ex) { return false; }
        }


        // Fonction permettant d'ajouter un nouveau bon de SAV à un appel donné
        public async void CreerNouveauBonSAV()
        {
            iln.AddLog_nonstatic(" CreerNouveauBonSAV() start", 5, "M2MAppel");
            try
            {
                // The new bon is added to both colBonsSAV and PresResumeMachine, so both stay
                // aligned without a reload. Selecting it then opens its page through the
                // MachineSelected setter. If its machine still has no serial number at the next
                // load, initListeMachine deletes it.
                BonsSAV NewBonSAV = connexion.addNewBonsSAV(SelectedAppels.CallID);
                colBonsSAV.Add(NewBonSAV);
                PresentationResumeMachine newPresBonSAV = new PresentationResumeMachine(NewBonSAV, connexion, this);
                PresResumeMachine.Add(newPresBonSAV);
                MachineSelected = newPresBonSAV;
            }
            catch (Exception ex)
            {
                app.AddLog("CreerNouveauBonSAV : EXCEPTION : " + ex.Message + ex.StackTrace, 0);
                await View.DisplayAlert("Création nouveau bon SAV", "Une erreur s'est produite " + "\n\n\n Information de debuggage : " + ex.Message + ex.StackTrace, "Ok");
            }
        }


        private void LoadPresentationHeure()
        {
            // An empty arrival or departure time defaults to the current time. It is written only
            // on the in-memory call and is persisted by SaveSelectedAppel.
            if (SelectedAppels.HArrivee == "" | SelectedAppels.HArrivee == null)
            {
                SelectedAppels.HArrivee = modAlteBex.getHeure();
            }
            if (SelectedAppels.HDepart == "" | SelectedAppels.HDepart == null)
            {
                SelectedAppels.HDepart = modAlteBex.getHeure();
            }

            PresHeureDebut = new PresentationHeure(SelectedAppels.HArrivee, IsNotReadOnly);
            PresHeureFin = new PresentationHeure(SelectedAppels.HDepart, IsNotReadOnly);
            DateIntervention = SYMETIX_ClassLib.Objets.Date2StrFr(SelectedAppels.DateIntervention, true);

            int idLogDebut = 0;
            int idLogPause = 0;
            int idLogFin = 0;
            List<LogEtatAppel> logsDebut = new List<LogEtatAppel>();
            List<LogEtatAppel> logsPause = new List<LogEtatAppel>();
            List<LogEtatAppel> logsFin = new List<LogEtatAppel>();

            // For each button type, the highest idLog logged for this call is chosen, and its
            // heureAppuie is shown. For example, start rows with ids 3 and 7 give row 7. With no
            // row, COALESCE gives 0, the lookup by idLog 0 normally finds nothing and the label
            // shows 00:00.
            idLogDebut = int.Parse(connexion.getSelect("SELECT COALESCE(MAX(idLog),0) FROM SYMETIX_M2M_LOG_ETAT_APPEL WHERE typeBouton = '" + SYMETIX_ClassLib.Objets.StrClean("Début d'intervention") + "' AND numAppel = " + CallID + ";"));
            // The lookup filters on idLog alone, which works because the ids come from the
            // table-wide counter kept in enregistreHeure.
            logsDebut = cnx.Query<LogEtatAppel>("SELECT * FROM SYMETIX_M2M_LOG_ETAT_APPEL WHERE idLog = " + idLogDebut + ";");
            if (logsDebut.Count != 0)
            {
                lStatutDeb = new PresentationHeure(logsDebut[0].heureAppuie, IsNotReadOnly);
            }
            else
            {
                lStatutDeb = new PresentationHeure("00:00", IsNotReadOnly);
            }

            idLogPause = int.Parse(connexion.getSelect("SELECT COALESCE(MAX(idLog),0) FROM SYMETIX_M2M_LOG_ETAT_APPEL WHERE typeBouton = '" + SYMETIX_ClassLib.Objets.StrClean("En pause") + "' AND numAppel = " + CallID + ";"));
            logsPause = cnx.Query<LogEtatAppel>("SELECT * FROM SYMETIX_M2M_LOG_ETAT_APPEL WHERE idLog = " + idLogPause + ";");
            if (logsPause.Count != 0)
            {
                lStatutPause = new PresentationHeure(logsPause[0].heureAppuie, IsNotReadOnly);

            }
            else
            {
                lStatutPause = new PresentationHeure("00:00", IsNotReadOnly);
            }

            idLogFin = int.Parse(connexion.getSelect("SELECT COALESCE(MAX(idLog),0) FROM SYMETIX_M2M_LOG_ETAT_APPEL WHERE typeBouton = '" + SYMETIX_ClassLib.Objets.StrClean("Fin d'intervention") + "' AND numAppel = " + CallID + ";"));
            logsFin = cnx.Query<LogEtatAppel>("SELECT * FROM SYMETIX_M2M_LOG_ETAT_APPEL WHERE idLog = " + idLogFin + ";");
            if (logsFin.Count != 0)
            {
                lStatutFin = new PresentationHeure(logsFin[0].heureAppuie, IsNotReadOnly);
            }
            else
            {
                lStatutFin = new PresentationHeure("00:00", IsNotReadOnly);
            }
        }

        /// <summary>
        /// Reloads only when View is a ListeAppels. For any other page the cast throws, the
        /// exception is caught and nothing is reloaded. Each list reads its own date, client and
        /// serial number filters from that page.
        /// </summary>
        public void ReloadAllListeAppel()
        {
            iln.AddLog_nonstatic(" ReloadAllListeAppel()", 5, "M2MAppel");
            ListeAppels page = null;
            try
            {
                page = (ListeAppels)View;
            }
            catch (Exception ex)
            {
            }
            if (page != null)
            {
                AppelsATraiter = connexion.getAppelsATraiter(page.getSBaTraiterdateInter(), page.getSBaTraiternomCli(), page.getSBaTraiternoSerie());
                // A new collection is built on every reload, so a PresentationAppel kept from an
                // earlier load is no longer found by IndexOf in SelectedPresAppels.
                AppelsATraiterColor = new ObservableCollection<PresentationAppel>();
                foreach (Appels appel in AppelsATraiter)
                {
                    AppelsATraiterColor.Add(new PresentationAppel(appel));
                }

                BoiteDEnvoi = connexion.getAppelsAEnvoyer(page.getSBboiteEnvoidateInter(), page.getSBboiteEnvoinomCli(), page.getSBboiteEnvoinoSerie());
                AppelsElementsEnvoyes = connexion.getAppelsEnvoyes(page.getSBElementsEnvoyesdateInter(), page.getSBElementsEnvoyesnomCli(), page.getSBElementsEnvoyesnoSerie());
                AppelsSynchroEnErreur = connexion.getAppelsEnErreur(page.getSBsynchroenerreurdateInter(), page.getSBsynchroenerreurnomCli(), page.getSBsynchroenerreurnoSerie());
                AppelsArchive = connexion.getAppelsArchives(page.getSBarchivedateInter(), page.getSBarchivenomCli(), page.getSBarchivenoSerie());
                AppelsTout = connexion.getAppelsTout(page.getSBtoutdateInter(), page.getSBtoutnomCli(), page.getSBtoutnoSerie());
            }
        }

        // Demande des données dans la base pour l'afficahge principal
        private async void initData()
        {
            try
            {
                ReloadAllListeAppel();
            }
            catch (Exception ex)
            {
                app.AddLog("VM_Appel_et_ListeAppels : initData : EXCEPTION : " + ex.Message + ex.StackTrace, 0);
                await View.DisplayAlert("Echec de chargement des données", "Une erreur s'est produite lors du chargement des données : " + ex.Message + ex.StackTrace, "Ok");
            }
        }

        // Retourne le type de bon de l'appel sélectionné
        public string getCurrentTypeBon()
        {
            if (AppelsArchive.Contains(SelectedAppels))
            {
                return "Archives";
            }
            if (AppelsATraiter.Contains(SelectedAppels))
            {
                return "A Valider";
            }
            if (AppelsElementsEnvoyes.Contains(SelectedAppels))
            {
                return "Elément envoyé";
            }
            if (AppelsSynchroEnErreur.Contains(SelectedAppels))
            {
                return "En erreur";
            }

            return "";
        }

        // Recupère les bons SAV de l'appel sélectionné
        private void initListeMachine()
        {
            try
            {
                colBonsSAV = connexion.getBonsSavParAppel(SelectedAppels.CallID);

                if (colBonsSAV == null || colBonsSAV.Count <= 0)
                {
                    colBonsSAV = new ObservableCollection<BonsSAV>();
                    return;
                }

                bool recommencer = false;

                foreach (BonsSAV bonSAV in colBonsSAV)
                {
                    BonSAVMachine machine = connexion.getBonsSavMachineParBonSAV(bonSAV.Id);
                    // Ici le code vérifie que les BonsSAV créés pour chaque appel possède une machine est pas vide.
                    //Si la machine est vide, le BoSAV est supprimé puis la colBonsSAV est reconstruite pour reboucler
                    if (machine.NoSerie == null || machine.NoSerie == "")
                    {
                        connexion.suppressionBonSAV(bonSAV.Id);
                        colBonsSAV.Remove(bonSAV);
                        recommencer = true;
                        // The loop must stop here because a foreach cannot continue after its
                        // collection has been modified.
                        break;
                    }
                }

                if (recommencer)
                {
                    initListeMachine();
                }
            }
            catch (Exception ex) { modAlteBex.AddLog_static("initListeMachine : " + ex.Message + ex.StackTrace, 1); colBonsSAV = new ObservableCollection<BonsSAV>(); }
        }

        // pour chaque bon, on recupère les infos dans BonSAVMachine
        public void initPresentationMachine()
        {
            ObservableCollection<PresentationResumeMachine> newCollPresBonsSAV = new ObservableCollection<PresentationResumeMachine>();
            foreach (BonsSAV monBonSAV in colBonsSAV)
            {
                newCollPresBonsSAV.Add(new PresentationResumeMachine(monBonSAV, connexion, this));
            }

            PresResumeMachine = newCollPresBonsSAV;
        }

        // deselection appel
        public void unselectAppel()
        {
            try
            {
                // Setting null opens nothing and leaves _selectedPresAppels as it was. While that
                // field is non-null, later assignments to SelectedAppels do not call OuvreAppel.
                SelectedAppels = null;
            }
            catch (Exception ex) { modAlteBex.AddLog_static("unSelectAppel : " + ex.Message + ex.StackTrace, 1); }
        }

        /// <summary>
        /// The value is written only onto the in-memory call. It is stored by SaveSelectedAppel and
        /// checked against -1 before sending.
        /// </summary>
        public void setDeplacement(int idDeplacement)
        {
            SelectedAppels.Deplacement = idDeplacement;
        }
    }
}
