using System;
using System.Collections.Generic;
using Xamarin.Forms;
using AlteBex.Model;
using AlteBex.ViewModel;
using Xamarin.Forms.Xaml;
using XLabs.Forms.Controls;

namespace AlteBex.View
{
    public partial class vwBonSAV : ContentPage
    {
        // Pour initialiser le contexte des événements
        private VM_BonSAV MonVM_BonSAV;
        private bool onLoad = false;
        int SIZE_SBARTICLES_SMALL = 50;
        int SIZE_SBARTICLES_FULL = 300;
        int SIZE_ARTICLES_SMALL = 50;
        int SIZE_ARTICLES_FULL = 300;

        public vwBonSAV()
        {
            InitializeComponent();
        }

        public int getIdTypeTravaux()
        {
			// Throws if SelectedIndex is -1, for example after clearTypeTravaux, so it must only
			// be called while a button is checked.
			return RadioGroupTypeTravaux.Items[RadioGroupTypeTravaux.SelectedIndex].Id;
        }

        public void TravauxChanged(object sender, int e)
        {
            MonVM_BonSAV.setIdTravaux(getIdTypeTravaux());
        }

        /***************************************************************************************
         * Constructeur
         ***************************************************************************************
         ***************************************************************************************/
        public vwBonSAV(BonsSAV bon, AlteBex.ViewModel.VM_Appel_et_ListeAppels appel)
        {
            // The view model is created and set as BindingContext before InitializeComponent, so
            // the XAML bindings resolve against it on their first pass.
            MonVM_BonSAV = new VM_BonSAV(this, bon, appel);
            this.BindingContext = MonVM_BonSAV;
            InitializeComponent();
            // Runs after InitializeComponent because setTypeTravaux, the pickers and the search
            // bar all touch named controls that only exist from that point.
            MonVM_BonSAV.setIdTravaux(bon.IdTypeTravaux);
            setTypeTravaux(bon.IdTypeTravaux);
            selectionneStatutIntervention(MonVM_BonSAV.getStatutIntervention());
            selectionneStatutMachine(MonVM_BonSAV.getStatutMachine());

            // Charge la liste des machines en mémoire utilisée pour les recherches
            MonVM_BonSAV.LoadSBnoserie();

            // Charge la saisie d'articles avec une valeur vide
            setSBArticleText("", "", 1);

            // Active le OnLoad au chargement des données
            onLoad = true;
            // Récupére le commentaire principale et la main d'oeuvre
            MonVM_BonSAV.LoadData();

            // Vide les heures et minutes de main d'oeuvre si elles sont à 0 pour le visuel
            CleanMainOeuvre();

            // Désactive le OnLoad
            onLoad = false;
            // Subscribed last, so the radio selections made during loading do not push a type of
            // work back into the view model through TravauxChanged.
            RadioGroupTypeTravaux.CheckedChanged += TravauxChanged;
        }

        // Affiche ou cache les champs 'Type Travaux'
        public void setTypeTravauxVisible(bool pVisible)
        {
            lTypeTravaux.IsVisible = pVisible;
            RadioGroupTypeTravaux.IsVisible = pVisible;
            if (!pVisible)
            {
                clearTypeTravaux();
            }
        }

        // Efface le choix du type de travaux
        public void clearTypeTravaux()
        {
            foreach(CustomRadioButton btn in RadioGroupTypeTravaux.Items)
            {
                btn.Checked=false;
            }
            // Unchecking each button does not reset the group index, so it is set to -1 here and
            // the view model receives -1 as "no type of work".
            RadioGroupTypeTravaux.SelectedIndex = -1;
            MonVM_BonSAV.setIdTravaux(-1);
        }

        public ListView ListeArticle()
        {
            return ListeArticles;
        }

        public string getTextSBarticle()
        {
            try
            {
                // Returns "" instead of throwing when the search bar text is null.
                return SBarticle.Text.Trim();
            }
            catch
            {
                return "";
            }
        }

