// Stand-in for the Android device and OS (not rebuilt here): the installed app's folders, the main-thread
// looper, the activity/service lifecycle, the dialogs on screen and the process. Used by the Android types of
// this stub, by stubs/AndroidHost and by the tests.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Xml.Linq;

namespace AndroidStub
{
    public class PendingAlert
    {
        public string Title { get; internal set; }
        public string Message { get; internal set; }
        public string[] Buttons { get; internal set; }
        internal Action<int> OnAnswer;
        public override string ToString() => Title + " : " + Message + " [" + string.Join(" | ", Buttons) + "]";
    }

    public static class Host
    {
        static readonly string UserHome = Environment.GetEnvironmentVariable("HOME") ?? "";
        internal static readonly XNamespace AndroidNs = "http://schemas.android.com/apk/res/android";
        static BlockingCollection<Action> queue = new BlockingCollection<Action>();
        static readonly List<PendingAlert> alerts = new List<PendingAlert>();
        static readonly Dictionary<Type, Android.App.Service> services = new Dictionary<Type, Android.App.Service>();
        static int mainThreadId = -1, startIds;

        public static string AppDataDir { get; private set; }
        public static string FilesDir => Path.Combine(AppDataDir, "files");
        public static string CacheDir => Path.Combine(AppDataDir, "cache");
        public static string ExternalFilesDir => Path.Combine(AppDataDir, "external", "files");
        internal static XElement Manifest { get; private set; }
        internal static Android.App.Application AppContext { get; private set; }
        public static Android.App.Activity CurrentActivity { get; private set; }
        /// <summary>Network state of the device (false = airplane mode); ANDROID_OFFLINE=1 starts offline.</summary>
        public static bool Online { get; set; } = Environment.GetEnvironmentVariable("ANDROID_OFFLINE") != "1";
        /// <summary>What Process.KillProcess of the own pid does: ends the process.</summary>
        public static Action OnKillProcess = () => Environment.Exit(0);

        /// <summary>Installs the app: lays out its folder (argument, ANDROID_APP_DATA or ~/.android-stub/package),
        /// copies the manifest there, points HOME/Documents at files/ and TMPDIR at cache/ as Android does,
        /// and makes the calling thread the main thread.</summary>
        public static void Install(string appDataDir = null)
        {
            var apkManifest = Path.Combine(System.AppContext.BaseDirectory, "AndroidManifest.xml");
            var package = (string)XDocument.Load(apkManifest).Root.Attribute("package");
            AppDataDir = Path.GetFullPath(appDataDir ?? Environment.GetEnvironmentVariable("ANDROID_APP_DATA") ?? Path.Combine(UserHome, ".android-stub", package));
            foreach (var d in new[] { FilesDir, CacheDir, ExternalFilesDir }) Directory.CreateDirectory(d);
            File.Copy(apkManifest, Path.Combine(AppDataDir, "AndroidManifest.xml"), true);
            Manifest = XDocument.Load(Path.Combine(AppDataDir, "AndroidManifest.xml")).Root;
            Environment.SetEnvironmentVariable("HOME", FilesDir);
            Environment.SetEnvironmentVariable("XDG_DOCUMENTS_DIR", FilesDir);
            Environment.SetEnvironmentVariable("TMPDIR", CacheDir + "/");
            // The device's locale (ANDROID_LOCALE, default fr-FR as the technicians' devices).
            System.Globalization.CultureInfo.DefaultThreadCurrentCulture = System.Globalization.CultureInfo.CurrentCulture =
                new System.Globalization.CultureInfo(Environment.GetEnvironmentVariable("ANDROID_LOCALE") ?? "fr-FR");
            queue = new BlockingCollection<Action>();
            lock (alerts) alerts.Clear();
            services.Clear();
            CurrentActivity = null;
            AppContext = new Android.App.Application();
            mainThreadId = Thread.CurrentThread.ManagedThreadId;
        }

        internal static void EnsureInstalled() { if (AppDataDir == null) Install(); }

        // ---- main-thread looper ----
        public static bool IsMainThread => Thread.CurrentThread.ManagedThreadId == mainThreadId;
        public static void Post(Action action) => queue.Add(action);

        static void RunOne(Action action)
        {
            mainThreadId = Thread.CurrentThread.ManagedThreadId;
            var previous = SynchronizationContext.Current;
            SynchronizationContext.SetSynchronizationContext(LooperContext.Instance);
            try { action(); }
            finally { SynchronizationContext.SetSynchronizationContext(previous); }
        }

        /// <summary>Runs the posted work on the calling thread until the process ends (the host's main loop).
        /// An exception escaping posted work goes to AndroidEnvironment.UnhandledExceptionRaiser, as on a device.</summary>
        public static void Run()
        {
            foreach (var action in queue.GetConsumingEnumerable())
            {
                try { RunOne(action); }
                catch (Exception ex) when (Android.Runtime.AndroidEnvironment.Raise(ex)) { }
            }
        }

