/*
 * Edits one day's time sheet: the start and end of the day plus a lunch break and three more
 * breaks, read from and written to the SYMETIX_M2M_POINTAGE table keyed by a dd/MM/yyyy date
 * string. A constructor fixes the shown day (today, or a number of days back), then initPage
 * derives the date strings, gets the app's services, loads any stored row into the pickers and
 * keeps a string snapshot of the ten picker values in champInit. Saving checks break order,
 * replaces the day's row and refreshes the snapshot. The close button, back button and both arrows
 * first refuse while a break is open, then ask for confirmation when the pickers differ from the
 * snapshot. The left arrow pushes a page one day further back, so older days stack up and nb
 * tracks the depth.
 */
using System;
using System.Collections.Generic;
using SQLite;
using AlteBex.Service;
using System.Linq;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using AlteBex.Model;
namespace AlteBex.View
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
	public partial class vwPointage : ContentPage
	{

        /// <summary>
        /// Ten picker values as last loaded or saved, in this order: start and end of day, the four
        /// break starts, then the four break ends. captureDonnees must build its list in the same
        /// order for compareTab to detect changes.
        /// </summary>
        public List<string> champInit = new List<string>();
        private App app;
        private SylaTor.ILibNative iln;
        private SQLiteServices cn;
        private SQLiteConnection cnx;
        /// <summary>
        /// Date key of the shown day, in dd/MM/yyyy form; every read and write of the table filters
        /// on it.
        /// </summary>
        private string now;
        private string motifMoisEnCours;
        private string libelleJour;
        private DateTime dateJour;
        /// <summary>
        /// Ends as 1 on today's page and as pNb + 1 on a page built with pNb. It is both the offset
        /// passed to the next older page and the count the close button uses to unwind stacked
        /// pages.
        /// </summary>
        private int nb;
        /// <summary>
        /// Picker values captured at each exit attempt, to compare with champInit.
        /// </summary>
        public List<string> champFin;
        public vwPointage()
        {
            InitializeComponent();
            // dateJour must be set before initPage, which derives every date string from it.
            dateJour = DateTime.Now;
            // Today's page has no more recent day for the right arrow to return to.
            imgArrowRight.IsVisible= false;
            initPage();
            nb = 1;
        }
        public void initPage()
        {
            // The invariant culture keeps the key text independent of the device locale.
            now = dateJour.ToString("dd/MM/yyyy", System.Globalization.CultureInfo.InvariantCulture);
            // Day label in the device culture (weekday name, day number, month name); InitChamps
            // capitalises its first letter.
            libelleJour = dateJour.ToString("dddd dd MMMM");
            app = (App)App.Current;
            iln = app.LibNative;
            cn = app.connexionServices;
            cnx = app.connexion();
            // Zero-pads the month, so month 3 gives "/03/" followed by the year.
            if (dateJour.Month < 10)
            {
                motifMoisEnCours = "/0" + dateJour.Month.ToString() + "/" + dateJour.Year.ToString();
            }
            else
            {
                motifMoisEnCours = "/" + dateJour.Month.ToString() + "/" + dateJour.Year.ToString();
            }
            InitChamps();
            // Handlers are attached once per page, because initPage is called only from the
            // constructors.
            initEvents();
        }
        public vwPointage(int pNb)
        {
            InitializeComponent();
            nb = pNb;
            // Shows the day pNb days before today, so pNb = 1 is yesterday.
            dateJour = DateTime.Now.AddDays(-nb);
            // From pNb = 11 the left arrow is hidden. The page for 10 still shows it and pushes
            // vwPointage(11), so the oldest day reachable is eleven days back.
            if (nb > 10)
            {
                imgArrowLeft.IsVisible = false;
            }
            else
            {
                imgArrowLeft.IsVisible = true;
            }
            imgArrowRight.IsVisible = true;
            initPage();
            // Incremented after initPage so that the next left arrow opens one day older. For
            // example, vwPointage(2) shows two days ago and leaves nb = 3.
            nb++; 
        }
        private void initEvents()
        {
            bSauvegarder.Clicked+=bSauvegarder_Click;
            bFermer.Clicked+=bFermer_Click;
        }

        /// <summary>
        /// Shows a warning through the application's main page rather than this page. Being async
        /// void, callers cannot await it.
        /// </summary>
        public async void afficheMessage(string message)
        {
            await app.MainPage.DisplayAlert("ATTENTION !", message, "Ok");
        }

        /// <summary>
        /// Goes to the next older day through the exit checks in AskIfCanGoNext.
        /// </summary>
        public void OnArrowLeftClick(object sender, EventArgs args)
        {
            AskIfCanGoNext();
        }

        /// <summary>
        /// Returns to the more recent day by popping this page, after the checks in AskIfCanGoBack.
        /// </summary>
        public void OnArrowRightClick(object sender, EventArgs args)
        {
        AskIfCanGoBack();
        }

        private async void bFermer_Click(object sender, EventArgs args)
        {
            champFin = captureDonnees();
            // A break counts as open when its start has non-zero hours or minutes and its end has
            // zero hours and minutes; seconds are ignored. Any one of the four open breaks blocks
            // leaving, and AskIfCanGoBack and AskIfCanGoNext repeat this test.
            if ((tpHeureDebutPause.Time.Hours != 0 || tpHeureDebutPause.Time.Minutes != 0) && (tpHeureFinPause.Time.Hours == 0 && tpHeureFinPause.Time.Minutes == 0) || (tpHeureDebutPause1.Time.Hours != 0 || tpHeureDebutPause1.Time.Minutes != 0) && (tpHeureFinPause1.Time.Hours == 0 && tpHeureFinPause1.Time.Minutes == 0) || (tpHeureDebutPause2.Time.Hours != 0 || tpHeureDebutPause2.Time.Minutes != 0) && (tpHeureFinPause2.Time.Hours == 0 && tpHeureFinPause2.Time.Minutes == 0) || (tpHeureDebutPause3.Time.Hours != 0 || tpHeureDebutPause3.Time.Minutes != 0) && (tpHeureFinPause3.Time.Hours == 0 && tpHeureFinPause3.Time.Minutes == 0))
            {
                Device.BeginInvokeOnMainThread(async () => await DisplayAlert("Information", "Vous ne pouvez quitter cet écran tant que vous êtes en pause.", "Ok"));
            }
            else if(!compareTab(champInit, champFin))
            {
                
                // Unsaved changes: the confirmation is awaited on the main thread, and the page is
                // left only if the user answers Oui.
                Device.BeginInvokeOnMainThread(async () => {
                // Action possible
                    if (await DisplayAlert("Confirmation", "Voulez-vous vraiment sortir sans enregistrer ?", "Oui", "Non"))
                    {
                    // Utilisateur pressé OK
                        for (int i = 1; i < nb; i++)
                        {
                        // Removes nb - 1 entries from the top of the stack before the final pop.
                        // On the page with nb = 3 (two left arrows from today) that is two
                        // removals and one pop, three pages in all.
                        Navigation.RemovePage(Navigation.NavigationStack.Last());
                        }               
                        await Navigation.PopAsync();
                    }
                    
                });
            }
            else
            {
                // Nothing changed, so the stack is unwound the same way without asking.
                for (int i = 1; i < nb; i++)
                {
                Navigation.RemovePage(Navigation.NavigationStack.Last());
                }
                await Navigation.PopAsync();
            }
        }

        private async void bSauvegarder_Click(object sender, EventArgs args)
        {
           
            try
            {

                // A zero end time means the break is not finished, so only a filled end is checked
                // against its start. TimeSpan.ToString of zero gives "00:00:00".
                if (!(tpHeureFinPause.Time.ToString() == "00:00:00"))
                {
                    if (tpHeureFinPause.Time < tpHeureDebutPause.Time)
                    {
                        await app.MainPage.DisplayAlert("ATTENTION !", "Votre saisie n'a pas pu être enregistrée.\n\nL'heure de fin de pause déjeuner ne peut pas être antérieure à l'heure de début.\n\n", "Ok");
                        return;
                    }
                }
                if (!(tpHeureFinPause1.Time.ToString() == "00:00:00"))
                {
                    if (tpHeureFinPause1.Time < tpHeureDebutPause1.Time)
                    {
                        await app.MainPage.DisplayAlert("ATTENTION !", "Votre saisie n'a pas pu être enregistrée.\n\nL'heure de fin de pause 1 ne peut pas être antérieure à l'heure de début.\n\n", "Ok");
                        return;
                    }
                }
                if (!(tpHeureFinPause2.Time.ToString() == "00:00:00"))
                {
                    if (tpHeureFinPause2.Time < tpHeureDebutPause2.Time)
                    {
                        await app.MainPage.DisplayAlert("ATTENTION !", "Votre saisie n'a pas pu être enregistrée.\n\nL'heure de fin de pause 2 ne peut pas être antérieure à l'heure de début.\n\n", "Ok");
                        return;
                    }
                }

                // Same check for the third extra break. Any failed check returns before the
                // database is touched.
                if (!(tpHeureFinPause3.Time.ToString() == "00:00:00"))
                {
                    if (tpHeureFinPause3.Time < tpHeureDebutPause3.Time)
                    {
                        await app.MainPage.DisplayAlert("ATTENTION !", "Votre saisie n'a pas pu être enregistrée.\n\nL'heure de fin de pause 3 ne peut pas être antérieure à l'heure de début.\n\n", "Ok");
                        return;
                    }
                }
                // The cbHReel checkbox is stored in hreels as 1 or 0.
                int hReel = 0;
                if (cbHReel.Checked)
                {
                    hReel = 1;
                }
                // Delete-then-insert keeps at most one row per date. The LIKE pattern holds no %
                // or _, so it matches the exact date string.
                cn.Execute("DELETE FROM SYMETIX_M2M_POINTAGE WHERE date LIKE '" + now + "';");
                // Every value is stored as text: the two labels as hDebutInter and hFinInter, the
                // ten pickers as hh:mm:ss strings, and StatutSynchro as "A envoyer".
                cn.Execute("INSERT INTO SYMETIX_M2M_POINTAGE (date, hDebutInter, hFinInter,hDebutJournee, hFinJournee,hDebutPause, hFinPause,hDebutPause1, hFinPause1,hDebutPause2, hFinPause2,hDebutPause3, hFinPause3, StatutSynchro,hreels) VALUES ('" + now + "','" + lHeureDebut.Text + "','" + lHeureFin.Text + "','" + tpHeureDebutJournee.Time.ToString() + "','" + tpHeureFinJournee.Time.ToString() + "','" + tpHeureDebutPause.Time.ToString() + "','" + tpHeureFinPause.Time.ToString() + "','" + tpHeureDebutPause1.Time.ToString() + "','" + tpHeureFinPause1.Time.ToString() + "','" + tpHeureDebutPause2.Time.ToString() + "','" + tpHeureFinPause2.Time.ToString() + "','" + tpHeureDebutPause3.Time.ToString() + "','" + tpHeureFinPause3.Time.ToString() + "','" + "A envoyer" + "'," + hReel.ToString() + ")");
                await app.MainPage.DisplayAlert("Information", "Votre saisie est bien prise en compte nous vous en remercions.", "Ok");
                // Resets the snapshot to the saved pickers, in the captureDonnees order, so
                // leaving right after a save raises no unsaved-changes prompt.
                champInit.Clear();
                champInit.Add(tpHeureDebutJournee.Time.ToString());
                champInit.Add(tpHeureFinJournee.Time.ToString());
                champInit.Add(tpHeureDebutPause.Time.ToString());
                champInit.Add(tpHeureDebutPause1.Time.ToString());
                champInit.Add(tpHeureDebutPause2.Time.ToString());
                champInit.Add(tpHeureDebutPause3.Time.ToString());
                champInit.Add(tpHeureFinPause.Time.ToString());
                champInit.Add(tpHeureFinPause1.Time.ToString());
                champInit.Add(tpHeureFinPause2.Time.ToString());
                champInit.Add(tpHeureFinPause3.Time.ToString());
            }
            catch (Exception e)
            {
                // A failure in the delete or insert ends here and shows its message and stack
                // trace. The snapshot stays as it was, so leaving still prompts if values changed.
                await app.MainPage.DisplayAlert("ATTENTION !", "Votre saisie n'a pas pu être enregistrée.\n\n" + e.Message+"\n\n"+e.StackTrace, "Ok");
            }
        }

        /// <summary>
        /// Current picker values as hh:mm:ss strings, in the champInit order. The two labels and
        /// the checkbox are not part of the comparison.
        /// </summary>
        private List<string> captureDonnees()
        {
            List<string> lstChamp = new List<string>();
            lstChamp.Add(tpHeureDebutJournee.Time.ToString());
            lstChamp.Add(tpHeureFinJournee.Time.ToString());
            lstChamp.Add(tpHeureDebutPause.Time.ToString());
            lstChamp.Add(tpHeureDebutPause1.Time.ToString());
            lstChamp.Add(tpHeureDebutPause2.Time.ToString());
            lstChamp.Add(tpHeureDebutPause3.Time.ToString());
            lstChamp.Add(tpHeureFinPause.Time.ToString());
            lstChamp.Add(tpHeureFinPause1.Time.ToString());
            lstChamp.Add(tpHeureFinPause2.Time.ToString());
            lstChamp.Add(tpHeureFinPause3.Time.ToString());
            return lstChamp;
        }

        /// <summary>
        /// Turns a null column into "00:00:00", the text of a zero picker, so an empty stored field
        /// compares equal to an untouched picker.
        /// </summary>
        public string initTab(string aVerifier)
        {
            if (aVerifier == null)
            {
                return "00:00:00";
            }
            return aVerifier;
        }

        private void InitChamps()
        {

            // Capitalises the first letter of the day label. The "dddd" weekday name keeps the
            // label from being empty.
            dateDuJour.Text = libelleJour[0].ToString().ToUpper() + libelleJour.Substring(1);
            // Parameterised query on the date key. Only the first row returned is read.
            List<Pointage> lstPointage = cnx.Query<Pointage>("SELECT * FROM SYMETIX_M2M_POINTAGE WHERE date LIKE ?;", now);
            if (lstPointage != null)
            {
                if (lstPointage.Count > 0)
                {
                    // Labels and pickers are filled through getTime, so a missing or malformed
                    // value shows as zero.
                    lHeureDebut.Text = getTime(lstPointage[0].hDebutInter).ToString();
                    lHeureFin.Text = getTime(lstPointage[0].hFinInter).ToString();
                    tpHeureDebutJournee.Time = getTime(lstPointage[0].hDebutJournee);
                    tpHeureFinJournee.Time = getTime(lstPointage[0].hFinJournee);
                    tpHeureDebutPause.Time = getTime(lstPointage[0].hDebutPause);
                    tpHeureDebutPause1.Time = getTime(lstPointage[0].hDebutPause1);
                    tpHeureDebutPause2.Time = getTime(lstPointage[0].hDebutPause2);
                    tpHeureDebutPause3.Time = getTime(lstPointage[0].hDebutPause3);
                    tpHeureFinPause.Time = getTime(lstPointage[0].hFinPause);
                    tpHeureFinPause1.Time = getTime(lstPointage[0].hFinPause1);
                    tpHeureFinPause2.Time = getTime(lstPointage[0].hFinPause2);
                    tpHeureFinPause3.Time = getTime(lstPointage[0].hFinPause3);
                    if(lstPointage[0].hReels==1)
                    {
                        cbHReel.Checked = true;
                    }
                    // The snapshot keeps the stored strings, not the parsed pickers. A stored
                    // value such as "8:00" parses to a picker reading "08:00:00", so the page
                    // counts as changed at once. Rows saved by this page already use the hh:mm:ss
                    // form.
                    champInit.Add(initTab(lstPointage[0].hDebutJournee));
                    champInit.Add(initTab(lstPointage[0].hFinJournee));
                    champInit.Add(initTab(lstPointage[0].hDebutPause));
                    champInit.Add(initTab(lstPointage[0].hDebutPause1));
                    champInit.Add(initTab(lstPointage[0].hDebutPause2));
                    champInit.Add(initTab(lstPointage[0].hDebutPause3));
                    champInit.Add(initTab(lstPointage[0].hFinPause));
                    champInit.Add(initTab(lstPointage[0].hFinPause1));
                    champInit.Add(initTab(lstPointage[0].hFinPause2));
                    champInit.Add(initTab(lstPointage[0].hFinPause3));
                }
                else
                {
                    // No row for the day: all ten snapshot entries start as the text of a zero
                    // picker.
                    champInit.Add("00:00:00");
                    champInit.Add("00:00:00");
                    champInit.Add("00:00:00");
                    champInit.Add("00:00:00");
                    champInit.Add("00:00:00");
                    champInit.Add("00:00:00");
                    champInit.Add("00:00:00");
                    champInit.Add("00:00:00");
                    champInit.Add("00:00:00");
                    champInit.Add("00:00:00");
                }
            }
            else {
                // A null query result gets the same ten zero entries as an empty one.
                champInit.Add("00:00:00");
                champInit.Add("00:00:00");
                champInit.Add("00:00:00");
                champInit.Add("00:00:00");
                champInit.Add("00:00:00");
                champInit.Add("00:00:00");
                champInit.Add("00:00:00");
                champInit.Add("00:00:00");
                champInit.Add("00:00:00");
                champInit.Add("00:00:00");
            }
        }
        /// <summary>
        /// Returns zero instead of throwing when the text is null or unparsable. TimeSpan.Parse
        /// accepts forms such as "08:30" or "08:30:00".
        /// </summary>
        public TimeSpan getTime(string pHeure){
			try{
				return TimeSpan.Parse (pHeure);
			}catch{
				return new TimeSpan (0, 0, 0);
			}
		}

        /// <summary>
        /// The hardware back button runs the same checks. Returning true stops the platform from
        /// popping the page itself, so only AskIfCanGoBack decides.
        /// </summary>
        protected override bool OnBackButtonPressed()
        {
            AskIfCanGoBack();
            return true;
        }

        /// <summary>
        /// Pops a single page, back to the more recent day or to the caller. It always returns
        /// true; the alerts run later on the main thread, so the result does not say whether the
        /// page was left.
        /// </summary>
        public bool AskIfCanGoBack()
        {
                champFin = captureDonnees();
                if ((tpHeureDebutPause.Time.Hours != 0 || tpHeureDebutPause.Time.Minutes != 0) && (tpHeureFinPause.Time.Hours == 0 && tpHeureFinPause.Time.Minutes == 0) || (tpHeureDebutPause1.Time.Hours != 0 || tpHeureDebutPause1.Time.Minutes != 0) && (tpHeureFinPause1.Time.Hours == 0 && tpHeureFinPause1.Time.Minutes == 0) || (tpHeureDebutPause2.Time.Hours != 0 || tpHeureDebutPause2.Time.Minutes != 0) && (tpHeureFinPause2.Time.Hours == 0 && tpHeureFinPause2.Time.Minutes == 0) || (tpHeureDebutPause3.Time.Hours != 0 || tpHeureDebutPause3.Time.Minutes != 0) && (tpHeureFinPause3.Time.Hours == 0 && tpHeureFinPause3.Time.Minutes == 0))
                {
                Device.BeginInvokeOnMainThread(async () => await DisplayAlert("Information", "Vous ne pouvez quitter cet écran tant que vous êtes en pause.", "Ok"));
            }
                else if (!compareTab(champInit, champFin))
                {

                    Device.BeginInvokeOnMainThread(async () => {
                        // Action possible
                        if (await DisplayAlert("Confirmation", "Voulez-vous vraiment sortir sans enregistrer ?", "Oui", "Non"))
                        {
                            // Utilisateur pressé OK
                            await Navigation.PopAsync();
                        }
                    
                    });
                }
                else
                {
                Navigation.PopAsync();
            }
            
            return true;
        }

        /// <summary>
        /// Returns false only when both lists are non-null, have the same count and differ at some
        /// index. A null list, or lists of different lengths, count as unchanged. For example,
        /// lists that differ only in the third entry ("12:00:00" against "00:00:00") return false.
        /// </summary>
        public bool compareTab(List<String> tab1,List<String> tab2)
        {
            if (tab1 != null && tab2 != null)
            {
                if (tab1.Count() == tab2.Count())
                {
                    for (int i = 0; i < tab1.Count(); i++)
                    {
                        if (!(tab1.ElementAt(i).Equals(tab2.ElementAt(i))))
                        {
                            return false;
                        }

                    }

                }
            }

            return true;
        }
        /// <summary>
        /// Opens the next older day after the same open-break and unsaved-change checks. The new
        /// page is built with nb, so it shows nb days back, and it is pushed on the main page's
        /// navigation with the current page left beneath it.
        /// </summary>
        public async void AskIfCanGoNext()
        {
            champFin = captureDonnees();
            if ((tpHeureDebutPause.Time.Hours != 0 || tpHeureDebutPause.Time.Minutes != 0) && (tpHeureFinPause.Time.Hours == 0 && tpHeureFinPause.Time.Minutes == 0) || (tpHeureDebutPause1.Time.Hours != 0 || tpHeureDebutPause1.Time.Minutes != 0) && (tpHeureFinPause1.Time.Hours == 0 && tpHeureFinPause1.Time.Minutes == 0) || (tpHeureDebutPause2.Time.Hours != 0 || tpHeureDebutPause2.Time.Minutes != 0) && (tpHeureFinPause2.Time.Hours == 0 && tpHeureFinPause2.Time.Minutes == 0) || (tpHeureDebutPause3.Time.Hours != 0 || tpHeureDebutPause3.Time.Minutes != 0) && (tpHeureFinPause3.Time.Hours == 0 && tpHeureFinPause3.Time.Minutes == 0))
            {
                Device.BeginInvokeOnMainThread(async () => await DisplayAlert("Information", "Vous ne pouvez quitter cet écran tant que vous êtes en pause.", "Ok"));
            }
            else if (!compareTab(champInit, champFin))
            {
 
            Device.BeginInvokeOnMainThread(async () => {
            // Action possible
            if (await DisplayAlert("Confirmation", "Voulez-vous vraiment sortir sans enregistrer ?", "Oui", "Non"))
                    {
                    // Utilisateur pressé OK
                        await app.MainPage.Navigation.PushAsync(new vwPointage(nb));
                    }

                });
            }
            else
            {
            await app.MainPage.Navigation.PushAsync(new vwPointage(nb));
            }
        }
    }
}