        public void selectionneStatutMachine(int pIndexLigne)
        {
            // The null check covers calls made before InitializeComponent has created the picker.
            if (MachinePicker != null)
            {
                MachinePicker.SelectedIndex = pIndexLigne;
            }
        }

        public void selectionneStatutIntervention(int pIndexLigne)
        {
            if (InterventionPicker != null)
            {
                InterventionPicker.SelectedIndex = pIndexLigne;
            }
        }

        public async void onChangeCheckedSuperviser(object sender, EventArgs e)
        {
            if (Superviser.Checked && !onLoad)
            {
                await DisplayAlert("Confirmation", "Vous avez coché 'Bon à superviser', nous vous confirmons que votre rapport d’intervention sera adressé à votre responsable SAV après synchronisation.\nVeuillez décrire la nature de votre demande en 'Informations internes'", "OK");
            }
        }

        // Recherche de la ligne du Picker Machine
        public int getLigneStatutMachine()
        {
            return MachinePicker.SelectedIndex;
        }

        // Recherche de la ligne du Picker Intervention
        public int getLigneStatutIntervention()
        {
            return InterventionPicker.SelectedIndex;
        }

        // Cette fonction se déclenche à chaque changement de valeurdans la barre de saisie
        public void OnNoSerieValueChanged(object sender, TextChangedEventArgs e)
        {
            // Every keystroke widens the serial search block to the view model's full height.
            setSBnoSerieMinimumHeightRequest(MonVM_BonSAV.SIZE_SBMACHINE_FULL);
            LabelNoSerie.Text = SBnoSerie.Text;
            // When the text was just set from a chosen list item, the flag is consumed once and no
            // new search is started for that text.
            if (MonVM_BonSAV.isNoSerieNewTextSelected())
            {
                MonVM_BonSAV.razNoSerieNewTextSelected();
            }
            else
            {
                MonVM_BonSAV.NoSerieSearch(SBnoSerie.Text);
            }
        }

        // Cette fonction se déclenche quand on selectionne un élément de la liste
        public void OnNoSerieItemSelected(object sender, SelectedItemChangedEventArgs e)
        {
            setTextSBnoSerie(MonVM_BonSAV.NoSerieItemIsSelected());
            setTextSBnoSerieintitulemachine(MonVM_BonSAV.getIntituleMachine());
            MonVM_BonSAV.cleanNoSerieSearchList();
        }

        // Cette fonction se déclenche quand on appuie de la fiche sur Rechercher
        public void OnNoSerieSearch(object sender, EventArgs e)
        {
            MonVM_BonSAV.NoSerieSearch(SBnoSerie.Text);
        }

        // Cette fonction se déclenche quand on donne le focus sur la barre de saisie
        public void onNoSerieFocused(object sender, FocusEventArgs e)
        {
            MonVM_BonSAV.NoSerieFocused();
            MonVM_BonSAV.NoSerieSearch(SBnoSerie.Text);
        }

        // Cette fonction se déclenche quand on quitte la barre de saisie
        public void onNoSerieUnfocused(object sender, FocusEventArgs e)
        {
            MonVM_BonSAV.NoSerieUnfocused();
        }

        // Cette fonction se déclenche quand la taille du clavier change
        public void onNoSerieSizeChanged(object sender, EventArgs e)
        {
            MonVM_BonSAV.NoSerieFocused();
        }

        // Cette fonction se déclenche quand on appuie sur le point à la fin de la ligne pour supprimer la ligne
        public void OnNoSerieMore(object sender, EventArgs e)
        {
            MonVM_BonSAV.NoSerieFocused();
        }

        public void setTextSBnoSerie(string noserie)
        {
            SBnoSerie.Text = noserie;
        }

        public void setTextSBnoSerieintitulemachine(string intitule)
        {
            EintituleMachine.Text = intitule;
        }

