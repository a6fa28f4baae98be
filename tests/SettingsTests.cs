/*
 * Drives the settings page of the login screen through the test app session. It covers choosing
 * the server, AutoSync and log level and then a manual sync, sending the database and logs to
 * support, reinitialising the data, refusals when offline, and closing the app. The checks look at
 * the files the app leaves in the server folders and app data, and at the stored settings.
 * OpenSettings starts from the login page, and a test must call it again after anything that
 * returns the app to that page.
 */
using System.IO;
using System.Linq;
using AlteBex.View;
using Xamarin.Forms;
using Xunit;
using static SYMETIX_ClassLib.Objets;
using static Tests.LoginTests;

namespace Tests
{
    // The settings page of the login screen, and closing the app.
    public class SettingsTests
    {
        /// <summary>
        /// Waits until the settings page is current, so the taps that follow reach its buttons.
        /// </summary>
        static void OpenSettings(AppSession app, string login)
        {
            app.Type(login, "secret");
            app.Tap("Paramètres");
            app.Until(() => app.Page is LoginParametrage);
        }

        [Fact]
        public void ServerAutoSyncAndLogLevelAreTakenByTheManualSyncWhichDownloadsThenSends()
        {
            // send is the login's folder under the development root, named by the SHA1 of the
            // login followed by -SERVER; the app's sent files are expected there.
            string login = AppSession.NewLogin(), send = Dev + SHA1(login + "-SERVER", false) + "/";
            using var app = new AppSession();
            // Sets up the login's parameters on the development root before the app uses it.
            AppSession.BackOffice("--root", Dev, "params", login, "secret", "Jean Dupont", "12", "1", "100");
            OpenSettings(app, login);
            app.Named<Picker>("pkServeur").SelectedItem = "Développement";
            app.Named<XLabs.Forms.Controls.CheckBox>("AutoSync").Checked = false;
            app.Named<Entry>("eLogLevel").Text = "5";
            // Nothing published yet: the technician's folder is not on the server, nothing to download.
            app.Tap("Synchronisation manuelle");
            Assert.Equal("Synchronisation terminée.", app.Alert("Synchronisation manuelle").Message);
            // Call 601 is published for the login, so the second sync has something to download.
            AppSession.BackOffice("--root", Dev, "publish", login, "APPELS", AppSession.DataFile("<Appels><CallID>601</CallID></Appels>"));
            // The first sync ended on the login page, so the settings page is opened again.
            OpenSettings(app, login);
            app.Tap("Synchronisation manuelle");
            Assert.Equal("Synchronisation terminée.", app.Alert("Synchronisation manuelle").Message);

            Assert.IsType<Login>(app.Page);
            Assert.Equal("601", AppSession.Sql("SELECT CallID FROM Appels"));
            // The name of each sent file is the SHA1 of a tagged name built from the login and the
            // flow.
            Assert.True(File.Exists(send + SHA1("de:" + login + ":LOGSINTEGRATIONS", false)));
            Assert.True(File.Exists(send + SHA1("de:" + login + ":HK", false)));
            // The three choices made above are stored under these keys as text.
            Assert.Equal(new[] { "Développement", "False", "5" }, new[] { "Server", "AutoSync", "LogLevel" }.Select(k => LocalGetSetting("MINEVEL-Mobile", "Params", k)));
            Assert.False(SylaTor.LanveTra.EnableBackgroundSync);
            // With log level 5, the log is expected to record the start of the download step.
            Assert.Contains("ScanDownloadAndRunDataUpdate : Start", File.ReadAllText(Path.Combine(app.AppData, "files/MyApp.log")));
        }

        [Fact]
        public void DatabaseAndLogsGoToSupportAndReinitialiseSendsItsRequestDeletesTheDatabaseAndCloses()
        {
            // Unlike the test above, this login gets no parameters on the back office.
            string login = AppSession.NewLogin(), support = "/tmp/bonssav-ftp/ftp.example.backoffice/" + login + "/support/";
            using var app = new AppSession();
            OpenSettings(app, login);
            app.Tap("Envoyer la base de données au support");
            app.Alert("Confirmation de l'envoi de la base de données", "Oui");
            Assert.Contains("bien été envoyée", app.Alert("Envoi terminé").Message);
            app.Tap("Envoyer les logs au support");
            app.Alert("Confirmation de l'envoi des logs", "Oui");
            Assert.Contains("bien été envoyés", app.Alert("Envoi terminé").Message);
            // The back office reads the login's files before the support folder is listed; Single
            // also requires exactly one database file and one log file there.
            AppSession.BackOffice("read", login);
            Assert.StartsWith("SQLite format 3", File.ReadAllText(Directory.GetFiles(support, login + "_*_BonsSAV.db").Single()));
            Assert.Contains("Envoi des logs au support", File.ReadAllText(Directory.GetFiles(support, login + "_*.log").Single()));

            app.Tap("Réinitialiser les données");
            app.Alert("Confirmation de réinitialisation", "Oui");
            app.Alert("Réinitialisation");
            app.Until(() => app.Killed);
            // Reinitialising leaves a REINIT file in the login's server folder and a notification
            // named after that folder, then deletes the local database.
            Assert.True(File.Exists(Ftp + SHA1(login + "-SERVER", false) + "/" + SHA1("de:" + login + ":REINIT", false)));
            Assert.True(File.Exists(Ftp + SHA1("NOTIFSERVER", false) + "/" + SHA1(login + "-SERVER", false)));
            Assert.False(File.Exists(Path.Combine(app.AppData, "files/BonsSAV.db")));
        }

        [Fact]
        public void SendingToSupportAndSyncingAreRefusedOffline()
        {
            string login = AppSession.NewLogin();
            using var app = new AppSession(online: false);
            OpenSettings(app, login);
            app.Tap("Envoyer la base de données au support");
            app.Alert("Envoi impossible");
            app.Tap("Synchronisation manuelle");
            app.Alert("Connexion impossible");
            // Nothing was uploaded, so the login's server folder was never created.
            Assert.False(Directory.Exists(Ftp + SHA1(login + "-SERVER", false)));
        }

        [Fact]
        public void CloseAsksForConfirmationOnTheLoginAndStateScreensThenEndsTheProcess()
        {
            // The first session is disposed before the second starts; the second closes from the
            // call-state screen after logging in.
            using (var app = new AppSession())
            {
                app.Tap("Fermer l'application");
                app.Alert("Confirmation de fermeture", "Non");
                Assert.False(app.Killed);
                app.Tap("Fermer l'application");
                app.Alert("Confirmation de fermeture", "Oui");
                app.Until(() => app.Killed);
            }
            using var again = new AppSession();
            again.LogIn(AppSession.NewLogin());
            again.Tap("Fermer l'application");
            again.Alert("Confirmation de fermeture", "Oui");
            again.Until(() => again.Killed);
        }
    }
}
