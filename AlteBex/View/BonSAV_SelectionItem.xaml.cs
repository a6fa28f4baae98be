using Xamarin.Forms;
using AlteBex.Model;
using AlteBex.ViewModel;
using Xamarin.Forms.Xaml;

namespace AlteBex.View
{
    public partial class BonSAV_SelectionItem : ContentPage
    {
        // Pour initialiser le contexte des événements
        private VM_BonSAV MonVM_BonSAV;

        public BonSAV_SelectionItem()
        {
            InitializeComponent();
        }

        // Affichage de la liste des articles
        public BonSAV_SelectionItem(AlteBex.ViewModel.VM_BonSAV viewmodel)
        {
            // As in vwBonSAV, the view model is bound before InitializeComponent so the first
            // bindings resolve against it.
            MonVM_BonSAV = viewmodel;
            BindingContext = viewmodel;
            InitializeComponent();
        }
        // Cette fonction se déclenche à chaque changement de valeur dans le No série de l'article 
        public void OnArticleValueChanged(object sender, TextChangedEventArgs e)
        {
            MonVM_BonSAV.CurrentBonSAVArticles.ReferenceArticle = SBarticle.Text;
            MonVM_BonSAV.ArticleSearch(SBarticle.Text);
        }

        // Cette fonction se déclenche à chaque changement de valeur dans la désignation article
        public void OnDesignationTextChanged(object sender, TextChangedEventArgs e)
        {
            MonVM_BonSAV.CurrentBonSAVArticles.Designation = Designation.Text;
        }

        // Cette fonction se déclenche à chaque changement de valeur dans la quantité article
        public void OnQuantiteTextChanged(object sender, TextChangedEventArgs e)
        {
            try
            {
                // The quantity must be a whole number from 0 to 65535; decimals, negatives,
                // overflow or empty text set it to 0 and empty the field.
                MonVM_BonSAV.CurrentBonSAVArticles.Quantite = System.Convert.ToUInt16(Quantite.Text);
            }
            catch (System.Exception)
            {
                MonVM_BonSAV.CurrentBonSAVArticles.Quantite = 0;
                Quantite.Text = "";
            }
        }
		
        public void OnArticleFiltreItemSelected(object sender, SelectedItemChangedEventArgs e)
        {
			// Relies on the view model already holding the selected article, since the selected
			// item is not passed from this page.
			MonVM_BonSAV.setLigneDeSaisie_And_SBarticle_From_SBArticlesSelectedItem();
        }
		
        // Cette fonction se déclenche quand on appuie de la fiche sur Rechercher
        public void OnArticleSearch(object sender, System.EventArgs e)
        {
            MonVM_BonSAV.ArticleSearch(SBarticle.Text);
        }

        // Cette fonction se déclenche quand on donne le focus sur la barre de saisie
        public void OnArticleFocused(object sender, FocusEventArgs e)
        {
            MonVM_BonSAV.SBArticleFocused();
        }

        public void setSBArticleMinimumHeightRequest(int height)
        {
            try
            {
                BlocArticles.HeightRequest = height;
                BlocArticles.MinimumHeightRequest = height;
            }
            catch (System.Exception)
            {
            }
        }
		
        public void setText(string reference, string designation, int quantite)
        {
            SBarticle.Text = reference;
            Designation.Text = designation;
            // An int always renders as digits, so the fallback to "" never applies here.
            Quantite.Text = quantite.ToString() ?? "";
        }
    }
}
