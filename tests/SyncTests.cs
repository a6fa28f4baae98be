/*
 * Runs downloads and sends of a logged-in session against folder roots for the main and
 * development servers and a back-office tool driven through BackOffice. Some tests publish rows
 * and trigger the scan and integration. Others seed rows as the pages would, then call SendDatas.
 * The checks look at the StatutSynchro columns, the counters on the state screen and what the back
 * office reads. The helpers build data-set rows, log in with a chosen server and AutoSync, and
 * clear LanveTra's static state so that a second start on the same app data behaves like a new
 * process.
 */
using System;
using System.IO;
using System.Linq;
using AlteBex.View;
using AlteBex.ViewModel;
using AndroidStub;
using LT = SylaTor.LanveTra;
using Xamarin.Forms;
using Xunit;
using static SYMETIX_ClassLib.Objets;
using static Tests.AppSession;

namespace Tests
{
    // Downloads, uploads and the server's answers, with the FTP and back-office stand-ins.
    public class SyncTests
    {
        /// <summary>
        /// These are the two roots the server setting chooses between: Principal for the main
        /// server and Dev for Développement.
        /// </summary>
        internal const string Principal = "/tmp/bonssav-ftp/ftp.example", Dev = "/tmp/bonssav-ftp/ftp-test.example";
        /// <summary>
        /// Statuses reads StatutSynchro from these tables in this order; Flux holds the flows the
        /// back office reports as received, seven for these eight tables.
        /// </summary>
        static readonly string[] Tables = { "BonsSAV", "SYMETIX_M2M_KILOMETRAGE", "SYMETIX_M2M_POINTAGE", "LogsIntegrations", "SYMETIX_M2M_LOG_ETAT_APPEL", "SYMETIX_M2M_CONGES", "SYMETIX_M2M_DMDREAPENT", "SYMETIX_M2M_DMDREAPLIG" };
        static readonly string[] Flux = { "BONSSAV", "KILOMETRAGE", "POINTAGE", "LOGSINTEGRATIONS", "LOGETATAPPEL", "CONGES", "DEMANDESREAPPRO" };

        /// <summary>
        /// For each table, the statuses in rowid order are joined by commas, and the tables are
        /// joined by " / ": two tables with rows A,B and C give "A,B / C". Each builds the expected
        /// text in the same shape from a function of the table name.
        /// </summary>
        static string Statuses() => string.Join(" / ", Tables.Select(t => Sql("SELECT GROUP_CONCAT(StatutSynchro) FROM (SELECT StatutSynchro FROM " + t + " ORDER BY rowid)")));
        static string Each(Func<string, string> status) => string.Join(" / ", Tables.Select(status));
        /// <summary>
        /// Counts the flows the read text reports as received; a full send gives Flux.Length.
        /// </summary>
        static int Received(string read) => Flux.Count(f => read.Contains(f + " reçu"));

        /// <summary>A data-set row: Row("Appels", "CallID", 501, "NomClient", "Mairie").</summary>
        internal static string Row(string table, params object[] kv) => "<" + table + ">" + string.Concat(kv.Chunk(2).Select(p => "<" + p[0] + ">" + p[1] + "</" + p[0] + ">")) + "</" + table + ">";

        /// <summary>Starts the app, sets the server and AutoSync on the settings page, then logs in as the user does.</summary>
        internal static AppSession LoggedIn(string login, bool autoSync = false, string server = "Principal")
        {
            var app = new AppSession();
            // The login is set up on the root that matches the chosen server before it logs in.
            BackOffice("--root", server == "Principal" ? Principal : Dev, "params", login, "secret", "Jean Dupont", "12", "1", "100");
            app.Type(login, "secret");
            LogInAgain(app, autoSync, server);
            return app;
        }

        /// <summary>From the login page: the settings page (server, AutoSync), back, Connexion, the mileage reminder of a new user.</summary>
        internal static void LogInAgain(AppSession app, bool autoSync, string server = "Principal")
        {
            app.Tap("Paramètres");
            app.Until(() => app.Page is LoginParametrage);
            app.Named<Picker>("pkServeur").SelectedItem = server;
            app.Named<XLabs.Forms.Controls.CheckBox>("AutoSync").Checked = autoSync;
            Host.PressHome();
            app.Until(() => app.Page is Login);
            app.Tap("Connexion");
            app.Until(() => app.Page is EcranSelectionEtatsAppels, 60000);
            app.Alert("ATTENTION !");
        }

