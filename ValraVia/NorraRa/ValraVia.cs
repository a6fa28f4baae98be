/*
 * Runs a background job every 10 seconds. When background sync is enabled, it checks alerts at
 * most every 30 minutes. When a WAN connection is also up, it applies server data updates and then
 * sends data, passing true to SendDatas at most once every 5 minutes. A static flag skips ticks
 * while one is in progress, and it is cleared after 15 minutes. Any tick during 23:59 kills the
 * app.
 */
using System;
using System.Timers;

using SYMETIX_ClassLib;
using Android;

using SylaTor;

namespace NorraRa
{
    public class ValraVia
    {
        // cycle du timer, utilisé pour déclencher : 
        // 1) - tentative de soumission des données en attente de soumission quotidiennes. La période de réessais dépend de la variable FrequenceReSendInMinutes
        // 2) - Vérification des alertes
        private const int FrequenceReSendInMinutes = 5;

        private Timer MonTimer;

        /// <summary>
        /// Starting a day back lets the first connected tick pass the 5-minute test and call
        /// SendDatas with true.
        /// </summary>
        private DateTime LastResend = DateTime.Now.AddDays(-1);
        /// <summary>
        /// Starting an hour back lets the first tick with sync enabled run the alert check at once.
        /// </summary>
        private DateTime LastAlert = DateTime.Now.AddHours(-1);

        /// <summary>
        /// Static, so it is shared by every instance of this class.
        /// </summary>
        private static bool Locked = false;
        private static DateTime LockedTime;
        private const int TimeOutLockMinutes = 15;

        public ValraVia()
        {
            MonTimer = new Timer(10000); //60000 => 1 minutes = 60000 milliseconds
            MonTimer.Elapsed += new ElapsedEventHandler(Timer_Tick);
            MonTimer.AutoReset = true;
            MonTimer.Enabled = true;
        }


        private void Timer_Tick(Object source, ElapsedEventArgs e)
        {
            DateTime Now = DateTime.Now;

            // Ticks are 10 seconds apart, so several ticks fall inside 23:59 and each of them
            // makes the call.
            if (Now.Hour == 23 && Now.Minute == 59)
            {
                SylaTor.LanveTra.KillMyApp_static();
            }


            if (!Locked)
            {
                Locked = true;
                LockedTime = Now;

                try  // Le try est pour pouvoir déverouiller même si une erreur s'est produite
                {
                    // On lance le check d'alertes toutes les 30 minutes
                    if (SylaTor.LanveTra.EnableBackgroundSync && LastAlert.AddMinutes(30) < Now)
                    {
                        try
                        {
                            SylaTor.LanveTra.RenseignePointageDepuisInters_static();
                            string Retour = SylaTor.LanveTra.CheckAlertes();
                            // Set only after both calls return, so a throw leaves the check due
                            // again on the next tick.
                            LastAlert = DateTime.Now;
                            if (Retour != "")
                            {
                                SylaTor.LanveTra.Alert("ATTENTION !", Retour, true);
                            }
                        }
                        catch (Exception ex)
                        {
                            Android.Util.Log.Info("M2M", ex.Message);
                        }
                    }

                    if (SylaTor.LanveTra.EnableBackgroundSync && Objets.IsWANConnected(true))
                    {
                        // Cleared first so that only an error raised by this update gets logged.
                        SylaTor.LanveTra.LastErrorMessage = "";
                        SylaTor.LanveTra.ScanDownloadAndRunDataUpdate();
                        if (SylaTor.LanveTra.LastErrorMessage != "")
                        {
                            SylaTor.LanveTra.AddLog("Une erreur s'est produite pendant l'intégration de données transmises par le serveur : " + SylaTor.LanveTra.LastErrorMessage, 1, "M2M");
                        }

                        // With LastResend at 10:00, a tick at 10:04:50 gives 4.83 minutes and
                        // passes false, while a tick at 10:05:00 passes true and resets the time.
                        if ((DateTime.Now - LastResend).TotalMinutes >= FrequenceReSendInMinutes)
                        {
                            SylaTor.LanveTra.SendDatas(null, true);
                            LastResend = DateTime.Now;
                        }
                        else
                        {
                            SylaTor.LanveTra.SendDatas(null, false);
                        }

                    }
                }
                finally
                {
                    Locked = false;
                }

            }
            else if ((Now - LockedTime).TotalMinutes > TimeOutLockMinutes)
            {
                // Reached only when the flag is still set more than 15 minutes after it was taken;
                // clearing it lets the next tick run the job.
                SylaTor.LanveTra.AddLog("Synchro vérouillée depuis plus de " + TimeOutLockMinutes + " (" + LockedTime.ToShortTimeString() + ") : Déverouillage automatique.  Dernier message d'erreur connu : " + SylaTor.LanveTra.LastErrorMessage, 2, "M2M");
                Locked = false;
            }
        }

    }
}
