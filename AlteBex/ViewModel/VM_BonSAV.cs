/*
 * Edits one bon SAV belonging to the call selected in VM_Appel_et_ListeAppels. It loads the
 * report's article lines, machine row, statuses, visit types, work items and maintenance checklist
 * from SQLiteServices, and exposes them to the vwBonSAV page. The page's own getters are read back
 * directly when saving. The constructor loads everything, wires the commands, and then decides
 * whether editing is allowed from the call lists. Saving runs in a fixed order: preSauvegarde
 * copies view values into the models, ChampsManquants and the save command's rules validate them,
 * and Sauvegarde writes each part keyed by the report Id and then reloads the call lists. Nested
 * presentation classes wrap catalog rows as checkable items, and the two search-bar sections drive
 * the autocomplete for serial numbers and article references.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Xamarin.Forms;
using AlteBex.View;
using System.Collections.ObjectModel;
using SylaTor;
using AlteBex.Model;
using AlteBex.Service;
using System.Windows.Input;
using MSG = AlteBex.modAlteBex;


namespace AlteBex.ViewModel
{
    /// <summary>
    /// MVVM Light's ViewModelBase supplies Set and RaisePropertyChanged, used by the properties
    /// below. Besides bindings, the view model also calls methods on the page it was built with.
    /// </summary>
    public class VM_BonSAV : GalaSoft.MvvmLight.ViewModelBase
    {

        /// <summary>
        /// The page whose getters preSauvegarde, ChampsManquants and ValiderLigneSaisieArticle read
        /// at action time, rather than going through bound properties.
        /// </summary>
        AlteBex.View.vwBonSAV View;
        /// <summary>
        /// Backing field of MonModeleBonSAV; setIdTravaux and the Devis check in c_sauvegarde read
        /// and write it directly.
        /// </summary>
        BonsSAV _bonsav;
        /// <summary>
        /// Native library taken from the App; here it only checks that an article reference exists
        /// before a line is accepted.
        /// </summary>
        ILibNative iln;
        /// <summary>
        /// Call list view model. It provides the selected call, decides editability through its
        /// AppelsATraiter and AppelsSynchroEnErreur lists, and is reloaded at the end of each save.
        /// </summary>
        VM_Appel_et_ListeAppels vmappel;
        App app;
        /// <summary>
        /// SQLite service taken from the App; every load and save in this class goes through it.
        /// </summary>
        SQLiteServices connexionServices;
        /// <summary>
        /// Heights passed to the view's MinimumHeightRequest setters: the small one when a search
        /// list is closed, the full one while results are shown. Both the machine and article
        /// search bars use them.
        /// </summary>
        public int SIZE_SBMACHINE_SMALL = 45;
        public int SIZE_SBMACHINE_FULL = 300;

        //Propriétés
        public ObservableCollection<TypeVisites> _typevisite;
        public ObservableCollection<PresentationTypeVisite> _prestypevisite;
        public PresentationTypeTravaux _prestypetravaux;
        public ObservableCollection<BonsSAV> _bonssav;
        public ObservableCollection<StatutsIntervention> _statutsIntervention;
        public ObservableCollection<Travaux> _octravaux;
        public ObservableCollection<StatutsMachine> _statutsMachines;
        public BonSAVMachine _BonSAVMachines;
        public ObservableCollection<BonSAVArticles> _ocbonsavarticles;
        public BonSAVArticles _currentBonsavarticles;
        public BonSAVArticles _ligneDeSaisieDevis;
        public ObservableCollection<PresentationTravaux> _prestravaux;
        /// <summary>
        /// Checklist values loaded by LoadCheckListMaintenance and written back as they are by
        /// SaveBonSAVCheckListMaintenance. frmCheckListMaintenance receives this view model between
        /// those two calls.
        /// </summary>
        public Dictionary<string, string> CheckListMaintenanceVals = new Dictionary<string, string>();




        public bool _isNotReadOnly;
        public bool _isReapproVisible;
        public int indexArticles;

        /// <summary>
        /// Current report. The setter returns early when given the same reference, so re-assigning
        /// the same object raises no notification.
        /// </summary>
        public BonsSAV MonModeleBonSAV
        {
            get { return _bonsav; }
            set
            {
                if (value == _bonsav)
                    return;
                _bonsav = value;
                RaisePropertyChanged("MonModeleBonSAV");
            }

        }
        /// <summary>
        /// Copies the stored observation and supervision flag into the view and empties the article
        /// search results. OCBonSAVArticlesFiltre must already have been set by ArticleSearch, or
        /// Clear has nothing to run on.
        /// </summary>
        public void LoadData()
        {
            View.setObservation(this.MonModeleBonSAV.Observation);
            View.setSuperviser(this.MonModeleBonSAV.Superviser);
            
            OCBonSAVArticlesFiltre.Clear();
        }
        public ObservableCollection<TypeVisites> Typevisite
        {
            get { return _typevisite; }
            set
            {
                // MVVM Light's Set raises PropertyChanged only when the value really changes.
                Set(() => Typevisite, ref _typevisite, value);

            }

        }

        public ObservableCollection<PresentationTypeVisite> PresTypesVisite
        {
            get { return _prestypevisite; }
            set
            {
                Set(() => PresTypesVisite, ref _prestypevisite, value);
                RaisePropertyChanged("Prestypevisite");
            }

        }
        public PresentationTypeTravaux PresTypesTravaux
        {
            get { return _prestypetravaux; }
            set
            {
                Set(() => PresTypesTravaux, ref _prestypetravaux, value);
                RaisePropertyChanged("PresTypesTravaux");
            }

        }
        
        /// <summary>
        /// Setting a non-empty list also makes its first element the current report through
        /// MonModeleBonSAV. The value must not be null because Count is read.
        /// </summary>
        public ObservableCollection<BonsSAV> Bonssav
        {
            get { return _bonssav; }
            set
            {
                if (value == _bonssav)
                    return;
                _bonssav = value;

                if (value.Count > 0)
                    MonModeleBonSAV = value.First();

                RaisePropertyChanged("Bonssav");
            }

        }
        public ObservableCollection<StatutsIntervention> StatutsInterventions
        {
            get { return _statutsIntervention; }
            set
            {
                Set(() => StatutsInterventions, ref _statutsIntervention, value);

            }

        }
        public ObservableCollection<Travaux> OCTravaux
        {
            get { return _octravaux; }
            set
            {
                Set(() => OCTravaux, ref _octravaux, value);

            }

        }
        public ObservableCollection<StatutsMachine> StatutsMachines
        {
            get { return _statutsMachines; }
            set
            {
                Set(() => StatutsMachines, ref _statutsMachines, value);

            }

        }
        /// <summary>
        /// Machine row of the report. LoadMachine replaces it, preSauvegarde and saveSBnoserie fill
        /// it from the view, and ChampsManquants reads its labour fields.
        /// </summary>
        public BonSAVMachine BonSAVMachines
        {
            get { return _BonSAVMachines; }
            set
            {
                _BonSAVMachines = value;
                RaisePropertyChanged("BonSAVMachines");
            }
        }

        /// <summary>
        /// Article lines of the report. LoadArticles pads this to at least five entries, and
        /// SaveArticles writes the whole collection.
        /// </summary>
        public ObservableCollection<BonSAVArticles> OCBonSAVArticles
        {
            get { return _ocbonsavarticles; }
            set
            {
                _ocbonsavarticles = value;

                RaisePropertyChanged("OCBonSAVArticles");
            }
        }
        /// <summary>
        /// Selecting a row copies it into LigneDeSaisieDevis through
        /// setLigneDeSaisieFromCurrentBonSAVArticles. The row itself changes only when
        /// ValiderLigneSaisieArticle writes the input line back. A null selection leaves the input
        /// line unchanged.
        /// </summary>
        public BonSAVArticles CurrentBonSAVArticles
        {
            get { return _currentBonsavarticles; }
            set
            {
                Set(() => CurrentBonSAVArticles, ref _currentBonsavarticles, value);
                setLigneDeSaisieFromCurrentBonSAVArticles();
                RaisePropertyChanged("CurrentBonSAVArticles");
            }
        }
        /// <summary>
        /// Input line edited in the article search bar. ValiderLigneSaisieArticle throws when it is
        /// null, and it is replaced by a new object after each accepted line.
        /// </summary>
        public BonSAVArticles LigneDeSaisieDevis {
            get { return _ligneDeSaisieDevis; }
            set {
                Set(() => LigneDeSaisieDevis, ref _ligneDeSaisieDevis, value);
                RaisePropertyChanged("LigneDeSaisieDevis");
            }
        }
        public ObservableCollection<PresentationTravaux> Prestravaux
        {
            get { return _prestravaux; }
            set
            {

                Set(() => Prestravaux, ref _prestravaux, value);
                RaisePropertyChanged("Prestravaux");
            }

        }

        /// <summary>
        /// The commands are all created in initCommandes, which the constructor calls; the
        /// protected setters keep bound views from replacing them.
        /// </summary>
        public ICommand c_ValiderLigneSaisieArticle
        {
            get; protected set;
        }
        public ICommand c_searchButton
        {
            get; protected set;
        }
        public ICommand c_supprimeLigneArticle
        {
            get; protected set;
        }
        public ICommand c_nouvelleMachine
        {
            get; protected set;
        }
        public ICommand c_sauvegarde
        {
            get; protected set;
        }
        public ICommand c_retourPagePrec
        {
            get; protected set;
        }

        public ICommand c_infoInternes
        {
            get; protected set;
        }

        public ICommand c_CheckListMaintenance
        {
            get; protected set;
        }
        
        public ICommand c_confirmation
        {
            get; protected set;
        }
        /// <summary>
        /// Setting this also sets SearchBarMachineIsVisible to the opposite value and copies the
        /// flag to each PresTypesVisite entry. That loop needs PresTypesVisite to exist, which is
        /// why LoadCurrentBonSAV calls LoadTypesVisites before LoadIsNotReadOnly.
        /// </summary>
        public bool IsNotReadOnly
        {
            get { return _isNotReadOnly; }
            set
            {
                Set(() => IsNotReadOnly, ref _isNotReadOnly, value);
                SearchBarMachineIsVisible = !value;
                foreach (PresentationTypeVisite Ptv in PresTypesVisite)
                {
                    Ptv.IsNotReadOnly = value;
                }

                RaisePropertyChanged("IsNotReadOnly");
            }
        }

        /// <summary>
        /// Computed on every read and never announced: true only while the selected call is in the
        /// list of calls still to process.
        /// </summary>
        public bool isReapproVisible
        {
            get
            {
                return this.vmappel.AppelsATraiter.Contains(this.vmappel.SelectedAppels);
            }
        }

        public bool _SearchBarMachineIsVisible;
        public bool SearchBarMachineIsVisible
        {
            get
            {
                return _SearchBarMachineIsVisible;
            }
            set
            {
                Set(() => SearchBarMachineIsVisible, ref _SearchBarMachineIsVisible, value);
                RaisePropertyChanged("SearchBarMachineIsVisible");
            }
        }
        int _CallID;
        string _StatutSynchro;
        string _ColorStatutSynchro;
        /// <summary>
        /// Call id taken from the report in the constructor. ClearBonSAV uses it to create the next
        /// report for the same call.
        /// </summary>
        public int CallID {
            get { return _CallID; }
            set {
                _CallID = value;
            }
        }
        /// <summary>
        /// Setting the sync status also derives its display colour through modAlteBex. Neither
        /// property raises change notification.
        /// </summary>
        public string StatutSynchro {
            get { return _StatutSynchro; }
            set {
                _StatutSynchro = value;
                this.ColorStatutSynchro = MSG.getTextColorForStatutSynchro(this.StatutSynchro);
            }
        }
        public string ColorStatutSynchro {
            get { return _ColorStatutSynchro; }
            set {
                _ColorStatutSynchro = value;
            }
        }
        /// <summary>
        /// These hold positions in StatutsMachines and StatutsInterventions, not status ids. The
        /// Load methods set them, and the getters below return the same positions.
        /// </summary>
        int _SelectedIndexMachinePicker;
        public int SelectedIndexMachinePicker { get { return _SelectedIndexMachinePicker; } set { _SelectedIndexMachinePicker = value; } }
        int _SelectedIndexInterventionPicker;
        public int SelectedIndexInterventionPicker { get { return _SelectedIndexInterventionPicker; } set { _SelectedIndexInterventionPicker = value; } }
        public int getStatutIntervention()
        {
            return this.SelectedIndexInterventionPicker;
        }
        public int getStatutMachine()
        {
            return this.SelectedIndexMachinePicker;
        }
        public int _idAppel;
        public string _objetAppel;
        /// <summary>
        /// IdAppel and ObjetAppel come from the selected call in the constructor; the setters skip
        /// equal values.
        /// </summary>
        public int IdAppel
        {
            get { return _idAppel; }
            set
            {
                if (value == _idAppel) return;
                _idAppel = value;
                RaisePropertyChanged("IdAppel");
            }
        }
        public string ObjetAppel
        {
            get { return _objetAppel; }
            set
            {
                if (value == _objetAppel) return;
                _objetAppel = value;
                RaisePropertyChanged("ObjetAppel");
            }
        }

        public PresentationMainOeuvre _presMainOeuvre;
        /// <summary>
        /// Hours and minutes snapshot built from BonSAVMachines by LoadPresentationMainoeuvre, so
        /// it needs LoadMachine to have run first.
        /// </summary>
        public PresentationMainOeuvre PresMainOeuvre
        {
            get { return _presMainOeuvre; }
            set
            {
                if (value == _presMainOeuvre)
                    return;
                _presMainOeuvre = value;
                RaisePropertyChanged("PresMainOeuvre");
            }
        }
        /// <summary>
        /// Returns the names of missing required fields joined by ", ", or "" when none are
        /// missing. Serial number, counter state, hours and statuses are read from the view, but
        /// labour comes from BonSAVMachines, so preSauvegarde must run first. Example: no machine
        /// and 0h 0min gives "Machine, Main d'oeuvre, ", trimmed to "Machine, Main d'oeuvre".
        /// </summary>
        public string ChampsManquants()
        {
            string manquants = "";
            if ((!(this.View.getTextSBnoSerie() != null)) || this.View.getTextSBnoSerie() == "")
            {
                manquants += "Machine, ";
            }
            // Machine hours are required only when the counter state is "Présent".
            if(this.View.getEtatCompteur() == "Présent" && this.View.getNbHeuresMachines() <= 0)
            {
                manquants += "Nb Heures machine, ";
            }
            if(this.BonSAVMachines.Moh <= 0 && this.BonSAVMachines.Mom <= 0)
            {
                manquants += "Main d'oeuvre, ";
            }
            // Picker index 0 is status 0, "Non renseigné", which a new report starts on: it counts
            // as not chosen.
            if(this.View.getLigneStatutIntervention() <= 0)
            {
                manquants += "Statut de l'intervention, ";
            }
            if (this.View.getLigneStatutMachine() <= 0)
            {
                manquants += "Statut de la machine, ";
            }
            if (manquants != "")
            {
                // Drops the trailing ", " left by the last appended name.
                manquants = manquants.Substring(0, manquants.Length - 2);
            }
            return manquants;
        }

        /// <summary>
        /// Order matters here. The view and report are stored before LoadCurrentBonSAV because
        /// every loader reads them. The commands come next. initIsNotReadOnly then replaces the
        /// editability LoadIsNotReadOnly derived from the sync status. appel.SelectedAppels must
        /// not be null.
        /// </summary>
        public VM_BonSAV(vwBonSAV page, BonsSAV pBon, VM_Appel_et_ListeAppels appel)
        {
            this.app = ((App)(Application.Current));
            this.iln = this.app.LibNative;
            this.connexionServices = this.app.connexionServices;

            this.CallID = pBon.CallID;

            this.vmappel = appel;

            this.IdAppel = appel.SelectedAppels.CallID;
            this.ObjetAppel = appel.SelectedAppels.Sujet;

            View = page;

            this.MonModeleBonSAV = pBon;

            // SBArticleFocused and the article selection code read this line, so it exists before
            // the page can call them.
            LigneDeSaisieDevis = new BonSAVArticles();

            LoadCurrentBonSAV();

            initCommandes();

            this.initIsNotReadOnly();

            // Built last so it copies the final IsNotReadOnly rather than the one from
            // LoadCurrentBonSAV.
            this.initListeRadioButtonTypeTravaux();
        }

        public void initListeRadioButtonTypeTravaux()
        {
            PresTypesTravaux = new PresentationTypeTravaux(this);
            PresTypesTravaux.IsEnable = (this.IsNotReadOnly) ? true : false;
        }

        /// <summary>
        /// Allows editing when the selected call is either still to process or in sync error. It
        /// then pushes the flag to PresMainOeuvre and to each PresentationTravaux, which
        /// LoadCurrentBonSAV built with the earlier value from LoadIsNotReadOnly.
        /// </summary>
        private void initIsNotReadOnly()
        {
            if (this.vmappel.AppelsATraiter.Contains(this.vmappel.SelectedAppels) || this.vmappel.AppelsSynchroEnErreur.Contains(this.vmappel.SelectedAppels))
            {
                this.IsNotReadOnly = true;
            }
            else
            {
                this.IsNotReadOnly = false;
            }
            this.PresMainOeuvre.IsNotReadOnly = this.IsNotReadOnly;
            foreach (var Ptv in Prestravaux)
            {
                Ptv.cbIsEnabled = this.IsNotReadOnly;
            }
        }
        /// <summary>
        /// Refreshes the machine fields from the view, writes the report, then writes every
        /// dependent part under MonModeleBonSAV.Id, and finally reloads the call lists. Exceptions
        /// are not caught here; the calling commands log and display them.
        /// </summary>
        private void Sauvegarde()
        {
            saveSBnoserie();
            this.SaveBonSAV();
            this.SaveTypesVisite();
            this.SavePresentationTravaux();
            this.SaveArticles();
            this.SaveMachine();
            this.SaveBonSAVCheckListMaintenance();
            this.vmappel.ReloadAllListeAppel();
            
        }

        /// <summary>
        /// async void: callers cannot await the alert, so they continue while it is shown.
        /// </summary>
        public async void afficheMessage(string pMessage)
        {
            await this.View.DisplayAlert("Attention", pMessage, "Ok");
        }

        /// <summary>
        /// Replaces the current report with a fresh row for the same call from addNewBonsSAV and
        /// marks it "Nouveau". LoadArticles then reloads the lines for the new Id, padded to five.
        /// </summary>
        private void ClearBonSAV()
        {
            this.MonModeleBonSAV = this.connexionServices.addNewBonsSAV(CallID);
            this.MonModeleBonSAV.StatutSynchro = "Nouveau";
            this.OCBonSAVArticles.Clear();
            this.LoadArticles();
        }

        private void initCommandes()
        {
            c_ValiderLigneSaisieArticle = new Command(new Action(() => { this.ValiderLigneSaisieArticle(); }));

            c_supprimeLigneArticle = new Command(new Action(() =>
            {
                // Removes the selected line. If nothing is selected or the selection is not in the
                // list, Remove finds no match and the list is unchanged.
                if (this.OCBonSAVArticles.Count > 0)
                {
                    this.OCBonSAVArticles.Remove(this.CurrentBonSAVArticles);
                }
            }));

            c_searchButton = new Command(new Action(() => {
                this.closeSearchBar();
            }));

            // Refuses while the article input still holds text. Otherwise it validates and saves,
            // then starts a new report for the same call. If fields are missing, the user chooses:
            // "Oui" stays on the page, "Non" moves on to a new report without saving this one.
            c_nouvelleMachine = new Command(new Action(async () =>
            {
                bool goNext = false;
                if (this.View.getTextSBarticle() != "" && this.View.getTextSBarticle() != null)
                {
                    await this.View.DisplayAlert("Attention", "Veuillez valider ou vider la ligne de saisie d'article.", "Ok");
                }
                else
                {
                    // Set before preSauvegarde, which copies StatutSynchro into the model, so the
                    // saved report carries status "Nouveau".
                    this.StatutSynchro = "Nouveau";
                    this.preSauvegarde();
                    string champsMan = this.ChampsManquants();
                    if (champsMan == "")
                    {
                        try
                        {
                            this.Sauvegarde();
                            goNext = true;
                        }
                        catch (Exception e)
                        {
                            MSG.AddLog_static("Nouvelle machine : Erreur lors de la sauvegarde du bon : " + e.Message + e.StackTrace);
                            await View.DisplayAlert("Erreur", "Erreur lors de la sauvegarde du bon \n\n" + e.Message, "OK");
                        }
                    }
                    else if (await this.View.DisplayAlert("Attention", "Champs Obligatoire non renseigné. Sauvegarde annulée. Voulez-vous rester sur cette page ?\r\nChamps manquants : " + champsMan, "Oui", "Non"))
                    {
                        goNext = false;
                    }
                    else
                    {
                        goNext = true;
                    }
                }
                // goNext is true after a successful save or after the user answers "Non". A failed
                // save leaves it false and the page stays as it is.
                if (goNext)
                {
                    try
                    {
                        this.ClearBonSAV();
                        ReloadPage();

                    }
                    catch (Exception e)
                    {
                        MSG.AddLog_static("Nouvelle machine : Erreur lors de la création de la nouvelle machine : " + e.Message + e.StackTrace);
                        await View.DisplayAlert("Erreur", "Erreur lors de la création de la nouvelle machine\n\n" + e.Message, "OK");
                    }
                }
            }));

            // preSauvegarde runs first so ChampsManquants sees the view's labour values. A save
            // happens only with no missing fields and either no supervision request, or
            // supervision with non-empty internal info. Otherwise one message explains why, and
            // the page stays.
            c_sauvegarde = new Command(new Action(async () =>
            {

                try
                {
                    this.preSauvegarde();

                    bool isSuperviser = this.View.getSuperviser();
                    string champsMan = this.ChampsManquants();
                    bool isChampsManquantsVide = champsMan == "";

                    string infosIntern = "";
                    try
                    {
                        // A null InfosInternes makes Trim throw; the catch turns that into "",
                        // which counts as empty.
                        infosIntern = this.MonModeleBonSAV.InfosInternes.Trim();
                    }
                    catch
                    {
                        infosIntern = "";
                    }

                    if (this.View.getTextSBarticle() != "" && this.View.getTextSBarticle() != null)
                    {
                        await this.View.DisplayAlert("Attention", "Veuillez valider ou vider la ligne de saisie d'article.", "Ok");
                    }
                    else
                    {
                        this.StatutSynchro = "Nouveau";
                        bool validCaseDevis = false;
                        foreach (PresentationTypeVisite Ptv in this.PresTypesVisite)
                        {
                            // The Devis choice is recognised by its label text, not by its id.
                            if(Ptv.IsCheck && Ptv.Libelle == "Devis")
                            {
                                validCaseDevis = true;
                            }
                        }
                        // -1 is the value this check treats as no type of work chosen.
                        if (validCaseDevis && _bonsav.IdTypeTravaux == -1)
                        {
                            await this.View.DisplayAlert("Attention", "La case Devis est cochée, vous devez donc choisir le type des travaux.", "Ok");
                        }
                        else
                        {
                            if (isChampsManquantsVide && (!isSuperviser))
                            {
                                //Si ok -> sauvegarde + retour page Calls
                                this.Sauvegarde();
                                retourPagePrecedente();
                            }
                            else if (isChampsManquantsVide && isSuperviser && infosIntern.Length > 0)
                            {
                                //Si ok -> sauvegarde + retour page Calls
                                this.Sauvegarde();
                                retourPagePrecedente();
                            }
                            else if (isSuperviser && infosIntern.Length == 0)
                            {
                                await this.View.DisplayAlert("Attention", "Ce bon ne peut pas être sauvegardé : Les informations internes ne doivent pas être vides en cas de demande de supervision.", "Ok");
                            }
                            else if (champsMan.IndexOf(",") > 0)
                            {
                                await this.View.DisplayAlert("Attention", "Ce bon ne peut pas être sauvegardé : Des champs obligatoires ne sont pas renseignés : " + champsMan, "Ok");
                            }
                            else
                            {
                                await this.View.DisplayAlert("Attention", "Ce bon ne peut pas être sauvegardé : Le champ " + champsMan + " n'est pas correctement renseigné.", "Ok");
                            }
                        }
                    }
                }
                catch (Exception e)
                {
                    MSG.AddLog_static("Exception : " + e.Message + e.StackTrace);
                    await View.DisplayAlert("Erreur", "Erreur lors de la sauvegarde du bon \n\n" + e.Message, "OK");

                    // After a failure the report's parts are reloaded from the service, so the
                    // view model matches the stored data again.
                    this.LoadCurrentBonSAV();
                }

            }));
            // A confirmation is asked only when the report is editable; a read-only report is left
            // at once. The dialog is started through Device.BeginInvokeOnMainThread.
            c_retourPagePrec = new Command(new System.Action(() => {
                try
                {
                    if (this.IsNotReadOnly)
                    {
                        Device.BeginInvokeOnMainThread(async () =>
                        {
                            if(await this.View.DisplayAlert("Confirmation", "Voulez-vous vraiment sortir sans enregistrer ?", "Oui", "Non"))
                            {
                                retourPagePrecedente();
                            }
                        });
                    }
                    else
                    {
                        retourPagePrecedente();
                    }
                }
                catch (Exception e)
                {
                    MSG.AddLog_static("c_retourPagePrec : " + e.Message + e.StackTrace, 1);
                    this.LoadCurrentBonSAV();
                }
            }));
            c_infoInternes = new Command(new Action(async () =>
            {
                try
                {
                    // The pushed page receives this view model.
                    await this.app.MainPage.Navigation.PushAsync(new View.InformationsInternes(this));
                }
                catch (Exception e)
                {
                    await this.View.DisplayAlert("Oups", (e.Message + e.StackTrace), "Ok");
                }

            }));

            c_CheckListMaintenance = new Command(new Action(async () =>
            {
                try
                {
                    await this.app.MainPage.Navigation.PushAsync(new frmCheckListMaintenance(this));
                }
                catch (Exception e)
                {
                    await this.View.DisplayAlert("Oups", (e.Message + e.StackTrace), "Ok");
                }

            }));
        }

        /// <summary>
        /// Pops the current page off the main navigation stack, returning to the calls list.
        /// </summary>
        private async void retourPagePrecedente()
        {
            await Application.Current.MainPage.Navigation.PopAsync();
        }
        /// <summary>
        /// Creates a blank line tied to the current report Id with quantity 1, appends it and
        /// returns it.
        /// </summary>
        private BonSAVArticles ajouterNouvelleLigneArticle()
        {

            BonSAVArticles b = new BonSAVArticles()
            {
                idBonSAV = this.MonModeleBonSAV.Id,
                Designation = "",
                ReferenceArticle = "",
                Quantite = 1.0
            };
            this.OCBonSAVArticles.Add(b);
            return b;
        }
        /// <summary>
        /// Sets the type of work on the current report. c_sauvegarde compares it with -1 when Devis
        /// is ticked.
        /// </summary>
        public void setIdTravaux(int pIdTypeTravaux)
        {
            this._bonsav.IdTypeTravaux = pIdTypeTravaux;
        }

        /// <summary>
        /// Returns the index of the first line whose reference or designation is null or blank, or
        /// -1 when every line is filled. Example: [filled, filled, blank reference, ...] gives 2.
        /// </summary>
        private int getIndexFirstLigneArticleVide()
        {
            int i = 0;
            int nb = OCBonSAVArticles.Count;
            while (i < nb && OCBonSAVArticles[i].ReferenceArticle != null && !OCBonSAVArticles[i].ReferenceArticle.Trim().Equals("") && OCBonSAVArticles[i].Designation != null && !OCBonSAVArticles[i].Designation.Trim().Equals(""))
            {
                i++;
            }
            return (i < nb ? i : -1);
        }
        /// <summary>
        /// Acts only when the article search bar has text. The target is the selected row if it is
        /// found in the list, else the first blank line, else a new appended line. The reference
        /// must exist in the native library and the quantity must be above 0. After success, the
        /// selection is cleared, the input line is replaced, and the bar is reset to quantity 1.
        /// </summary>
        private void ValiderLigneSaisieArticle()
        {
            if (this.View.getTextSBarticle() != "" && this.View.getTextSBarticle() != null)
            {

                int indexLigne = -1;
                if (this.CurrentBonSAVArticles != null)
                {
                    indexLigne = OCBonSAVArticles.IndexOf(CurrentBonSAVArticles);
                    if(indexLigne < 0)
                    {
                        MSG.AddLog_static("VM_BonSAV.ValiderLigneSaisieArticle : CurrentBonSAVArticles existe mais n'a pas été retrouvé dans OCBonSAVArticles ; CurrentBonSAVArticles.ReferenceArticle="+ CurrentBonSAVArticles.ReferenceArticle + " ; OCBonSAVArticles.Count="+OCBonSAVArticles.Count.ToString(), 1);
                    }
                }
                if (indexLigne < 0)
                {
                    indexLigne = this.getIndexFirstLigneArticleVide();
                }
                if (LigneDeSaisieDevis == null)
                {
                    MSG.AddLog_static("LigneDeSaisieDevis est à null ! ; on remonte l'exception");
                    throw (new Exception("LigneDeSaisieDevis est à null !"));
                }
                if (this.iln.articleExiste(this.LigneDeSaisieDevis.ReferenceArticle))
                {
                    if (this.LigneDeSaisieDevis.Quantite > 0)
                    {
                        if (indexLigne >= 0)
                        {
                            OCBonSAVArticles.ElementAt(indexLigne).Designation = this.LigneDeSaisieDevis.Designation;
                            OCBonSAVArticles.ElementAt(indexLigne).ReferenceArticle = this.LigneDeSaisieDevis.ReferenceArticle;
                            OCBonSAVArticles.ElementAt(indexLigne).Quantite = this.LigneDeSaisieDevis.Quantite;
                        }
                        else
                        {
                            // Appends the input object itself; the reset below gives the bar a new
                            // object, so the appended line is not edited further through it.
                            OCBonSAVArticles.Add(this.LigneDeSaisieDevis);
                        }
                        CurrentBonSAVArticles = null;
                        LigneDeSaisieDevis = new BonSAVArticles();
                        this.View.setSBArticleText("", "", 1.0);
                        // Overwriting fields of an existing element does not change the collection
                        // itself, so the view is told to reload the list.
                        this.View.ListeArticles_ForceReload();
                    }
                    else
                    {
                        // Neither alert is awaited; the method returns while the message is shown.
                        View.DisplayAlert("Erreur", "Quantité incorrecte", "OK");
                    }
                }
                else
                {
                    View.DisplayAlert("Erreur", "L'article n'a pas été trouvé", "OK");
                }
            }

        }

        /// <summary>
        /// The view clears its machine fields before every part of the report is reloaded.
        /// </summary>
        private void ReloadPage()
        {
            this.View.razMachine();
            this.LoadCurrentBonSAV();
        }

        /// <summary>
        /// Finds the position of the report's intervention status id in the freshly loaded list;
        /// when it is not found the picker falls back to 0. Example: ids [0, 3, 5] with status 5
        /// gives 2, and status 7 gives 0. An empty list also ends at 0.
        /// </summary>
        private void LoadStatutIntervention()
        {
            this.StatutsInterventions = this.connexionServices.getStatutsIntervention();
            int index = -1;
            bool trouve = false;
            foreach (StatutsIntervention statut in this.StatutsInterventions)
            {
                index++;
                if (statut.id == this.MonModeleBonSAV.StatutIntervention)
                {
                    trouve = true;
                    break;
                }
            }
            if (!trouve)
            {
                index = 0;
            }
            this.SelectedIndexInterventionPicker = index;
        }

        /// <summary>
        /// Same lookup as LoadStatutIntervention, applied to machine statuses and
        /// SelectedIndexMachinePicker.
        /// </summary>
        private void LoadStatutMachine()
        {
            this.StatutsMachines = this.connexionServices.getStatutsMachine();
            int index = -1;
            bool trouve = false;
            foreach (StatutsMachine statut in this.StatutsMachines)
            {
                index++;
                if (statut.id == this.MonModeleBonSAV.StatutMachine)
                {
                    trouve = true;
                    break;
                }
            }
            if (!trouve)
            {
                index = 0;
            }
            this.SelectedIndexMachinePicker = index;
        }

        /// <summary>
        /// Order is required: LoadMachine before LoadPresentationMainoeuvre, which reads
        /// BonSAVMachines. LoadTypesVisites comes before LoadIsNotReadOnly, whose setter loops over
        /// PresTypesVisite. LoadIsNotReadOnly comes before the builders that take IsNotReadOnly.
        /// </summary>
        private void LoadCurrentBonSAV()
        {
            LoadArticles();
            LoadMachine();
            LoadStatutIntervention();
            LoadStatutMachine();
            LoadTypesVisites();
            LoadStatutSynchro();
            LoadIsNotReadOnly();
            LoadPresentationMainoeuvre();
            LoadPresentationTravaux();
            LoadCheckListMaintenance();
        }
        private void LoadIsNotReadOnly()
        {
            // Editable when the report is new or its sync status starts with "ERR"; any other
            // status makes it read-only until initIsNotReadOnly decides again.
            if (this.MonModeleBonSAV.StatutSynchro == "Nouveau" || this.MonModeleBonSAV.StatutSynchro.StartsWith("ERR"))
            {
                this.IsNotReadOnly = true;
            }
            else
            {
                this.IsNotReadOnly = false;
            }
        }
        private void LoadStatutSynchro()
        {
            // Goes through the setter so ColorStatutSynchro is recomputed as well.
            StatutSynchro = this.MonModeleBonSAV.StatutSynchro;
        }
        private void LoadPresentationMainoeuvre()
        {
            this.PresMainOeuvre = new PresentationMainOeuvre(this.BonSAVMachines, IsNotReadOnly);
        }
        private void LoadMachine()
        {
            // A report with no stored machine gets a default one from initNouvelleMachine; it is
            // stored only when SaveMachine runs.
            BonSAVMachine machine = this.connexionServices.getBonsSavMachineParBonSAV(this.MonModeleBonSAV.Id);
            if (machine != null)
            {
                this.BonSAVMachines = machine;
            }
            else
            {
                this.BonSAVMachines = initNouvelleMachine(this.MonModeleBonSAV.Id);
            }
        }
        private void LoadArticles()
        {
            // The service may return null, which becomes an empty list. Short lists are padded
            // with blank lines up to five: two stored lines get three blanks.
            this.OCBonSAVArticles = this.connexionServices.getBonSAVArticles(this.MonModeleBonSAV.Id);
            if (this.OCBonSAVArticles == null)
            {
                this.OCBonSAVArticles = new ObservableCollection<BonSAVArticles>();
            }
            if (this.OCBonSAVArticles.Count < 5)
            {
                for (int i = this.OCBonSAVArticles.Count; i < 5; i++)
                {
                    this.ajouterNouvelleLigneArticle();
                }
            }
        }
        /// <summary>
        /// Builds one checkbox per entry of the work catalog. An entry is ticked when the report
        /// has a BonSAVTravaux with the same id; CheckIfIdEqu ticks it and the inner loop stops at
        /// the first match. Prestravaux is rebuilt only when the report Id is 0 or more.
        /// </summary>
        private void LoadPresentationTravaux()
        {
            if (this.MonModeleBonSAV.Id >= 0 && this.MonModeleBonSAV != null)
            {
                this.OCTravaux = this.connexionServices.getTravaux();
                this.Prestravaux = new ObservableCollection<PresentationTravaux>();
                ObservableCollection<BonSAVTravaux> listeTravaux = this.connexionServices.getBonsSavTravauxParBonSAV(this.MonModeleBonSAV.Id);
                if (OCTravaux != null && OCTravaux.Count > 0)
                {
                    foreach (Travaux tv in this.OCTravaux)
                    {
                        PresentationTravaux PT = new PresentationTravaux(tv, IsNotReadOnly);
                        if (listeTravaux != null && listeTravaux.Count > 0)
                        {
                            foreach (BonSAVTravaux Btv in listeTravaux)
                            {
                                if (PT.CheckIfIdEqu(Btv.idTravaux))
                                {
                                    break;
                                }
                            }
                        }
                        this.Prestravaux.Add(PT);


                    }

                }
            }
        }

        private void LoadCheckListMaintenance()
        {
            // Replaces the whole dictionary with the stored values of the current report.
            this.CheckListMaintenanceVals = this.connexionServices.getBonSAVCheckListMaintenance(this.MonModeleBonSAV.Id);
        }

        /// <summary>
        /// Copies the view's state into MonModeleBonSAV and BonSAVMachines without writing to the
        /// database. Picker positions become status ids. Example: intervention position 2 stores
        /// StatutsInterventions[2].id. A position outside the list, such as -1, makes ElementAt
        /// throw, which is logged and stored as status 0.
        /// </summary>
        public void preSauvegarde()
        {
            if (this.View.getSuperviser())
            {
                this.MonModeleBonSAV.Superviser = 1;
            }
            else
            {
                this.MonModeleBonSAV.Superviser = 0;
            }
            this.MonModeleBonSAV.Observation = this.View.getObservation();
            this.MonModeleBonSAV.StatutSynchro = this.StatutSynchro;
            int indexStatutMachine = this.View.getLigneStatutMachine();
            int indexStatutIntervention = this.View.getLigneStatutIntervention();
            try
            {
                this.MonModeleBonSAV.StatutIntervention = this.StatutsInterventions.ElementAt(indexStatutIntervention).id;

            }
            catch (Exception e)
            {
                modAlteBex.AddLog_static("Impossible d'accéder à StatutsInterventions.ElementAt<StatutsIntervention>(" + indexStatutIntervention.ToString() + ").id : " + e.Message + e.StackTrace + " \n on renvoie 0 dans MonModeleBonSAV.StatutIntervention", 0);
                this.MonModeleBonSAV.StatutIntervention = 0;
            }
            try
            {
                this.MonModeleBonSAV.StatutMachine = this.StatutsMachines.ElementAt(indexStatutMachine).id;
            }
            catch (Exception e)
            {
                modAlteBex.AddLog_static("Impossible d'accéder à StatutsMachines.ElementAt<StatutsMachine>(" + indexStatutMachine.ToString() + ").id : " + e.Message + e.StackTrace + " \n on renvoie 0 dans MonModeleBonSAV.StatutMachine", 0);
                this.MonModeleBonSAV.StatutMachine = 0;
            }


            //Machine en serie
            this.BonSAVMachines.NoSerie = this.View.getTextSBnoSerie();

            if (this.BonSAVMachines.NoSerie == null)
            {
                this.BonSAVMachines.NoSerie = "";
            }


            this.BonSAVMachines.Designation = this.View.getTextSBnoSerieintitulemachine();

            if (this.BonSAVMachines.Designation == null)
            {
                this.BonSAVMachines.Designation = "";
            }
            try
            {
                // Text that is not a number in the current culture throws and is stored as 0; null
                // text converts to 0.
                this.BonSAVMachines.NbHeures = Convert.ToDouble(this.View.getTextSBnoSerieNbHeuresmachine());
            }
            catch (Exception)
            {
                this.BonSAVMachines.NbHeures = 0;
            }


            // ChampsManquants reads labour from these two fields, so they must be copied before it
            // runs.
            this.BonSAVMachines.Moh = this.View.getBonSAVMainOeuvreHeure();
            this.BonSAVMachines.Mom = this.View.getBonSAVMainOeuvreMinute();
            this.BonSAVMachines.EtatCompteur = this.View.getEtatCompteur();
        }
        private void SaveBonSAV()
        {
            this.connexionServices.saveBonSav(MonModeleBonSAV);
        }
        private void SaveMachine()
        {
            this.connexionServices.saveBonsSavMachineParBonSAV(this.BonSAVMachines, this.MonModeleBonSAV.Id);
        }
        private void SaveArticles()
        {
            this.connexionServices.saveBonSAVArticles(this.OCBonSAVArticles, this.MonModeleBonSAV.Id);
        }
        private void SavePresentationTravaux()
        {
            this.connexionServices.saveTravaux(this.Prestravaux, this.MonModeleBonSAV.Id);
        }

        private void SaveBonSAVCheckListMaintenance()
        {
            this.connexionServices.saveBonSavCheckListMaintenance(this.MonModeleBonSAV.Id, this.CheckListMaintenanceVals);
        }

        /// <summary>
        /// Default machine for a report with none stored. Its "Présent" counter state means
        /// ChampsManquants asks for machine hours unless the view changes that state.
        /// </summary>
        public static BonSAVMachine initNouvelleMachine(long pIdBonSAV)
        {
            return new BonSAVMachine()
            {
                Designation = "",
                IdBonSAV = pIdBonSAV,
                Moh = 0,
                Mom = 0,
                NbHeures = 0,
                EtatCompteur = "Présent",
                NoSerie = ""
            };
        }


        private void MachineChanged()
        {
        }


        /// <summary>
        /// Builds one checkbox per visit type, ticked when the report has a BonSAVTypeVisite with
        /// that id. Ticking goes through IsCheck, so a ticked "Devis" also shows the type-of-work
        /// choice when the page has content.
        /// </summary>
        public void LoadTypesVisites()
        {
            this.Typevisite = this.connexionServices.getTypeVisites();
            this.PresTypesVisite = new ObservableCollection<PresentationTypeVisite>();
            // listeTypesVisite is enumerated without a null check, so the service must return a collection,
            // even an empty one.
            ObservableCollection<BonSAVTypeVisite> listeTypesVisite = this.connexionServices.getBonSAVTypeVisiteParBonSAV(this.MonModeleBonSAV.Id);
            if (Typevisite != null && Typevisite.Count > 0)
            {
                foreach (TypeVisites tv in this.Typevisite)
                {
                    // The view model is passed so each item's IsCheck setter can reach the page.
                    PresentationTypeVisite PT = new PresentationTypeVisite(tv, IsNotReadOnly, this);
                    foreach (BonSAVTypeVisite Btv in listeTypesVisite)
                    {
                        if (PT.CheckIfIdEqu(Btv.idTypeVisites))
                        {
                            break;
                        }
                    }
                    this.PresTypesVisite.Add(PT);


                }

            }
        }

        private void SaveTypesVisite()
        {
            this.connexionServices.saveTypeVisite(this.PresTypesVisite, this.MonModeleBonSAV.Id);
        }


        public ObservableCollection<Machines> _ListeFiltreNoSerie;
        /// <summary>
        /// Machine search results; NoSerieSearch replaces this list on each query.
        /// </summary>
        public ObservableCollection<Machines> ListeFiltreNoSerie {
            get { return _ListeFiltreNoSerie;  }
            set {
                _ListeFiltreNoSerie = value;
                RaisePropertyChanged("ListeFiltreNoSerie");
            }
        }
        public Machines _currentFiltreNoSerie;
        public Machines CurrentFiltreNoSerie
        {
            get { return _currentFiltreNoSerie; }
            set
            {
                _currentFiltreNoSerie = value;
                RaisePropertyChanged("CurrentFiltreNoSerie");
            }
        }

        public void NoSerieSearch(string searchtext)
        {
            this.ListeFiltreNoSerie = this.connexionServices.getMachinesFiltres(searchtext);
        }
        public bool newNoSerieTextSelected = false;
        /// <summary>
        /// Copies the picked machine's serial number and name into BonSAVMachines, sets the
        /// selection flag, shrinks the bar and returns the serial number. CurrentFiltreNoSerie must
        /// not be null.
        /// </summary>
        public string NoSerieItemIsSelected()
        {
            this.newNoSerieTextSelected = true;
            string retour = this.CurrentFiltreNoSerie.NoSerie;
            this.BonSAVMachines.NoSerie = this.CurrentFiltreNoSerie.NoSerie;
            this.BonSAVMachines.Designation = this.CurrentFiltreNoSerie.Nom;
            this.View.setSBnoSerieMinimumHeightRequest(this.SIZE_SBMACHINE_SMALL);
            return retour;
        }
        /// <summary>
        /// The flag is set by NoSerieItemIsSelected and cleared by ResetStates on focus changes and
        /// by razNoSerieNewTextSelected.
        /// </summary>
        public bool isNoSerieNewTextSelected()
        {
            return this.newNoSerieTextSelected;
        }

        public void closeSearchBar()
        {
            this.View.setSBnoSerieMinimumHeightRequest(this.SIZE_SBMACHINE_SMALL);
        }

        //autocomplete outils
        public void razNoSerieNewTextSelected()
        {
            this.newNoSerieTextSelected = false;
            if (this.ListeFiltreNoSerie != null)
            {
                this.ListeFiltreNoSerie.Clear();
                if (this.ListeFiltreNoSerie.Count == 0)
                {
                    this.View.setSBnoSerieMinimumHeightRequest(this.SIZE_SBMACHINE_SMALL);
                }
            }
        }
        /// <summary>
        /// Needs CurrentFiltreNoSerie to be set, as in NoSerieItemIsSelected.
        /// </summary>
        public string getIntituleMachine()
        {
            return this.CurrentFiltreNoSerie.Nom;
        }

        /// <summary>
        /// Focus opens the results area to the full height; both focus events clear the selection
        /// flag.
        /// </summary>
        public void NoSerieFocused()
        {
            this.ResetStates();
            this.View.setSBnoSerieMinimumHeightRequest(this.SIZE_SBMACHINE_FULL);
        }
        public void NoSerieUnfocused()
        {
            this.ResetStates();
        }
        protected void ResetStates()
        {
            newNoSerieTextSelected = false;
        }

        /// <summary>
        /// Pushes the machine fields into the view. A null serial number or designation is skipped,
        /// so the view keeps its current text. The search state is reset in every case.
        /// </summary>
        public void LoadSBnoserie()
        {
            if (this.BonSAVMachines != null)
            {
                if (this.BonSAVMachines.NoSerie != null)
                {
                    this.View.setTextSBnoSerie(this.BonSAVMachines.NoSerie);
                }
                if (this.BonSAVMachines.Designation != null)
                {
                    this.View.setTextSBnoSerieintitulemachine(this.BonSAVMachines.Designation);
                }
                // pas de NoSerieFocused : ça serait useless et ça romprait peut-être le binding.
                this.View.setTextSBnoSerieNbHeuresmachine(this.BonSAVMachines.NbHeures);
                this.View.setEtatCompteur(this.BonSAVMachines.EtatCompteur);
            }
            razNoSerieNewTextSelected();
        }

        /// <summary>
        /// Unlike preSauvegarde, null text is kept as is here, and hours are parsed with
        /// modAlteBex.getDouble.
        /// </summary>
        public void saveSBnoserie()
        {
            this.BonSAVMachines.NoSerie = this.View.getTextSBnoSerie();
            this.BonSAVMachines.Designation = this.View.getTextSBnoSerieintitulemachine();
            this.BonSAVMachines.NbHeures = modAlteBex.getDouble(this.View.getTextSBnoSerieNbHeuresmachine());
            this.BonSAVMachines.EtatCompteur = this.View.getEtatCompteur();
        }


        public void cleanNoSerieSearchList()
        {
            // Needs ListeFiltreNoSerie to have been set by NoSerieSearch.
            this.ListeFiltreNoSerie.Clear();
        }

        public ObservableCollection<Articles> _ocbonsavarticlesfiltre;
        /// <summary>
        /// Article search results, replaced by ArticleSearch and emptied when a result is picked or
        /// by LoadData.
        /// </summary>
        public ObservableCollection<Articles> OCBonSAVArticlesFiltre
        {
            get { return _ocbonsavarticlesfiltre; }
            set
            {
                Set(() => OCBonSAVArticlesFiltre, ref _ocbonsavarticlesfiltre, value);
                RaisePropertyChanged("OCBonSAVArticlesFiltre");
            }
        }
        //autocomplete outils
        private Articles _sbArticlesSelectedItem;

        /// <summary>
        /// Picking a result fills the input line and search bar, then SBArticleUnFocused closes the
        /// list if the view reports a selection.
        /// </summary>
        public Articles SBArticlesSelectedItem
        {
            get { return _sbArticlesSelectedItem; }
            set {
                Set(() => SBArticlesSelectedItem, ref _sbArticlesSelectedItem, value);
                setLigneDeSaisie_And_SBarticle_From_SBArticlesSelectedItem();
                SBArticleUnFocused();
                RaisePropertyChanged("SBArticlesSelectedItem");
            }
        }
        /// <summary>
        /// Opens the article list, searches with the current input reference or with "" when it is
        /// null, and expands the list to full height.
        /// </summary>
        public void SBArticleFocused()
        {
            this.View.OpenSBArticles();
            if(LigneDeSaisieDevis.ReferenceArticle != null)
            {
                this.ArticleSearch(LigneDeSaisieDevis.ReferenceArticle);
            }
            else
            {
                this.ArticleSearch("");
            }
            this.View.setArticleMinimumHeightRequest(this.SIZE_SBMACHINE_FULL);
        }

        /// <summary>
        /// The list is closed and its results cleared only when the view reports a picked item; the
        /// height shrinks in every case.
        /// </summary>
        public void SBArticleUnFocused()
        {
            if (View.IsSBArticleItemSelected())
            {
                View.CloseSBArticles();
                OCBonSAVArticlesFiltre.Clear();

            }
            this.View.setArticleMinimumHeightRequest(this.SIZE_SBMACHINE_SMALL);
        }
        public void ArticleSearch(string searchtext)
        {
            // A null search text is sent as "".
            this.OCBonSAVArticlesFiltre = this.connexionServices.getArticlesFiltre(searchtext ?? "");
        }
        
        /// <summary>
        /// Builds a new input line from the picked article but keeps the previous quantity.
        /// Example: with quantity 3 in the bar, picking an article gives its reference and
        /// designation with quantity 3.
        /// </summary>
        public void setLigneDeSaisie_And_SBarticle_From_SBArticlesSelectedItem()
        {
            if (this.SBArticlesSelectedItem != null)
            {
                this.View.setSBArticleText(this.SBArticlesSelectedItem.Reference, this.SBArticlesSelectedItem.Designation, this.LigneDeSaisieDevis.Quantite);

                try
                {

                    double qte = 1.0; if (LigneDeSaisieDevis != null) { qte = LigneDeSaisieDevis.Quantite; }

                    this.LigneDeSaisieDevis = new BonSAVArticles()
                    {
                        ReferenceArticle = this.SBArticlesSelectedItem.Reference,
                        Designation = this.SBArticlesSelectedItem.Designation,
                        Quantite = qte

                    };
                }
                catch (Exception)
                {
                    this.LigneDeSaisieDevis = new BonSAVArticles();
                }
            }
        }

        public void LignesDevis_OnSelect()
        {
        }
        /// <summary>
        /// Copies the selected row into a new object, so edits in the bar do not touch the row
        /// until ValiderLigneSaisieArticle writes them back.
        /// </summary>
        public void setLigneDeSaisieFromCurrentBonSAVArticles()
        {
            if (CurrentBonSAVArticles != null)
            {
                LigneDeSaisieDevis = new BonSAVArticles()
                {
                    ReferenceArticle = CurrentBonSAVArticles.ReferenceArticle,
                    Designation = CurrentBonSAVArticles.Designation,
                    Quantite = CurrentBonSAVArticles.Quantite
                };
                this.View.setSBArticleText(LigneDeSaisieDevis.ReferenceArticle, LigneDeSaisieDevis.Designation, LigneDeSaisieDevis.Quantite);
            }
        }
        /// <summary>
        /// Checkbox item for one visit type. MonVM gives its IsCheck setter access to the page.
        /// </summary>
        public class PresentationTypeVisite
        {
            public VM_BonSAV MonVM;

            public int IdTypeVisite { get; set; }
            public string Libelle { get; set; }
            public bool _isCheck;
            public bool IsCheck
            {
                get
                {
                    return _isCheck;
                }
                set
                {
                    _isCheck = value;
                    // The page is touched only once it has content; before that, only the flag
                    // changes.
                    if (this.MonVM.View.Content != null)
                    {
                        if (this.Libelle == "Devis" && value == true)
                        {
                            MonVM.View.setTypeTravauxVisible(true);
                        }
                        else if (this.Libelle == "Devis" && value == false)
                        {
                            MonVM.View.setTypeTravauxVisible(false);
                        }
                    }
                }
            }
            public bool IsNotReadOnly { get; set; }
            public PresentationTypeVisite(TypeVisites tv, bool pIsNotReadOnly, VM_BonSAV pMonVM)
            {
                this.IsNotReadOnly = pIsNotReadOnly;
                IdTypeVisite = tv.Id;
                Libelle = tv.Libelle;
                _isCheck = false;
                this.MonVM = pMonVM;
            }
            /// <summary>
            /// Ticks the item and returns true when the id matches; callers use the result to stop
            /// their loop. A non-matching id never unticks it.
            /// </summary>
            public bool CheckIfIdEqu(int id)
            {
                if (id == IdTypeVisite)
                {
                    IsCheck = true;
                    return true;
                }
                return false;
            }

        }
        /// <summary>
        /// Fixed radio choices keyed 0 to 2. Changes are announced through the owning view model's
        /// RaisePropertyChanged.
        /// </summary>
        public class PresentationTypeTravaux
        {
            public bool IsEnable { get; set; }
            public int IdTypeTravaux { get; set; }
            public bool IsNotReadOnly { get; set; }
            private VM_BonSAV MonVM;
            private Dictionary<int, string> _listeRadioButtonTypeTravaux;
            public Dictionary<int, string> ListeRadioButtonTypeTravaux
            {
                get
                {
                    return _listeRadioButtonTypeTravaux;
                }
                set
                {
                    this._listeRadioButtonTypeTravaux = value;
                    this.MonVM.RaisePropertyChanged("ListeRadioButtonTypeTravaux");
                }
            }
            public PresentationTypeTravaux(VM_BonSAV pMonVM)
            {
                this.MonVM = pMonVM;
                ListeRadioButtonTypeTravaux = new Dictionary<int, string>();
                ListeRadioButtonTypeTravaux.Add(0, "Entretien");
                ListeRadioButtonTypeTravaux.Add(1, "Réparation");
                ListeRadioButtonTypeTravaux.Add(2, "Remise en état");
                this.IsNotReadOnly = pMonVM.IsNotReadOnly;
            }
        }
        /// <summary>
        /// Copies the machine's labour values at construction; preSauvegarde reads labour from the
        /// view, not from this object.
        /// </summary>
        public class PresentationMainOeuvre
        {
            public int Mom { get; set; }

            public int Moh { get; set; }
            public bool IsNotReadOnly { get; set; }
            public PresentationMainOeuvre(BonSAVMachine pMachine, bool pIsNotReadOnly)
            {
                Mom = pMachine.Mom;
                Moh = pMachine.Moh;
                IsNotReadOnly = pIsNotReadOnly;
            }
        }
        /// <summary>
        /// Checkbox item for one catalog work entry. cbIsEnabled is set again by initIsNotReadOnly
        /// after construction.
        /// </summary>
        public class PresentationTravaux
        {
            public int IdTravaux { get; set; }
            public string Libelle { get; set; }
            public bool IsCheck { get; set; }
            public bool cbIsEnabled { get; set; }

            public PresentationTravaux(Travaux tv, bool pIsEnabled)
            {
                this.IdTravaux = tv.Id;
                this.Libelle = tv.Libelle;
                this.IsCheck = false;
                this.cbIsEnabled = pIsEnabled;
            }
            /// <summary>
            /// Ticks on a matching id and returns true so LoadPresentationTravaux can stop; it
            /// never unticks.
            /// </summary>
            public bool CheckIfIdEqu(int id)
            {
                if (id == IdTravaux)
                {
                    IsCheck = true;
                    return true;
                }
                return false;
            }
        }
        /// <summary>
        /// Holds one article line's values together with its own result list; Search filters by the
        /// current Reference.
        /// </summary>
        public class PresentationArticles
        {
            SQLiteServices connexion;
            private string _Reference;
            private string _Designation;
            private double _Quantite;
            private ObservableCollection<Articles> _ArticlesRecherches;
            public string Reference
            {
                get
                {
                    return _Reference;
                }
                set
                {
                    this._Reference = value;
                }
            }
            public string Designation {
                get {
                    return _Designation;
                }
                set {
                    this._Designation = value;
                }
            }
            public double Quantite
            {
                get
                {
                    return _Quantite;
                }
                set
                {
                    this._Quantite = value;
                }
            }
            public ObservableCollection<Articles> ArticlesRecherches
            {
                get
                {
                    return _ArticlesRecherches;
                }
                set
                {
                    this._ArticlesRecherches = value;
                }
            }
            /// <summary>
            /// Copies the line's values and starts with an empty result list.
            /// </summary>
            public PresentationArticles(BonSAVArticles article, SQLiteServices connexion)
            {
                this.Reference = article.ReferenceArticle;
                this.Designation = article.Designation;
                this.Quantite = article.Quantite;
                this.ArticlesRecherches = new ObservableCollection<Articles>();
                this.connexion = connexion;
            }
            /// <summary>
            /// connexion must have been given in the constructor; the results replace any earlier search.
            /// </summary>
            public void Search()
            {
                this.ArticlesRecherches = connexion.getArticlesFiltre(this.Reference);
            }
        }
    }
}
