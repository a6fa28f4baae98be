// Stand-in for Xamarin.Forms.Platform.Android (the Android side of Xamarin.Forms, not rebuilt here) with no
// screen: Forms.Init sets up headless platform services (main-thread dispatch on AndroidStub.Host's queue, real
// timers, OpenUri printed), LoadApplication makes the pages platform-enabled as they are shown, sends their
// Appearing/Disappearing, prints each page shown and each alert, and keeps alerts pending until answered
// through AndroidStub.Host (nothing answers by itself).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Xamarin.Forms.Internals;

namespace Xamarin.Forms
{
    public static class Forms
    {
        public static global::Android.Content.Context Context { get; private set; }
        static bool IsInitialized;

        public static void Init(global::Android.Content.Context activity, global::Android.OS.Bundle bundle)
        {
            Context = activity;
            if (IsInitialized) return;
            IsInitialized = true;
            Device.PlatformServices = new Platform.Android.HeadlessPlatformServices();
            Device.Info = new Platform.Android.HeadlessDeviceInfo();
            Device.SetIdiom(TargetIdiom.Phone);
            Device.SetFlowDirection(FlowDirection.LeftToRight);
            DependencyService.Register<ISystemResourcesProvider, Platform.Android.HeadlessResourcesProvider>();
        }
    }
}

namespace Xamarin.Forms.Platform.Android
{
    public class FormsApplicationActivity : global::Android.App.Activity
    {
        Application application;

        protected void LoadApplication(Application application)
        {
            this.application = application;
            Application.Current = application;
            HeadlessPlatform.Load(application);
        }

        protected override void OnStart()
        {
            base.OnStart();
            application?.SendStart();
        }

        /// <summary>The toolbar back (home) button pops the navigation page.</summary>
        public override bool OnOptionsItemSelected(global::Android.Views.IMenuItem item)
        {
            if (item.ItemId == global::Android.Resource.Id.Home && application?.MainPage is NavigationPage nav && nav.Navigation.NavigationStack.Count > 1)
            {
                nav.PopAsync();
                return true;
            }
            return base.OnOptionsItemSelected(item);
        }
    }

    static class HeadlessPlatform
    {
        static readonly object subscriber = new object();
        static readonly ConditionalWeakTable<Page, Page> shownChild = new ConditionalWeakTable<Page, Page>();
        static Page shownMain;
        static bool subscribed;

        internal static void Load(Application app)
        {
            if (!subscribed)
            {
                subscribed = true;
                MessagingCenter.Subscribe<Page, AlertArguments>(subscriber, Page.AlertSignalName, (page, a) =>
                    AndroidStub.Host.ShowAlert(new AndroidStub.PendingAlert
                    {
                        Title = a.Title, Message = a.Message,
                        Buttons = new[] { a.Accept, a.Cancel }.Where(b => b != null).ToArray(),
                        OnAnswer = i => a.SetResult(a.Accept != null && i == 0)
                    }));
                MessagingCenter.Subscribe<Page, ActionSheetArguments>(subscriber, Page.ActionSheetSignalName, (page, a) =>
                {
                    var buttons = a.Buttons.Concat(new[] { a.Destruction, a.Cancel }).Where(b => b != null).ToArray();
                    AndroidStub.Host.ShowAlert(new AndroidStub.PendingAlert { Title = a.Title, Message = "", Buttons = buttons, OnAnswer = i => a.SetResult(buttons[i]) });
                });
            }
            app.PageAppearing += (s, page) =>
            {
                if (!(page is NavigationPage)) Console.WriteLine("[PAGE] " + page.GetType().FullName + " \"" + page.Title + "\"");
            };
            app.PropertyChanged += (s, e) => { if (e.PropertyName == nameof(Application.MainPage)) Device.BeginInvokeOnMainThread(() => ShowMain(app)); };
            shownMain = null;
            Device.BeginInvokeOnMainThread(() => ShowMain(app));
        }

        static void ShowMain(Application app)
        {
            if (app.MainPage == shownMain) return;
            ((IPageController)shownMain)?.SendDisappearing();
            shownMain = app.MainPage;
            Enable(shownMain);
            ((IPageController)shownMain)?.SendAppearing();
        }

        /// <summary>What a renderer does when a page is created: platform-enabled, containers watched.</summary>
        static void Enable(Page page)
        {
            if (page == null) return;
            var controller = (IVisualElementController)page;
            if (!controller.IsPlatformEnabled)
            {
                if (page is IPageContainer<Page>)
                    page.PropertyChanged += (s, e) => { if (e.PropertyName == "CurrentPage") Device.BeginInvokeOnMainThread(() => Switch(page)); };
                if (page is NavigationPage nav) // as the renderer's PopViewAsync: the page leaves after its animation, a later turn
                    nav.PopRequested += (s, e) => { var done = new TaskCompletionSource<bool>(); Device.BeginInvokeOnMainThread(() => done.SetResult(true)); e.Task = done.Task; };
                controller.IsPlatformEnabled = true;
            }
            if (page is MultiPage<Page> multi)
                foreach (var child in multi.Children) Enable(child);
            if (page is IPageContainer<Page> container)
            {
                shownChild.AddOrUpdate(page, container.CurrentPage);
                Enable(container.CurrentPage);
            }
        }

