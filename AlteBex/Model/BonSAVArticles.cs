/*
 * Article line on a service voucher, linked to the voucher by idBonSAV, with a reorder flag whose
 * visibility depends on the call selected in the shared call-list view model.
 */
using System;
using System.Linq;
using AlteBex.ViewModel;

namespace AlteBex.Model
{
    public class BonSAVArticles
    {
        public long idBonSAV { get; set; }
        public string ReferenceArticle { get; set; }
        public string Designation { get; set; }
        public double Quantite { get; set; }
        public bool aReappro { get; set; }
        public bool aReapproVisible
        {
            get
            {
                // The result is true only when the selected call is in AppelsATraiter. It is read
                // from App.Current on each get, so the app and its VMListeAppels must already
                // exist.
                VM_Appel_et_ListeAppels vm = ((App)App.Current).VMListeAppels;
                if (vm.AppelsATraiter.Contains(vm.SelectedAppels))
                    return true;
                return false;
            }
                
        }
    }
}
