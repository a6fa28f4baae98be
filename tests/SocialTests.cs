/*
 * Runs the social screens of a logged-in session: work-time clocking, vehicle mileage and leave
 * requests. Each saved row is followed through SendDatas to what the back office reads, and for
 * leave requests back through the acknowledgement. The helpers read or seed tables through the
 * running app's SQLite connection, set pickers, fire image taps and build the day labels the
 * clocking page shows. LoggedIn turns background sync off, so only explicit sends change the
 * StatutSynchro columns the tests check.
 */
using System;
using System.Linq;
using AlteBex.Model;
using AlteBex.View;
using AndroidStub;
using Xamarin.Forms;
using Xunit;

namespace Tests
{
    // The social menu, time clocking, mileage and leave requests, up to the back office.
    public class SocialTests
    {
        /// <summary>
        /// Dates are stored and shown as dd/MM/yyyy; this value is computed once, when the class
        /// loads.
        /// </summary>
        static readonly string Today = DateTime.Now.ToString("dd/MM/yyyy");

        /// <summary>
        /// Resolved on each use through the current Application, so it follows whichever session is
        /// running.
        /// </summary>
        static SQLite.SQLiteConnection Db => ((AlteBex.App)Application.Current).connexion();

        /// <summary>
        /// Joins the listed fields with a pipe inside SQL: "a,b" becomes SELECT a||'|'||b FROM
        /// table. Only the first row is read, no row gives null, and in SQLite a single NULL field
        /// makes the whole joined text NULL.
        /// </summary>
        static string Row(string fields, string table) => Db.ExecuteScalar<string>("SELECT " + fields.Replace(",", "||'|'||") + " FROM " + table);

        /// <summary>
        /// The social menu is opened only when it is not already current; the helper then taps the
        /// button and waits until another page replaces the menu.
        /// </summary>
        static void Open(AppSession app, string button)
        {
            if (!(app.Page is vwMenuSocial))
            {
                app.Tap("Remontées sociales");
                app.Until(() => app.Page is vwMenuSocial);
            }
            app.Tap(button);
            app.Until(() => !(app.Page is vwMenuSocial));
        }

        /// <summary>
        /// After saving, the Information alert is dismissed and the page returns to the social
        /// menu.
        /// </summary>
        static void SaveMileage(AppSession app, string reading)
        {
            app.Named<Entry>("tKilometrage").Text = reading;
            app.Tap("Sauvegarder");
            app.Alert("Information");
            app.Until(() => app.Page is vwMenuSocial);
        }

        /// <summary>
        /// TimeSpan.Parse reads "07:30" as 7 h 30 min.
        /// </summary>
        static void Time(AppSession app, string picker, string time) => app.Named<TimePicker>(picker).Time = TimeSpan.Parse(time);

        /// <summary>
        /// An Image has no tap of its own, so its first TapGestureRecognizer is fired directly and
        /// the work it queues is then run.
        /// </summary>
        static void Arrow(AppSession app, string image)
        {
            var img = app.Named<Image>(image);
            ((TapGestureRecognizer)img.GestureRecognizers[0]).SendTapped(img);
            Host.RunPending();
        }

        /// <summary>
        /// Builds the clocking page's day label for the date back days ago in the current culture
        /// and upper-cases only the first letter, so "mardi 05 mars" becomes "Mardi 05 mars".
        /// </summary>
        static string Day(int back)
        {
            string d = DateTime.Now.AddDays(-back).ToString("dddd dd MMMM");
            return char.ToUpper(d[0]) + d.Substring(1);
        }

        /// <summary>
        /// Passing the appData of an earlier session reopens the same app data, so saved rows and
        /// settings carry over.
        /// </summary>
        static AppSession LoggedIn(string login, string appData = null)
        {
            var app = new AppSession(appData);
            app.LogIn(login);
            SylaTor.LanveTra.EnableBackgroundSync = false; // the timer's sends would race the checks of "A envoyer"
            return app;
        }

        /// <summary>Sends what waits (SylaTor.LanveTra.SendDatas) and returns what the back office reads.</summary>
        static string SendAndRead(string login)
        {
            SylaTor.LanveTra.SendDatas();
            return AppSession.BackOffice("read", login);
        }