        /// <summary>Rows as the pages save them, in each table that SendDatas sends (?1 call, ?2 status, ?3 day, ?4 mileage).</summary>
        static void Saved(string status, int call = 601, string km = "12345")
        {
            // Each query gets INSERT in front, so the first becomes INSERT OR REPLACE and keeps
            // one Appels row per CallID, while the others add rows. For call 601 the report Id is
            // 9601, and the LogsIntegrations id joins call and status, so another call or status
            // gives a new id.
            foreach (string q in new[] { "OR REPLACE INTO Appels (CallID, NomClient, DateIntervention) VALUES (?1, 'Boulangerie Martin', date('now'))",
                "INTO BonsSAV (Id, CallID, Observation, StatutSynchro) VALUES (9000 + ?1, ?1, 'Courroie changée', ?2)",
                "INTO SYMETIX_M2M_KILOMETRAGE (date, kilometrage, StatutSynchro) VALUES (?3, ?4, ?2)", "INTO SYMETIX_M2M_POINTAGE (date, hDebutJournee, StatutSynchro) VALUES (?3, '07:30:00', ?2)",
                "INTO LogsIntegrations (id, objecttype, objectkey, Operation, StatutSynchro) VALUES (?1 || ?2, 'Appels', ?1, 'IMPORT', ?2)",
                "INTO SYMETIX_M2M_LOG_ETAT_APPEL (numAppel, typeBouton, heureAppuie, idLog, StatutSynchro, dateLog) VALUES (?1, 'Début d''intervention', '08:00', ?1, ?2, ?3)",
                "INTO SYMETIX_M2M_CONGES (idDemande, typeConge, StatutSynchro) VALUES (?1, 'CP', ?2)", "INTO SYMETIX_M2M_DMDREAPENT (idDemande, QuantiteArticles, StatutSynchro) VALUES (?1, 2, ?2)",
                "INTO SYMETIX_M2M_DMDREAPLIG (idDemande, idDemandeArticle, ReferenceArticle, Quantite, StatutSynchro) VALUES (?1, 1, 'R1', '2', ?2)" })
                ((AlteBex.App)Application.Current).connexion().Execute("INSERT " + q, call, status, DateTime.Today.ToString("dd/MM/yyyy"), km);
        }

