/*
 * Tabbed page of call lists, bound to a VM_Appel_et_ListeAppels that it creates with itself. The
 * view model reads the filter boxes through this page's getters, which cover a date, a client and
 * a serial box for each of six tabs. Every text change, and every time the page appears, makes the
 * view model reload all the lists at once. The page also clears the list selection and opens on
 * the tab chosen by the caller.
 */
using AlteBex.ViewModel;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace AlteBex.View
{
    public partial class ListeAppels : TabbedPage
    {
        /// <summary>
        /// Created once in the constructor; every handler below routes through it.
        /// </summary>
        private VM_Appel_et_ListeAppels vm;
        public ListeAppels(int pSelect)
        {
            modAlteBex.AddLog_static("ListeAppels:new VM_Appel_et_ListeAppel", 5);
            // The view model gets this page before InitializeComponent has created the named
            // controls, and the getters below return an empty string while those fields are still
            // null.
            vm = new VM_Appel_et_ListeAppels(this);
            modAlteBex.AddLog_static("ListeAppels:Binding+InitComponent", 5);
            BindingContext = vm;
            InitializeComponent();
            modAlteBex.AddLog_static("ListeAppels:SetCurrentPage", 5);
            // pSelect is a zero-based index into the tabs in XAML order; a value outside the tab
            // count throws.
            CurrentPage = Children[pSelect];
            modAlteBex.AddLog_static("ListeAppels:Done", 5);
        }

        /// <summary>
        /// Fonction permettant de désélectionner l'ensemble des appels.
        /// </summary>
        public void unselect()
        {
            // Clearing SelectedItem lets a later tap on the same row count as a new selection.
            MyListeAppels.SelectedItem = null;
        }

        /// <summary>
        /// Affichage de la page des appels.
        /// </summary>
        public void onAppariton(object sender, System.EventArgs e)
        {
            try
            {
                // Hands this page back to the view model each time it appears, since the view
                // model reads the search boxes through it, then clears the selection and reloads the
                // lists (a call or a report may have been saved or sent meanwhile).
                vm.View = this;
                unselect();
                vm.ReloadAllListeAppel();
            }
            catch (System.Exception ex)
            {
            // The alert shows the message and the stack trace instead of letting the exception
            // leave the appearing handler; the task it returns is not awaited.
            DisplayAlert("Oups", "Une exception s'est produite lors de l'affichage de la liste des appels : \n" + ex.Message + "\n\n" + ex.StackTrace, "Ok");
            }
        }

        // GESTION WIDGET
        public string getSBaTraiterdateInter()
        {
            // Every getter below follows this pattern: it returns the search box text, or an empty
            // string when the box field is null, as it is before InitializeComponent.
            if (SBaTraiterdateInter != null) return SBaTraiterdateInter.Text;
            return "";
        }

        public string getSBaTraiternomCli()
        {
            if (SBaTraiternomCli != null) return SBaTraiternomCli.Text;
            return "";
        }

        public string getSBaTraiternoSerie()
        {
            if (SBaTraiternoSerie != null) return SBaTraiternoSerie.Text;
            return "";
        }

        public string getSBboiteEnvoidateInter()
        {
            if (SBboiteEnvoidateInter != null) return SBboiteEnvoidateInter.Text;
            return "";
        }

        public string getSBboiteEnvoinomCli()
        {
            if (SBboiteEnvoinomCli != null) return SBboiteEnvoinomCli.Text;
            return "";
        }

        public string getSBboiteEnvoinoSerie()
        {
            if (SBboiteEnvoinoSerie != null) return SBboiteEnvoinoSerie.Text;
            return "";
        }

        public string getSBElementsEnvoyesdateInter()
        {
            if (SBElementsEnvoyesdateInter != null) return SBElementsEnvoyesdateInter.Text;
            return "";
        }

        public string getSBElementsEnvoyesnomCli()
        {
            if (SBElementsEnvoyesnomCli != null) return SBElementsEnvoyesnomCli.Text;
            return "";
        }

        public string getSBElementsEnvoyesnoSerie()
        {
            if (SBElementsEnvoyesnoSerie != null) return SBElementsEnvoyesnoSerie.Text;
            return "";
        }

        public string getSBsynchroenerreurdateInter()
        {
            if (SBsynchroenerreurdateInter != null) return SBsynchroenerreurdateInter.Text;
            return "";
        }

        public string getSBsynchroenerreurnomCli()
        {
            if (SBsynchroenerreurnomCli != null) return SBsynchroenerreurnomCli.Text;
            return "";
        }

        public string getSBsynchroenerreurnoSerie()
        {
            if (SBsynchroenerreurnoSerie != null) return SBsynchroenerreurnoSerie.Text;
            return "";
        }

        public string getSBarchivedateInter()
        {
            if (SBarchivedateInter != null) return SBarchivedateInter.Text;
            return "";
        }

        public string getSBarchivenomCli()
        {
            if (SBarchivenomCli != null) return SBarchivenomCli.Text;
            return "";
        }

        public string getSBarchivenoSerie()
        {
            if (SBarchivenoSerie != null) return SBarchivenoSerie.Text;
            return "";
        }

        public string getSBtoutdateInter()
        {
            if (SBtoutdateInter != null) return SBtoutdateInter.Text;
            return "";
        }

        public string getSBtoutnomCli()
        {
            if (SBtoutnomCli != null) return SBtoutnomCli.Text;
            return "";
        }

        public string getSBtoutnoSerie()
        {
            if (SBtoutnoSerie != null) return SBtoutnoSerie.Text;
            return "";
        }

        /// <summary>
        /// All four handlers do the same thing: whichever box changed, every list is reloaded
        /// through the view model.
        /// </summary>
        public void onSearchTextChangeSBdateInter(object sender, System.EventArgs e)
        {
            vm.ReloadAllListeAppel();
        }

        public void onSearchTextChangeSBnomCli(object sender, System.EventArgs e)
        {
            vm.ReloadAllListeAppel();
        }

        public void onSearchTextChangeSBnoSerie(object sender, System.EventArgs e)
        {
            vm.ReloadAllListeAppel();
        }
        public void onSearchTextChange(object sender, System.EventArgs e)
        {
            vm.ReloadAllListeAppel();
        }
    }
}