        public void setTextSBnoSerieNbHeuresmachine(double heures)
        {
            // Zero hours shows as an empty field; otherwise the value is rounded to a whole
            // number, for example 1234.6 shows as "1235".
            if (heures == 0)
            {
                EnbHmachine.Text = "";
                return;
            }
            EnbHmachine.Text = heures.ToString("0");
        }

        public string getTextSBnoSerie()
        {
            return SBnoSerie.Text;
        }

        public string getTextSBnoSerieintitulemachine()
        {
            return EintituleMachine.Text;
        }

        public string getTextSBnoSerieNbHeuresmachine()
        {
            return EnbHmachine.Text;
        }

        public int getNbHeuresMachines()
        {
            int nbHeures = 0;
            try {
                // Empty or non-numeric text yields 0 instead of an exception.
                nbHeures = Convert.ToInt32(EnbHmachine.Text);
            }
            catch(Exception) {
            }
            return nbHeures;
        }

        // Récupère le champ 'Etat Compteur'
        public string getEtatCompteur()
        {
            // Throws if no counter state is selected, since SelectedItem is then null.
            return pkEtatCompteur.SelectedItem.ToString();
        }

        // Défini le champ 'Etat Compteur'
        public void setEtatCompteur(string pEtatCompteur)
        {
            pkEtatCompteur.SelectedItem = pEtatCompteur;
        }
        // Défini la taille de la fenêtre de recherche des N°Série
        public void setSBnoSerieMinimumHeightRequest(int height)
        {
            try
            {
                // Both the requested and the minimum height are set, so the layout cannot shrink
                // the block below the requested size.
                blocSBnoSerie.HeightRequest = height;
                blocSBnoSerie.MinimumHeightRequest = height;
            }
            catch (Exception)
            {
            }
        }

        /***************************************************************************************
         * 
         * Gestion du Search Bar des articles
         * 
         ***************************************************************************************
         ***************************************************************************************/

        // Cette fonction se déclenche à chaque changement de valeurdans la barre de saisie
        public void OnSBArticleValueChanged(object sender, TextChangedEventArgs e)
        {
            MonVM_BonSAV.LigneDeSaisieDevis.ReferenceArticle = SBarticle.Text;
            MonVM_BonSAV.LigneDeSaisieDevis.Designation = Designation.Text;
            try
            {
                // Parsed as OnQuantiteTextChanged does; an unparsable quantity is kept as 0.
                MonVM_BonSAV.LigneDeSaisieDevis.Quantite = Double.Parse(Quantite.Text.Replace(',', '.'), System.Globalization.CultureInfo.InvariantCulture);
            }
            catch (Exception)
            {
                MonVM_BonSAV.LigneDeSaisieDevis.Quantite = 0d;
            }
            MonVM_BonSAV.ArticleSearch(SBarticle.Text);
        }

        // Cette fonction se déclenche à chaque changement de valeur dans la désignation article
        public void OnDesignationTextChanged(object sender, TextChangedEventArgs e)
        {
            MonVM_BonSAV.LigneDeSaisieDevis.Designation = Designation.Text;
        }

        // Cette fonction se déclenche à chaque changement de valeur dans la quantité article
        public void OnQuantiteTextChanged(object sender, TextChangedEventArgs e)
        {
            try
            {
                // A comma becomes a dot before parsing, so "1,5" and "1.5" give 1.5 whatever the
                // device culture. Unparsable text sets the quantity to 0 and empties the field.
                MonVM_BonSAV.LigneDeSaisieDevis.Quantite = Double.Parse(Quantite.Text.Replace(',', '.'), System.Globalization.CultureInfo.InvariantCulture);
            }
            catch (Exception)
            {
                MonVM_BonSAV.LigneDeSaisieDevis.Quantite = 0;
                Quantite.Text = "";
            }
        }