        [Fact]
        public void DataPublishedByTheBackOfficeIsIntegratedAnsweredAndLoggedAndShowsInTheLists()
        {
            // all is the checklist file published for every login under the development root; it
            // is deleted in finally so it does not reach other tests.
            string login = AppSession.NewLogin(), all = Path.Combine(Dev, SHA1("SERVER-tous", false), SHA1("pour:tous:CHECKLISTPARAMS", false) + ".x");
            string Call(int id, string client) => Row("Appels", "CallID", id, "NomClient", client, "DateIntervention", DateTime.Today.ToString("yyyy-MM-dd") + "T09:00:00");
            void Publish(string type, string rows) => BackOffice("--root", Dev, "publish", login, type, DataFile(rows));
            try
            {
                Publish("CHECKLISTPARAMS", Row("SYMETIX_M2M_CHKLSTCOL", "Name", "Fait") + Row("SYMETIX_M2M_CHKLSTLIG", "Name", "Courroie"));
                Publish("APPELS", Call(501, "Boulangerie Martin") + Call(502, "Garage Petit"));
                Publish("ARTICLES", Row("Machines", "NoSerie", "SN1", "Nom", "Four") + Row("Articles", "Reference", "R1", "Designation", "Joint", "StockVeh", 3));
                Publish("CONGES", Row("SYMETIX_M2M_CONGES", "idDemande", 7, "typeConge", "CP", "StatutConge", "Acceptée"));
                // Request 8 is served in part, request 9 in full.
                Publish("DEMANDESREAPPRO", Row("SYMETIX_M2M_DMDREAPENT", "idDemande", 8, "statutDemande", "En cours") + Row("SYMETIX_M2M_DMDREAPENT", "idDemande", 9, "statutDemande", "En cours")
                    + string.Concat(new[] { (8, 1, 0), (8, 2, 1), (9, 3, 0) }.Select(l => Row("SYMETIX_M2M_DMDREAPLIG", "idDemande", l.Item1, "idDemandeArticle", l.Item2, "qteRestante", l.Item3))));
                Publish("RESTORE", Call(503, "Hôtel Dumas"));

                using var app = LoggedIn(login, server: "Développement");
                // Logging in runs the download, and no published type may have failed to
                // integrate.
                Assert.DoesNotContain("Echec de mise à jour", File.ReadAllText(LT.LogFile));
                var states = (VM_EcranSelectionEtatsAppels)app.Page.BindingContext;
                // The three calls from APPELS and RESTORE are waiting to be handled, and none is
                // archived.
                Assert.Equal("A Traiter  (3) Archives  (0)", states.tATraiter + " " + states.tArchives);
                Assert.Equal("SN1 Four R1 Joint 3", Sql("SELECT NoSerie||' '||Nom||' '||Reference||' '||Designation||' '||StockVeh FROM Machines, Articles"));
                Assert.Equal("CP Acceptée", Sql("SELECT typeConge||' '||StatutConge FROM SYMETIX_M2M_CONGES WHERE idDemande=7"));
                // Request 8 keeps a line with one item left, so it stays En cours; every line of
                // request 9 is at zero, so 9 is Traitée.
                Assert.Equal("8 En cours,9 Traitée", Sql("SELECT GROUP_CONCAT(idDemande||' '||statutDemande) FROM (SELECT * FROM SYMETIX_M2M_DMDREAPENT ORDER BY idDemande)"));
                Assert.Equal("Fait Courroie", Sql("SELECT c.Name||' '||l.Name FROM SYMETIX_M2M_CHKLSTCOL c, SYMETIX_M2M_CHKLSTLIG l"));
                Assert.Equal("Appels 501,Appels 502,Appels 503", Sql("SELECT GROUP_CONCAT(objecttype||' '||objectkey) FROM (SELECT * FROM LogsIntegrations WHERE Operation='IMPORT' ORDER BY objecttype, objectkey)"));
                string read = BackOffice("--root", Dev, "read", login);
                // The back office sees a LASTSYNC answer for each published type.
                Assert.All(new[] { "APPELS", "ARTICLES", "CONGES", "DEMANDESREAPPRO", "RESTORE", "CHECKLISTPARAMS" }, t => Assert.Contains(t + ":LASTSYNC reçu : ", read));

                // A later APPELS updates by key, adds, and deletes the calls without report (logged as DELETE): 503 has one.
                Sql("INSERT INTO BonsSAV (Id, CallID, StatutSynchro) VALUES (9001, 503, 'Ok')");
                Publish("APPELS", Call(501, "Boulangerie Martin et Fils") + Call(504, "Mairie") + Row("AppelsASupprimer", "CallID", 502) + Row("AppelsASupprimer", "CallID", 503));
                LT.ScanDownloadAndRunDataUpdate();
                Assert.Equal("", LT.LastErrorMessage ?? "");
                Assert.Equal("501 Boulangerie Martin et Fils,503 Hôtel Dumas,504 Mairie", Sql("SELECT GROUP_CONCAT(CallID||' '||NomClient) FROM (SELECT * FROM Appels ORDER BY CallID)"));
                // Only call 502 is logged as deleted; 501 is renamed and 504 is added.
                Assert.Equal("502", Sql("SELECT GROUP_CONCAT(objectkey) FROM LogsIntegrations WHERE Operation='DELETE'"));
            }
            finally
            {
                File.Delete(all);
            }
        }