        [Fact]
        public void ClockingTakesTheDayFromTheCallLogsRefusesABreakEndingBeforeItsStartAndIsSent()
        {
            // log records a button press on call 7 for the login, waiting to be sent; its
            // parameters are the login, button, time, id and day, in that order.
            string login = AppSession.NewLogin(), log = "INSERT INTO SYMETIX_M2M_LOG_ETAT_APPEL (numAppel, loginTech, typeBouton, heureAppuie, idLog, StatutSynchro, dateLog) VALUES (7, ?, ?, ?, ?, 'A envoyer', ?)";
            using var app = LoggedIn(login);
            Db.Execute(log, login, "Début d'intervention", "08:15:00", 1, Today);
            // The clocking takes in each press on its own run: first the start at 08:15, then the
            // end at 17:40.
            SylaTor.LanveTra.RenseignePointageDepuisInters_static();
            Db.Execute(log, login, "Fin d'intervention", "17:40:00", 2, Today);
            SylaTor.LanveTra.RenseignePointageDepuisInters_static();
            // Whether the alert about more than six hours is expected depends on the current hour,
            // so the check compares with the clock instead of a fixed value.
            Assert.Equal(DateTime.Now.Hour > 14, SylaTor.LanveTra.CheckAlertes().Contains("plus de 6 heures"));

            Open(app, "Temps de travail");
            Assert.Equal(Day(0), app.Named<Label>("dateDuJour").Text);
            Assert.Equal("08:15:00 17:40:00", app.Named<Label>("lHeureDebut").Text + " " + app.Named<Label>("lHeureFin").Text);
            Time(app, "tpHeureDebutJournee", "07:30");
            Time(app, "tpHeureDebutPause", "12:00");
            // A break ending at 11:00, before its 12:00 start, must be refused with no row
            // written.
            Time(app, "tpHeureFinPause", "11:00");
            Time(app, "tpHeureFinJournee", "18:05");
            app.Tap("Sauvegarder");
            Assert.Contains("pause déjeuner ne peut pas être antérieure", app.Alert("ATTENTION !").Message);
            Assert.Null(Row("hDebutJournee", "SYMETIX_M2M_POINTAGE"));
            Time(app, "tpHeureFinPause", "13:00");
            app.Tap("Sauvegarder");
            app.Alert("Information");
            app.Tap("Fermer");
            app.Until(() => app.Page is vwMenuSocial);
            // The day's row holds the typed day times and the intervention times from the logs,
            // and waits to be sent.
            Assert.Equal(Today + "|07:30:00|08:15:00|12:00:00|13:00:00|17:40:00|18:05:00|A envoyer",
                Row("date,hDebutJournee,hDebutInter,hDebutPause,hFinPause,hFinInter,hFinJournee,StatutSynchro", "SYMETIX_M2M_POINTAGE"));

            string read = SendAndRead(login);
            Assert.Contains("date=" + Today + " ; hDebutInter=08:15:00 ; hFinInter=17:40:00 ; hDebutPause=12:00:00 ; hFinPause=13:00:00", read);
            Assert.Contains("hDebutJournee=07:30:00 ; hFinJournee=18:05:00", read);
            Assert.Equal("Envoyé", Row("StatutSynchro", "SYMETIX_M2M_POINTAGE"));
        }

