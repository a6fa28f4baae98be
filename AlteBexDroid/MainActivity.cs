/*
 * Runs the Android entry activity: it installs process-wide crash handlers, locks the screen to
 * portrait and starts the AutoLaunch daily service. It then initialises Xamarin.Forms and hands
 * the shared native library object and a SQLite connection to the Forms App. When the activity was
 * opened by AutoLaunch, marked by the "fromService" extra, it also loads the login and
 * background-sync settings. The Home button goes to the current Forms page first when that page is
 * one of three known views, so the page can block or save before leaving.
 */
using System;
using System.Threading.Tasks;
using Android.App;
using Android.Content.PM;
using Android.OS;
using XLabs.Forms;
using Android.Content;
using SQLite;
using SylaTor;
using NorraRa;
using AlteBex.View;
using Xamarin.Forms;

namespace AlteBex.Droid
{
    [Activity(Label = "M2H Bons SAV", Icon = "@drawable/icon", Theme = "@style/MainTheme", MainLauncher = true, ConfigurationChanges = ConfigChanges.ScreenSize | ConfigChanges.Orientation)]
    public class MainActivity : XFormsApplicationDroid
    {
        #region Exception handling

        /// <summary>
        /// Set in OnCreate and shared with the static exception handlers. It is still null if a
        /// crash happens before it is created, which is why each handler's logging is wrapped in an
        /// empty catch.
        /// </summary>
        static private SylaTor.LanveTra MyLibNative;

        /// <summary>
        /// Handles unhandled exceptions that are not handled by the try catch block in the OnCreate of activity Main
        /// </summary>
        /// <param name="sender">Sender.</param>
        /// <param name="args">Arguments.</param>
        private static void MyUnhandledExceptionHandler(object sender, UnhandledExceptionEventArgs args)
        {
            Exception e = (Exception)args.ExceptionObject;
            try
            {
                // Logging failures are ignored so that the process still exits below.
                MyLibNative.AddLog_nonstatic("UNHANDLED EXCEPTION : " + e.Message + e.StackTrace + " - Runtime terminating : " + args.IsTerminating.ToString(), 0);
            }
            catch (Exception)
            {
            }
            System.Environment.Exit(0);
        }

        /// <summary>
        /// Handles unhandled android exceptions that are not handled by the try catch block in the OnCreate of activity Main   
        /// </summary>
        /// <param name="sender">Sender.</param>
        /// <param name="args">Arguments.</param>
        private static void MyUnhandledAndroidExceptionHandler(object sender, Android.Runtime.RaiseThrowableEventArgs args)
        {
            try
            {
                Exception e = args.Exception;
                // Marking the exception handled stops the Android runtime's default crash
                // handling; the process is then ended by the Exit call.
                args.Handled = true;
                MyLibNative.AddLog_nonstatic("UNHANDLED ANDROID EXCEPTION : " + e.Message + e.StackTrace, 0);

            }
            catch (Exception)
            {
            }
            System.Environment.Exit(0);
        }

        /// <summary>
        /// Handles unhandled task exceptions that are not handled by the try catch block in the OnCreate of activity Main.
        /// </summary>
        /// <param name="sender">Sender.</param>
        /// <param name="args">Arguments.</param>
        private static void MyUnobservedTaskExceptionHandler(object sender, UnobservedTaskExceptionEventArgs args)
        {
            try
            {
                Exception e = args.Exception;
                MyLibNative.AddLog_nonstatic("UNHANDLED TASK EXCEPTION : " + e.Message + e.StackTrace, 0);
            }
            catch (Exception)
            {
            }
            System.Environment.Exit(0);
        }

        #endregion

        /// <summary>
        /// Called when [create].
        /// </summary>
        protected override void OnCreate(Bundle bundle)
        {
            base.OnCreate(bundle);

            //Global events handles
            AppDomain.CurrentDomain.UnhandledException
                += new UnhandledExceptionEventHandler(MyUnhandledExceptionHandler);

            // Unobserved task exceptions are logged and end the process like the other two
            // handlers.
            System.Threading.Tasks.TaskScheduler.UnobservedTaskException
                += new EventHandler<UnobservedTaskExceptionEventArgs>(MyUnobservedTaskExceptionHandler);

            Android.Runtime.AndroidEnvironment.UnhandledExceptionRaiser += MyUnhandledAndroidExceptionHandler;


            // Also reapplied in OnConfigurationChanged, because the activity attribute declares
            // orientation changes and Android does not recreate the activity on rotation.
            LockRotation(Android.Content.Res.Orientation.Portrait);

            // Lancement du service qui permet la synchronisation automatique une fois
            // par jour
            StartService(new Android.Content.Intent(this, typeof(AutoLaunch)));

            // Forms must be initialised before the App and its views are built below.
            Xamarin.Forms.Forms.Init(this, bundle);

            try
            {
                // The library gets the application context, not the activity, so it is not tied to
                // this activity's lifetime.
                MyLibNative = new SylaTor.LanveTra(Android.App.Application.Context);

                MyLibNative.AddLog_nonstatic("Version Android : " + XLabs.Platform.Device.AndroidDevice.CurrentDevice.FirmwareVersion, 4);

                MyLibNative.AddLog_nonstatic("RAM restante : " + getRamRestanteMo() + " Mo",4);

                new NorraRa.ValraVia();
                var db = new SQLite_Android().GetConnection();

                // The same connection is given to both the App and the native library, so both
                // work on one database.
                App app = new App(db,MyLibNative);
                MyLibNative.SetSQLiteConnexion(db);

                LoadApplication(app);

                string fromService = Intent.GetStringExtra("fromService");
                // Only launches from AutoLaunch carry this extra; a normal launch from the home
                // screen skips the sync setup.
                if (fromService != null && fromService.Equals("true"))
                {
                    // This runs after LoadApplication, so the App already exists when the login
                    // and FTP variables are prepared.
                    MyLibNative.SetB1MLogin(MyLibNative.GetSetting("login"));
                    MyLibNative.LoadEnableBackgroundSyncFromPrefs();
                    MyLibNative.initVarsFTP();
                }
            }
            catch (Exception ex)
            {
                try
                {
                    MyLibNative.AddLog_nonstatic("Exception non prévue : " + ex.Message + ex.StackTrace, 0);
                }
                catch (Exception)
                {
                }

                // Any startup failure is also shown to the user in a dialog with the message and
                // stack trace; the Ok button only closes it.
                Android.App.AlertDialog.Builder dialog = new Android.App.AlertDialog.Builder(this);
                dialog.SetTitle("Une exception non pévue s'est produite");
                dialog.SetMessage(ex.Message + ex.StackTrace);
                dialog.SetNeutralButton("Ok", (s, e) =>
                {
                    return;
                    });
                dialog.Show();
            }
        }