        [Fact]
        public void SavedRowsAreSentPackedToTheBackOfficeAndAResendSendsSentAndErrorRowsUnchanged()
        {
            // send is the login's upload folder under the main root.
            string login = AppSession.NewLogin(), send = Path.Combine(Principal, SHA1(login + "-SERVER", false));
            using var app = LoggedIn(login);
            Saved("A envoyer");
            // A second set of rows, for call 602, is already in error and carries mileage 999.
            Saved("ERREUR : refusé", 602, "999");
            // A report saved while the reports are on their way stays to be sent.
            using (new OnLog("SendDatas_BonsSAV : envoi de la notification", () => ((AlteBex.App)Application.Current).connexion().Execute("INSERT INTO BonsSAV (Id, CallID, StatutSynchro) VALUES (9700, 601, 'A envoyer')")))
                LT.SendDatas();
            // Each table's 601 row is expected to become Envoyé while its error row stays
            // unchanged; BonsSAV also keeps row 9700, inserted during the send, as A envoyer.
            string sent = Each(t => t == "BonsSAV" ? "Envoyé,ERREUR : refusé,A envoyer" : "Envoyé,ERREUR : refusé");
            Assert.Equal(sent, Statuses());
            Assert.All(Flux, f => Assert.True(File.Exists(Path.Combine(send, SHA1("de:" + login + ":" + f + ":XSD", false)))));
            string read = BackOffice("read", login);
            Assert.Contains("NOTIF reçue", read);
            Assert.Equal(Flux.Length, Received(read));
            // Row 9601 is packed with the status it had before the send, and the error row's
            // mileage is not sent.
            Assert.Contains("Id=9601 ; CallID=601 ; Observation=Courroie changée ; StatutSynchro=A envoyer", read);
            Assert.DoesNotContain("kilometrage=999", read);

            // The resend sends every row again with its current status, Envoyé and error rows
            // alike, and changes no status.
            LT.SendDatas(null, true);
            Assert.Equal(sent, Statuses());
            read = BackOffice("read", login);
            Assert.Equal(Flux.Length, Received(read));
            Assert.Contains("kilometrage=12345 ; StatutSynchro=Envoyé", read);
            Assert.Contains("kilometrage=999 ; StatutSynchro=ERREUR : refusé", read);
        }

        [Fact]
        public void AnswersMarkTheRowsAndRefreshTheListsNackSendsAgainAndSupportRequestsUploadTheLogAndTheDatabase()
        {
            string login = AppSession.NewLogin();
            using var app = LoggedIn(login);
            var states = (VM_EcranSelectionEtatsAppels)app.Page.BindingContext;
            Saved("A envoyer");
            LT.SendDatas();
            // The error answer marks every table's row except the request lines, which stay
            // Envoyé, and the state screen counts one call in error.
            BackOffice("ack", login, "ERREUR : machine inconnue");
            LT.ScanDownloadAndRunDataUpdate();
            Assert.Equal(Each(t => t == "SYMETIX_M2M_DMDREAPLIG" ? "Envoyé" : "ERREUR : machine inconnue"), Statuses());
            Assert.Equal("En erreur  (1)", states.tenErreur);

            // After a resend and an Ok answer, the error count drops to zero and the call moves to
            // the archives.
            LT.SendDatas(null, true);
            BackOffice("ack", login, "Ok");
            LT.ScanDownloadAndRunDataUpdate();
            Assert.Equal(Each(t => t == "SYMETIX_M2M_DMDREAPLIG" ? "Envoyé" : "Ok"), Statuses());
            Assert.Equal("En erreur  (0) Archives  (1)", states.tenErreur + " " + states.tArchives);

            // NACK sends what is left to send; SNDLOGS and SNDDB upload the log and the database to /support.
            Saved("A envoyer", 602);
            // The three requests are queued on the back office, and one scan handles all of them.
            Array.ForEach(new[] { "nack", "sndlogs", "snddb" }, t => BackOffice(t, login));
            LT.ScanDownloadAndRunDataUpdate();
            Assert.DoesNotContain("A envoyer", Statuses());
            string read = BackOffice("read", login);
            Assert.Equal(Flux.Length, Received(read));
            Assert.Matches("support : " + login + "_[0-9_]+\\.log\\.gz", read);
            Assert.Matches("support : " + login + "_[0-9_]+_BonsSAV\\.db\\.gz", read);
            // The folder the requests came from is expected to be empty afterwards.
            Assert.Empty(Directory.GetFiles(Path.Combine(Principal, SHA1("SERVER-" + login, false))));
        }