        /// <summary>Runs the work already posted (and what it posts) until the queue is empty.</summary>
        public static int RunPending()
        {
            int n = 0;
            while (queue.TryTake(out var action)) { RunOne(action); n++; }
            return n;
        }

        /// <summary>Runs posted work as it comes until done() or the timeout.</summary>
        public static bool RunUntil(Func<bool> done, int timeoutMs = 10000)
        {
            var sw = Stopwatch.StartNew();
            while (!done())
            {
                long left = timeoutMs - sw.ElapsedMilliseconds;
                if (left <= 0) return false;
                if (queue.TryTake(out var action, (int)Math.Min(left, 50))) RunOne(action);
            }
            return true;
        }

        sealed class LooperContext : SynchronizationContext
        {
            internal static readonly LooperContext Instance = new LooperContext();
            public override void Post(SendOrPostCallback d, object state) => Host.Post(() => d(state));
            public override void Send(SendOrPostCallback d, object state)
            {
                if (IsMainThread) { d(state); return; }
                using var done = new ManualResetEventSlim();
                Host.Post(() => { try { d(state); } finally { done.Set(); } });
                done.Wait();
            }
            public override SynchronizationContext CreateCopy() => this;
        }

        // ---- dialogs on screen ----
        public static IReadOnlyList<PendingAlert> PendingAlerts { get { lock (alerts) return alerts.ToArray(); } }

        internal static void ShowAlert(PendingAlert alert)
        {
            lock (alerts) alerts.Add(alert);
            Console.WriteLine("[ALERT] " + alert);
        }

        internal static void Dismiss(PendingAlert alert) { lock (alerts) alerts.Remove(alert); }

        /// <summary>Answers the dialog on top (the last shown) with a button text or its 1-based number.</summary>
        public static bool Answer(string button)
        {
            PendingAlert alert;
            lock (alerts) alert = alerts.LastOrDefault();
            if (alert == null) return false;
            if (alert.Buttons.Length == 0) { Dismiss(alert); Console.WriteLine("[ANSWER] (dismissed)"); return true; }
            int i = Array.FindIndex(alert.Buttons, b => string.Equals(b, button?.Trim(), StringComparison.OrdinalIgnoreCase));
            if (i < 0 && int.TryParse(button, out int n) && n >= 1 && n <= alert.Buttons.Length) i = n - 1;
            if (i < 0) return false;
            Dismiss(alert);
            Console.WriteLine("[ANSWER] " + alert.Buttons[i]);
            alert.OnAnswer(i);
            return true;
        }

        /// <summary>Answers the dialog on top: true = its first button (accept), false = its last (cancel).</summary>
        public static bool Answer(bool accept)
        {
            PendingAlert alert;
            lock (alerts) alert = alerts.LastOrDefault();
            return alert != null && Answer(alert.Buttons.Length == 0 ? "" : alert.Buttons[accept ? 0 : alert.Buttons.Length - 1]);
        }

        /// <summary>The toolbar back (home) button of the current activity.</summary>
        public static bool PressHome() => CurrentActivity?.OnOptionsItemSelected(new MenuItem(Android.Resource.Id.Home)) ?? false;

        sealed class MenuItem : Android.Views.IMenuItem
        {
            public MenuItem(int id) { ItemId = id; }
            public int ItemId { get; }
        }

        // ---- activities, services, intents ----
        internal static void StartActivity(Android.Content.Intent intent)
        {
            if (intent.Component == null)
            {
                Console.WriteLine("[INTENT] " + intent.Action + " " + intent.Data + " " + intent.MimeType);
                return;
            }
            Post(() =>
            {
                var activity = (Android.App.Activity)Activator.CreateInstance(intent.Component);
                activity.Intent = intent;
                CurrentActivity = activity;
                activity.Launch();
            });
        }

        internal static void StartService(Android.Content.Intent intent)
        {
            Post(() =>
            {
                if (!services.TryGetValue(intent.Component, out var service))
                {
                    service = (Android.App.Service)Activator.CreateInstance(intent.Component);
                    services[intent.Component] = service;
                    service.OnCreate();
                }
                service.OnStartCommand(intent, 0, ++startIds);
            });
        }

        /// <summary>The activity class marked [Activity(MainLauncher = true)] in the app's assemblies.</summary>
        internal static Type FindLauncherActivity()
        {
            foreach (var dll in Directory.GetFiles(System.AppContext.BaseDirectory, "*.dll"))
            {
                try
                {
                    var name = AssemblyName.GetAssemblyName(dll);
                    if (!AppDomain.CurrentDomain.GetAssemblies().Any(a => a.GetName().Name == name.Name)) Assembly.Load(name);
                }
                catch (Exception) { }
            }
            return AppDomain.CurrentDomain.GetAssemblies()
                .Where(a => a.GetReferencedAssemblies().Any(r => r.Name == "Mono.Android"))
                .SelectMany(a => a.GetTypes())
                .FirstOrDefault(t => t.GetCustomAttribute<Android.App.ActivityAttribute>()?.MainLauncher == true);
        }
    }
}