        [Fact]
        public void ClockingRefusesLeavingDuringABreakAsksBeforeLosingChangesAndGoesBackElevenDaysAtMost()
        {
            using var app = LoggedIn(AppSession.NewLogin());
            Open(app, "Temps de travail");
            var today = app.Page;
            Assert.False(app.Named<Image>("imgArrowRight").IsVisible);
            // Only the second break's start is set, so leaving by Fermer or by the left arrow is
            // refused while that break is open.
            Time(app, "tpHeureDebutPause2", "10:00");
            app.Tap("Fermer");
            Assert.Contains("tant que vous êtes en pause", app.Alert("Information").Message);
            Arrow(app, "imgArrowLeft");
            app.Alert("Information");
            Time(app, "tpHeureFinPause2", "10:15");
            app.Tap("Fermer");
            // With a change not yet saved, Fermer asks first; answering Non keeps the same page
            // instance.
            app.Alert("Confirmation", "Non");
            Assert.Same(today, app.Page);
            app.Tap("Sauvegarder");
            app.Alert("Information");
            // the untouched intervention times are written as the rest of the code reads them
            Assert.Equal("00:00:00|00:00:00|10:00:00|10:15:00", Row("hDebutInter,hFinInter,hDebutPause2,hFinPause2", "SYMETIX_M2M_POINTAGE"));
            SylaTor.LanveTra.CheckAlertes();
            // a call started later that day fills the intervention start left untouched
            Db.Execute("INSERT INTO SYMETIX_M2M_LOG_ETAT_APPEL (numAppel, typeBouton, heureAppuie, idLog, StatutSynchro, dateLog) VALUES (7, 'Début d''intervention', '08:15:00', 1, 'A envoyer', ?)", Today);
            SylaTor.LanveTra.RenseignePointageDepuisInters_static();
            Assert.Equal("08:15:00", Row("hDebutInter", "SYMETIX_M2M_POINTAGE"));

            // Each left arrow steps one day back; at every step from one day back to eleven, the
            // right arrow is shown.
            for (int back = 1; back <= 11; back++)
            {
                Arrow(app, "imgArrowLeft");
                app.Until(() => app.Page is vwPointage && app.Named<Label>("dateDuJour").Text == Day(back));
                Assert.True(app.Named<Image>("imgArrowRight").IsVisible);
            }
            // After eleven days back the left arrow is hidden, so the page goes no further back.
            Assert.False(app.Named<Image>("imgArrowLeft").IsVisible);
            Arrow(app, "imgArrowRight");
            app.Until(() => app.Named<Label>("dateDuJour").Text == Day(10));
            // A time is changed on day 10, then Fermer answered with Oui leaves for the menu;
            // running the pending work afterwards must not move off it.
            Time(app, "tpHeureDebutJournee", "08:00");
            app.Tap("Fermer");
            app.Alert("Confirmation", "Oui");
            app.Until(() => app.Page is vwMenuSocial);
            Host.RunPending();
            Assert.IsType<vwMenuSocial>(app.Page);
        }

        /// <summary>
        /// Starts a new session on the given app data and logs in as the user does. It waits up to
        /// 60 s for the call-state screen, then up to 2 s for an alert about the mileage. Every
        /// pending alert is answered yes so none carries into the next session, and the result
        /// tells whether the reminder came.
        /// </summary>
        static bool MileageReminderAtLogin(string appData, string login)
        {
            using var app = new AppSession(appData);
            app.Type(login, "secret");
            app.Tap("Connexion");
            app.Until(() => app.Page is EcranSelectionEtatsAppels, 60000);
            bool reminder = Host.RunUntil(() => Host.PendingAlerts.Any(a => a.Message.Contains("kilométrage")), 2000);
            while (Host.PendingAlerts.Count > 0)
                Host.Answer(true);
            return reminder;
        }

        [Fact]
        public void MileageIsTakenOnceAMonthAndOnlyAReadingAboveZeroStopsTheLoginReminder()
        {
            string login = AppSession.NewLogin(), appData;
            using (var app = LoggedIn(login))
            {
                appData = app.AppData;
                Open(app, "Véhicule");
                Assert.Equal("Non renseigné", app.Named<Label>("lNbKilometragePrecedent").Text);
                // A reading of 0 is saved, but the reminder still comes at the next login.
                SaveMileage(app, "0");
            }
            Assert.True(MileageReminderAtLogin(appData, login));

            using (var app = LoggedIn(login, appData))
            {
                Open(app, "Véhicule");
                // The entry stays open because the 0 reading does not count.
                Assert.True(app.Named<Entry>("tKilometrage").IsVisible);
                SaveMileage(app, "45230");
            }
            Assert.False(MileageReminderAtLogin(appData, login));

            using (var app = LoggedIn(login, appData))
            {
                Open(app, "Véhicule");
                // This month's reading is taken, so the entry is hidden and the page shows the
                // date of that reading.
                Assert.False(app.Named<Entry>("tKilometrage").IsVisible);
                Assert.Equal(Today, app.Named<Label>("lNbDateAncienKilometrage").Text);
                app.Tap("OK");
                app.Until(() => app.Page is vwMenuSocial);
                string read = SendAndRead(login);
                Assert.Contains("date=" + Today + " ; kilometrage=45230 ;", read);
                // Both saved readings, 0 and 45230, are sent and marked Envoyé.
                Assert.Equal("Envoyé,Envoyé", Row("group_concat(StatutSynchro)", "SYMETIX_M2M_KILOMETRAGE"));
            }
        }

