// Stand-in for Mono.Android's Android.Content, Android.Content.PM and Android.Content.Res (the Android OS side,
// not rebuilt here): only what the app's files call. Folders, manifest and lifecycle come from AndroidStub.Host.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using AndroidStub;

namespace Android.Content
{
    public class Context : Java.Lang.Object
    {
        public const string ActivityService = "activity";
        public const string ConnectivityService = "connectivity";

        public string PackageName => PackageManager.PackageName;
        public PM.PackageManager PackageManager { get; } = new PM.PackageManager();
        public Res.AssetManager Assets { get; } = new Res.AssetManager();
        public ContentResolver ContentResolver { get; } = new ContentResolver();
        public Java.IO.File CacheDir => new Java.IO.File(Host.CacheDir);
        public Java.IO.File GetExternalFilesDir(string type) => new Java.IO.File(type == null ? Host.ExternalFilesDir : Path.Combine(Host.ExternalFilesDir, type));

        public object GetSystemService(string name) => name switch
        {
            ActivityService => new Android.App.ActivityManager(),
            ConnectivityService => new Android.Net.ConnectivityManager(),
            _ => null
        };

        public void StartActivity(Intent intent) => Host.StartActivity(intent);
        public void StartService(Intent intent) => Host.StartService(intent);
    }

    public class ContentResolver : Java.Lang.Object { }

    [Flags]
    public enum ActivityFlags { GrantReadUriPermission = 0x1, NewTask = 0x10000000 }

    public class Intent : Java.Lang.Object
    {
        public const string ActionView = "android.intent.action.VIEW";
        readonly Dictionary<string, string> extras = new Dictionary<string, string>();
        internal string Action, MimeType;
        internal Android.Net.Uri Data;
        internal Type Component;

        public Intent(string action) { Action = action; }
        public Intent(Context packageContext, Type type) { Component = type; }

        public string GetStringExtra(string name) => extras.TryGetValue(name, out var v) ? v : null;
        public Intent PutExtra(string name, string value) { extras[name] = value; return this; }
        public Intent SetDataAndType(Android.Net.Uri data, string type) { Data = data; MimeType = type; return this; }
        /// <summary>
        /// The flags are dropped here, whereas Android stores them on the intent and applies them
        /// when it is started.
        /// </summary>
        public Intent AddFlags(ActivityFlags flags) => this;
    }

    public enum DialogButtonType { Positive = -1, Neutral = -3 }

    public class DialogClickEventArgs : EventArgs { }
}

namespace Android.Content.PM
{
    [Flags]
    public enum ConfigChanges { Orientation = 0x80, ScreenSize = 0x400 }

    public enum ScreenOrientation { Landscape = 0, Portrait = 1 }

    [Flags]
    public enum PackageInfoFlags { }

    public class PackageInfo : Java.Lang.Object
    {
        public string VersionName { get; internal set; }
    }

    /// <summary>Reads the installed app's AndroidManifest.xml (in the app folder).</summary>
    public class PackageManager : Java.Lang.Object
    {
        internal string PackageName { get { Host.EnsureInstalled(); return (string)Host.Manifest.Attribute("package"); } }

        public PackageInfo GetPackageInfo(string packageName, PackageInfoFlags flags)
        {
            // A plain Exception is thrown here, where Android throws
            // PackageManager.NameNotFoundException, so a catch for that type will not take it.
            if (packageName != PackageName) throw new Exception("NameNotFoundException: " + packageName);
            return new PackageInfo { VersionName = (string)Host.Manifest.Attribute(Host.AndroidNs + "versionName") };
        }

        public Intent GetLaunchIntentForPackage(string packageName)
        {
            if (packageName != PackageName) return null;
            return new Intent(null, Host.FindLauncherActivity());
        }
    }
}

namespace Android.Content.Res
{
    public enum Orientation { Portrait = 1, Landscape = 2 }

    /// <summary>
    /// This carries no fields, whereas Android's Configuration holds the new orientation, screen
    /// size and other settings.
    /// </summary>
    public class Configuration : Java.Lang.Object { }

    /// <summary>The app's shipped assets: the Assets folder next to the app's assemblies.</summary>
    public class AssetManager : Java.Lang.Object
    {
        public Stream Open(string fileName) => File.OpenRead(Path.Combine(AppContext.BaseDirectory, "Assets", fileName));
    }
}
