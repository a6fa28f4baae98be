/*
 * Static helpers used across the app: the current time as text, string-to-double parsing that
 * returns zero on a format error, a mapping from synchronization status labels to hex text colors,
 * and logging through the current App's native library.
 */
using System;
using SYMETIX_ClassLib;

using Xamarin.Forms;
using TorroFen.Model;
using GalaSoft.MvvmLight;
using SylaTor;

/**
 * Classe static comportant les méthode static
 */
namespace AlteBex
{
    public static class modAlteBex
    {

        public static string getHeure()
        {
            // Uses local time with 24-hour, zero-padded fields; for example, 9:05 in the morning
            // gives "09:05".
            var dt = DateTime.Now;

            return (dt.Hour.ToString("00") + ":" + dt.Minute.ToString("00"));

        }

        //Fonction qui retourne un double apartir d'un string
        public static double getDouble(string mondouble)
        {
            // Stays 0 when Objets.xVal throws FormatException; exceptions of any other type still
            // propagate.
            double d = 0;
            try
            {
                d = Objets.xVal(mondouble);
            }
            catch (FormatException ex)
            {
                AddLog_static("modAlteBex.getDouble():" + ex.ToString());
            }

            return d;
        }


        public static string getTextColorForStatutSynchro(string StatutSynchro)
        {

            try
            {

                // Matching is exact and case-sensitive, and "Envoyé" needs the accented é. A null
                // or unknown status falls to the default red.
                switch (StatutSynchro)
                {

                    case "Nouveau":
                        return ("#000000");
                    case "A envoyer":
                        return ("#3665AC");
                    case "Envoyé":
                        return ("#3665AC");
                    case "Ok":
                        return ("#33FF33");
                    case "Brouillon":
                        return ("#A0A0A0");
                    default:
                        return ("#FF0000");

                }
            }
            catch (Exception ex)
            {

                return ("#FF0000");
            }
        }
        /// <summary>
        /// Requires App.Current to be an App whose ilb was set by the two-argument constructor.
        /// </summary>
        public static void AddLog_static(string pMessage, int pLevel = 0)
        {
            ((App)App.Current).LibNative.AddLog_nonstatic(pMessage, pLevel, "M2M");

        }



    }


}
