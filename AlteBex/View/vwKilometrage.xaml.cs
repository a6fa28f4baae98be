using System;
using OPT1_Controls.Controls;

using AlteBex.Model;
using AlteBex.Service;

using XLabs.Forms.Controls;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using SylaTor;

namespace AlteBex.View
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class vwKilometrage : ContentPage
    {
        private App app;

        // Récupération des données
        private ILibNative iln;
        
        private SQLiteServices cn;
        private SQLite.SQLiteConnection cnx;

        // Toutes les dates
        private DateTime dateJour = DateTime.Now;
        private string now;  // contient la date du jour (au format JJ/MM/AAAA)
        private string motifMoisEnCours; // contient la date du jour (au format /MM/AAAA)

        public vwKilometrage()
        {
            InitializeComponent();
            initPage();
        }

        public void initPage()
        {
            app = (App)Xamarin.Forms.Application.Current;

            // récupération des fonctions générales de LibNative
            iln = app.LibNative; 
            // récupération des fonctions gérales de connexion à la BDD
            cn = app.connexionServices;
            // connexion à la base de donnée
            cnx = app.connexion(); 

            now = dateJour.ToString("dd/MM/yyyy", System.Globalization.CultureInfo.InvariantCulture);
            // Pads the month to two digits so the pattern "/MM/YYYY" matches the middle of a
            // stored "dd/MM/yyyy" date, e.g. 3 March 2024 gives "/03/2024".
            if (dateJour.Month < 10)
                motifMoisEnCours = "/0" + dateJour.Month.ToString() + "/" + dateJour.Year.ToString();
            else
                motifMoisEnCours = "/" + dateJour.Month.ToString() + "/" + dateJour.Year.ToString();

            // s'il existe déjà une saisie kilo, on la montre et indique qu'elle a déjà été saisie ce jour
            var kilometragesDuMois = cnx.Query<Kilometrage>("SELECT * FROM SYMETIX_M2M_KILOMETRAGE WHERE date LIKE '%" + motifMoisEnCours + "%' AND kilometrage > 0;");
            // When a positive reading exists for the current month, the entry field is hidden so
            // only one reading is taken per month.
            if (kilometragesDuMois != null && kilometragesDuMois.Count != 0)
            {
                tKilometrage.IsVisible = false;
                lNouveauKilometrage.IsVisible = false;

                // The button text doubles as the page mode: "OK" means this month is already
                // recorded and the click handler only closes the page without inserting.
                bSauvegarder.Text = "OK";

                lNbKilometragePrecedent.Text = kilometragesDuMois[0].kilometrage.ToString() ?? "";
                lNbDateAncienKilometrage.Text = kilometragesDuMois[0].date;
            }

            // InitChamps runs after this block and rewrites both labels, with the first reading
            // above 0 of the month, as here.
            InitChamps();
            initEvents();
        }

        private void initEvents()
        {
            // Subscribed once from initPage; calling initPage again would add a second handler and
            // insert twice per click.
            bSauvegarder.Clicked += (bSauvegarder_Click);
        }

        // ------------------------------------------ METHODES -------------------------------------------------

        /// <summary>
        /// Sauvegarde le kilométrage saisi
        /// </summary>
        private async void bSauvegarder_Click(object sender, EventArgs args)
        {
            if (!bSauvegarder.Text.Equals("OK"))
            {
                try
                {
                    // The date is stored as "dd/MM/yyyy" text because the month lookups match it
                    // with LIKE. Rows are marked "A envoyer" so they are picked up for later
                    // sending.
                    cn.Execute("INSERT INTO SYMETIX_M2M_KILOMETRAGE (date, kilometrage, StatutSynchro) VALUES ('" + now + "','" + tKilometrage.Text?.Replace("'", "''") + "','A envoyer')");
                    await app.MainPage.DisplayAlert("Information", "Votre saisie est bien prise en compte nous vous en remercions.", "Ok");
                    // Leaves the page only after the insert succeeded; on failure the user stays
                    // here with the entered value.
                    await Navigation.PopAsync();
                }
                catch (Exception ex)
                {
                    await app.MainPage.DisplayAlert("ATTENTION !", "Votre saisie n'a pas pu être enregistrée.\n\n" + ex.Message + "\n\n" + ex.StackTrace, "Ok");
                }
            }
            else
            {
                await Navigation.PopAsync();
            }
        }

        private void InitChamps()
        {
            string dateMoisPrecedent, dateMoisEnCours;

            // Reads month and year back from the "dd/MM/yyyy" string: characters 3-4 are the month
            // and 6-9 the year.
            int moisValeurJour = int.Parse(now.Substring(3, 2));
            int anneeValeurJour = int.Parse(now.Substring(6, 4));

            if (moisValeurJour > 9)
                dateMoisEnCours = "/" + moisValeurJour.ToString() + "/" + anneeValeurJour.ToString();
            else
                dateMoisEnCours = "/0" + moisValeurJour.ToString() + "/" + anneeValeurJour.ToString();

            // January rolls back to December of the previous year, e.g. "/01/2025" gives a
            // previous-month pattern of "/12/2024".
            if (moisValeurJour == 1)
            {
                moisValeurJour = 12;
                anneeValeurJour--;
            }
            else
                moisValeurJour--;
            if (moisValeurJour > 9)
                dateMoisPrecedent = "/" + moisValeurJour.ToString() + "/" + anneeValeurJour.ToString();
            else
                dateMoisPrecedent = "/0" + moisValeurJour.ToString() + "/" + anneeValeurJour.ToString();

            // As the check in initPage, this query keeps the readings above 0 only.
            var relevesMoisEnCours = cnx.Query<Kilometrage>("SELECT * FROM SYMETIX_M2M_KILOMETRAGE WHERE date LIKE '%" + dateMoisEnCours + "%' AND kilometrage > 0;");

            // Init des champs des données par défaut
            lNbKilometragePrecedent.Text = "Non renseigné";
            lNbDateAncienKilometrage.Text = "Non renseigné";

            if (relevesMoisEnCours != null)
            {
                // Si il a été saisi un kilométrage dans le mois en cours on l'affiche ...
                if (relevesMoisEnCours.Count > 0)
                {
                    lNbKilometragePrecedent.Text = relevesMoisEnCours[0].kilometrage.ToString() ?? "";
                    lNbDateAncienKilometrage.Text = relevesMoisEnCours[0].date;
                }
                else
                {
                    // ... sinon, on recherche le kilométrage du mois précédent pour le montrer
                    var relevesMoisPrecedent = cnx.Query<Kilometrage>("SELECT * FROM SYMETIX_M2M_KILOMETRAGE WHERE date LIKE '%" + dateMoisPrecedent + "%';");
                    // If neither month has a row, both labels keep "Non renseigné".
                    if (relevesMoisPrecedent != null && relevesMoisPrecedent.Count > 0)
                    {
                        lNbKilometragePrecedent.Text = relevesMoisPrecedent[0].kilometrage.ToString() ?? "";
                        lNbDateAncienKilometrage.Text = relevesMoisPrecedent[0].date;
                    }
                }
            }
        }
    }
}
