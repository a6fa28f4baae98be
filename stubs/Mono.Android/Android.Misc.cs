// Stand-in for Mono.Android's Android.OS, Android.Util, Android.Runtime, Android.Views, Android.Widget, Android.Net,
// Android.Provider, Java.Lang, Java.IO, Java.Util and AndroidX.Core.Content (the Android OS side, not rebuilt here):
// only what the app's files call, doing the device's work on this machine.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Android
{
    public class Resource
    {
        public class Id
        {
            public const int Home = 16908332;
        }
    }
}

namespace Android.OS
{
    public class Bundle : Java.Lang.Object { }

    public interface IBinder { }

    public static class Process
    {
        public static int MyPid() => Environment.ProcessId;

        /// <summary>An app may only kill its own process: that ends it (AndroidStub.Host.OnKillProcess).</summary>
        public static void KillProcess(int pid)
        {
            if (pid != MyPid()) return;
            Console.WriteLine("[PROCESS] killed");
            AndroidStub.Host.OnKillProcess();
        }
    }

    public static class Build
    {
        public static class VERSION
        {
            public static string Release => Environment.OSVersion.Version.ToString();
        }
    }
}

namespace Android.Util
{
    public static class Log
    {
        public static int Info(string tag, string msg)
        {
            Console.WriteLine("I/" + tag + ": " + msg);
            return 0;
        }
    }
}

namespace Android.Runtime
{
    public class RaiseThrowableEventArgs : EventArgs
    {
        public RaiseThrowableEventArgs(Exception e) { Exception = e; }
        public Exception Exception { get; }
        public bool Handled { get; set; }
    }

    public static class AndroidEnvironment
    {
        public static event EventHandler<RaiseThrowableEventArgs> UnhandledExceptionRaiser;

        /// <summary>An exception escaping main-thread work: true when a handler took it.</summary>
        internal static bool Raise(Exception ex)
        {
            var args = new RaiseThrowableEventArgs(ex);
            UnhandledExceptionRaiser?.Invoke(null, args);
            return args.Handled;
        }
    }

    public static class ResourceIdManager
    {
        public static void UpdateIdValues() { }
    }
}

namespace Android.Views
{
    public interface IMenuItem
    {
        int ItemId { get; }
    }
}

namespace Android.Widget
{
    public class Button : Java.Lang.Object
    {
        public event EventHandler Click;

        internal bool PerformClick()
        {
            if (Click == null) return false;
            Click(this, EventArgs.Empty);
            return true;
        }
    }
}

namespace Android.Net
{
    public class Uri : Java.Lang.Object
    {
        readonly string text;
        internal Uri(string text) { this.text = text; }
        public override string ToString() => text;
    }

    public class NetworkInfo : Java.Lang.Object
    {
        public bool IsConnected => true;
    }

    public class ConnectivityManager : Java.Lang.Object
    {
        /// <summary>null when the device is offline (AndroidStub.Host.Online false).</summary>
        public NetworkInfo ActiveNetworkInfo => AndroidStub.Host.Online ? new NetworkInfo() : null;
    }
}

namespace Android.Provider
{
    public static class Settings
    {
        public static class Secure
        {
            public const string AndroidId = "android_id";

            /// <summary>android_id: 16 hex digits fixed for this machine (from /etc/machine-id).</summary>
            public static string GetString(Android.Content.ContentResolver resolver, string name)
            {
                if (name != AndroidId) return null;
                string id = File.Exists("/etc/machine-id") ? File.ReadAllText("/etc/machine-id").Trim() : "";
                return (id.Length >= 16 ? id : Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(Environment.MachineName)))).Substring(0, 16).ToLowerInvariant();
            }
        }
    }
}

namespace Java.Lang
{
    public class Object { }
}

namespace Java.IO
{
    public class File : Java.Lang.Object
    {
        public File(string pathname) { AbsolutePath = System.IO.Path.GetFullPath(pathname); }
        public string AbsolutePath { get; }
        public override string ToString() => AbsolutePath;
    }
}

namespace Java.Util
{
    public abstract class TimerTask : Java.Lang.Object
    {
        public abstract void Run();
    }

    /// <summary>Runs its tasks on real timers (thread-pool threads).</summary>
    public class Timer : Java.Lang.Object
    {
        readonly List<System.Threading.Timer> timers = new List<System.Threading.Timer>();
        /// <summary>Every task scheduled on the device, with its first run and its period (as the device's alarm list shows them).</summary>
        public static readonly List<(TimerTask Task, DateTime FirstRun, TimeSpan Period)> Scheduled = new List<(TimerTask, DateTime, TimeSpan)>();

        public void ScheduleAtFixedRate(TimerTask task, long delay, long period)
        {
            lock (Scheduled) Scheduled.Add((task, DateTime.Now.AddMilliseconds(delay), TimeSpan.FromMilliseconds(period)));
            lock (timers) timers.Add(new System.Threading.Timer(_ => task.Run(), null, delay, period));
        }
    }
}

namespace AndroidX.Core.Content
{
    public static class FileProvider
    {
        /// <summary>content://authority/path-in-app-folder, for a file under the app's folder.</summary>
        public static Android.Net.Uri GetUriForFile(Android.Content.Context context, string authority, Java.IO.File file)
            => new Android.Net.Uri("content://" + authority + "/" + Path.GetRelativePath(AndroidStub.Host.AppDataDir, file.AbsolutePath).Replace('\\', '/'));
    }
}
