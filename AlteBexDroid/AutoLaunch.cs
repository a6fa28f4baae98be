/*
 * Runs a background service that brings the M2H Bons SAV app to the foreground once a day,
 * starting at the next 07:00. OnCreate works out the delay to that first run and keeps it in
 * static fields. OnStartCommand then schedules a repeating timer task with that delay. Each run,
 * the task launches the app with a "fromService" extra, which MainActivity reads to prepare a
 * background sync. A static flag stops repeated start commands from scheduling the task more than
 * once.
 */
using Android.App;
using Android.Content;
using Android.OS;
using Java.Lang;
using AlteBex.Droid;
using Xamarin.Forms;

namespace AlteBex.Droid
{
    [Service]
    public class AutoLaunch : Android.App.Service
    {
        /// <summary>
        /// One static timer for the whole process, so every AutoLaunch instance shares the same
        /// schedule.
        /// </summary>
        static Java.Util.Timer timer = new Java.Util.Timer();

        private static bool isStartedService;
        private static Context ctx;
        private static long delaiPremierLancement;


        public override void OnCreate()
        {
            base.OnCreate();

            isStartedService = false;
            // The timer task reads this static context, so OnCreate must run before the task can
            // fire.
            ctx = this;
            System.DateTime dDebut = System.DateTime.Now;
            System.DateTime dFutur = dDebut;

            // A start on Tuesday or Wednesday is pushed to Friday 07:00, and any other day to the
            // next day at 07:00. For example, Tuesday 14:30:20 plus 3 days, minus 7 hours, 30
            // minutes and 20 seconds gives Friday 07:00:20 with the seconds then cleared to
            // 07:00:00.
            if (dDebut.DayOfWeek == System.DayOfWeek.Tuesday)
            {
                dFutur = dFutur.AddDays(3);
                dFutur = dFutur.AddHours(-dDebut.Hour + 7);
                dFutur = dFutur.AddMinutes(-dDebut.Minute);
                dFutur = dFutur.AddSeconds(-dDebut.Second);
                delaiPremierLancement = (long)(dFutur - dDebut).TotalMilliseconds;
            }
            else if (dDebut.DayOfWeek == System.DayOfWeek.Wednesday)
            {
                dFutur = dFutur.AddDays(2);
                dFutur = dFutur.AddHours(-dDebut.Hour + 7);
                dFutur = dFutur.AddMinutes(-dDebut.Minute);
                dFutur = dFutur.AddSeconds(-dDebut.Second);
                delaiPremierLancement = (long)(dFutur - dDebut).TotalMilliseconds;
            }

            else
            {
                dFutur = dFutur.AddDays(1);
                dFutur = dFutur.AddHours(-dDebut.Hour + 7);
                dFutur = dFutur.AddMinutes(-dDebut.Minute);
                dFutur = dFutur.AddSeconds(-dDebut.Second);
                delaiPremierLancement = (long)(dFutur - dDebut).TotalMilliseconds;
            }
        }


        /// <summary>
        /// The timer task runs on the timer's thread and starts the app's launch activity, marking
        /// the intent as coming from the service.
        /// </summary>
        private class mainTask : Java.Util.TimerTask
        {
            public override void Run()
            {
                var intent = ctx.PackageManager.GetLaunchIntentForPackage("fr.zalteren.m2h.bonssav");
                intent.PutExtra("fromService", "true");
                // If the activity cannot be started, the failure is only logged, and the timer
                // keeps its daily schedule.
                try
                {
                    ctx.StartActivity(intent);
                }
                catch
                {
                    ((App)App.Current).LibNative.AddLog_nonstatic("Application déjà lancée", 0);
                }
            }
        }



        public override StartCommandResult OnStartCommand(Intent intent, StartCommandFlags flags, int startId)
        {
            // Android can call OnStartCommand many times, for example on every StartService from
            // MainActivity, but the task is scheduled only once per service life.
            if (!isStartedService)
            {
                isStartedService = true;
           
                // The first run comes after the delay from OnCreate, then repeats every 86,400,000
                // ms, which is 24 hours.
                timer.ScheduleAtFixedRate(new mainTask(), delaiPremierLancement, 24 * 60 * 60 * 1000);               
            }

            // This tells Android to restart the service if it is killed to reclaim resources.
            return StartCommandResult.Sticky;
        }


        // This gets called once, the first time any client bind to the Service.
        // Returning null is fine as binding isn't supported.
        public override IBinder OnBind(Intent intent)
        {
            return null;
        }


        public override void OnDestroy()
        {
            // Clearing the flag lets a recreated service schedule the task again.
            isStartedService = false;
            base.OnDestroy();
        }
    }
}
