/*
 * Logs in through the login page as a user would, then checks what the login leaves behind. That
 * means files on the FTP server folder, rows in the local database, stored settings and reminder
 * alerts. For a required update, it also checks the downloaded package and the install intent.
 * Each test creates a new login, sets its account and data with BackOffice and drives an
 * AppSession. The second test reuses one app data folder across sessions, so it can log in again
 * online and then offline.
 */
using System;
using System.Globalization;
using System.IO;
using AlteBex.View;
using AndroidStub;
using Xamarin.Forms;
using Xunit;
using static SYMETIX_ClassLib.Objets;

namespace Tests
{
    // Login, as the user does it from the start.
    public class LoginTests
    {
        /// <summary>
        /// Disk folders of the default and Développement servers. They are used to check uploaded
        /// files and to remove published updates.
        /// </summary>
        internal const string Ftp = "/tmp/bonssav-ftp/ftp.example/", Dev = "/tmp/bonssav-ftp/ftp-test.example/";
        /// <summary>
        /// Formats with the invariant culture so the separator stays /. Day(-1) gives yesterday as
        /// dd/MM/yyyy, the form the database rows and the reminder text use.
        /// </summary>
        static string Day(int days) => DateTime.Today.AddDays(days).ToString("dd/MM/yyyy", CultureInfo.InvariantCulture);

        [Fact]
        public void FirstConnectionOnlineSendsTheKeyUpgradesAndFillsTheDatabaseThenShowsTheStateScreenAndTheMileageReminder()
        {
            string login = AppSession.NewLogin();
            using var app = new AppSession();
            AppSession.BackOffice("params", login, "Secret 1", "Jean Dupont", "12", "1", "100");
            AppSession.BackOffice("publish", login, "APPELS", AppSession.DataFile("<Appels><CallID>501</CallID><NomClient>Boulangerie Martin</NomClient></Appels>"));
            // A leading space and upper case are still accepted as the same login.
            app.Type(" " + login.ToUpper(), "Secret 1");
            app.Tap("Connexion");
            app.Until(() => app.Page is EcranSelectionEtatsAppels, 60000);
            Assert.Contains("kilométrage", app.Alert("ATTENTION !").Message);
            Assert.Empty(Host.PendingAlerts);

            // The login's key file and notification file are checked at paths made of SHA1 hashes
            // of login-based names.
            Assert.True(File.Exists(Ftp + SHA1(login + "-SERVER", false) + "/" + SHA1("de:" + login + ":HK", false)));
            Assert.True(File.Exists(Ftp + SHA1("NOTIFSERVER", false) + "/" + SHA1(login + "-SERVER", false)));
            Assert.Equal("1.1.2.0", AppSession.Sql("SELECT version FROM Infos"));
            Assert.Equal("Boulangerie Martin", AppSession.Sql("SELECT NomClient FROM Appels WHERE CallID=501"));
            Assert.Equal(login, LocalGetSetting("MINEVEL-Mobile", "Params", "login"));
        }

