using System;
using System.IO;
using System.Linq;
using System.Reflection;
using AndroidStub;
using Xamarin.Forms;
using Xunit;

namespace Tests
{
    // Starts the app as stubs/AndroidHost does (launcher activity on the Android stand-in), each session in its
    // own app-data folder, and plays the user: pages, entries, buttons, alerts. Needs the FTP stand-in running.
    public sealed class AppSession : IDisposable
    {
        public readonly string AppData;
        public bool Killed;

        /// <summary>Starts the app; appData: the folder of an earlier run, to start it again.</summary>
        public AppSession(string appData = null, bool online = true)
        {
            FtpServer.Start();
            var previous = Application.Current; // the previous run's app, which may still show its login page
            AppData = appData ?? Directory.CreateDirectory(Path.Combine(TempBase, "app" + Guid.NewGuid().ToString("N"))).FullName;
            Host.Install(AppData);
            Host.Online = online;
            Host.OnKillProcess = () => Killed = true;
            var context = Android.App.Application.Context;
            context.StartActivity(context.PackageManager.GetLaunchIntentForPackage(context.PackageName));
            Until(() => Application.Current != previous && Page is AlteBex.View.Login);
            Host.RunPending(); // the login page on screen before the user touches it
        }

        // The machine's temp folder, read before an app points TMPDIR at its own cache.
        static readonly string TempBase = Path.GetTempPath();

        public static string NewLogin() => "tech" + Guid.NewGuid().ToString("N").Substring(0, 8);

        public Page Page => (Application.Current?.MainPage as NavigationPage)?.CurrentPage;

        public T Named<T>(string name) where T : Element => Page.FindByName<T>(name);

        public void Until(Func<bool> done, int timeoutMs = 30000)
        {
            Assert.True(Host.RunUntil(done, timeoutMs), "timed out; alerts: " + string.Join(" / ", Host.PendingAlerts));
        }

        /// <summary>Waits for an alert whose title holds the text, checks it and answers it.</summary>
        public PendingAlert Alert(string title, string answer = null, int timeoutMs = 60000)
        {
            Until(() => Host.PendingAlerts.Any(a => a.Title.Contains(title)), timeoutMs);
            var alert = Host.PendingAlerts.Last();
            Assert.Contains(title, alert.Title);
            Assert.True(answer == null ? Host.Answer(true) : Host.Answer(answer));
            Host.RunPending(); // what awaited the answer goes on
            return alert;
        }

        /// <summary>Taps the visible button or the toolbar item of the current page with this text, on the main
        /// thread as a finger does (what the tap awaits goes on there, not on the test's thread).</summary>
        public void Tap(string text)
        {
            var button = Page.LogicalChildren.SelectMany(Descendants).OfType<Button>().FirstOrDefault(b => b.Text == text && b.IsVisible);
            if (button != null) Host.Post(((IButtonController)button).SendClicked);
            else Host.Post(((IMenuItemController)Page.ToolbarItems.First(t => t.Text == text)).Activate);
            Host.RunPending();
        }

        static System.Collections.Generic.IEnumerable<Element> Descendants(Element e) =>
            new[] { e }.Concat(e.LogicalChildren.SelectMany(Descendants));

        /// <summary>Runs the back-office stand-in with these arguments, as its command line does, and returns what it prints.</summary>
        public static string BackOffice(params string[] args)
        {
            var (stdout, output) = (Console.Out, new StringWriter());
            Console.SetOut(output);
            try { Assembly.Load("BackOffice").EntryPoint.Invoke(null, new object[] { args }); }
            finally { Console.SetOut(stdout); }
            return output.ToString();
        }

        /// <summary>
        /// Logs in as the user would (the back office has published the user's params first), up to the state
        /// screen; the mileage and pointage reminders are answered.
        /// </summary>
        public void LogIn(string login, string password = "secret")
        {
            BackOffice("params", login, password, "Jean Dupont", "12", "1", "100");
            Type(login, password);
            Tap("Connexion");
            Until(() => Page is AlteBex.View.EcranSelectionEtatsAppels, 60000);
            Host.RunPending();
            while (Host.PendingAlerts.Any(a => a.Title == "ATTENTION !"))
                Host.Answer(true);
        }

        public void Dispose()
        {
            SylaTor.LanveTra.EnableBackgroundSync = false;
            Host.RunPending();
        }

        /// <summary>Types the login and the password on the login page.</summary>
        public void Type(string login, string password)
        {
            Named<Entry>("login").Text = login;
            Named<Entry>("password").Text = password;
        }

        /// <summary>A data-set file as the back office gets it from its ERP.</summary>
        public static string DataFile(string rows)
        {
            string f = Path.Combine(TempBase, "data" + Guid.NewGuid().ToString("N") + ".xml");
            File.WriteAllText(f, "<NewDataSet>" + rows + "</NewDataSet>");
            return f;
        }

        /// <summary>The first value the query gives in the running app's database ("" for no row).</summary>
        public static string Sql(string query) => ((AlteBex.App)Application.Current).ilb.GetSelect(query);
    }

    static class FtpServer
    {
        static bool started;

        public static void Start([System.Runtime.CompilerServices.CallerFilePath] string source = "")
        {
            if (started) return;
            var p = System.Diagnostics.Process.Start("bash", Path.Combine(Path.GetDirectoryName(source), "../stubs/ftp/start-ftp.sh"));
            p.WaitForExit();
            Assert.Equal(0, p.ExitCode);
            started = true;
        }
    }
}