        [Fact]
        public void LeaveRequestNeedsATypeAndADayCountAsksTheReasonOfAutresIsListedAndSent()
        {
            string login = AppSession.NewLogin();
            using var app = LoggedIn(login);
            Open(app, "Demandes d'absences (congés / RTT / autres)");
            app.Tap("Envoi");
            // Envoi with no type is refused before any confirmation, and the reason field stays
            // hidden until the fourth type is picked.
            Assert.Contains("sélectionner un type", app.Alert("Informations").Message);
            Assert.False(app.Named<Editor>("eAutres").IsVisible);
            // Index 3 is the type stored as Autres in the row checked below.
            app.Named<Picker>("pCongesType").SelectedIndex = 3;
            Assert.True(app.Named<Editor>("eAutres").IsVisible);
            app.Named<Editor>("eAutres").Text = "Mariage";
            // The day count is checked only after the confirmation: "trois" is refused and "3" is
            // accepted.
            app.Named<Entry>("eNbConges").Text = "trois";
            app.Named<DatePicker>("dpDateDeb").Date = new DateTime(2031, 7, 14);
            app.Named<DatePicker>("dpDateFin").Date = new DateTime(2031, 7, 16);
            app.Tap("Envoi");
            app.Alert("Confirmation", "Oui");
            Assert.Contains("nombre de jour n'est pas correct", app.Alert("Informations").Message);
            app.Named<Entry>("eNbConges").Text = "3";
            app.Tap("Envoi");
            app.Alert("Confirmation", "Oui");
            app.Alert("Information");
            app.Until(() => app.Page is vwMenuSocial);
            Assert.Equal("Autres|Mariage|3|14/07/2031|16/07/2031|" + Today + "|A envoyer|En attente",
                Row("typeConge,congeAutres,nbJoursConge,dateDebConge,dateFinConge,dateDemandeConge,StatutSynchro,StatutConge", "SYMETIX_M2M_CONGES"));

            Open(app, "Demandes d'absences (congés / RTT / autres)");
            app.Tap("Mes demandes de congés");
            app.Until(() => app.Page is vwListeDemandesConges);
            var shown = app.Named<ListView>("MyListeConges").ItemsSource.Cast<Conges>().Single();
            // For Autres, the list shows the typed reason as the type, and shows the stored A
            // envoyer as En cours d'envoi.
            Assert.Equal("Mariage En cours d'envoi En attente", shown.typeConge + " " + shown.StatutSynchro + " " + shown.StatutConge);

            string read = SendAndRead(login);
            Assert.Contains("typeConge=Autres ; congeAutres=Mariage ; nbJoursConge=3 ; dateDebConge=14/07/2031", read);
            Assert.Equal("Envoyé", Row("StatutSynchro", "SYMETIX_M2M_CONGES"));
            // The acknowledgement downloaded by the scan sets the status to Ok, and the test polls
            // until the status shows it.
            AppSession.BackOffice("ack", login);
            SylaTor.LanveTra.ScanDownloadAndRunDataUpdate();
            app.Until(() => Row("StatutSynchro", "SYMETIX_M2M_CONGES") == "Ok");
            // Home goes back from the list to the request page, and the reopened list shows the
            // stored Ok as Reçu.
            Host.PressHome();
            app.Until(() => app.Page is vwDemandeConges);
            app.Tap("Mes demandes de congés");
            app.Until(() => app.Page is vwListeDemandesConges);
            Assert.Equal("Reçu", app.Named<ListView>("MyListeConges").ItemsSource.Cast<Conges>().Single().StatutSynchro);
        }
    }
}