        // Cette fonction se déclenche quand on selectionne un élément de la liste
        public void OnSBArticleItemSelected(object sender, SelectedItemChangedEventArgs e)
        {
            // The selected filter item is stored in the view model before it is copied into the
            // entry line and the search bar.
            MonVM_BonSAV.SBArticlesSelectedItem = (Articles)ArticlesFiltre.SelectedItem;
            MonVM_BonSAV.setLigneDeSaisie_And_SBarticle_From_SBArticlesSelectedItem();
        }

        public bool IsSBArticleItemSelected()
        {
            return ArticlesFiltre.SelectedItem != null;
        }

        // Cette fonction se déclenche quand on appuie de la fiche sur Rechercher
        public void OnSBArticleSearch(object sender, EventArgs e)
        {
            MonVM_BonSAV.ArticleSearch(SBarticle.Text);
        }

        // Cette fonction se déclenche quand on donne le focus sur la barre de saisie
        public void OnSBArticleFocused(object sender, FocusEventArgs e)
        {
            MonVM_BonSAV.LigneDeSaisieDevis.ReferenceArticle = SBarticle.Text;
            MonVM_BonSAV.LigneDeSaisieDevis.Designation = Designation.Text;
            try
            {
                MonVM_BonSAV.LigneDeSaisieDevis.Quantite = Double.Parse(Quantite.Text.Replace(',', '.'), System.Globalization.CultureInfo.InvariantCulture);
            }
            catch (Exception)
            {
                MonVM_BonSAV.LigneDeSaisieDevis.Quantite = 0;
                Quantite.Text = "";
            }
            MonVM_BonSAV.SBArticleFocused();
        }
         
        // Défini la taille de la fenêtre de recherche des articles
        private void setSBArticleMinimumHeightRequest(int height)
        {
            try
            {
                BlocRechercheArticles.HeightRequest = height;
                BlocRechercheArticles.MinimumHeightRequest = height;
            }
            catch (Exception)
            {
            }
        }
         
        // Défini la taille de la liste des articles dévis
        private void setArticlesMinimumHeightRequest(int height)
        {
            try
            {
                BlocListeArticles.HeightRequest = height;
                BlocListeArticles.MinimumHeightRequest = height;
            }
            catch (Exception)
            {
            }
        }

        // Défini la taille originale de l'onglet Recherche Article
        public void OpenSBArticles()
        {
            setSBArticleMinimumHeightRequest(SIZE_SBARTICLES_FULL);
        }
         
        // Défini la taille réduite  de l'onglet Recherche Article
        public void CloseSBArticles()
        {
            setSBArticleMinimumHeightRequest(SIZE_SBARTICLES_SMALL);
        }

        // Défini la taille réduite  de l'onglet Recherche Machine
         public void CloseSBMachine()
        {
            // Uses the article search small size (50) for the machine block too.
            setSBnoSerieMinimumHeightRequest(SIZE_SBARTICLES_SMALL);
        }

        public void OpenArticles()
        {
            setArticlesMinimumHeightRequest(SIZE_ARTICLES_FULL);
        }

        public void CloseArticles()
        {
            setArticlesMinimumHeightRequest(SIZE_ARTICLES_SMALL);
        }

        public void setSBArticleText(string reference, string designation, double quantite)
        {
            SBarticle.Text = reference;
            Designation.Text = designation;
            // The quantity is rendered with the current culture, for example 1 becomes "1" and 2.5
            // may become "2,5".
            Quantite.Text = quantite.ToString() ?? "";
        }

        // Lorsqu'on  appuie sur une ligne alors le focus de la fenêtre de recherche des articles est pris
        public void onArticleItemSelected(object sender, SelectedItemChangedEventArgs e)
        {
            MonVM_BonSAV.LignesDevis_OnSelect();
        }
        public ListView getListeArticles()
        {
            return ListeArticles;
        }