        [Fact]
        public void FilesPackedWithTheHardwareKeyFailUntilTheHkAckThenDataGoesBothWaysWithThatKey()
        {
            string login = AppSession.NewLogin(), call = Row("Appels", "CallID", 701, "NomClient", "Mairie");
            using var app = LoggedIn(login);
            // The APPELS file is published with the hardware key before the hkack answer, so it
            // must fail to integrate and add no call.
            BackOffice("publish", login, "APPELS", DataFile(call), "--hk");
            LT.ScanDownloadAndRunDataUpdate();
            Assert.StartsWith("Echec de mise à jour APPELS : ", ((AlteBex.App)Application.Current).ilb.getLastErrorMessage());
            Assert.Equal("0", Sql("SELECT COUNT(*) FROM Appels"));

            BackOffice("hkack", login);
            // The error text is cleared so the check below sees only errors from the next scans;
            // the first scan takes in the acknowledgement and the second takes the republished
            // file.
            LT.LastErrorMessage = "";
            LT.ScanDownloadAndRunDataUpdate();
            BackOffice("publish", login, "APPELS", DataFile(call), "--hk");
            LT.ScanDownloadAndRunDataUpdate();
            Assert.Equal("", LT.LastErrorMessage);
            Assert.Equal("Mairie", Sql("SELECT NomClient FROM Appels WHERE CallID=701"));
            LT.SendDatas();
            // Data sent after the acknowledgement is packed with the hardware key too.
            Assert.Contains("LOGSINTEGRATIONS reçu (clé HK) :", BackOffice("read", login));
        }

        /// <summary>Runs the action on the app's thread when the app logs a line that holds the text, as the user's hand would act at that moment.</summary>
        sealed class OnLog : TextWriter
        {
            /// <summary>
            /// This is the writer in place before this one; it is kept to forward every line and is
            /// put back on Dispose.
            /// </summary>
            readonly TextWriter console = Console.Out;
            readonly string text;
            readonly Action action;
            /// <summary>
            /// The constructor installs the object as Console.Out, so it must be disposed to
            /// restore the previous writer.
            /// </summary>
            public OnLog(string text, Action action) { (this.text, this.action) = (text, action); Console.SetOut(this); }
            public override System.Text.Encoding Encoding => console.Encoding;
            /// <summary>
            /// Each line is forwarded first, then the action runs synchronously on the writing
            /// thread, once for every line that contains the text.
            /// </summary>
            public override void WriteLine(string line) { console.WriteLine(line); if (line.Contains(text)) action(); }
            protected override void Dispose(bool disposing) => Console.SetOut(console);
        }

        /// <summary>Clears what the process keeps between two starts of the app, as a new process of it would.</summary>
        internal static void NewProcess()
        {
            // Each name must match a non-public static field of LanveTra; for any other name
            // GetField returns null and SetValue then throws.
            foreach (string f in new[] { "cnSQL", "B1MLogin", "FTPDirGet", "FTPDirSend", "NomFicNotif" })
                typeof(LT).GetField(f, System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static).SetValue(null, null);
        }

        [Fact]
        public void ACorruptDatabaseAtStartIsReportedWithTheLogAndTheDatabaseAndIsReinitialisedFromTheLoginPage()
        {
            string login = AppSession.NewLogin(), appData;
            using (var first = LoggedIn(login))
                appData = first.AppData;
            BackOffice("read", login);
            // The database is overwritten with 20000 random bytes while no session is open.
            File.WriteAllBytes(Path.Combine(appData, "files", "BonsSAV.db"), System.Security.Cryptography.RandomNumberGenerator.GetBytes(20000));
            // Without this reset, the static state of the first session would carry into the next
            // start.
            NewProcess();
            using (var again = new AppSession(appData))
            {
                // The corrupt database is reported at start; the back office then reads a
                // CORRUPTED flow, its notification, and the log and database uploaded to support
                // under a CORRUPTED name.
                again.Alert("Vérification de la base");
                string read = BackOffice("read", login);
                Assert.Contains("CORRUPTED reçu", read);
                Assert.Contains("NOTIF reçue", read);
                Assert.Matches("support : " + login + "_CORRUPTED_[0-9_]+\\.log\\.gz", read);
                Assert.Matches("support : " + login + "_CORRUPTED_[0-9_]+_BonsSAV\\.db\\.gz", read);

                // The login page lets the user reinitialise the data, as the alert asks.
                again.Type(login, "secret");
                again.Tap("Paramètres");
                again.Until(() => again.Page is LoginParametrage);
                again.Tap("Réinitialiser les données");
                again.Alert("Confirmation de réinitialisation", "Oui");
                again.Alert("Réinitialisation");
                again.Until(() => again.Killed);
            }
            // After reinitialising, a clean start raises no alert and the call table is empty.
            NewProcess();
            using var clean = new AppSession(appData);
            Assert.Empty(Host.PendingAlerts);
            Assert.Equal("0", Sql("SELECT COUNT(*) FROM Appels"));
        }
    }
}
