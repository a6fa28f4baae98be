/*
 * Runs two starts of the app on the same app data. The first start turns AutoSync off and fails a
 * login. The second checks that the typed login and the AutoSync choice came back, and that the
 * first start wrote its log and created the database with its intervention statuses.
 */
using System.IO;
using AlteBex.View;
using Xunit;

namespace Tests
{
    // The start, as the Android host runs it.
    public class StartTests
    {
        [Fact]
        public void StartShowsLoginWithTheLoginAndAutoSyncOfTheLastRunAndWritesLogAndDatabase()
        {
            string login = AppSession.NewLogin(), appData;
            using (var first = new AppSession())
            {
                appData = first.AppData;
                first.Tap("Paramètres");
                first.Until(() => first.Page is LoginParametrage);
                first.Named<XLabs.Forms.Controls.CheckBox>("AutoSync").Checked = false;
                AndroidStub.Host.PressHome();
                first.Until(() => first.Page is Login);
                // The typed login is expected back at the next start even though this attempt
                // fails.
                first.Type(login, "faux");
                first.Tap("Connexion");
                first.Alert("Echec d'authentification");
            }

            using var again = new AppSession(appData);
            Assert.Equal(login, again.Named<Xamarin.Forms.Entry>("login").Text);
            Assert.False(((AlteBex.ViewModel.VM_Login)again.Page.BindingContext).AutoSync);
            string files = Path.Combine(appData, "files");
            Assert.Contains("Starting", File.ReadAllText(Path.Combine(files, "MyApp.log")));
            using var db = new SQLite.SQLiteConnection(Path.Combine(files, "BonsSAV.db"));
            Assert.Equal("0,1,2,3,4,5", db.ExecuteScalar<string>("SELECT GROUP_CONCAT(id) FROM StatutsIntervention"));
        }
    }
}
