// Stand-in for Mono.Android's Android.App (the Android OS side, not rebuilt here): only what the app's files call.
// Activities and services are run by AndroidStub.Host; dialogs are printed and wait for an answer through it.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Android.Content;
using Android.Content.PM;
using Android.OS;
using Android.Views;

namespace Android.App
{
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class ActivityAttribute : Attribute
    {
        public string Label { get; set; }
        public string Icon { get; set; }
        public string Theme { get; set; }
        public bool MainLauncher { get; set; }
        public ConfigChanges ConfigurationChanges { get; set; }
    }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class ServiceAttribute : Attribute { }

    public class Application : Context
    {
        /// <summary>The application context of the installed app.</summary>
        public static Context Context { get { AndroidStub.Host.EnsureInstalled(); return AndroidStub.Host.AppContext; } }
    }

    public class Activity : Context
    {
        public Intent Intent { get; set; }
        public ScreenOrientation RequestedOrientation { get; set; }
        protected virtual void OnCreate(Bundle savedInstanceState) { }
        protected virtual void OnStart() { }
        public virtual bool OnOptionsItemSelected(IMenuItem item) => false;
        public virtual void OnConfigurationChanged(Android.Content.Res.Configuration newConfig) { }
        internal void Launch() { OnCreate(null); OnStart(); }
    }

    public enum StartCommandResult { Sticky = 1 }

    [Flags]
    public enum StartCommandFlags { }

    public abstract class Service : Context
    {
        public virtual void OnCreate() { }
        public virtual StartCommandResult OnStartCommand(Intent intent, StartCommandFlags flags, int startId) => StartCommandResult.Sticky;
        public abstract IBinder OnBind(Intent intent);
        public virtual void OnDestroy() { }
    }

    public class ActivityManager : Java.Lang.Object
    {
        public class MemoryInfo : Java.Lang.Object
        {
            public long AvailMem { get; set; }
        }

        /// <summary>Reads this machine's memory from /proc/meminfo (kB lines).</summary>
        public void GetMemoryInfo(MemoryInfo outInfo)
        {
            var lines = File.ReadAllLines("/proc/meminfo");
            long Bytes(string key) => long.Parse(lines.First(l => l.StartsWith(key + ":")).Split(' ', StringSplitOptions.RemoveEmptyEntries)[1]) * 1024;
            // Only AvailMem is set here, while Android's MemoryInfo also fills TotalMem, Threshold
            // and LowMemory.
            outInfo.AvailMem = Bytes("MemAvailable");
        }
    }

    public class AlertDialog : Java.Lang.Object
    {
        readonly AndroidStub.PendingAlert alert = new AndroidStub.PendingAlert();
        readonly List<(DialogButtonType Which, string Text, EventHandler<DialogClickEventArgs> Handler, Android.Widget.Button Button)> buttons = new();

        public void Show()
        {
            alert.Buttons = buttons.Select(b => b.Text).ToArray();
            alert.OnAnswer = i =>
            {
                var b = buttons[i];
                if (!b.Button.PerformClick()) b.Handler?.Invoke(this, new DialogClickEventArgs());
            };
            AndroidStub.Host.ShowAlert(alert);
        }

        /// <summary>
        /// Android gives null here until the dialog has been shown, but this returns the button as
        /// soon as the builder has added it.
        /// </summary>
        public Android.Widget.Button GetButton(int whichButton) => buttons.FirstOrDefault(b => (int)b.Which == whichButton).Button;
        public void Dismiss() => AndroidStub.Host.Dismiss(alert);

        public class Builder : Java.Lang.Object
        {
            readonly AlertDialog dialog = new AlertDialog();
            public Builder(Context context) { }
            public Builder SetTitle(string title) { dialog.alert.Title = title; return this; }
            public Builder SetMessage(string message) { dialog.alert.Message = message; return this; }
            /// <summary>
            /// The argument is ignored here; on Android it decides whether the back key or a touch
            /// outside the dialog closes it.
            /// </summary>
            public Builder SetCancelable(bool cancelable) => this;
            public Builder SetPositiveButton(string text, EventHandler<DialogClickEventArgs> handler) => Add(DialogButtonType.Positive, text, handler);
            public Builder SetNeutralButton(string text, EventHandler<DialogClickEventArgs> handler) => Add(DialogButtonType.Neutral, text, handler);
            Builder Add(DialogButtonType which, string text, EventHandler<DialogClickEventArgs> handler)
            {
                dialog.buttons.Add((which, text, handler, new Android.Widget.Button()));
                return this;
            }
            /// <summary>
            /// Each call returns the same dialog, whereas Android's Create builds a new dialog on
            /// each call.
            /// </summary>
            public AlertDialog Create() => dialog;
            public AlertDialog Show() { dialog.Show(); return dialog; }
        }
    }
}