        private double getRamRestanteMo()
        {
            Android.App.ActivityManager.MemoryInfo mi = new Android.App.ActivityManager.MemoryInfo();
            Android.App.ActivityManager activityManager = (Android.App.ActivityManager)GetSystemService(Android.Content.Context.ActivityService);
            activityManager.GetMemoryInfo(mi);

            // AvailMem is in bytes and 1048576 is 1024 × 1024, so this gives whole mebibytes. For
            // example, 1,610,612,736 bytes gives 1536. The integer division drops any fraction
            // before the value becomes a double.
            return mi.AvailMem/ 1048576L;
        }

        /// <summary>
        /// Called when [options item selected].
        /// </summary>
        /// <param name="item">The item.</param>
        /// <returns></returns>
        public override bool OnOptionsItemSelected(Android.Views.IMenuItem item)
        {
            vwBonSAV myPageBonSAV = null;
            vwPointage myPagePointage = null;
            vwCreationListeDemandeReappro myPageCreationListeDemandeReappro = null;
            // Only the Home (up) button is intercepted; other menu items go straight to the base
            // handler.
            if (item.ItemId == Android.Resource.Id.Home)
            {
                var page = Xamarin.Forms.Application.Current.MainPage;
                if (page != null)
                {
                    try
                    {
                        // A MainPage that is not a NavigationPage, or a current page of another
                        // type, throws InvalidCastException and leaves the variable null. At most
                        // one of the three casts can succeed.
                        myPageBonSAV = (vwBonSAV)((NavigationPage)page).CurrentPage;
                    }
                    catch (InvalidCastException ex)
                    {
                        myPageBonSAV = null;
                    }

                    try
                    {
                        myPagePointage = (vwPointage)((NavigationPage)page).CurrentPage;
                    }
                    catch (InvalidCastException ex)
                    {
                        myPagePointage = null;
                    }
     
                    try
                    {
                        myPageCreationListeDemandeReappro = (vwCreationListeDemandeReappro)((NavigationPage)page).CurrentPage;
                    }
                    catch (InvalidCastException ex)
                    {
                        myPageCreationListeDemandeReappro = null;
                    }
                                        
                }
            }

            // The page's own answer is returned so it can decide about leaving, for example by
            // asking for confirmation. The order gives priority to the SAV page, then the time
            // entry page, then the restock list, whose save result is returned.
            if (myPageBonSAV != null)
                return myPageBonSAV.AskIfCanGoBack();
            if (myPagePointage != null)
                return myPagePointage.AskIfCanGoBack();
            if (myPageCreationListeDemandeReappro != null)
                return myPageCreationListeDemandeReappro.SaveCom();

            return base.OnOptionsItemSelected(item);
        }

        /// <summary>
        /// Called when [configuration changed].
        /// </summary>
        /// <param name="newConfig">The new config.</param>
        public override void OnConfigurationChanged(Android.Content.Res.Configuration newConfig)
        {
            base.OnConfigurationChanged(newConfig);
            LockRotation(Android.Content.Res.Orientation.Portrait);
        }
        /// <summary>
        /// Locks the rotation.
        /// </summary>
        /// <param name="orientation">The orientation.</param>
        private void LockRotation(Android.Content.Res.Orientation orientation)
        {
            switch (orientation)
            {
                case Android.Content.Res.Orientation.Portrait:
                    {
                        // Setting RequestedOrientation makes Android keep the activity in that
                        // orientation whatever the device position.
                        RequestedOrientation = ScreenOrientation.Portrait;
                        break;
                    }
                case Android.Content.Res.Orientation.Landscape:
                    {
                        RequestedOrientation = ScreenOrientation.Landscape;
                        break;
                    }
                // Other values, such as Square or Undefined, leave the current requested
                // orientation unchanged.
                default:
                    break;
            }
        }
    }

}