        [Fact]
        public void WrongOrChangedPasswordAndFirstConnectionOfflineAreRefusedAndALaterLoginWorksOfflineWithTheStoredHashAndDueReminders()
        {
            string login = AppSession.NewLogin(), appData;
            using (var first = new AppSession())
            {
                // Every session of this test shares this app data folder, so the database and the
                // stored hash from the first login carry over.
                appData = first.AppData;
                AppSession.BackOffice("params", login, "secret", "Jean Dupont", "12", "1", "100");
                AppSession.BackOffice("publish", login, "APPELS", AppSession.DataFile("<Appels><CallID>502</CallID></Appels>"));
                first.Type(login, "faux");
                first.Tap("Connexion");
                first.Alert("Identification incorrecte");
                first.LogIn(login, "ancien");
            }
            // The password was changed on the server since: online, the old one is refused.
            using (var changed = new AppSession(appData))
            {
                // The account is set again before this online attempt, and the password used by
                // the first session no longer works.
                AppSession.BackOffice("params", login, "secret", "Jean Dupont", "12", "1", "100");
                changed.Type(login, "ancien");
                changed.Tap("Connexion");
                changed.Alert("Identification incorrecte");
            }
            // Entered on the social screens since: a mileage saved empty this month, a day clocked in but not out (the page saves an untouched time as 00:00:00).
            using (var db = new SQLite.SQLiteConnection(Path.Combine(appData, "files/BonsSAV.db")))
            {
                // These rows are written directly into the database file between sessions so that
                // the next login raises the reminders.
                db.Execute("INSERT INTO SYMETIX_M2M_KILOMETRAGE (date, kilometrage, StatutSynchro) VALUES (?, '', 'A envoyer')", Day(0));
                db.Execute("INSERT INTO SYMETIX_M2M_POINTAGE (date, hDebutJournee, hDebutPause, hFinPause, hFinJournee, StatutSynchro) VALUES (?, '08:00:00', '12:00:00', '13:00:00', '00:00:00', 'A envoyer')", Day(-1));
            }

            using var again = new AppSession(appData, online: false);
            // Offline, a login never seen on this device is refused.
            again.Type(AppSession.NewLogin(), "secret");
            again.Tap("Connexion");
            Assert.Contains("première connexion", again.Alert("Connexion impossible").Message);
            // The password check is case-sensitive: Secret is refused.
            again.Type(login, "Secret");
            again.Tap("Connexion");
            again.Alert("Identification incorrecte");
            Assert.IsType<Login>(again.Page);
            AppSession.Sql("ALTER TABLE Appels RENAME TO AppelsOld"); // a step after the check fails: the waiter goes
            again.Type(login, "secret");
            again.Tap("Connexion");
            again.Alert("ERREUR");
            // After the error, the activity indicator is hidden again.
            Assert.False(again.Named<ActivityIndicator>("waiter").IsVisible);
            AppSession.Sql("ALTER TABLE AppelsOld RENAME TO Appels");
            // The login and password typed before the error are still in the fields, so tapping
            // again is enough once the table is back.
            again.Tap("Connexion");
            // Two reminders are expected: this month's empty mileage and yesterday's missing end
            // of day.
            again.Until(() => again.Page is EcranSelectionEtatsAppels && Host.PendingAlerts.Count == 2);
            string reminders = again.Alert("ATTENTION !").Message + again.Alert("ATTENTION !").Message;
            Assert.Contains("kilométrage", reminders);
            Assert.Contains("journée du " + Day(-1) + " : \r\n\r\nL'heure de fin de journée est manquante.", reminders);
        }

        [Fact]
        public void RequiredUpdateDownloadsTheApkAsksTheHostToInstallItAndCloses()
        {
            string login = AppSession.NewLogin(), apk = Path.GetTempFileName();
            File.WriteAllText(apk, "apk 9.0");
            var seen = new StringWriter();
            var stdout = Console.Out;
            try
            {
                using var app = new AppSession();
                app.Tap("Paramètres");
                app.Until(() => app.Page is LoginParametrage);
                app.Named<Picker>("pkServeur").SelectedItem = "Développement";
                Host.PressHome();
                app.Until(() => app.Page is Login);
                AppSession.BackOffice("--root", Dev, "params", login, "secret", "Jean Dupont", "12", "1", "100");
                AppSession.BackOffice("--root", Dev, "versions", "9.0.0", "9.1.0", "Nouvelle version", "--apk", apk);
                // The writer is wrapped with TextWriter.Synchronized, so writes from any thread
                // are serialized into seen.
                Console.SetOut(TextWriter.Synchronized(seen));
                app.Type(login, "secret");
                app.Tap("Connexion");
                Assert.Contains("Nouvelle version : 9.1.0", app.Alert("Mise à jour obligatoire").Message);
                app.Alert("Mise à jour en cours");
                // After the install prompt the app closes itself. The stored package must hold the
                // published content.
                app.Until(() => app.Killed);
                Assert.Equal("apk 9.0", File.ReadAllText(Path.Combine(app.AppData, "external/files/fr.zalteren.minevel.bonssav.apk")));
            }
            finally
            {
                // Restores the console and deletes the published update files, so later logins on
                // the Développement server don't find a required update.
                Console.SetOut(stdout);
                File.Delete(Dev + "updates/versions.dat");
                File.Delete(Dev + "updates/fr.zalteren.minevel.bonssav.apk");
            }
            // Checked once the session is disposed: the intent asks the host to view the package
            // through a content URI with the Android package MIME type.
            Assert.Contains("[INTENT] android.intent.action.VIEW content://MINEVELMobile.provider/external/files/fr.zalteren.minevel.bonssav.apk application/vnd.android.package-archive", seen.ToString());
        }
    }
}
