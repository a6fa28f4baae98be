using System;
using System.Linq;
using AlteBex.View;
using AndroidStub;
using Xamarin.Forms;
using Xunit;
using static Tests.AppSession;
using static Tests.SyncTests;
using LT = SylaTor.LanveTra;

namespace Tests
{
    // The 10-second background timer (ValraVia, made by MainActivity) and the daily relaunch (AutoLaunch).
    public class BackgroundTests
    {
        static void Exec(string sql, params object[] args) => ((AlteBex.App)Application.Current).connexion().Execute(sql, args);

        [Fact]
        public void WithAutoSyncEachTickDownloadsSendsFillsThePointageAndChecksTheAlertsAndWithoutItNothing()
        {
            string login = AppSession.NewLogin(), day = DateTime.Today.ToString("dd/MM/yyyy");
            using var app = LoggedIn(login, autoSync: false);
            // A call started at 01:00 (as its button writes it), calls published: with AutoSync off a tick does nothing of them.
            Exec("INSERT INTO SYMETIX_M2M_LOG_ETAT_APPEL (numAppel, typeBouton, heureAppuie, idLog, StatutSynchro, dateLog) VALUES (800, 'Début d''intervention', '01:00', 1, 'A envoyer', ?)", day);
            BackOffice("publish", login, "APPELS", DataFile(Row("Appels", "CallID", 800)));
            Host.RunUntil(() => false, 11000);
            Assert.Equal("0", Sql("SELECT COUNT(*) FROM Appels"));
            Assert.Equal("A envoyer", Sql("SELECT StatutSynchro FROM SYMETIX_M2M_LOG_ETAT_APPEL"));
            Assert.Equal("0", Sql("SELECT COUNT(*) FROM SYMETIX_M2M_POINTAGE"));
            Assert.Empty(Host.PendingAlerts);

            // AutoSync set on the settings page, taken at the next login (which downloads and sends, as a manual sync).
            Host.PressHome();
            app.Until(() => app.Page is Login);
            LogInAgain(app, autoSync: true);
            Assert.Equal("Envoyé", Sql("SELECT StatutSynchro FROM SYMETIX_M2M_LOG_ETAT_APPEL"));
            BackOffice("read", login);

            BackOffice("publish", login, "APPELS", DataFile(Row("Appels", "CallID", 801, "NomClient", "Mairie")));
            Exec("INSERT INTO SYMETIX_M2M_KILOMETRAGE (date, kilometrage, StatutSynchro) VALUES (?, '4242', 'A envoyer')", day);
            // The first tick sends everything again (the full resend), the next ones what is to send.
            string read = "";
            app.Until(() => (read += BackOffice("read", login)).Contains("LOGETATAPPEL reçu") && Sql("SELECT StatutSynchro FROM SYMETIX_M2M_KILOMETRAGE") == "Envoyé", 40000);
            Assert.Equal("Mairie", Sql("SELECT NomClient FROM Appels WHERE CallID=801"));
            Assert.Contains("kilometrage=4242", read);
            Assert.Equal("01:00", Sql("SELECT hDebutInter FROM SYMETIX_M2M_POINTAGE WHERE date='" + day + "'"));
            // The day started at 01:00 with no pause: after 07:59 the alert says so.
            if (DateTime.Now.Hour >= 8)
                Assert.Contains("plus de 6 heures", app.Alert("ATTENTION !").Message);
            else
                Assert.Empty(Host.PendingAlerts);
        }

        [Fact]
        public void TheServiceRelaunchesTheAppAt7EveryDayAndTheRelaunchSyncsForTheLastUser()
        {
            string login = AppSession.NewLogin();
            using (LoggedIn(login, autoSync: true)) { }
            var (task, firstRun, period) = Java.Util.Timer.Scheduled.Last();
            var now = DateTime.Now;
            Assert.Equal(now.Date.AddDays(now.DayOfWeek == DayOfWeek.Tuesday ? 3 : now.DayOfWeek == DayOfWeek.Wednesday ? 2 : 1).AddHours(7), firstRun, TimeSpan.FromSeconds(2));
            Assert.Equal(TimeSpan.FromHours(24), period);

            NewProcess();
            BackOffice("publish", login, "APPELS", DataFile(Row("Appels", "CallID", 901, "NomClient", "Hôtel Dumas")));
            var old = Application.Current;
            task.Run();
            Assert.True(Host.RunUntil(() => Application.Current != old && ((NavigationPage)Application.Current.MainPage).CurrentPage is Login, 10000));
            Assert.Equal("true", Host.CurrentActivity.Intent.GetStringExtra("fromService"));
            Assert.True(LT.EnableBackgroundSync);
            Assert.True(Host.RunUntil(() => Sql("SELECT NomClient FROM Appels WHERE CallID=901") == "Hôtel Dumas", 25000));
            LT.EnableBackgroundSync = false;
        }
    }
}