        // Force le rechargement de la liste des articles.
        public void ListeArticles_ForceReload()
        {
            // Setting ItemsSource to null and then back forces the ListView to rebuild its rows
            // from the same collection.
            System.Collections.IEnumerable source = ListeArticles.ItemsSource;
            ListeArticles.ItemsSource = null;
            ListeArticles.ItemsSource = source;
        }

        public void setArticleMinimumHeightRequest(int size)
        {
            ArticlesFiltre.HeightRequest = size;
        }

        // Nettoye les heures et minutes main d'oeuvre si elles sont à 0
        public void CleanMainOeuvre()
        {
            // The fields are emptied only when both the hours and the minutes read as 0;
            // unparsable text also counts as 0.
            if (getBonSAVMainOeuvreHeure() == 0 && getBonSAVMainOeuvreMinute() == 0)
            {
                Moh.Text = "";
                Mom.Text = "";
            }
        }

        // Raz des champs machines
        public void razMachine()
        {
            SBnoSerie.Text = "";
            EintituleMachine.Text = "";
            EnbHmachine.Text = "";
            Remarques.Text = "";
            // Both pickers return to their first entry rather than to no selection.
            InterventionPicker.SelectedIndex = 0;
            MachinePicker.SelectedIndex = 0;
            Moh.Text = "";
            Mom.Text = "";
        }

        protected override bool OnBackButtonPressed()
        {
            AskIfCanGoBack();
            // Returning true cancels the default back navigation; AskIfCanGoBack decides whether
            // and when to pop.
            return true;
        }
		public bool AskIfCanGoBack()
		{
            if(MonVM_BonSAV.IsNotReadOnly)
            {
                // The dialog is awaited on the UI thread so OnBackButtonPressed can return at
                // once; the page is popped only if the user answers "Oui".
                Device.BeginInvokeOnMainThread(async () =>
                {
                    var answer = await this.DisplayAlert(
                        "Confirmation",
                        "Voulez-vous vraiment sortir sans enregistrer ?",
                        "Oui",
                        "Non");
					if(answer) await this.Navigation.PopAsync();
                });
            } else {
                // In read-only mode there is nothing to lose, so the page is left without asking
                // for confirmation.
                this.Navigation.PopAsync();
            }
            return true;
		}

        // Retourne le nombre d'heures de main d'oeuvre du bon SAV
        public int getBonSAVMainOeuvreHeure()
        {
            try
            {
                // Empty or non-numeric hours count as 0.
                return Int32.Parse(Moh.Text);
            }
            catch (Exception)
            {
                return 0;
            }

        }

        // Retourne le nombre de minutes de main d'oeuvre du bon SAV
        public int getBonSAVMainOeuvreMinute()
        {
            try
            {
                return Int32.Parse(Mom.Text);
            }
            catch (Exception)
            {
                return 0;
            }

        }

        // Retourne la valeur du message interne saisi
        public string getObservation()
        {
            return Remarques.Text;

        }

        // Retourne la case à cocher super-viser
        public bool getSuperviser()
        {
            return Superviser.Checked;
        }

        // Défini le texte saisie dans les observations du bon SAV
        public void setObservation(string observation)
        {
            Remarques.Text = observation;

        }

        // Défini la case à cocher super-viser
        public void setSuperviser(int superviser)
        {
            // Only the value 1 checks the box; every other value leaves it unchecked.
            if (superviser == 1)
            {
                Superviser.Checked = true;
                return;
            }
            Superviser.Checked = false;
        }

        // Défini le contenu du type de travaux
        public void setTypeTravaux(int travaux)
        {
            // A negative value means no type of work; the field is then hidden, which also clears
            // the selection. A value past the end of Items throws.
            if (travaux >= 0)
            {
				RadioGroupTypeTravaux.Items[travaux].Checked = true;
				RadioGroupTypeTravaux.SelectedIndex = travaux;
				MonVM_BonSAV.setIdTravaux(travaux);
                setTypeTravauxVisible(true);

                return;
            }
            setTypeTravauxVisible(false);
        }

    }
}
