/*
 * Code-behind for a page showing one appel, bound to a VM_Appel_et_ListeAppels. The constructor
 * registers the page as the view model's View, loads the selected appel, and wires the déplacement
 * radio group so that a user selection is passed to vmappel.setDeplacement. The page reloads the
 * appel when it appears, and saves it and reloads the appel list when it disappears.
 * setDeplacementChanged and clearDeplacement set the radio items directly and then raise a
 * property change on the view model. setIsNotReadonly switches between the editable radio group
 * and a read-only label.
 */
using System;
using Xamarin.Forms;
using AlteBex.ViewModel;
using AlteBex.Service;
using System.Runtime.Serialization.Json;
using SYMETIX_ClassLib;
using GalaSoft.MvvmLight;

namespace AlteBex.View
{
    public partial class vwAppel : ContentPage
    {

        //! View model paire
        private VM_Appel_et_ListeAppels vmappel;

        public vwAppel(VM_Appel_et_ListeAppels vm)
        {
            vmappel = vm;
            vmappel.View = this;
            BindingContext = vmappel;

            // InitializeComponent creates hdep, hfin and RadioGroupDeplacement from the XAML, so
            // those fields must not be used before this call.
            InitializeComponent();

            string def = "00 : 00";
            hdep.Text = def;
            hfin.Text = def;

            // The int argument of the event is ignored; DeplacementChanged reads the chosen Id
            // back through SelectedIndex.
            RadioGroupDeplacement.CheckedChanged += DeplacementChanged;

            // Charge le contenu a afficher pour cette page
            vmappel.loadSelectedAppel();
        }

        public void changeTextButton(string label)
        {
            bStatutPause.Text = label;
        }

        public void afficheBoutonStatut()
        {
            lGestionStatut.IsVisible = true;
        }

        public string getTextButton()
        {
            return bStatutPause.Text;
        }


        /* ================================================
         * Events methods
         * ================================================
         */
        public void onAppariton(object sender, EventArgs e)
        {
            try
            {
                vmappel.loadSelectedAppel();
            }
            catch (Exception ex)
            {
                // Load errors are shown in an alert with the stack trace instead of being thrown
                // out of the event handler.
                DisplayAlert("Oups", ex.Message + ex.StackTrace, "Ok");
            }
        }

        public void onDispariton(object sender, EventArgs e)
        {
            // Sauvegarde l appel actuelle et met a jour la liste des appels
            vmappel.SaveSelectedAppel();
            // The save runs first, so the reloaded list includes the edits just made.
            vmappel.ReloadAllListeAppel();
        }

        public int getIdDeplacement()
        {
            // Requires a current selection: after clearDeplacement sets SelectedIndex to -1, this
            // index is out of range.
            return RadioGroupDeplacement.Items[RadioGroupDeplacement.SelectedIndex].Id;
        }

        public void OnMapClick(object sender, EventArgs args)
        {
            vmappel.c_googleMapClick.Execute(sender);
        }

        public void DeplacementChanged(object sender, int e)
        {
            vmappel.setDeplacement(getIdDeplacement());
        }

        /* ================================================
         * Getter and setter methods
         * ================================================
         */


        public void clearDeplacement()
        {
            foreach (var item in RadioGroupDeplacement.Items)
            {
                item.Checked = false;
            }
            // Unchecking the items alone leaves the index in place; resetting it to -1 means no
            // item is reported as selected.
            RadioGroupDeplacement.SelectedIndex = -1;
            vmappel.RaisePropertyChanged("RadioGroupDeplacement");
        }

        public void setDeplacementChanged(int pId)
        {
            try
            {
                App app = (App)App.Current;
                app.AddLog("setDeplacementChanged(" + pId.ToString() + ")", 6);

                // Every item whose Id matches is checked and all others are unchecked. For
                // example, with pId 2 and items 1, 2 and 3, only item 2 ends up checked, and an
                // unknown pId leaves all of them unchecked.
                foreach (var item in RadioGroupDeplacement.Items)
                {
                    if (item.Id == pId)
                    {
                        app.AddLog("setDeplacementChanged : Checking " + item.Id.ToString() + ":" + item.Text, 6);
                        item.Checked = true;
                    }
                    else
                    {
                        item.Checked = false;
                    }
                }

                // SelectedIndex is not changed here, only each item's Checked flag.
                vmappel.RaisePropertyChanged("RadioGroupDeplacement");

            }
            catch (Exception ex)
            {

            }





        }

        /// <summary>
        /// Editable mode shows the radio group; read-only mode hides it and shows the supplied
        /// déplacement text in a label.
        /// </summary>
        public void setIsNotReadonly(bool pIsNotReadOnly, string deplacement)
        {

            if (pIsNotReadOnly)
            {

                RadioGroupDeplacement.IsVisible = true;
                DeplacementNecessaire.IsVisible = false;
            }
            else
            {
                RadioGroupDeplacement.IsVisible = false;
                DeplacementNecessaire.IsVisible = true;
                DeplacementNecessaire.Text = deplacement;
            }

        }

    }
}