        /// <summary>A container's current page changed (push, pop, remove, tab): swap the page on screen.</summary>
        static void Switch(Page page)
        {
            var current = ((IPageContainer<Page>)page).CurrentPage;
            shownChild.TryGetValue(page, out var old);
            if (old == current) return;
            Enable(page);
            if (!OnScreen(page)) return;
            ((IPageController)old)?.SendDisappearing();
            ((IPageController)current)?.SendAppearing();
        }

        static bool OnScreen(Page page) => page == shownMain
            || (page.Parent is Page parent && parent is IPageContainer<Page> c && c.CurrentPage == page && OnScreen(parent));
    }

    class HeadlessPlatformServices : IPlatformServices
    {
        public bool IsInvokeRequired => !AndroidStub.Host.IsMainThread;
        /// <summary>
        /// Always Light in this stub, unlike Xamarin.Forms on Android, which reads the night mode
        /// from the device's configuration.
        /// </summary>
        public OSAppTheme RequestedTheme => OSAppTheme.Light;
        public string RuntimePlatform => Device.Android;
        public void BeginInvokeOnMainThread(Action action) => AndroidStub.Host.Post(action);
        public Ticker CreateTicker() => new HeadlessTicker();
        public Assembly[] GetAssemblies() => AppDomain.CurrentDomain.GetAssemblies();
        public string GetHash(string input) => GetMD5Hash(input);
        public string GetMD5Hash(string input) => Convert.ToHexString(MD5.HashData(Encoding.UTF8.GetBytes(input))).ToLowerInvariant();
        /// <summary>
        /// Every name gives Color.Default in this stub, unlike Xamarin.Forms on Android, which maps
        /// its named platform colors to Android system colors.
        /// </summary>
        public Color GetNamedColor(string name) => Color.Default;
        /// <summary>
        /// Every view measures 0 by 0 in this stub, unlike Xamarin.Forms on Android, which measures
        /// the view's native control.
        /// </summary>
        public SizeRequest GetNativeSize(VisualElement view, double widthConstraint, double heightConstraint) => new SizeRequest(new Size(0, 0));
        public Task<Stream> GetStreamAsync(Uri uri, CancellationToken cancellationToken) => new HttpClient().GetStreamAsync(uri, cancellationToken);
        /// <summary>
        /// Throws in this stub, unlike Xamarin.Forms on Android, which returns an isolated store
        /// for the app.
        /// </summary>
        public IIsolatedStorageFile GetUserStoreForApplication() => throw new NotSupportedException();
        public void OpenUriAction(Uri uri) => Console.WriteLine("[OPENURI] " + uri);
        public void QuitApplication() => global::Android.OS.Process.KillProcess(global::Android.OS.Process.MyPid());

        /// <summary>Android's sizes for the named font sizes (sp).</summary>
        public double GetNamedSize(NamedSize size, Type targetElementType, bool useOldSizes) => size switch
        {
            NamedSize.Micro => 10, NamedSize.Small => 14, NamedSize.Medium => 17, NamedSize.Large => 22,
            NamedSize.Body => 16, NamedSize.Header => 14, NamedSize.Title => 24, NamedSize.Subtitle => 16, NamedSize.Caption => 12,
            _ => 14
        };

        /// <summary>Real timer; the callback runs on the main thread, again while it returns true.</summary>
        public void StartTimer(TimeSpan interval, Func<bool> callback)
        {
            System.Threading.Timer timer = null;
            timer = new System.Threading.Timer(_ => AndroidStub.Host.Post(() => { if (!callback()) timer.Dispose(); }), null, interval, interval);
        }
    }

    class HeadlessTicker : Ticker
    {
        System.Threading.Timer timer;
        protected override void EnableTimer() => timer = new System.Threading.Timer(_ => AndroidStub.Host.Post(() => SendSignals()), null, 16, 16);
        protected override void DisableTimer() { timer?.Dispose(); timer = null; }
    }

    class HeadlessDeviceInfo : DeviceInfo
    {
        /// <summary>
        /// Fixed sizes and a scaling factor of 3 in this stub, unlike Xamarin.Forms on Android,
        /// which reads them from the device's display metrics.
        /// </summary>
        public override Size PixelScreenSize => new Size(1080, 1920);
        public override Size ScaledScreenSize => new Size(360, 640);
        public override double ScalingFactor => 3;
    }

    class HeadlessResourcesProvider : ISystemResourcesProvider
    {
        /// <summary>
        /// An empty dictionary in this stub, unlike Xamarin.Forms on Android, whose provider fills
        /// in the Device.Styles entries such as the body and title styles.
        /// </summary>
        public IResourceDictionary GetSystemResources() => new ResourceDictionary();
    }
}
