using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using AlteBex.ViewModel;

namespace AlteBex.View
{
    /// <summary>
    /// State screen shown after login: one button per call list with its count, the social menu
    /// and the two restocking screens; everything is driven by VM_EcranSelectionEtatsAppels.
    /// </summary>
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class EcranSelectionEtatsAppels : ContentPage
    {
        public EcranSelectionEtatsAppels()
        {
            BindingContext = new VM_EcranSelectionEtatsAppels(this);
            InitializeComponent();
        }

        // The counts follow the calls and reports saved or sent from the lists.
        protected override void OnAppearing()
        {
            base.OnAppearing();
            ((VM_EcranSelectionEtatsAppels)BindingContext).initString();
        }
    }
}
